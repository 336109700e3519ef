/*
 * Pure color functions that pick flame and spark colors from a palette mode and an age in seconds.
 * Aurora cycles through three colors every 18 seconds with smoothstep easing, and Prismatic walks
 * a hue wheel every 24 seconds. Mixed sparks pick a fixed color by index. Every other case returns
 * the solid color.
 */
using System;

namespace FireSalts;

internal readonly struct Rgb
{
    internal readonly float R, G, B;
    internal Rgb(float r, float g, float b) { R = r; G = g; B = b; }
}

internal static class PaletteMath
{
    private static readonly Rgb[] aurora = { new Rgb(.12f, 1f, .32f), new Rgb(.08f, .85f, 1f), new Rgb(.62f, .25f, 1f) };
    private static readonly Rgb[] mixed = { new Rgb(1f, .22f, .42f), new Rgb(.12f, 1f, .68f), new Rgb(.62f, .25f, 1f), new Rgb(.2f, .65f, 1f), new Rgb(1f, .65f, .12f) };

    private static double Phase(double age, double period)
    {
        // Returns a fraction in [0, 1); NaN and infinite ages give 0, and negative ages clamp to
        // 0. For example, an age of 27 with a period of 18 gives 9 / 18 = 0.5.
        return !double.IsNaN(age) && !double.IsInfinity(age)
            ? Math.Max(0, age) % period / period : 0;
    }

    internal static Rgb Flame(PaletteMode mode, double age, Rgb solid)
    {
        if (mode == PaletteMode.Aurora)
        {
            // Position lies in [0, 3); an age of 9 gives 1.5, which blends the second and third
            // colors with t = 0.5.
            double position = Phase(age, 18) * 3;
            int start = (int)position; float t = (float)(position - start);
            // Smoothstep leaves 0.5 unchanged but flattens the blend near each key color.
            t = t * t * (3 - 2 * t);
            return Blend(aurora[start], aurora[(start + 1) % 3], t);
        }
        if (mode == PaletteMode.Prismatic) return Hue((float)Phase(age, 24));
        return solid;
    }

    internal static Rgb Spark(PaletteMode mode, double age, Rgb solid, int index)
    {
        if (mode != PaletteMode.Mixed) return Flame(mode, age, solid);
        // The double modulo handles negative indices: -1 gives ((-1 % 5) + 5) % 5 = 4.
        return mixed[((index % mixed.Length) + mixed.Length) % mixed.Length];
    }

    private static Rgb Blend(Rgb a, Rgb b, float t) { return new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t); }
    private static Rgb Hue(float h)
    {
        // Six sectors; channels stay between 0.18 and 1, so the color never goes fully dark.
        // Sector 6 is reachable only at h = 1 and wraps to case 0, the color the default case ends on.
        float s = h * 6; int sector = (int)s; float f = s - sector;
        // At f = 0.5, both rising and falling equal 0.59.
        float rising = .18f + .82f * f;
        float falling = 1 - .82f * f;
        switch (sector % 6)
        {
            case 0: return new Rgb(1, rising, .18f);
            case 1: return new Rgb(falling, 1, .18f);
            case 2: return new Rgb(.18f, 1, rising);
            case 3: return new Rgb(.18f, falling, 1);
            case 4: return new Rgb(rising, .18f, 1);
            default: return new Rgb(1, .18f, falling);
        }
    }
}

/*
 * Recolors a fireplace's flame particle systems and lights to a salt's palette, then puts the
 * originals back. The constructor snapshots start colors, lifetime gradients, renderer property
 * blocks and light colors from the fire's enabled objects. Tick fully re-tints when the salt id or
 * start changes and creates fresh accents. For non-solid palettes it refreshes start colors every
 * 0.1 seconds, and it recolors lights on each call. Dispose writes every snapshot back. Tinting
 * keeps each original color's brightness, taken as its largest channel, and replaces the hue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FireSalts;

internal sealed class FireVisual : System.IDisposable
{
    private readonly FireRuntime fire;
    private readonly List<ParticleSnapshot> particles = new List<ParticleSnapshot>();
    private readonly List<LightSnapshot> lights = new List<LightSnapshot>();
    private FireAccents accents;
    /// <summary>
    /// lastSalt and lastStart identify the reaction now shown; a change to either triggers the full
    /// re-tint.
    /// </summary>
    private int lastSalt;
    private long lastStart;
    /// <summary>
    /// Age in seconds at which the next palette refresh is due.
    /// </summary>
    private double nextTint;
    internal FireAccents Accents => accents;
    internal int Bursts => accents == null ? 0 : accents.Bursts;
    internal int SoundEvents => accents == null ? 0 : accents.AudioCues;

    internal FireVisual(FireRuntime fire)
    {
        this.fire = fire;
        // A set is used because the enabled, high and low objects may be the same object, which
        // would otherwise be snapshotted twice.
        var roots = new HashSet<GameObject>();
        if (fire.Fire.m_enabledObject != null) roots.Add(fire.Fire.m_enabledObject);
        if (fire.Fire.m_enabledObjectHigh != null) roots.Add(fire.Fire.m_enabledObjectHigh);
        if (fire.Fire.m_enabledObjectLow != null) roots.Add(fire.Fire.m_enabledObjectLow);
        var systems = new HashSet<ParticleSystem>();
        var seenLights = new HashSet<Light>();
        foreach (var root in roots)
        {
            // Preserve production smoke/details while tinting the designed flame system.
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                string name = system.name.ToLowerInvariant();
                // Skips any name containing "smok", and keeps only names containing "flame",
                // "flare" or "spar".
                if (name.Contains("smok") || (!name.Contains("flame") && !name.Contains("flare") && !name.Contains("spar"))) continue;
                if (!systems.Add(system)) continue;
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                var properties = new MaterialPropertyBlock();
                // The block is captured before any change, so Dispose can restore it exactly.
                if (renderer != null) renderer.GetPropertyBlock(properties);
                particles.Add(new ParticleSnapshot { System = system, Start = system.main.startColor,
                    Lifetime = system.colorOverLifetime.color, LifetimeEnabled = system.colorOverLifetime.enabled,
                    Renderer = renderer, Properties = properties });
            }
            // Snapshot every light object owned by this flame root.
            foreach (var light in root.GetComponentsInChildren<Light>(true))
                if (seenLights.Add(light)) lights.Add(new LightSnapshot { Light = light, Color = light.color });
        }
    }

    internal void Tick(int saltId, long start, long now)
    {
        // now and start differ by 10,000,000 units per second; a difference of 25,000,000 gives an
        // age of 2.5.
        var salt = Salts.Get(saltId); double age = (now - start) / 10000000.0;
        Color flame = salt.Flame(age);
        if (saltId != lastSalt || start != lastStart)
        {
            lastSalt = saltId; lastStart = start; accents?.Dispose();
            // Setting nextTint to the current age makes the refresh below run on this same tick.
            accents = new FireAccents(fire, age); nextTint = age;
            foreach (var particle in particles)
            {
                if (particle.System == null) continue;
                var main = particle.System.main; main.startColor = Tint(particle.Start, flame);
                var lifetime = particle.System.colorOverLifetime;
                // Recoloring with white turns each lifetime key into gray at its own brightness,
                // so the start color alone sets the hue.
                lifetime.color = Tint(particle.Lifetime, Color.white); lifetime.enabled = particle.LifetimeEnabled;
                if (particle.Renderer != null && particle.Renderer.sharedMaterial != null)
                {
                    var properties = new MaterialPropertyBlock(); particle.Renderer.GetPropertyBlock(properties);
                    foreach (var property in new[] { "_TintColor", "_Color" })
                    {
                        var material = particle.Renderer.sharedMaterial;
                        if (!material.HasProperty(property)) continue;
                        // Each tint color of the material becomes gray at its brightest channel,
                        // applied through the property block so the shared material itself is not
                        // edited.
                        var source = material.GetColor(property); float strength = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
                        properties.SetColor(property, new Color(strength, strength, strength, source.a));
                    }
                    particle.Renderer.SetPropertyBlock(properties);
                }
            }
        }
        // Refresh rainbow timing only; never rebuild the particle each frame.
        if (salt.Mode != PaletteMode.Solid && age >= nextTint)
        {
            // Refreshes occur at most every 0.1 seconds of age.
            nextTint = age + .1;
            foreach (var particle in particles) if (particle.System != null) { var main = particle.System.main; main.startColor = Tint(particle.Start, flame); }
        }
        // Lights are recolored from their snapshot each tick rather than from their current color,
        // so repeated tints never compound.
        foreach (var light in lights) if (light.Light != null) light.Light.color = Recolor(light.Color, flame);
        accents.Tick(salt, age);
    }

    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient original, Color color)
    {
        // Gradient and RandomColor modes both tint the single gradient and keep their mode,
        // two-gradient and two-color modes recolor both ends, and any other mode recolors the
        // constant color.
        switch (original.mode)
        {
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                return new ParticleSystem.MinMaxGradient(TintGradient(original.gradient, color)) { mode = original.mode };
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(TintGradient(original.gradientMin, color), TintGradient(original.gradientMax, color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Recolor(original.colorMin, color), Recolor(original.colorMax, color));
            default:
                return new ParticleSystem.MinMaxGradient(Recolor(original.color, color));
        }
    }

    private static Color Recolor(Color original, Color tint)
    {
        float strength = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
        // Example: an original of (0.8, 0.4, 0.1, 0.5) with a tint of (0, 1, 0) has strength 0.8
        // and gives (0, 0.8, 0, 0.5).
        return new Color(tint.r * strength, tint.g * strength, tint.b * strength, original.a);
    }

    private static Gradient TintGradient(Gradient original, Color color)
    {
        var result = new Gradient();
        // A null gradient is treated as white-to-white with full alpha.
        var colors = original != null ? original.colorKeys : new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        for (int i = 0; i < colors.Length; i++) colors[i] = new GradientColorKey(Recolor(colors[i].color, color), colors[i].time);
        result.SetKeys(colors, original != null ? original.alphaKeys : new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
        if (original != null) result.mode = original.mode;
        return result;
    }

    public void Dispose()
    {
        // After restoring, the lists are cleared, so a second Dispose changes nothing.
        foreach (var particle in particles) if (particle.System != null)
        {
            var main = particle.System.main; main.startColor = particle.Start;
            var lifetime = particle.System.colorOverLifetime; lifetime.color = particle.Lifetime; lifetime.enabled = particle.LifetimeEnabled;
            if (particle.Renderer != null) particle.Renderer.SetPropertyBlock(particle.Properties);
        }
        foreach (var light in lights) if (light.Light != null) light.Light.color = light.Color;
        accents?.Dispose(); accents = null; particles.Clear(); lights.Clear();
    }

    private sealed class ParticleSnapshot
    {
        internal ParticleSystem System; internal ParticleSystem.MinMaxGradient Start;
        internal ParticleSystem.MinMaxGradient Lifetime; internal bool LifetimeEnabled;
        internal ParticleSystemRenderer Renderer; internal MaterialPropertyBlock Properties;
    }

    private sealed class LightSnapshot
    {
        internal Light Light; internal Color Color;
    }

    /// <summary>
    /// Called from FireRuntime.DetachAll to release shared effect assets.
    /// </summary>
    internal static void DisposeShared() { EffectAssets.Dispose(); }
}

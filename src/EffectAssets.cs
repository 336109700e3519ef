/*
 * Loads decorative assets once: four particle textures and a reaction sound, all from embedded
 * resources. Each texture gets its own material cloned from the bonfire's "Sparks" particle
 * material, so it uses the game's particle shader. The sound is parsed from a PCM wave file into
 * an AudioClip. Any failure destroys what was created so far and leaves Ready false, and Dispose
 * releases everything and allows another Load.
 */
using System;
using System.IO;
using UnityEngine;

namespace FireSalts;

internal static class EffectAssets
{
    internal static readonly string[] Names =
        { "spark-streak", "ember", "radial-glow", "ignition-flare" };
    internal static readonly Material?[] Materials = new Material[Names.Length];
    private static readonly Texture2D?[] textures = new Texture2D[Names.Length];
    internal static AudioClip? Reaction;
    /// <summary>
    /// Set on the first call so a failed load is not retried every frame; only Dispose clears it.
    /// </summary>
    private static bool attempted;

    internal static bool Ready { get; private set; }

    internal static bool Load()
    {
        if (attempted) return Ready;
        attempted = true;
        try
        {
            var bonfire = ZNetScene.instance?.GetPrefab("bonfire");
            Material? nativeParticle = null;
            if (bonfire != null)
                foreach (var ps in bonfire.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps.name == "Sparks")
                    {
                        nativeParticle = ps.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;
                        if (nativeParticle) break;
                    }
            if (!nativeParticle || !nativeParticle.HasProperty("_MainTex"))
                throw new InvalidDataException("Native unlit particle template unavailable");
            for (int i = 0; i < Names.Length; i++)
            {
                byte[] png = Read("FireSalts.Vfx.fire-salts-" + Names[i] + ".png", 512 * 1024);
                // Requires the PNG signature and a header reporting a 256 by 256 image with 8-bit
                // depth and color type 6 (RGBA), read from offsets 16 to 25.
                if (png.Length < 26 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71 ||
                    BigInt(png, 16) != 256 || BigInt(png, 20) != 256 || png[24] != 8 || png[25] != 6)
                    throw new InvalidDataException("Unexpected particle PNG format");
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "FireSalts_Original_" + Names[i],
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // Stored before decoding so Dispose also destroys it if LoadImage fails.
                textures[i] = texture;
                // LoadImage replaces the 2 by 2 placeholder size with the decoded size; the true
                // argument frees the CPU-side copy after upload.
                if (!ImageConversion.LoadImage(texture, png, true))
                    throw new InvalidDataException("Particle PNG decode failed");
                var material = new Material(nativeParticle)
                {
                    name = "FireSalts_Original_" + Names[i],
                    mainTexture = texture
                };
                // Tint, colour and emission are set to white where the shader has them, so the
                // texture's own colours show unchanged.
                foreach (string property in new[] { "_TintColor", "_Color", "_EmissionColor" })
                    if (material.HasProperty(property)) material.SetColor(property, Color.white);
                Materials[i] = material;
            }

            byte[] wav = Read("FireSalts.Audio.embedded-reaction.wav", 3000000);
            using (var ms = new MemoryStream(wav))
            using (var r = new BinaryReader(ms))
            {
                // Only a canonical 44-byte header is accepted: a RIFF size equal to the file
                // length minus 8, a 16-byte fmt chunk, PCM format, one channel, the timeline's
                // sample rate, block align 2 and 16 bits, with the data chunk straight after.
                if (Tag(r) != "RIFF" || r.ReadInt32() != wav.Length - 8 || Tag(r) != "WAVE" ||
                    Tag(r) != "fmt " || r.ReadInt32() != 16 || r.ReadInt16() != 1 || r.ReadInt16() != 1 ||
                    r.ReadInt32() != ReactionTimeline.SampleRate || r.ReadInt32() != 88200 || r.ReadInt16() != 2 ||
                    r.ReadInt16() != 16 || Tag(r) != "data") throw new InvalidDataException("Unexpected embedded PCM format");
                int bytes = r.ReadInt32();
                const int expectedSamples = ReactionTimeline.SampleRate * Rules.DurationSeconds;
                // The data must hold exactly DurationSeconds of two-byte samples, with nothing
                // after it.
                if (bytes != expectedSamples * 2 || wav.Length != 44 + bytes) throw new InvalidDataException("Audio duration/size mismatch");
                var samples = new float[expectedSamples];
                // Signed 16-bit values divided by 32768 land between -1 and just under 1; for
                // example, -32768 becomes -1 and 16384 becomes 0.5.
                for (int i = 0; i < expectedSamples; i++) samples[i] = r.ReadInt16() / 32768f;
                Reaction = AudioClip.Create("FireSalts_LicensedReactionSync", expectedSamples, 1, ReactionTimeline.SampleRate, false);
                if (!Reaction.SetData(samples, 0)) throw new InvalidDataException("Audio sample upload failed");
            }
            Ready = true;
            Plugin.Log("Loaded four approved original particle textures and licensed 30-second audio sync; 1.25-second ignition opening.");
        }
        catch (Exception e)
        {
            Dispose();
            // Dispose clears the flag, so it is set again here to stop repeated attempts after a
            // failure.
            attempted = true;
            Plugin.Warn("Decorative assets unavailable: " + e.Message);
        }
        return Ready;
    }

    private static string Tag(BinaryReader reader) => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
    /// <summary>
    /// Reads four bytes as a big-endian integer, the byte order PNG uses; for example, bytes
    /// 0,0,1,0 give 256.
    /// </summary>
    private static int BigInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

    private static byte[] Read(string name, int maximum)
    {
        using var stream = typeof(EffectAssets).Assembly.GetManifestResourceStream(name);
        // Resources shorter than 24 bytes or longer than the caller's limit are rejected before
        // being copied into memory.
        if (stream == null || stream.Length < 24 || stream.Length > maximum)
            throw new InvalidDataException("Missing/bounded resource " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static void Dispose()
    {
        for (int i = 0; i < Materials.Length; i++)
        {
            if (Materials[i] != null) UnityEngine.Object.Destroy(Materials[i]!);
            Materials[i] = null;
            if (textures[i] != null) UnityEngine.Object.Destroy(textures[i]!);
            textures[i] = null;
        }
        if (Reaction != null) UnityEngine.Object.Destroy(Reaction);
        Reaction = null;
        Ready = false;
        attempted = false;
    }
}

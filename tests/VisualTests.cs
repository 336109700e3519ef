/*
 * Checks how salted fires are tinted and restored. A salted fire's flames, sparks and light take
 * the salt's colour while smoke keeps its own, and the exact original look returns when the
 * salting ends, when visuals are switched off or when the plug-in is disabled. Only the eight
 * nearest salted fires within 32 m are tinted. Palettes vary over time, accent bursts follow the
 * reaction timeline's cues, and the audio plays only near the fire and with sound on.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FireSalts.Tests;

public class VisualTests : WorldTest
{
    private static readonly Color Moonviolet = new(.6f, .26f, 1);

    /// <summary>
    /// The fire's single light, found even when inactive.
    /// </summary>
    private static Light LightOf(string fire) => Fire(fire).m_enabledObject.GetComponentsInChildren<Light>(true).Single();

    /// <summary>What a fire's tint changes: each system's start colour, lifetime gradient and property block, and the light.</summary>
    private static object[] Look(Fireplace fire) => fire.m_enabledObject.GetComponentsInChildren<ParticleSystem>(true)
        .Select(s =>
        {
            // Each system is boxed as a tuple, so two looks compare element by element, light
            // colour last.
            var block = new MaterialPropertyBlock();
            s.GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block);
            return (object)(s.main.startColor.color, s.colorOverLifetime.color.gradient, s.colorOverLifetime.enabled, block.GetColor("_TintColor"));
        })
        .Append(fire.m_enabledObject.GetComponentsInChildren<Light>(true).Single().color).ToArray();

    [Fact]
    public void ASaltedFireIsRecolouredAndRestoredExactly()
    {
        var original = Look(Fire("fire_pit"));
        var systems = Fire("fire_pit").m_enabledObject.GetComponentsInChildren<ParticleSystem>(true);
        UseOn("fire_pit", "Moonviolet");
        World.Run(.2f);
        // After 0.2 s the flames, sparks and light all take Moonviolet, while the gradient's first
        // key and the tint block go white.
        Assert.Equal((Moonviolet, Moonviolet, Moonviolet), (systems[0].main.startColor.color, systems[1].main.startColor.color, LightOf("fire_pit").color));
        Assert.Equal(new Color(1, 1, 1), systems[0].colorOverLifetime.color.gradient.colorKeys[0].color);
        var block = new MaterialPropertyBlock();
        systems[0].GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block);
        Assert.Equal(new Color(1, 1, 1), block.GetColor("_TintColor"));
        // Smoke keeps its own colour.
        Assert.Equal(new Color(1, .5f, .1f), systems[2].main.startColor.color);

        // By 30.2 s the salting has ended and every value is back exactly as before.
        World.Run(30);
        Assert.Equal(original, Look(Fire("fire_pit")));

        UseOn("fire_pit", "Moonviolet");
        World.Run(.2f);
        // Switching visuals off restores the look within 0.2 s while the salt is still active.
        Plugin.Visuals.Value = false;
        World.Run(.2f);
        Assert.Equal(original, Look(Fire("fire_pit")));
    }

    [Fact]
    public void OnlyTheEightNearestSaltedFiresWithin32MetresAreTinted()
    {
        var prefab = ZNetScene.instance.GetPrefab("fire_pit");
        // Ten pits at 3 to 27 m and at 35 m from the player at x = 100, all given salt 3; the
        // first eight are tinted, the ninth at 27 m is past the limit of eight, and the tenth is
        // beyond 32 m.
        var fires = new[] { 3, 6, 9, 12, 15, 18, 21, 24, 27, 35 }
            .Select(d => UnityEngine.Object.Instantiate(prefab, new Vector3(100 + d, 0, 0), Quaternion.identity).GetComponent<Fireplace>()).ToArray();
        var original = Look(fires[0]);
        Player.transform.position = new Vector3(100, 0, 0);
        foreach (var fire in fires) Zdo(fire).Set(Rules.StateKey, Rules.Pack(3, Plugin.Now));
        World.Run(.2f);
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i < 8), fires.Select(f => !Look(f).SequenceEqual(original)));
    }

    [Fact]
    public void PalettesChangeOverTimeAndCinderblendsSparksDiffer()
    {
        var aurora = Salts.Get(7);
        var prismatic = Salts.Get(8);
        var cinderblend = Salts.Get(9);
        // Aurora's flame moves between 0 and 7 yet matches at 1 and 19; Cinderblend's flame stays
        // its colour, its five sparks differ, and index -1 wraps to 4.
        Assert.NotEqual(aurora.Flame(0), aurora.Flame(7));
        Assert.NotEqual(prismatic.Flame(0), prismatic.Flame(6));
        Assert.Equal(aurora.Flame(1), aurora.Flame(19));
        Assert.Equal(cinderblend.Color, cinderblend.Flame(12));
        Assert.Equal(5, Enumerable.Range(0, 5).Select(i => cinderblend.Spark(3, i)).Distinct().Count());
        Assert.Equal(cinderblend.Spark(0, 4), cinderblend.Spark(0, -1));

        UseOn("hearth", "Prismatic");
        World.Run(1);
        // Prismatic's light changes between the first and fourth second.
        var first = LightOf("hearth").color;
        World.Run(3);
        Assert.NotEqual(first, LightOf("hearth").color);
    }

    [Fact]
    public void AccentsBurstOnTheTimelinesCuesAndPlayTheAudioNearby()
    {
        Plugin.Volume.Value = .5f;
        UseOn("fire_pit", "Seaglass");
        World.Run(.4f);
        // By 0.4 s the shared effect assets exist: 256-pixel textures and a reaction clip of
        // 1,323,000 samples.
        Assert.True(EffectAssets.Ready);
        Assert.All(EffectAssets.Materials, m => Assert.Equal(256, m.mainTexture.width));
        Assert.Equal(1_323_000, EffectAssets.Reaction.samples);
        var accents = Runtime("fire_pit").Visual.Accents;
        var flare = Fire("fire_pit").GetComponentsInChildren<ParticleSystem>().Single(s => s.name == "FireSalts_ignition-flare");
        var sound = Fire("fire_pit").GetComponentsInChildren<AudioSource>().Single();
        // Ignition gives one burst, one flare particle and audio at the set volume 0.5.
        Assert.Equal((1, 1, true, .5f), (accents.Bursts, flare.particleCount, accents.AudioPlaying, sound.volume));

        World.Run(5);
        // After 5 s the bursts counted equal the next cue after the audio's phase, and the flare's
        // particles are gone.
        Assert.Equal(ReactionTimeline.NextAfter(accents.AudioPhase), accents.Bursts);
        Assert.Equal((1, 0), (accents.LastCue > 0 ? 1 : 0, flare.particleCount));

        // At 13 m the audio stops; at 11 m it stays off while Sound is off and resumes when Sound
        // is switched on.
        Player.transform.position = new Vector3(0, 0, 13);
        World.Run(.2f);
        Assert.False(accents.AudioPlaying);
        Player.transform.position = new Vector3(0, 0, 11);
        Plugin.Sound.Value = false;
        World.Run(.2f);
        Assert.False(accents.AudioPlaying);
        Plugin.Sound.Value = true;
        World.Run(.2f);
        Assert.True(accents.AudioPlaying);
    }

    [Fact]
    public void ACursorCatchesUpWithOnlyTheLatestRecentCue()
    {
        var cursor = new TimelineCursor(0, true);
        // From 0, taking at 5.25 reports only the latest cue passed, 4, and 5.3 adds none; a
        // cursor made at a cue's time reports it only when its flag is true.
        Assert.True(cursor.Take(5.25, out int cue));
        Assert.Equal(4, cue);
        Assert.False(cursor.Take(5.3, out _));
        Assert.True(new TimelineCursor(.3, true).Take(.3, out cue));
        Assert.Equal(0, cue);
        Assert.False(new TimelineCursor(.3, false).Take(.3, out _));
    }

    [Fact]
    public void DisablingThePluginRestoresEveryTintedFire()
    {
        var original = new[] { Look(Fire("fire_pit")), Look(Fire("hearth")) };
        UseOn("fire_pit", "Moonviolet");
        UseOn("hearth", "Aurora");
        World.Run(.2f);
        Assert.NotEqual(original, new[] { Look(Fire("fire_pit")), Look(Fire("hearth")) });
        // Disabling restores both fires at once, with no frame run.
        Plugin.enabled = false;
        Assert.Equal(original, new[] { Look(Fire("fire_pit")), Look(Fire("hearth")) });
    }
}

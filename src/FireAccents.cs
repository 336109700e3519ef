/*
 * Adds short-lived particle bursts and a positioned reaction sound to a fire while a salt effect
 * runs. The constructor builds a hidden child object with one particle system per effect asset and
 * one audio source, then shows it. Each Tick keeps the sound near the effect's age and asks the
 * timeline cursor whether a cue is due. When a cue is due, Emit sends sparks, glow and an ignition
 * flash through EmitOne, which enforces particle limits. Dispose stops everything and destroys the
 * child object.
 */
using System;
using UnityEngine;

namespace FireSalts
{
    internal sealed class FireAccents : IDisposable
    {
        private readonly FireRuntime fire;
        private readonly ParticleSystem[] systems = new ParticleSystem[EffectAssets.Names.Length];
        private readonly GameObject root;
        private readonly AudioSource sound;
        /// <summary>
        /// True when the effect is under half a second old, so the sound may start before the intro
        /// ends.
        /// </summary>
        private readonly bool fresh;
        private readonly TimelineCursor cursor;
        private double nextSyncCheck;
        /// <summary>
        /// These three fields let Tick tell a clip that reached its end from one that was stopped.
        /// Once audioEnded is set, the sound is not restarted.
        /// </summary>
        private bool audioEnded, wasPlaying; private double lastAudioPhase;
        internal int Bursts, AudioCues;
        internal int AudioStarts;
        internal int LastCue = -1;
        internal double LastCuePhase, LastCueError;
        /// <summary>
        /// Sums live particles across all systems, skipping empty slots. EmitOne checks this total
        /// against the global limit.
        /// </summary>
        internal int ParticleCount { get { int n = 0; foreach (ParticleSystem s in systems) if (s != null) n += s.particleCount; return n; } }
        internal bool AudioPlaying { get { return sound != null && sound.isPlaying; } }
        /// <summary>
        /// Converts the playback position from samples to seconds, so it can be compared with the
        /// effect's age.
        /// </summary>
        internal double AudioPhase { get { return sound != null ? sound.timeSamples / (double)ReactionTimeline.SampleRate : 0.0; } }

        internal FireAccents(FireRuntime fire, double age)
        {
            this.fire = fire; fresh = age < 0.5; cursor = new TimelineCursor(age, fresh);
            // If assets fail to load, root and sound stay null. Tick then returns at once and
            // Dispose does nothing.
            if (!EffectAssets.Load()) return;
            root = new GameObject("FireSalts_DecorativeAccents"); root.transform.SetParent(fire.transform, false);
            root.transform.localPosition = Vector3.up * (fire.Prefab == "bonfire" ? 3.2f : fire.Prefab == "hearth" ? 0.95f : 0.4f);
            // Kept inactive while children and components are set up, and activated only once
            // setup is complete.
            root.SetActive(false);
            // Per-role particle limits, indexed in step with systems: sparks, secondary sparks,
            // glow and ignition flash.
            int[] capacity = { 12, 8, 2, 2 };
            for (int i = 0; i < systems.Length; i++)
            {
                GameObject child = new GameObject("FireSalts_" + EffectAssets.Names[i]); child.transform.SetParent(root.transform, false);
                ParticleSystem system = child.AddComponent<ParticleSystem>(); systems[i] = system;
                var main = system.main; main.playOnAwake = false; main.loop = true; main.duration = Rules.DurationSeconds; main.maxParticles = capacity[i];
                main.startLifetime = 1.0f; main.startSpeed = 0f; main.startSize = 0.10f; main.gravityModifier = i < 2 ? 0.18f : 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // Emission is off, so particles appear only through explicit Emit calls from a
                // cue.
                var emission = system.emission; emission.enabled = false; var shape = system.shape; shape.enabled = false; var co = system.collision; co.enabled = false;
                var sub = system.subEmitters; sub.enabled = false; var lights = system.lights; lights.enabled = false;
                var color = system.colorOverLifetime; color.enabled = true; Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) });
                color.color = g; var renderer = child.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.sharedMaterial = EffectAssets.Materials[i];
            }
            sound = root.AddComponent<AudioSource>(); sound.playOnAwake = false; sound.loop = false; sound.spatialBlend = 1f;
            sound.clip = EffectAssets.Reaction; sound.minDistance = 1f; sound.maxDistance = 12f;
            sound.rolloffMode = AudioRolloffMode.Linear; sound.dopplerLevel = 0f; sound.priority = 180;
            // Uses the mixer group of the first audio source on the fire that has one, so the
            // sound follows the same mixer routing as the fire.
            foreach (AudioSource native in fire.Fire.GetComponentsInChildren<AudioSource>(true)) if (native != sound && native.outputAudioMixerGroup != null) { sound.outputAudioMixerGroup = native.outputAudioMixerGroup; break; }
            root.SetActive(true);
            foreach (ParticleSystem system in systems) system.Play(false);
        }

        internal void Tick(Salt salt, double age)
        {
            if (root == null || age < 0 || age >= Rules.DurationSeconds) return;
            // 144 is 12 squared, matching the sound's maxDistance of 12. Outside that radius, or
            // with sound disabled, the sound is stopped.
            bool inRange = Plugin.Instance.Sound.Value && Player.m_localPlayer != null && (Player.m_localPlayer.transform.position - fire.Center).sqrMagnitude <= 144f && (fresh || age >= ReactionTimeline.IntroSeconds);
            sound.volume = Plugin.Instance.Volume.Value;
            if (!inRange)
            {
                if (sound.isPlaying) sound.Stop();
                wasPlaying = false;
            }
            else if (!AudioListener.pause)
            {
                // A clip that was playing last tick at phase 29.75 or later and has now stopped is
                // treated as finished.
                if (!sound.isPlaying && wasPlaying && lastAudioPhase >= 29.75) audioEnded = true;
                if (!sound.isPlaying && !audioEnded && age < 29.75)
                {
                    // Seeks to the effect's age, clamped to the last sample, so a late start joins
                    // mid-clip.
                    sound.timeSamples = Math.Min(sound.clip.samples - 1, (int)(age * ReactionTimeline.SampleRate));
                    sound.Play(); AudioStarts++; nextSyncCheck = age + 1.0;
                }
                else if (age >= nextSyncCheck)
                {
                    nextSyncCheck = age + 1.0;
                    // Resyncs at most once per second when drift exceeds 0.25 s. For example, a
                    // phase of 10.4 at age 10.0 gives 0.4, so it seeks.
                    if (Math.Abs(AudioPhase - age) > 0.25) sound.timeSamples = Math.Min(sound.clip.samples - 1, (int)(age * ReactionTimeline.SampleRate));
                }
            }
            wasPlaying = sound.isPlaying; if (wasPlaying) lastAudioPhase = AudioPhase;
            // While the sound plays, cues follow the audio position, keeping bursts aligned with
            // what is heard. Otherwise they follow age.
            double effective = sound.isPlaying ? AudioPhase : age; int index;
            if (!cursor.Take(effective, out index)) return;
            // LastCueError records how far the effective time was past the cue's scheduled time.
            LastCue = index; LastCuePhase = effective; LastCueError = effective - ReactionTimeline.Times[index]; if (sound.isPlaying) AudioCues++;
            Emit(salt, age, index, ReactionTimeline.Strengths[index]); Bursts++;
        }

        private void Emit(Salt salt, double age, int cue, float strength)
        {
            float s = fire.Prefab == "bonfire" ? 1.35f : 1f; Color flame = salt.Flame(age);
            // Strength 1 gives 3 + 3 = 6 sparks, and strength 0 gives 3.
            int lightCount = 3 + Mathf.RoundToInt(strength * 3f);
            for (int i = 0; i < lightCount; i++)
            {
                // The angles step by 73° per cue and 137° per spark, giving a fixed spread that
                // differs from cue to cue.
                float angle = (cue * 73 + i * 137) * Mathf.Deg2Rad;
                Vector3 v = new Vector3(Mathf.Cos(angle) * (1.2f + (i % 2) * 0.3f), 2.3f + (i % 3) * 0.3f, Mathf.Sin(angle) * (1.2f + (i % 2) * 0.3f)) * s;
                Vector3 lv = Camera.main != null ? Camera.main.transform.InverseTransformDirection(v) : v;
                // Turns each billboard to match the direction its velocity has on screen, using
                // camera space when a main camera exists.
                float rot = -Mathf.Atan2(lv.y, lv.x) * Mathf.Rad2Deg;
                EmitOne(0, v, salt.Spark(age, cue * 7 + i), 0.8f, 0.32f * s, rot);
            }
            for (int i = 0; i < 2; i++)
            {
                float angle = (cue * 97 + i * 181) * Mathf.Deg2Rad;
                EmitOne(1, new Vector3(Mathf.Cos(angle) * 0.7f, 1.8f + i * 0.3f, Mathf.Sin(angle) * 0.7f), salt.Spark(age, cue * 7 + lightCount + i), 1.4f, 0.13f * s, cue * 47 + i * 93);
            }
            Color glow = flame; glow.a = 0.24f; EmitOne(2, Vector3.up * 0.15f, glow, 0.28f, 0.55f * s, 0f);
            // The ignition flash is emitted only for the first cue.
            if (cue == 0) { Color ignition = flame; ignition.a = 0.8f; EmitOne(3, Vector3.up * 0.5f, ignition, 0.6f, 1.0f * s, 17f); }
        }
        private void EmitOne(int role, Vector3 velocity, Color color, float life, float size, float rotation)
        {
            // Emission is skipped when this role's system is full or the total across all systems
            // has reached Rules.MaxExtraParticles.
            ParticleSystem system = systems[role]; if (system.particleCount >= system.main.maxParticles || ParticleCount >= Rules.MaxExtraParticles) return;
            system.Emit(new ParticleSystem.EmitParams
            {
                position = root.transform.position, velocity = velocity, startColor = color, startLifetime = life, startSize = size, rotation = rotation
            }, 1);
        }
        public void Dispose()
        {
            if (sound != null) sound.Stop();
            // Stops and clears existing particles rather than letting them fade out.
            foreach (ParticleSystem s in systems) if (s != null) s.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        }
    }
}

// Stand-in for the Unity engine's particle systems: modules keep what was set and read it back;
// Emit adds particles, up to maxParticles, that live for their start lifetime.
using System.Collections.Generic;

namespace UnityEngine;

public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
public enum GradientMode { Blend, Fixed }
public enum ParticleSystemSimulationSpace { Local, World }
public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
public enum ParticleSystemRenderMode { Billboard, Stretch }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public struct GradientColorKey
{
    public Color color; public float time;
    public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public sealed class Gradient
{
    private GradientColorKey[] colors = { new(Color.white, 0), new(Color.white, 1) };
    private GradientAlphaKey[] alphas = { new(1, 0), new(1, 1) };
    public GradientMode mode { get; set; }
    public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
    public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        colors = (GradientColorKey[])colorKeys.Clone();
        alphas = (GradientAlphaKey[])alphaKeys.Clone();
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
}

public sealed class ParticleSystem : Component
{
    private bool playOnAwake = true, loop = true, playing;
    private float duration = 5;
    private int maxParticles = 1000;
    private MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, gravityModifier = 0;
    private MinMaxGradient startColor = Color.white, lifetimeColor = Color.white;
    private ParticleSystemSimulationSpace simulationSpace;
    private ParticleSystemCullingMode cullingMode;
    // Enabled flags of emission, shape, collision, sub-emitters, lights and colour over lifetime.
    private bool[] modules = { true, true, false, false, false, false };
    private List<double> deaths = new();

    public MainModule main => new(this);
    public Module emission => new(this, 0);
    public Module shape => new(this, 1);
    public Module collision => new(this, 2);
    public Module subEmitters => new(this, 3);
    public Module lights => new(this, 4);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public bool isPlaying => playing;

    public int particleCount
    {
        get { deaths.RemoveAll(t => t <= Time.timeAsDouble); return deaths.Count; }
    }

    /// <summary>
    /// Only the lifetime is taken from emit in this stub, and a value of zero or less means the
    /// main module's constant. Position, velocity, colour, size and rotation are ignored, whereas
    /// Unity applies the ones that were set to the new particles.
    /// </summary>
    public void Emit(EmitParams emit, int count)
    {
        for (int i = 0; i < count && particleCount < maxParticles; i++)
            deaths.Add(Time.timeAsDouble + (emit.startLifetime > 0 ? emit.startLifetime : startLifetime.constant));
    }

    /// <summary>
    /// Play only sets the flag in this stub: withChildren is ignored, and no particles are emitted
    /// over time. Unity also plays child systems and emits at the emission rate while playing. Nor
    /// does playOnAwake start a system here.
    /// </summary>
    public void Play(bool withChildren = true) => playing = true;

    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        playing = false;
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) deaths.Clear();
    }

    internal override void OnCloned() { modules = (bool[])modules.Clone(); deaths = new List<double>(); }

    public struct MinMaxCurve
    {
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient, gradientMin, gradientMax;
        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }

    public struct EmitParams
    {
        public Vector3 position, velocity;
        public Color startColor;
        public float startLifetime, startSize, rotation;
    }

    public struct MainModule
    {
        private readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) { s = system; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public bool loop { get => s.loop; set => s.loop = value; }
        public float duration { get => s.duration; set => s.duration = value; }
        public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
    }

    /// <summary>A module with only its enabled flag: emission, shape, collision, sub-emitters, lights.</summary>
    public struct Module
    {
        private readonly ParticleSystem s; private readonly int index;
        internal Module(ParticleSystem system, int index) { s = system; this.index = index; }
        public bool enabled { get => s.modules[index]; set => s.modules[index] = value; }
    }

    public struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.modules[5]; set => s.modules[5] = value; }
        public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
    }
}

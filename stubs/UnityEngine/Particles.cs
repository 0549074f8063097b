// Stand-in for the Unity engine (UnityEngine particle system, Gradient, UnityEngine.Rendering.ShadowCastingMode).
// Keeps the settings and the play state only; no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0 }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemNoiseQuality { Low = 0, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            /// <summary>
            /// The flag is only stored: a new system does not start emitting, unlike Unity, so Play
            /// must be called first.
            /// </summary>
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = new MinMaxCurve(10f);
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = new MinMaxCurve(1f);
            public float frequency { get; set; } = 0.5f;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        private float emitStart, emitStop;
        private bool cleared = true;

        private bool isEmitting;

        /// <summary>Live particles by count only: emission rate times time emitted, capped; after a stop they live out
        /// the longest start lifetime, then none are left.</summary>
        public int particleCount
        {
            get
            {
                if (cleared) return 0;
                float life = main.startLifetime.constantMax;
                float end = isEmitting ? Time.time : emitStop;
                if (Time.time - end >= life) return 0;
                float alive = Math.Min(end - emitStart, life);
                return (int)Math.Min(main.maxParticles, Math.Ceiling(emission.rateOverTime.constantMax * alive));
            }
        }

        /// <summary>
        /// withChildren is ignored here, as it is in Stop: child systems are neither played nor
        /// stopped, while Unity applies the call to them when it is true.
        /// </summary>
        public void Play(bool withChildren)
        {
            if (!isEmitting) emitStart = Time.time;
            isEmitting = true;
            cleared = false;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (isEmitting) emitStop = Time.time;
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }

        public void Clear() => cleared = true;
    }

    public class ParticleSystemRenderer : Component
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

// Stands in for Unity's rendering, light, audio and particle types. They hold what is set on them;
// nothing is drawn or played, but an AudioSource counts as playing for its clip's length.
using System;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new Shader in this stub, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }
    }

    public class Renderer : Component
    {
        Material own;
        public Material sharedMaterial { get; set; }
        public Material material
        {
            get => own ??= sharedMaterial != null ? new Material(sharedMaterial) : null;
            set => own = value;
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Linear }

    public class AudioSource : Behaviour
    {
        float playedAt = float.NaN;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// This flag is only stored: nothing in this stub starts playback on Awake, unlike Unity,
        /// which plays the clip when an enabled source with this set awakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play() => playedAt = Time.time;
        public void Stop() => playedAt = float.NaN;

        /// <summary>Plays for the clip's length (forever when looping).</summary>
        public bool isPlaying => !float.IsNaN(playedAt) && clip != null
            && (loop || Time.time - playedAt < clip.length / Math.Max(0.01f, pitch));
    }

    public class Gradient
    {
        /// <summary>
        /// The keys are discarded in this stub; Unity keeps them on the gradient for evaluation.
        /// </summary>
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { }
    }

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

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemShapeType { Sphere }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        bool emitting;
        public bool isEmitting => emitting;
        public void Play() => emitting = true;
        /// <summary>
        /// Both arguments are ignored in this stub; Unity also stops child systems when
        /// withChildren is true, and with StopEmittingAndClear it removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => emitting = false;

        // Unity adds the renderer together with the system.
        internal override void Added() => gameObject.AddComponent<ParticleSystemRenderer>();

        readonly Settings settings = new();
        public MainModule main => new(settings);
        public EmissionModule emission => new(settings);
        public ShapeModule shape => new(settings);
        public ColorOverLifetimeModule colorOverLifetime => new(settings);

        sealed class Settings
        {
            public MinMaxCurve lifetime, speed, size, rate;
            public MinMaxGradient color, fade;
            public ParticleSystemSimulationSpace space;
            public int max;
            public float gravity, radius;
            public ParticleSystemShapeType shapeType;
            public bool fadeOn;
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(object s) { this.s = (Settings)s; }
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value; }
            public MinMaxCurve startSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxCurve startSize { get => s.size; set => s.size = value; }
            public MinMaxGradient startColor { get => s.color; set => s.color = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public int maxParticles { get => s.max; set => s.max = value; }
            /// <summary>
            /// Only constantMax is kept, so reading it back gives a constant curve in this stub;
            /// Unity stores the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constantMax; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(object s) { this.s = (Settings)s; }
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value; }
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(object s) { this.s = (Settings)s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(object s) { this.s = (Settings)s; }
            public bool enabled { get => s.fadeOn; set => s.fadeOn = value; }
            public MinMaxGradient color { get => s.fade; set => s.fade = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new() { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new() { gradient = g };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}

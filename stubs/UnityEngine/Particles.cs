// Stand-in for the Unity engine (UnityEngine): particle systems and gradients. The modules' values
// are kept in the system and read back; no particles are simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemForceFieldShape { Sphere }
    public enum ParticleSystemCurveMode { Constant, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The modules' values, defaults as the engine's.
        MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f;
        MinMaxGradient m_startColor = Color.white;
        ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        int m_maxParticles = 1000;
        bool m_emission = true;
        MinMaxCurve m_rateOverTime = 10f;
        ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        float m_angle = 25f, m_radius = 1f;
        Vector3 m_shapePosition, m_shapeRotation, m_shapeScale = Vector3.one;
        bool m_colorOverLifetime;
        MinMaxGradient m_lifetimeColor = new Gradient();
        bool m_velocity;
        ParticleSystemSimulationSpace m_velocitySpace;
        MinMaxCurve m_vx, m_vy, m_vz;
        [NonSerialized] bool m_playing, m_woke;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// In this stub isPlaying never turns false, because there is no Stop and nothing is
        /// simulated; in Unity it turns false once the system is stopped or a non-looping system
        /// has finished.
        /// </summary>
        public bool isPlaying => m_playing;
        public void Play(bool withChildren = true)
        {
            foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.m_playing = true;
        }

        // Plays when first active (play on awake).
        internal override void Sync()
        {
            // This stub always starts the system the first time it is active, since it has no
            // playOnAwake switch; Unity does this only when main.playOnAwake is true.
            if (m_woke || !gameObject.activeInHierarchy) return;
            m_woke = m_playing = true;
        }

        // In the engine the modules are structs over the system: a copy still sets the system.
        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public MinMaxCurve startLifetime { get => p.m_startLifetime; set => p.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.m_startSpeed; set => p.m_startSpeed = value; }
            public MinMaxCurve startSize { get => p.m_startSize; set => p.m_startSize = value; }
            public MinMaxGradient startColor { get => p.m_startColor; set => p.m_startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => p.m_scalingMode; set => p.m_scalingMode = value; }
            public int maxParticles { get => p.m_maxParticles; set => p.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.m_emission; set => p.m_emission = value; }
            public MinMaxCurve rateOverTime { get => p.m_rateOverTime; set => p.m_rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public ParticleSystemShapeType shapeType { get => p.m_shapeType; set => p.m_shapeType = value; }
            public float angle { get => p.m_angle; set => p.m_angle = value; }
            public float radius { get => p.m_radius; set => p.m_radius = value; }
            public Vector3 position { get => p.m_shapePosition; set => p.m_shapePosition = value; }
            public Vector3 rotation { get => p.m_shapeRotation; set => p.m_shapeRotation = value; }
            public Vector3 scale { get => p.m_shapeScale; set => p.m_shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.m_colorOverLifetime; set => p.m_colorOverLifetime = value; }
            public MinMaxGradient color { get => p.m_lifetimeColor; set => p.m_lifetimeColor = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.m_velocity; set => p.m_velocity = value; }
            public ParticleSystemSimulationSpace space { get => p.m_velocitySpace; set => p.m_velocitySpace = value; }
            public MinMaxCurve x { get => p.m_vx; set => p.m_vx = value; }
            public MinMaxCurve y { get => p.m_vy; set => p.m_vy = value; }
            public MinMaxCurve z { get => p.m_vz; set => p.m_vz = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float lengthScale = 2f, velocityScale;
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape = ParticleSystemForceFieldShape.Sphere;
        public float startRange, endRange = 1f;
        public ParticleSystem.MinMaxCurve gravity, gravityFocus;
    }
}

// Stand-in for the host engine (Unity): particle systems that hold their settings and keep the particles they
// emit alive for their lifetime (moving under speed and gravity); gradients. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmitting = 1 }
    public enum ParticleSystemNoiseQuality { Medium = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component, IActivation
    {
        /// <summary>A value that is a constant, a random pick between two constants, or a curve times a multiplier.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            [SerializeField] internal bool two;
            [SerializeField] internal float curveMultiplier;
            [SerializeField] internal AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { two = true; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve(f);
            /// <summary>The value at normalized time t; lerp picks between the two constants.</summary>
            internal float Evaluate(float t, float lerp) => curve != null ? curveMultiplier * curve.Evaluate(t) : two ? Mathf.Lerp(constantMin, constantMax, lerp) : constantMax;
        }

        /// <summary>A colour, a random pick between two colours, or a gradient over time.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            [SerializeField] internal Color colorMin;
            [SerializeField] internal bool two;
            public MinMaxGradient(Color color) : this() { this.color = colorMin = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; color = max; two = true; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; color = Color.white; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            internal Color Evaluate(float t, float lerp) => gradient != null ? gradient.Evaluate(t) : two ? Color.Lerp(colorMin, color, lerp) : color;
        }

        [Serializable]
        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }
        [Serializable]
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, radiusThickness = 1f;
            public Vector3 position, rotation, scale = Vector3.one;
        }
        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalY, radial;
        }
        [Serializable]
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen; }
        [Serializable]
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable]
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable]
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
        [Serializable]
        public class NoiseModule
        {
            public bool enabled, separateAxes;
            public MinMaxCurve strength = 1f, strengthX = 1f, strengthY = 1f, strengthZ = 1f, scrollSpeed;
            public float frequency = 0.5f;
            public ParticleSystemNoiseQuality quality;
        }
        [Serializable]
        public class TrailModule
        {
            public bool enabled, dieWithParticles = true, inheritParticleColor = true;
            public MinMaxCurve lifetime = 1f, widthOverTrail = 1f;
            public float minVertexDistance = 0.2f;
        }
        [Serializable]
        public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1; public MinMaxCurve frameOverTime; }

        public struct Particle
        {
            public Vector3 position;
            public float remainingLifetime, startLifetime;
            public Color32 startColor;
            internal Vector3 velocity;
            internal float startSize, seed;
            public float GetCurrentSize(ParticleSystem system)
            {
                var so = system.m_SizeOverLifetime;
                float age = startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 0f;
                return so.enabled ? startSize * so.size.Evaluate(age, seed) : startSize;
            }
        }

        public struct EmitParams
        {
            internal Vector3? pos, vel;
            internal Color32? color;
            public bool applyShapeToPosition;
            public Vector3 position { get => pos ?? default; set => pos = value; }
            public Vector3 velocity { get => vel ?? default; set => vel = value; }
            public Color32 startColor { get => color ?? default; set => color = value; }
        }

        [SerializeField] internal MainModule m_Main = new MainModule();
        [SerializeField] internal EmissionModule m_Emission = new EmissionModule();
        [SerializeField] internal ShapeModule m_Shape = new ShapeModule();
        [SerializeField] internal VelocityOverLifetimeModule m_Velocity = new VelocityOverLifetimeModule();
        [SerializeField] internal LimitVelocityOverLifetimeModule m_Limit = new LimitVelocityOverLifetimeModule();
        [SerializeField] internal ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        [SerializeField] internal SizeOverLifetimeModule m_SizeOverLifetime = new SizeOverLifetimeModule();
        [SerializeField] internal RotationOverLifetimeModule m_Rotation = new RotationOverLifetimeModule();
        [SerializeField] internal NoiseModule m_Noise = new NoiseModule();
        [SerializeField] internal TextureSheetAnimationModule m_Sheet = new TextureSheetAnimationModule();
        [SerializeField] internal TrailModule m_Trails = new TrailModule();
        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_Velocity;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_Limit;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_SizeOverLifetime;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rotation;
        public NoiseModule noise => m_Noise;
        public TextureSheetAnimationModule textureSheetAnimation => m_Sheet;
        public TrailModule trails => m_Trails;

        readonly List<Particle> particles = new List<Particle>();
        bool playing, emitting;
        float time, owed;
        static readonly List<ParticleSystem> live = new List<ParticleSystem>();
        static ParticleSystem() { Engine.BeforeLateUpdate += () => { foreach (var p in live.ToList()) if (p) p.Simulate(Time.deltaTime); }; }

        bool awakePending;
        /// <summary>Going live, the system plays on its first frame if playOnAwake is still set then.</summary>
        void IActivation.Activated(bool on)
        {
            if (!on) { live.Remove(this); return; }
            if (!live.Contains(this)) live.Add(this);
            awakePending = true;
        }
        void IActivation.Destroyed() => live.Remove(this);

        public int particleCount => particles.Count;

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (var p in Tree(withChildren))
            {
                if (!p.playing) { p.time = 0f; p.owed = 0f; }
                p.playing = p.emitting = true;
            }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Tree(withChildren)) p.playing = p.emitting = false;
        }
        public void Clear(bool withChildren = true) { foreach (var p in Tree(withChildren)) p.particles.Clear(); }

        public void Emit(int count) { for (int i = 0; i < count; i++) EmitOne(default); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) EmitOne(emitParams); }
        public int GetParticles(Particle[] into)
        {
            int n = Math.Min(into.Length, particles.Count);
            particles.CopyTo(0, into, 0, n);
            return n;
        }
        public void SetParticles(Particle[] from, int size)
        {
            particles.Clear();
            for (int i = 0; i < size; i++) if (from[i].remainingLifetime > 0f) particles.Add(from[i]);
        }

        void EmitOne(EmitParams e)
        {
            if (particles.Count >= m_Main.maxParticles) return;
            float seed = R();
            Shape(out var pos, out var dir);
            bool world = m_Main.simulationSpace == ParticleSystemSimulationSpace.World;
            if (world) { pos = transform.TransformPoint(pos); dir = transform.TransformDirection(dir); }
            // Every start value is read at curve time 0 and with the one seed, so random ranges
            // for lifetime, speed, size and colour move together. Unity reads start curves at the
            // emitter's point in its duration and picks each random value independently.
            float life = m_Main.startLifetime.Evaluate(0f, seed);
            particles.Add(new Particle
            {
                position = e.pos.HasValue ? e.pos.Value + (e.applyShapeToPosition ? pos : Vector3.zero) : pos,
                velocity = e.vel ?? dir * m_Main.startSpeed.Evaluate(0f, seed),
                startLifetime = life, remainingLifetime = life,
                startSize = m_Main.startSize.Evaluate(0f, seed),
                startColor = e.color ?? (Color32)m_Main.startColor.Evaluate(0f, seed),
                seed = seed,
            });
        }
        /// <summary>Particles draw from their own generator, so effects leave the game's random sequence alone.</summary>
        static readonly System.Random rng = new System.Random(1);
        static float R() => (float)rng.NextDouble();

        /// <summary>A birth point and direction in the system's space from the shape module.</summary>
        void Shape(out Vector3 pos, out Vector3 dir)
        {
            var s = m_Shape;
            pos = Vector3.zero; dir = Vector3.forward;
            if (!s.enabled) return;
            float a = 2f * Mathf.PI * R(), r = s.radius * Mathf.Lerp(1f - s.radiusThickness, 1f, R());
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    float z = 2f * R() - 1f, c = Mathf.Sqrt(1f - z * z);
                    dir = new Vector3(c * Mathf.Cos(a), c * Mathf.Sin(a), s.shapeType == ParticleSystemShapeType.Hemisphere ? Math.Abs(z) : z);
                    pos = dir * r;
                    break;
                case ParticleSystemShapeType.Circle:
                    dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    pos = dir * r;
                    break;
                case ParticleSystemShapeType.Box:
                    pos = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f);
                    break;
                default:
                    var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * Mathf.Sqrt(R());
                    pos = d * s.radius;
                    dir = (d * Mathf.Sin(s.angle * Mathf.Deg2Rad) + Vector3.forward * Mathf.Cos(s.angle * Mathf.Deg2Rad)).normalized;
                    break;
            }
            var q = Quaternion.Euler(s.rotation);
            pos = q * Vector3.Scale(pos, s.scale) + s.position;
            dir = q * dir;
        }

        /// <summary>Ages, moves and retires the particles; while playing, emits rateOverTime a second.</summary>
        internal void Simulate(float dt)
        {
            if (awakePending) { awakePending = false; if (m_Main.playOnAwake && !playing) Play(false); }
            // Only gravity acts on live particles in this stub. The velocity, limit, noise,
            // rotation and colour over lifetime modules keep their settings but are never applied,
            // unlike Unity, which applies each enabled module every frame.
            Vector3 g = Physics.gravity;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                p.velocity += g * (m_Main.gravityModifier.Evaluate(0f, p.seed) * dt);
                p.position += p.velocity * dt;
                particles[i] = p;
            }
            if (!playing) return;
            time += dt;
            if (emitting && m_Emission.enabled)
            {
                owed += m_Emission.rateOverTime.Evaluate(m_Main.duration > 0f ? time / m_Main.duration % 1f : 0f, R()) * dt;
                for (; owed >= 1f; owed--) EmitOne(default);
            }
            if (!m_Main.loop && time >= m_Main.duration)
            {
                emitting = false;
                if (particles.Count == 0) playing = false;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public float maxParticleSize = 0.5f, minParticleSize;
        public Material trailMaterial;
    }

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
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys, each blended linearly between the keys around a time.</summary>
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
        public Color Evaluate(float time)
        {
            Color c = Lerp(colorKeys.Select(k => (k.time, k.color)).ToArray(), time);
            c.a = Lerp(alphaKeys.Select(k => (k.time, new Color(0, 0, 0, k.alpha))).ToArray(), time).a;
            return c;
        }
        static Color Lerp((float t, Color v)[] keys, float t)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].t) return Color.Lerp(keys[i - 1].v, keys[i].v, (t - keys[i - 1].t) / Math.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
    }
}

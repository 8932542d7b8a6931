/*
 * Builds and spawns a short-lived networked wind zone and renders it. Build registers the network
 * prefab, and Spawn (server side) fills in the centre and start time before spawning so clients
 * receive them in the first sync. Every enabled instance sits in the static Active list, which
 * Crossing scans to find a live zone along a blade's path. Start attaches GaleLook on every
 * machine, and GaleLook drives all visuals from Age and the synced fed flag.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace HiruzenMod
{
    // Networked world-space zone centred at the cast point. Its age is read from the
    // run clock so every client agrees on it; the server despawns it shortly after
    // its life runs out.
    public sealed class GaleZone : NetworkBehaviour
    {
        /// <summary>
        /// Assigned by Build; Spawn instantiates it, so Build must run first.
        /// </summary>
        public static GameObject Prefab;
        public const float Radius = 7.5f, Life = 1.9f;
        /// <summary>
        /// Holds every enabled zone on this machine, including expired ones not yet destroyed, so
        /// callers filter with Live.
        /// </summary>
        public static readonly List<GaleZone> Active = new List<GaleZone>();
        public Vector3 center;
        public float startTime;
        /// <summary>
        /// Synced to clients; GaleLook switches the rings and disc from pale blue to orange when it
        /// is set.
        /// </summary>
        public bool fed;

        /// <summary>
        /// Falls back to Time.fixedTime with no run; startTime is taken from the same clock in
        /// Spawn, so the difference stays consistent.
        /// </summary>
        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;
        /// <summary>
        /// Live ends at 1.9 s, while the object lasts until 2.2 s, leaving time for the fade-out.
        /// </summary>
        public bool Live => Age < Life;

        public static void Build()
        {
            var go = new GameObject("HiruzenGale");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<GaleZone>();
            Prefab = PrefabAPI.InstantiateClone(go, "HiruzenGale", true);
            DestroyImmediate(go);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        public static void Spawn(CharacterBody owner, Vector3 at)
        {
            // Fields are set before NetworkServer.Spawn so the initial serialization already
            // carries them.
            var go = Instantiate(Prefab, at, Quaternion.identity);
            var zone = go.GetComponent<GaleZone>();
            zone.center = at;
            zone.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            NetworkServer.Spawn(go);
        }

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        /// <summary>
        /// Tests a vertical cylinder: horizontal distance under 7.5 (squared 56.25) and height
        /// between -1.5 and 6 relative to the centre. A point 5 m out and 3 m up gives 25 &lt;
        /// 56.25, so it is inside.
        /// </summary>
        public bool Contains(Vector3 p)
        {
            Vector3 off = p - center;
            float dy = off.y;
            off.y = 0f;
            return dy > -1.5f && dy < 6f && off.sqrMagnitude < Radius * Radius;
        }

        /// <summary>
        /// Samples 11 evenly spaced points from o to o + dir*range inclusive; with a unit dir and
        /// range 20 they are 2 m apart.
        /// </summary>
        public bool Crossed(Vector3 o, Vector3 dir, float range)
        {
            for (int i = 0; i <= 10; i++)
                if (Contains(o + dir * range * i / 10f)) return true;
            return false;
        }

        /// <summary>
        /// Returns the first live match in list order, or null when none crosses.
        /// </summary>
        public static GaleZone Crossing(Vector3 o, Vector3 dir, float range)
        {
            foreach (var z in Active)
                if (z && z.Live && z.Crossed(o, dir, range)) return z;
            return null;
        }

        /// <summary>
        /// Runs on server and clients alike, placing the object at the synced centre and giving
        /// each its visuals.
        /// </summary>
        void Start() { transform.position = center; gameObject.AddComponent<GaleLook>().zone = this; }

        void FixedUpdate()
        {
            // Destroys 0.3 s after Life (2.2 vs 1.9), only on the server.
            if (NetworkServer.active && Age >= 2.2f) NetworkServer.Destroy(gameObject);
        }

        /// <summary>
        /// Writes the full state on every sync and returns true; the order must match
        /// OnDeserialize.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(center);
            w.Write(startTime);
            w.Write(fed);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            center = r.ReadVector3();
            startTime = r.ReadSingle();
            fed = r.ReadBoolean();
        }
    }

    // Visuals for a gale zone: spinning rings of wind streaks, a floor disc and a
    // rising dust whirl.
    public sealed class GaleLook : MonoBehaviour {
        public GaleZone zone;
        Transform discT;
        Material discM;
        ParticleSystem dust;
        static Material streak;
        readonly List<LineRenderer> rings = new List<LineRenderer>();
        void Start()
        {
            // Shared across all zones and created once.
            if (!streak) streak = Fx.Additive(Media.Texture("wind_streak.png"));
            const int kRings = 5;
            for (int k = 0; k < kRings; k++)
            {
                var go = new GameObject("GaleRing" + k);
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = streak;
                lr.useWorldSpace = false;
                lr.positionCount = 24;
                lr.textureMode = LineTextureMode.Stretch;
                // Rings narrow and widen outward: k=0 is width 0.75, radius 3.375, height 0.4; k=4
                // is width 0.43, radius 7.275, height 4.0.
                lr.widthMultiplier = 0.75f - k * 0.08f;
                lr.loop = false;
                float r = GaleZone.Radius * (0.45f + 0.13f * k);
                float y = 0.4f + k * 0.9f;
                for (int j = 0; j < 24; j++)
                {
                    // Each ring is a 243° open arc of 24 points, bobbing 0.25 up and down twice
                    // along its length.
                    float a = (j / 23f) * Mathf.PI * 1.35f;
                    lr.SetPosition(j, new Vector3(Mathf.Cos(a) * r, y + Mathf.Sin(a * 2f) * 0.25f, Mathf.Sin(a) * r));
                }
                rings.Add(lr);
            }

            // Floor decal so it reads as your space.
            var disc = Fx.Quad(transform, Fx.AlphaTex(Media.Texture("air_blade.png")), "GaleDisc");
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            disc.transform.localPosition = Vector3.up * 0.15f;
            disc.transform.localScale = Vector3.one * GaleZone.Radius * 2f;
            discT = disc.transform;
            discM = disc.GetComponent<Renderer>().sharedMaterial;

            // Dust whirl: a ring of smoke rising and orbiting around the zone.
            dust = Fx.Particles(transform, Fx.SmokeMat, new Color(0.85f, 0.88f, 0.8f, 0.45f),
                0.9f, 0.8f, 2f, 60);
            var shape = dust.shape; shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 6f; shape.rotation = new Vector3(-90f, 0f, 0f);
            var vol = dust.velocityOverLifetime; vol.enabled = true;
            vol.orbitalY = new ParticleSystem.MinMaxCurve(3.5f); vol.y = new ParticleSystem.MinMaxCurve(2.5f);
            var em = dust.emission; em.rateOverTime = 40f;
            var main = dust.main; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.Local;
            dust.Play();
        }

        void Update()
        {
            // Removes the visuals once the zone object is gone.
            if (!zone) { Destroy(this); return; }
            float t = zone.Age;
            // Fades in over 0.15 s and out over the last 0.4 s; at t=1.7, (1.9-1.7)/0.4 gives 0.5,
            // and past Life it clamps to 0.
            float env = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((GaleZone.Life - t) / 0.4f);

            // DISTANCE FADE. Ease everything off as the camera closes in on the zone.
            float close = 1f;
            var cam = Fx.Cam();
            if (cam) { var off = cam.transform.position - zone.center; off.y = 0f;
                // Horizontal distance of 2 m or less gives 0.15, 12.5 m or more gives 1; at 7.25
                // m, 5.25/10.5 = 0.5 lerps to 0.575.
                close = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01((off.magnitude - 2f) / 10.5f)); }
            env *= close;

            // rings spin, contra-rotating
            for (int k = 0; k < rings.Count; k++)
            {
                // Ring k spins at 420+90k degrees per second, even rings one way and odd rings the
                // other.
                rings[k].transform.localRotation = Quaternion.Euler(0f, t * (420f + k * 90f) * (k % 2 == 0 ? 1 : -1), 0f);
                Color c = zone.fed ? new Color(1f, 0.6f, 0.25f, env * 0.60f)
                                   : new Color(0.85f, 0.95f, 1f, env * 0.38f);
                rings[k].startColor = rings[k].endColor = c;
            }
            // Emission stops 0.3 s before Life so airborne dust can die out before the fade ends.
            var pem = dust.emission; pem.rateOverTime = t < GaleZone.Life - 0.3f ? 40f : 0f;
            if (discT)
            {
                discT.localRotation = Quaternion.Euler(90f, t * 260f, 0f);
                discM.SetColor("_TintColor", zone.fed ? new Color(1f, 0.6f, 0.3f, env * 0.55f)
                                                      : new Color(0.85f, 0.95f, 1f, env * 0.40f));
            }
        }
    }
}

/*
 * Spawns and runs a networked earth wall that rises from the ground, blocks enemies and enemy
 * projectiles, and crumbles after about 11 seconds. `TrySpawn` places it on the server and fills
 * its synced fields before `NetworkServer.Spawn`. `Start` on every peer then builds the hull-only
 * collider and attaches `WallLook` for visuals. Server-side, `FixedUpdate` runs the timeline:
 * emergence damage, enemy push-out, projectile deletion and, once `Superheat` marks it molten,
 * periodic burning. `WallLook` reads the wall's `Age` and `molten` each frame to animate slabs,
 * crack glow and particles.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static HiruzenMod.Plugin;
namespace HiruzenMod
{
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class EarthWall : NetworkBehaviour
    {
        /// <summary>
        /// Set by `Build`; `TrySpawn` instantiates it, so `Build` must run first.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// `Rise` + `Hold` = 10.3 s, the cutoff used by `Live` and the server effects; crumbling
        /// ends at 11.1 s and the server destroys the wall at 11.3 s.
        /// </summary>
        public const float Sink = 2.5f, Rise = 0.6f, Hold = 9.7f, Crumble = 0.8f;
        public const float Width = 15.6f, Height = 18.6f, Thick = 2.6f;
        public const float Distance = 8.5f, WScale = 1.3f, HScale = 3f;
        /// <summary>
        /// Written by `TrySpawn` before spawning and sent to clients through `OnSerialize`, so
        /// every peer places and times the wall alike.
        /// </summary>
        public Vector3 center; public Quaternion rot; public float startTime;
        public bool molten; public float moltenAt;
        public TeamIndex team; public GameObject owner;
        private CharacterBody ownerBody;
        private BoxCollider box;
        private bool emerged;
        private float nextScan, nextBurn;
        private uint id;
        /// <summary>
        /// Kept current by `OnEnable`/`OnDisable` and scanned by `HitBy`.
        /// </summary>
        public static readonly List<EarthWall> Active = new List<EarthWall>();
        private static uint nextId = 1;
        /// <summary>
        /// One buffer shared by all walls; `DeleteProjectiles` reuses it on each scan.
        /// </summary>
        private static readonly Collider[] buf = new Collider[64];
        /// <summary>
        /// `startTime` is taken from the same clock, so `Age` is seconds since spawn.
        /// </summary>
        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;
        public bool Live => Age < 10.3f;

        /// <summary>
        /// Registers the network prefab and installs the collision hook; call once before any
        /// `TrySpawn`.
        /// </summary>
        public static void Build()
        {
            var go = new GameObject("HiruzenEarthWall");
            go.AddComponent<NetworkIdentity>(); go.AddComponent<EarthWall>();
            Prefab = PrefabAPI.InstantiateClone(go, "HiruzenEarthWall", true);
            UnityEngine.Object.DestroyImmediate(go);
            NetworkPrefabs.Add(Prefab);
            // Characters on the wall's team get false for any hull-only collider under an
            // `EarthWall`, so they walk through while others collide.
            On.RoR2.CharacterMotor.IsColliderValidForCollisions += (orig, self, coll) =>
            {
                if (coll && coll.gameObject.layer == LayerIndex.collideWithCharacterHullOnly.intVal)
                {
                    var w = coll.GetComponentInParent<EarthWall>();
                    if (w && self && self.body && self.body.teamComponent && self.body.teamComponent.teamIndex == w.team)
                        return false;
                }
                return orig(self, coll);
            };
        }

        public static bool TrySpawn(CharacterBody owner, Vector3 fwd, bool spawn)
        {
            // The preferred distance is tried first, then nearer and farther fallbacks. The first
            // spot with ground wins; with spawn false, only whether there is one is returned.
            foreach (float dist in new[] { Distance, 6.5f, 10.5f, 4.5f })
            {
                // Probes 12 units down from 4 units above the candidate spot; no ground means the
                // next distance is tried.
                if (!Combat.TryGround(owner.footPosition + fwd * dist + Vector3.up * 4f, 12f, out var c)) continue;
                // At least one of the two points 6.24 units to either side (just inside the 7.8
                // half-width) must also have ground.
                Vector3 across = Vector3.Cross(Vector3.up, fwd).normalized;
                int supported = 0;
                foreach (float s in new[] { -6.24f, 6.24f })
                    if (Combat.TryGround(c + across * s + Vector3.up * 4f, 12f, out _)) supported++;
                if (supported < 1) continue;
                if (!spawn) return true;
                GameObject wall = UnityEngine.Object.Instantiate(Prefab, c, Quaternion.LookRotation(fwd));
                var w = wall.GetComponent<EarthWall>();
                // These must be set before `NetworkServer.Spawn` so the initial serialization
                // carries them.
                w.center = c; w.rot = Quaternion.LookRotation(fwd); w.team = owner.teamComponent.teamIndex;
                w.owner = owner.gameObject; w.ownerBody = owner; w.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
                w.id = nextId++;
                NetworkServer.Spawn(wall);
                Combat.Trace?.Invoke("WALL_SPAWN at=" + c + " dist=" + dist);
                return true;
            }
            Combat.Trace?.Invoke("WALL_NO_SPACE");
            return false;
        }
        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        /// <summary>
        /// Runs on the server and on clients; clients get `center` and `rot` from `OnDeserialize`.
        /// </summary>
        private void Start()
        {
            transform.position = center; transform.rotation = rot;
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            var col = new GameObject("WallCollider");
            col.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
            col.transform.SetParent(transform, false);
            box = col.AddComponent<BoxCollider>();
            // With this centre the box spans local y -2.5 to 18.6 (-`Sink` to `Height`) and the
            // full width and thickness.
            box.size = new Vector3(Width, 21.1f, Thick);
            box.center = new Vector3(0f, 8.05f, 0f);
            gameObject.AddComponent<WallLook>().wall = this;
            gameObject.AddComponent<MudPass>().wall = this;
            Snd.Sfx("S_EarthRise", gameObject);
            Snd.Sfx("S_RockBreak", gameObject);
            Fx.Emit(Fx.SlamImpact, center, 7f, center);
        }
        /// <summary>
        /// Tests p in the wall's local frame; e.g. pad 1.6 accepts |x| &lt; 9.4, -2.6 &lt; y &lt;
        /// 20.2 and |z| &lt; 2.9.
        /// </summary>
        public bool InBox(Vector3 p, float pad)
        {
            Vector3 q = Quaternion.Inverse(rot) * (p - center);
            return Mathf.Abs(q.x) < Width * 0.5f + pad && q.y > -1f - pad && q.y < Height + pad && Mathf.Abs(q.z) < Thick * 0.5f + pad;
        }
        private void FixedUpdate()
        {
            // `up` eases 0→1 over the first 0.6 s; `crum` goes 0→1 linearly from 10.3 s to 11.1 s.
            float a = Age;
            float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(a / Rise));
            float crum = Mathf.Clamp01((a - Rise - Hold) / Crumble);
            if (box)
            {
                // At age 0 the collider sits 18.6 below ground, at 0.6 s at rest, and at 11.1 s
                // back at -18.6.
                box.transform.localPosition = Vector3.up * (-Height * (1f - up) - Height * crum);
                // Solid only from 0.3 s, where `up` passes 0.5, until 10.7 s, where `crum` reaches
                // 0.5.
                box.enabled = up > 0.5f && crum < 0.5f;
            }
            // The collider motion above runs on every peer; all gameplay below is server-only.
            if (!NetworkServer.active) return;
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            // Ends the wall after its crumble or as soon as the owner object is gone.
            if (a >= 11.3f || !owner)
            { Combat.Trace?.Invoke("EARTHWALL_END age=" + a.ToString("0.00")); NetworkServer.Destroy(gameObject); return; }
            if (!ownerBody) return;
            // Runs once, when the collider has risen past halfway.
            if (!emerged && a >= 0.33f) { emerged = true; Emerge(); }
            if (a >= 0.3f && a < 10.3f) PushOutEnemies();
            // Scans every 0.08 s of `Time.fixedTime`, independent of `Age`.
            if (a < 10.3f && Time.fixedTime >= nextScan)
            { nextScan = Time.fixedTime + 0.08f; DeleteProjectiles(); }
            if (molten && a < 10.3f && Time.fixedTime >= nextBurn)
            { nextBurn = Time.fixedTime + 0.5f; Burn(); }
        }
        /// <summary>
        /// One crit roll is shared by every target; each target is hit once, stunned and launched
        /// outward and upward.
        /// </summary>
        private void Emerge()
        {
            Combat.Source = "WallEmergence";
            bool crit = ownerBody.RollCrit();
            var seen = new HashSet<HealthComponent>();
            foreach (var hv in Combat.Around(ownerBody, center + Vector3.up * 2f, 9.8f, false))
            {
                Vector3 p = Combat.Point(hv, center);
                // A body with several hurtboxes is dealt damage only once; `Combat.Point` must
                // also land in the padded box.
                if (!seen.Add(hv.healthComponent) || !InBox(p, 1.6f)) continue;
                Vector3 off = Quaternion.Inverse(rot) * (p - center);
                // Picks the face the target is on; exactly z 0 counts as the front.
                Vector3 outward = rot * new Vector3(0f, 0f, Mathf.Sign(off.z == 0 ? 1 : off.z));
                // Up weight 1.2 against outward 1 gives a launch about 50° above horizontal.
                Vector3 v = (outward + Vector3.up * 1.2f).normalized;
                Combat.Deal(ownerBody, hv, p, 4f, 1f, crit, v * 1800f, DamageType.Stun1s, gameObject, DamageColorIndex.Default, DamageSource.Secondary);
            }
        }
        /// <summary>
        /// Reused each push pass.
        /// </summary>
        private static readonly List<CharacterBody> pushTmp = new List<CharacterBody>();
        private void PushOutEnemies()
        {
            // Iterates a copy of the live body list rather than the list itself.
            pushTmp.Clear(); pushTmp.AddRange(CharacterBody.readOnlyInstancesList);
            foreach (var b in pushTmp)
            {
                if (!b || !b.teamComponent || b.teamComponent.teamIndex == team || !b.characterMotor
                    || !b.healthComponent || !b.healthComponent.alive) continue;
                Vector3 off = Quaternion.Inverse(rot) * (b.footPosition - center);
                float clearance = 1.8f;
                // Only enemies whose feet are within 1.8 of the wall plane, |x| ≤ 8.1 and between
                // 2 below the base and the top are moved.
                if (Mathf.Abs(off.x) > 8.1f || off.y < -2f || off.y > Height
                    || Mathf.Abs(off.z) >= clearance) continue;
                // Feet exactly on the plane go to the front side.
                float side = off.z >= 0f ? 1f : -1f;
                Vector3 outPoint = center + rot * new Vector3(off.x, off.y, side * (clearance + 0.05f));
                var mt = b.characterMotor;
                Vector3 outward = rot * Vector3.forward * side, vel = mt.velocity;
                // Only the velocity part heading back into the wall is removed; sliding along it
                // is kept.
                float into = Vector3.Dot(vel, outward); if (into < 0f) mt.velocity = vel - outward * into;
                // Adds the body's foot-to-root offset so the feet land at `outPoint`, 1.85 from
                // the plane; e.g. local z 0.5 becomes z 1.85.
                mt.Motor.SetPosition(outPoint + (b.transform.position - b.footPosition));
                PushedOut++;
            }
        }
        private void DeleteProjectiles()
        {
            // The box is centred Height/2 (9.3) above the base, with half-extents 8.2 × 9.7
            // × 1.9. It covers about y -0.4 to 19.0 and reaches a little past the 7.8 half-width.
            // Only the first 64 hits land in the shared buffer on each scan.
            int n = Physics.OverlapBoxNonAlloc(transform.position + rot * (Vector3.up * Height * 0.5f),
                new Vector3(8.2f, 9.7f, 1.9f), buf, rot,
                LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var pc = buf[i] ? buf[i].GetComponentInParent<RoR2.Projectile.ProjectileController>() : null;
                if (!pc) continue;
                var tf = pc.teamFilter;
                // Own-team projectiles survive; those with no team filter are destroyed.
                if (tf && tf.teamIndex == team) continue;
                Fx.Emit(Fx.Smoke, pc.transform.position, 0.45f, pc.transform.position);
                NetworkServer.Destroy(pc.gameObject); Deleted++;
            }
        }
        public static int Deleted, PushedOut;
        /// <summary>
        /// Server-only and one-shot: returns false if already molten, the wall is past 10.3 s or
        /// this is a client.
        /// </summary>
        public bool Superheat(CharacterBody by)
        {
            if (!NetworkServer.active || molten || !Live) return false;
            // The dirty bit makes the next `OnSerialize` send `molten` and `moltenAt`, which
            // `WallLook` reacts to on clients.
            molten = true; moltenAt = Age; SetDirtyBit(1u);
            Fx.Emit(Fx.CastFlash, center + Vector3.up * 3f, 9f, center, color: new Color(1f, 0.45f, 0.1f, 1f));
            Snd.Sfx("S_FireBall", gameObject);
            Plugin.Log.LogInfo("HIRUZEN_COMBO superheated wall id=" + id);
            return true;
        }
        /// <summary>
        /// Runs every 0.5 s while molten; one crit roll per tick, each body once, with a wider
        /// padded box (3) than `Emerge`.
        /// </summary>
        private void Burn()
        {
            Combat.Source = "SuperheatedWall";
            bool crit = ownerBody.RollCrit();
            var seen = new HashSet<HealthComponent>();
            foreach (var hv in Combat.Around(ownerBody, center + Vector3.up * Sink, 11.8f, false))
            {
                Vector3 p = Combat.Point(hv, center);
                if (!seen.Add(hv.healthComponent) || !InBox(p, 3f)) continue;
                // Burn is applied only when `Deal` reports success and the target is still alive.
                if (Combat.Deal(ownerBody, hv, p, 0.6f, 0.4f, crit, Vector3.zero, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Secondary) && hv.healthComponent.alive)
                    DotController.InflictDot(hv.healthComponent.gameObject, ownerBody.gameObject, hv, DotController.DotIndex.Burn, 2f);
            }
        }
        /// <summary>
        /// Returns the first wall in `Active` that a segment passes through, ignoring walls younger
        /// than 0.3 s or past 10.3 s.
        /// </summary>
        public static EarthWall HitBy(Vector3 o, Vector3 dir, float range)
        {
            foreach (var w in Active)
            {
                if (!w || !w.Live || w.Age <= 0.3f) continue;
                // Samples 12 points at 1/12…12/12 of the range, not the origin; e.g. range 24
                // gives 2-unit steps. The padded depth is 3.4 units, so a perpendicular segment
                // always gets a sample inside it only while range/12 stays below 3.4.
                for (int i = 1; i <= 12; i++) { Vector3 p = o + dir * range * i / 12f; if (w.InBox(p, 0.4f)) return w; }
            }
            return null;
        }
        /// <summary>
        /// Sends the full state on every sync, initial or not; the write order is the read order in
        /// `OnDeserialize`.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        { w.Write(center); w.Write(rot); w.Write(startTime); w.Write(molten); w.Write(moltenAt); w.Write((int)team); w.Write(owner); return true; }
        public override void OnDeserialize(NetworkReader r, bool initial)
        { center = r.ReadVector3(); rot = r.ReadQuaternion(); startTime = r.ReadSingle(); molten = r.ReadBoolean(); moltenAt = r.ReadSingle(); team = (TeamIndex)r.ReadInt32(); owner = r.ReadGameObject(); }
    }
    /// <summary>
    /// Client-side look of one wall: three rock slabs that sink and rise with the wall's timeline,
    /// crack overlays and embers shown once molten, plus dust and debris.
    /// </summary>
    public sealed class WallLook : MonoBehaviour
    {
        public EarthWall wall;
        readonly List<Transform> slabs = new List<Transform>();
        readonly List<Vector3> basePos = new List<Vector3>();
        readonly List<Material> crackMats = new List<Material>();
        readonly List<GameObject> overlays = new List<GameObject>();
        Material rock, hot;
        ParticleSystem dust, embers;
        static Mesh mesh, glowMesh;
        static string tex;
        bool shownMolten;
        const bool OwnerSeeThrough = false;
        MaterialPropertyBlock fadeBlock;
        bool ownerView;
        /// <summary>
        /// Copies the mesh and writes a vertical gradient into vertex colours: b = clamp(1.15 −
        /// 1.25t)², e.g. t 0 gives 1, t 0.5 gives about 0.28, and t ≥ 0.92 gives 0.
        /// </summary>
        static Mesh GradientMesh(Mesh src)
        {
            var m = UnityEngine.Object.Instantiate(src);
            var v = m.vertices; float lo = float.MaxValue, hi = float.MinValue;
            foreach (var p in v) { lo = Mathf.Min(lo, p.y); hi = Mathf.Max(hi, p.y); }
            var col = new Color[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                float t = Mathf.InverseLerp(lo, hi, v[i].y);
                float b = Mathf.Clamp01(1.15f - t * 1.25f); b *= b;
                col[i] = new Color(b, b, b, b);
            }
            m.colors = col; return m;
        }
        static Texture2D cracks;
        /// <summary>
        /// Builds a 256×256 crack texture on first use and caches it for every wall.
        /// </summary>
        static Texture2D Cracks
        {
            get
            {
                if (cracks) return cracks;
                // A fixed seed gives the same 24 cell points every time.
                var rng = new System.Random(11);
                var pts = new Vector2[24];
                for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2((float)rng.NextDouble(), (float)rng.NextDouble());
                cracks = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                var px = new Color[256 * 256];
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                {
                    var p = new Vector2(x / 256f, y / 256f);
                    float d1 = 9f, d2 = 9f;
                    // Checking each point in the 3×3 neighbouring tiles makes the pattern wrap
                    // seamlessly, which the `Repeat` wrap mode relies on.
                    foreach (var q in pts) for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                    {
                        float d = (p - q - new Vector2(dx, dy)).magnitude;
                        if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                    }
                    // Bright only near cell borders where the two nearest distances differ by
                    // under 0.022; e.g. a gap of 0.011 gives 0.5², or 0.25.
                    float f = d2 - d1, ridge = Mathf.Clamp01(1f - f / 0.022f); ridge *= ridge;
                    px[y * 256 + x] = new Color(ridge, ridge * 0.6f, ridge * 0.25f, 1f);
                }
                cracks.SetPixels(px); cracks.Apply(true); cracks.wrapMode = TextureWrapMode.Repeat;
                return cracks;
            }
        }
        void Start()
        {
            // The mesh and texture name load once and are shared; materials below are per wall,
            // since each wall changes its own.
            if (!mesh) mesh = Rigs.RestMesh("Wall", out tex);
            rock = new Material(Rigs.Mat(tex));
            if (rock.HasProperty("_Fade")) rock.EnableKeyword("DITHER");
            hot = new Material(rock);
            hot.color = new Color(1f, 0.9f, 0.82f);
            if (hot.HasProperty("_EmColor"))
            { hot.SetColor("_EmColor", new Color(0.6f, 0.24f, 0.05f)); hot.SetFloat("_EmPower", 0.08f); hot.SetTexture("_EmTex", Texture2D.whiteTexture); }
            if (!glowMesh) glowMesh = GradientMesh(mesh);
            // Each tuple gives local position, uniform scale, yaw in degrees, and whether to
            // mirror on x.
            foreach (var s in new[] { (new Vector3(-3.5749998f, 0f, 0f), 1.15f, 0f, false), (new Vector3(3.5749998f, 0f, 0.1f), 1.15f, 180f, true), (new Vector3(0f, -0.4f, -0.35f), 0.8f, 8f, false) })
            {
                var go = new GameObject("Slab");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = rock;
                go.transform.localPosition = s.Item1; go.transform.localRotation = Quaternion.Euler(0f, s.Item3, 0f);
                // The first slab, for example, gets scale (1.495, 3.9675, about 2.31).
                go.transform.localScale = new Vector3((s.Item4 ? -s.Item2 : s.Item2) * EarthWall.WScale, s.Item2 * 1.15f * EarthWall.HScale, s.Item2 * 1.7f * 1.18f);
                if (s.Item4) r.sharedMaterial = rock;
                slabs.Add(go.transform); basePos.Add(s.Item1);
                int i = slabs.Count - 1;
                var cmat = Fx.Additive(Cracks);
                cmat.SetColor("_TintColor", new Color(1f, 0.5f, 0.12f, 1f));
                cmat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                // Per-slab tiling and offset keep the three crack patterns from matching.
                cmat.mainTextureScale = new Vector2(new[] { 1.7f, 2.3f, 1.3f }[i % 3], new[] { 1.5f, 1.9f, 1.2f }[i % 3]);
                cmat.mainTextureOffset = new Vector2(new[] { 0.13f, 0.58f, 0.37f }[i % 3], new[] { 0.71f, 0.22f, 0.46f }[i % 3]);
                var ov = new GameObject("SlabCracks");
                ov.transform.SetParent(go.transform, false);
                // Slightly enlarged so the overlay draws just outside the slab surface.
                ov.transform.localScale = Vector3.one * 1.004f;
                ov.AddComponent<MeshFilter>().sharedMesh = glowMesh;
                var or = ov.AddComponent<MeshRenderer>(); or.sharedMaterial = cmat;
                // Hidden until the wall turns molten.
                or.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ov.SetActive(false);
                crackMats.Add(cmat); overlays.Add(ov);
            }
            Fx.Debris(transform.position + transform.right * -4f, 3.5f, 10, 10f, 1f, 1f);
            Fx.Debris(transform.position + transform.right * 4f, 3.5f, 10, 10f, 1f, 1f);
            Fx.Debris(transform.position, 3f, 8, 12f, 1f, 1f);
            // Dust spawns along the full wall width at the base, with an opening burst of 26.
            dust = Fx.Particles(transform, Fx.SmokeMat, new Color(0.66f, 0.58f, 0.48f, 0.5f), 2.8f, 1.3f, 3f, 60);
            var shd = dust.shape; shd.shapeType = ParticleSystemShapeType.Box; shd.scale = new Vector3(EarthWall.Width, 0.3f, 2f);
            var main = dust.main; main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            dust.Emit(26);
            // Embers sit near the top with no emission until molten; negative gravity makes them
            // drift upward.
            embers = Fx.Particles(transform, Fx.Glow, new Color(1f, 0.6f, 0.2f), 0.32f, 1.6f, 1.6f, 90);
            var she = embers.shape; she.shapeType = ParticleSystemShapeType.Box; she.scale = new Vector3(14.04f, 0.4f, 1.4f);
            she.position = Vector3.up * 18.300001f;
            var em = embers.emission; em.rateOverTime = 0f;
            var me = embers.main; me.loop = true; me.gravityModifier = -0.35f;
            var ne = embers.noise; ne.enabled = true; ne.strength = 0.6f; ne.frequency = 0.7f;
            embers.Play();
            ownerView = false;
            foreach (var c in CameraRigController.readOnlyInstancesList)
                if (c && c.targetBody && wall.owner && c.targetBody.gameObject == wall.owner) ownerView = true;
        }
        /// <summary>
        /// Rebuilds the slab pose every frame from `Age`, so it needs no networking of its own.
        /// </summary>
        void Update()
        {
            if (!wall) { Destroy(this); return; }
            float t = wall.Age;
            float rise = Mathf.Clamp01(t / EarthWall.Rise);
            float up = Mathf.SmoothStep(0f, 1f, rise);
            float crum = Mathf.Clamp01((t - EarthWall.Rise - EarthWall.Hold) / EarthWall.Crumble);
            // The crumble term is squared, so slabs sink slowly at first: at crum 0.5 they are
            // 4.65 down while the collider is already 9.3 down.
            float sink = -EarthWall.Height * (1f - up) * 1.05f - EarthWall.Height * crum * crum;
            // Jitter fades from 0.12 to 0 during the rise and grows to 0.1 during the crumble.
            float noise = (rise < 1f ? 0.12f * (1f - rise) : 0f) + (crum > 0 ? 0.1f * crum : 0f);
            for (int i = 0; i < slabs.Count; i++)
            {
                slabs[i].localPosition = basePos[i] + Vector3.up * (sink - (i == 2 ? 0.4f : 0f)) + UnityEngine.Random.insideUnitSphere * noise;
                // Keeps each slab's yaw and tilts the outer slabs opposite ways as they crumble.
                if (crum > 0) slabs[i].localRotation = Quaternion.Euler(crum * (i == 0 ? -9 : 7), slabs[i].localEulerAngles.y, crum * (i == 0 ? 6 : -8));
            }
            // Scattered small debris falls on roughly 4% of frames during the first 60% of the
            // crumble.
            if (crum > 0 && crum < 0.6f && UnityEngine.Random.value < 0.04f) Fx.Debris(transform.position + transform.right * UnityEngine.Random.Range(-5f, 5f), 1f, 2, 4f, 1f, 1f);
            // Switches once, when the synced `molten` flag first appears.
            if (wall.molten && !shownMolten)
            {
                shownMolten = true;
                foreach (var ts in slabs) ts.GetComponent<MeshRenderer>().sharedMaterial = hot;
                foreach (var ov in overlays) if (ov) ov.SetActive(true);
                var em = embers.emission; em.rateOverTime = 14f;
            }
            if (shownMolten)
            {
                // Cracks fade in over 0.35 s after `moltenAt` and out with the crumble.
                float fade = Mathf.Clamp01((t - wall.moltenAt) / 0.35f);
                for (int i = 0; i < crackMats.Count; i++)
                {
                    // Flicker ranges 0.56–1.0, phase-shifted per slab.
                    float flick = 0.78f + 0.22f * Mathf.Sin(Time.time * 2.2f + i * 1.7f);
                    crackMats[i].SetColor("_TintColor", new Color(1f, 0.5f + 0.12f * flick, 0.12f, fade * flick * (1f - crum)));
                }
                // Emission power pulses between 0.03 and 0.11, scaled by the fade-in.
                if (hot.HasProperty("_EmPower")) hot.SetFloat("_EmPower", (0.07f + 0.04f * Mathf.Sin(Time.time * 2.2f)) * fade);
            }
            // Stops embers past mid-crumble; the molten switch sets the rate only once, so they
            // stay off.
            if (crum > 0.5f) { var em = embers.emission; em.rateOverTime = 0f; }
            _ = ownerView;
        }
    }
}

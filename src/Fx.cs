using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using ExtraSkillSlots;

namespace HiruzenMod
{
    // Fades the rig when it is close to the camera or stands between the camera and its target. Runs late, after CharVisual has posed the rig. Last = this frame's value.
    [DefaultExecutionOrder(32000)]
    public sealed class EnmaFade : MonoBehaviour
    {
        public CharVisual visual;
        private Renderer[] rends;
        private MaterialPropertyBlock mpb;
        private float fade = 1f;
        private float lastBlock = -9f;
        public static float Last = 1f;
        private void LateUpdate()
        {
            // While the body is dying the fade is left at its last value and not updated.
            if (!visual || visual.Dying) return;
            // The renderer list is gathered once. An empty result is retried on the next frame, so
            // a rig that is posed later is still picked up.
            if (rends == null || rends.Length == 0)
            {
                rends = visual.Rig ? visual.Rig.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                // This enables the keyword on shared materials, so every other renderer using the
                // same material gets it too.
                foreach (var r in rends)
                    foreach (var m in r.sharedMaterials)
                        if (m && m.HasProperty("_Fade") && !m.IsKeywordEnabled("DITHER"))
                            m.EnableKeyword("DITHER");
            }
            Camera cam = null;
            CharacterBody owner = null;
            // Only the first camera rig with a scene camera is used, and its target body becomes
            // the owner.
            foreach (var cr in CameraRigController.readOnlyInstancesList)
                if (cr && cr.sceneCam)
                {
                    cam = cr.sceneCam;
                    owner = cr.targetBody;
                    break;
                }
            if (!cam) return;
            var cp = cam.transform.position;
            var tgt = visual.body ? visual.body.corePosition : (visual.transform.position + Vector3.up);
            // The 1.3 offset makes the fade start measuring about 1.3 units out from the target.
            float d = Vector3.Distance(cp, tgt) - 1.3f;
            // Opacity is 0.2 up close and 1.0 when far away. For example, d <= 1.2 gives 0.2, d =
            // 2.9 gives 0.6, and d >= 4.6 gives 1.0.
            float target = Mathf.Clamp01(Mathf.InverseLerp(1.2f, 4.6f, d)) * 0.8f + 0.2f;
            var vp = cam.WorldToViewportPoint(tgt);
            // The target is in front of the camera, within 9 units, and in the lower-right part of
            // the view, so it is capped at 0.3.
            if (vp.z > 0 && vp.z < 9f && vp.x > 0.55f && vp.y < 0.42f) target = Mathf.Min(target, 0.30f);
            // This is skipped when the camera follows this body itself.
            if (owner && owner != visual.body)
            {
                Vector3 seg = owner.corePosition - cp;
                float seglen = seg.magnitude;
                // Guards the division by the segment length below.
                if (seglen > 0.1f)
                {
                    // t is how far the target lies along the line from the camera to the owner.
                    // The cross-product magnitude below is its distance from that line.
                    float t = Vector3.Dot(tgt - cp, seg / seglen);
                    if (t > 0f && t < seglen - 0.4f && Vector3.Cross(seg / seglen, tgt - cp).magnitude < 1.5f) lastBlock = Time.time; // we stand between the camera and its target: let it see past us
                }
                // The cap holds for 0.5 s after the last block so the fade does not flicker at the
                // edge.
                if (Time.time - lastBlock < 0.5f) target = Mathf.Min(target, 0.35f);
            }
            // The fade moves at 5 per second, so going from 0.2 to 1.0 takes 0.16 s.
            fade = Mathf.MoveTowards(fade, target, Time.deltaTime / 0.20f);
            // This is a single static value, so with several instances it holds whichever one ran
            // last.
            Last = fade;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // The block is read first so other per-renderer overrides survive. Renderers that were
            // destroyed are skipped.
            foreach (var r in rends) if (r) { r.GetPropertyBlock(mpb); mpb.SetFloat("_Fade", fade); r.SetPropertyBlock(mpb); }
        }
    }

    // Staff prop: the rest mesh is bent on each draw between two world points.
    public sealed class StaffProp : MonoBehaviour
    {
        private Mesh mesh;
        private Vector3[] restV, restN, outV, outN;
        private float length;
        private MeshRenderer mr;
        private Material mat;
        public Vector3 A, B;

        // The middle of the rest mesh stretches, the two end pieces don't.
        private float cap = 0.22f;
        public float Thickness = 1f;
        private Material glowMat;
        private bool shown;

        /// <summary>
        /// Init runs only if no mesh exists yet.
        /// </summary>
        private void Awake() { if (mesh == null) Init(); }

        public void Init()
        {
            string meshName;
            var restMesh = Rigs.RestMesh("Staff2", out meshName);
            restV = restMesh.vertices;
            restN = restMesh.normals;
            // Draw treats rest-mesh Y as the staff axis from 0 up to this length.
            length = restV.Max(v => v.y);
            // Only the copy is rewritten, so the rest mesh and restV stay untouched.
            mesh = UnityEngine.Object.Instantiate(restMesh);
            // The vertices are rewritten on every Draw.
            mesh.MarkDynamic();
            outV = new Vector3[restV.Length];
            outN = new Vector3[restV.Length];
            var mf = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            mr = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
            mat = Rigs.Mat(meshName);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The glow material is a separate copy, so its changes never reach mat.
            glowMat = new Material(mat); // glow variant: same texture with warm emission and a fresnel rim
            if (glowMat.HasProperty("_EmColor"))
            {
                glowMat.SetColor("_EmColor", new Color(1f, 0.78f, 0.32f));
                glowMat.SetFloat("_EmPower", 1.6f);
                glowMat.SetTexture("_EmTex", mat.mainTexture ? mat.mainTexture : Texture2D.blackTexture);
            }
            if (glowMat.HasProperty("_FresnelBoost"))
            {
                glowMat.EnableKeyword("FRESNEL_EMISSION");
                if (glowMat.HasProperty("_FEON")) glowMat.SetFloat("_FEON", 1f);
                if (glowMat.HasProperty("_FresnelRamp")) glowMat.SetTexture("_FresnelRamp", RimRamp);
                if (glowMat.HasProperty("_FresnelMask")) glowMat.SetTexture("_FresnelMask", Texture2D.whiteTexture);
                glowMat.SetFloat("_FresnelBoost", 2.2f);
                if (glowMat.HasProperty("_FresnelPower")) glowMat.SetFloat("_FresnelPower", 2.4f);
            }
            // This logs only once per process, since the flag is static.
            if (!loggedShader) { loggedShader = true; Plugin.Log.LogInfo("HIRUZEN_STAFF glow material: emTex=" + glowMat.HasProperty("_EmTex") + " fresnel=" + glowMat.HasProperty("_FresnelBoost")); }
            // The staff stays hidden until the first Draw.
            mr.enabled = false;
        }

        // A 64-wide black-to-gold lookup for the fresnel rim, 4 rows tall.
        private static Texture2D RimRamp
        {
            get
            {
                // The ramp is built once and shared by all staffs. It is rebuilt only if the
                // texture was destroyed.
                if (!rimRamp)
                {
                    rimRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false);
                    rimRamp.wrapMode = TextureWrapMode.Clamp;
                    var px = new Color[64 * 4];
                    for (int x = 0; x < 64; x++)
                    {
                        // x = 0 gives 0, x = 32 gives about 0.34, and x = 63 gives 1.
                        float v = Mathf.Pow(x / 63f, 1.6f);
                        for (int y = 0; y < 4; y++) px[y * 64 + x] = new Color(v, v * 0.78f, v * 0.35f, 1f); // warm gold
                    }
                    rimRamp.SetPixels(px);
                    rimRamp.Apply();
                }
                return rimRamp;
            }
        }
        private static Texture2D rimRamp;

        private static bool loggedShader;
        // Glow quads at both ends of the staff while it glows.
        private Transform[] caps;
        private Material capMat;
        private void CapGlow(bool on, Vector3 a, Vector3 b, float thick)
        {
            // Turning the glow off only deactivates the quads so they can be reused.
            if (!on)
            {
                if (caps != null) foreach (var t in caps) if (t && t.gameObject.activeSelf) t.gameObject.SetActive(false);
                return;
            }
            if (caps == null)
            {
                capMat = Fx.Additive(Fx.Soft);
                capMat.SetColor("_TintColor", new Color(1f, 0.78f, 0.35f, 0.85f));
                caps = new Transform[2];
                for (int k = 0; k < 2; k++)
                {
                    var q = Fx.Quad(null, capMat, "StaffCapGlow");
                    caps[k] = q.transform;
                }
            }
            var cam = Fx.Cam();
            // The pulse ranges from 0.7 to 1.0, with a period of about 0.7 s.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 9f);
            var dir = (b - a).normalized;
            for (int k = 0; k < 2; k++)
            {
                var t = caps[k];
                if (!t) continue;
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                // Each quad sits half a cap length in from its end, in the middle of the rigid end
                // piece.
                t.position = k == 0 ? a + dir * cap * 0.5f : b - dir * cap * 0.5f;
                if (cam) t.rotation = cam.transform.rotation;
                // For example, thick 1 and pulse 1 give a scale of 0.34, and the most it can reach
                // is 0.68.
                t.localScale = Vector3.one * 0.34f * Mathf.Clamp(thick, 0.8f, 2f) * pulse;
                // A quad within 4 units of the camera (16 = 4 squared) is hidden for this frame.
                if (cam && (t.position - cam.transform.position).sqrMagnitude < 16f) t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The end glows are hidden whenever the staff is disabled, including through Hide and
        /// Drop.
        /// </summary>
        private void OnDisable() { CapGlow(false, A, B, 1f); }

        // Detaches a physics copy of the staff in its current pose and hides this one.
        public void Drop(Vector3 velocity)
        {
            // Nothing happens unless the staff was drawn and not yet hidden.
            if (!shown || mesh == null) return;
            var a = A;
            var b = B;
            var mid = (a + b) * 0.5f;
            var dir = b - a;
            // A length under 0.1 would give LookRotation an unusable direction.
            if (dir.sqrMagnitude < 0.01f) return;
            var rot = Quaternion.LookRotation(dir.normalized);
            var inv = Quaternion.Inverse(rot);
            // These are the bent local vertices from the last Draw, so the copy matches the
            // current pose.
            var v = mesh.vertices;
            var n = mesh.normals;
            var lv = new Vector3[v.Length];
            var ln = new Vector3[v.Length];
            for (int k = 0; k < v.Length; k++)
            {
                lv[k] = inv * (transform.TransformPoint(v[k]) - mid); // world (stretched, bent) -> box-local; box axis = +Z toward the tip
                ln[k] = inv * transform.TransformDirection(n[k]);
            }
            // The drop owns this mesh, and StaffDropFade destroys it.
            var copy = new Mesh { name = "StaffDrop", vertices = lv, normals = ln, uv = mesh.uv, triangles = mesh.triangles };
            copy.RecalculateBounds();
            var go = new GameObject("HiruzenStaffDrop");
            go.layer = RoR2.LayerIndex.debris.intVal;
            go.transform.position = mid;
            go.transform.rotation = rot;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = copy;
            var dmr = go.AddComponent<MeshRenderer>();
            // The drop always uses the plain material, even if the staff was glowing.
            dmr.sharedMaterial = mat;
            var col = go.AddComponent<CapsuleCollider>();
            // Direction 2 is the Z axis, which matches the box-local staff axis. For example,
            // Thickness 1 gives radius 0.05, and the radius never goes below 0.04.
            col.direction = 2;
            col.height = dir.magnitude;
            col.radius = 0.05f * Mathf.Max(0.8f, Thickness);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 4f;
            rb.drag = 0.1f;
            rb.angularDrag = 0.4f;
            // The drop keeps half the given velocity plus a 1.2 upward kick.
            rb.velocity = velocity * 0.5f + Vector3.up * 1.2f;
            rb.angularVelocity = new Vector3(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-2f, 2f));
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Only bodies that exist at the moment of the drop are ignored.
            foreach (var cb in CharacterBody.readOnlyInstancesList) // never collide with any character body
                if (cb) foreach (var cc in cb.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(col, cc);
            go.AddComponent<StaffDropFade>().mesh = copy;
            Hide();
            gameObject.SetActive(false);
        }

        public bool Shown { get { return shown; } }
        public void Hide()
        {
            if (mr) mr.enabled = false;
            shown = false;
            Trail(B, false, false);
            CapGlow(false, A, B, 1f);
            if (gameObject.activeSelf) gameObject.SetActive(false); // re-activated by Draw
        }

        // Trail off the staff tip. `extended` gives a longer-lived, brighter trail.
        private TrailRenderer trail;
        private Transform trailT;
        public void Trail(Vector3 tip, bool on, bool extended)
        {
            // The trail is its own object and is destroyed in OnDestroy. Hide also calls this, so
            // the trail gets created even if it never emits.
            if (!trail)
            {
                var go = new GameObject("StaffTrail");
                trailT = go.transform;
                trail = go.AddComponent<TrailRenderer>();
                trail.sharedMaterial = Fx.Glow;
                trail.minVertexDistance = 0.05f;
                trail.emitting = false;
                trail.numCapVertices = 2;
            }
            // When emitting starts, the trail is moved to the tip and cleared so it does not
            // streak from its old position.
            if (on && !trail.emitting) { trailT.position = tip; trail.Clear(); }
            bool glowing = mr && mr.sharedMaterial == glowMat && glowMat;
            var cam = Fx.Cam();
            // 20.25 is 4.5 squared.
            if (on && cam && (tip - cam.transform.position).sqrMagnitude < 20.25f) on = false; // no trail right in front of the camera
            trailT.position = tip;
            trail.emitting = on;
            // Glow overrides extended, and extended overrides the plain trail.
            trail.time = glowing ? 0.24f : extended ? 0.16f : 0.10f;
            trail.startWidth = glowing ? 0.8f : extended ? 0.55f : 0.38f;
            trail.endWidth = 0f;
            trail.startColor = glowing ? new Color(1f, 0.72f, 0.22f, 0.9f) : extended ? new Color(1f, 0.90f, 0.60f, 0.85f) : new Color(1f, 0.92f, 0.75f, 0.55f);
            trail.endColor = new Color(1f, 0.7f, 0.25f, 0f);
        }

        private void OnDestroy()
        {
            if (trailT) UnityEngine.Object.Destroy(trailT.gameObject);
            if (caps != null) foreach (var t in caps) if (t) UnityEngine.Object.Destroy(t.gameObject);
            // The mesh copy and the two materials belong to this staff alone.
            if (mesh) UnityEngine.Object.Destroy(mesh);
            if (glowMat) UnityEngine.Object.Destroy(glowMat);
            if (capMat) UnityEngine.Object.Destroy(capMat);
        }

        // Bends the rest mesh along a→b (world points) with a thickness multiplier.
        public void Draw(Vector3 a, Vector3 b, float thick, bool glow)
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            A = a;
            B = b;
            Thickness = thick;
            // Resetting to identity makes local space equal world space when there is no parent.
            // With a parent, the matrix below maps the world points into its space.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            if (transform.parent) transform.position = Vector3.zero;
            var delta = b - a;
            float dlen = delta.magnitude;
            // Under 0.05 the staff is hidden instead of bent.
            if (dlen < 0.05f) { Hide(); return; }
            var axis = delta / dlen;
            // The reference vector is kept away from the axis so the cross product below is never
            // near zero.
            var refv = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            var side = Vector3.Cross(refv, axis).normalized;
            var upv = Vector3.Cross(axis, side);
            var m = transform.worldToLocalMatrix;
            // the end pieces keep their rest length, the middle stretches
            float restMid = Mathf.Max(0.01f, length - 2f * cap);
            float dlenMid = Mathf.Max(0.01f, dlen - 2f * cap);
            for (int i = 0; i < restV.Length; i++)
            {
                var v = restV[i];
                // For example, with length 1, cap 0.22 and dlen 2, y = 0.1 stays at 0.1, y = 0.5
                // maps to 1.0, and y = 0.9 maps to 1.9.
                float s = v.y < cap ? v.y : v.y > length - cap ? dlen - (length - v.y) : cap + (v.y - cap) / restMid * dlenMid;
                outV[i] = m.MultiplyPoint3x4(a + axis * s + (side * v.x + upv * v.z) * thick); // uniform scale => normals only need the rotation
                var nn = restN[i];
                // Rest x maps to side, y to axis and z to up, the same as the positions.
                outN[i] = m.MultiplyVector(side * nn.x + upv * nn.z + axis * nn.y);
            }
            mesh.vertices = outV;
            mesh.normals = outN;
            mesh.RecalculateBounds(); // keeps culling right
            mr.sharedMaterial = glow ? glowMat : mat;
            mr.enabled = true;
            shown = true;
            CapGlow(glow, a, b, thick);
        }
    }

    // Shared effect pieces: the effect prefabs, small textures and materials made in code, and
    // helpers that build quads, particle systems and flying debris.
    public static class Fx
    {
        public static GameObject Smoke, SlamImpact, CastFlash, StaffHit, Poof, Bolt, WaterBurst, ElectricBurst, AirBlade;
        // Registered by the content pack, so EffectManager knows every prefab.
        public static readonly List<EffectDef> Effects = new List<EffectDef>();

        public static void Prepare()
        {
            Smoke = Prefab<BurstFx>("HiruzenSmoke", l => { l.smoke = true; l.color = new Color(0.8f, 0.8f, 0.78f, 0.7f); l.size = 1.2f; l.speed = 1.5f; l.last = 1.1f; l.count = 10; });
            SlamImpact = Prefab<BurstFx>("HiruzenSlamImpact", l => { l.smoke = true; l.color = new Color(0.62f, 0.54f, 0.44f, 0.6f); l.size = 0.4f; l.speed = 1.2f; l.last = 0.9f; l.count = 16; });
            CastFlash = Prefab<BurstFx>("HiruzenCastFlash", l => { l.size = 0.6f; l.speed = 0.8f; l.last = 0.35f; l.count = 6; });
            StaffHit = Prefab<BurstFx>("HiruzenStaffHit", l => { l.color = new Color(1f, 0.85f, 0.55f); l.size = 0.3f; l.speed = 6f; l.last = 0.25f; l.count = 10; });
            Poof = Prefab<PoofFx>("HiruzenPoof");
            Bolt = Prefab<BoltFx>("HiruzenBolt");
            WaterBurst = Prefab<WaterBurstFx>("HiruzenWaterBurst");
            ElectricBurst = Prefab<ElectricBurstFx>("HiruzenElectricBurst");
            AirBlade = Prefab<AirBladeFx>("HiruzenAirBlade");
        }

        // An inactive prefab with an EffectComponent and its look. The look scales itself from
        // the effect data, so the component leaves the scale alone.
        private static GameObject Prefab<T>(string name, Action<T> set = null) where T : FxBase
        {
            var go = new GameObject(name);
            go.AddComponent<EffectComponent>().applyScale = false;
            var look = go.AddComponent<T>();
            set?.Invoke(look);
            var prefab = PrefabAPI.InstantiateClone(go, name, false);
            UnityEngine.Object.DestroyImmediate(go);
            Effects.Add(new EffectDef(prefab));
            return prefab;
        }

        // Spawns the effect on the server for every peer.
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat = 0f, Color? color = null)
        {
            EffectManager.SpawnEffect(prefab, Data(origin, scale, start, genericFloat, color), true);
        }

        // Spawns the effect on this peer only.
        public static void Local(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat = 0f, Color? color = null)
        {
            EffectManager.SpawnEffect(prefab, Data(origin, scale, start, genericFloat, color), false);
        }

        private static EffectData Data(Vector3 origin, float scale, Vector3 start, float genericFloat, Color? color)
        {
            return new EffectData { origin = origin, scale = scale, start = start, genericFloat = genericFloat, color = color ?? Color.white };
        }

        private static Texture2D soft, ring, cloud;
        private static Material glow, smokeMat, alphaSoft, emberRockMat;
        private static Mesh quad;
        private static Mesh[] rocks;

        // A white radial falloff, a soft ring and a noisy cloud, 64x64, alpha only.
        public static Texture2D Soft => soft ? soft : (soft = Tex("FxSoft", (u, v, r) => (1f - r) * (1f - r)));
        public static Texture2D Ring => ring ? ring : (ring = Tex("FxRing", (u, v, r) => 1f - Mathf.Abs(r - 0.75f) / 0.2f));
        public static Texture2D Cloud => cloud ? cloud : (cloud = Tex("FxCloud", (u, v, r) => (1f - r) * 2f * Mathf.PerlinNoise(u * 3f + 7f, v * 3f + 7f)));

        private static Texture2D Tex(string name, Func<float, float, float, float> alpha)
        {
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            var c = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // u and v run from -1 to 1 across the texture; r is the distance from the
                    // centre, capped at 1.
                    float u = x / (n - 1f) * 2f - 1f, v = y / (n - 1f) * 2f - 1f;
                    c[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(u, v, Mathf.Min(1f, Mathf.Sqrt(u * u + v * v)))));
                }
            t.SetPixels(c);
            t.Apply();
            return t;
        }

        public static Material Glow => glow ? glow : (glow = Additive(Soft));
        public static Material SmokeMat => smokeMat ? smokeMat : (smokeMat = AlphaTex(Cloud));
        public static Material AlphaSoft => alphaSoft ? alphaSoft : (alphaSoft = AlphaTex(Soft));

        // Dark rock with a warm ember glow where the shader has emission.
        public static Material EmberRockMat
        {
            get
            {
                if (emberRockMat) return emberRockMat;
                emberRockMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                emberRockMat.color = new Color(0.25f, 0.2f, 0.17f);
                if (emberRockMat.HasProperty("_EmColor"))
                {
                    emberRockMat.SetColor("_EmColor", new Color(1f, 0.45f, 0.1f));
                    emberRockMat.SetFloat("_EmPower", 1.2f);
                }
                return emberRockMat;
            }
        }

        // A new particle material each call. The legacy particle shaders double the tint, so
        // half grey leaves the particle colours as given.
        public static Material Additive(Texture tex) { return Particle("Legacy Shaders/Particles/Additive", tex); }
        public static Material AlphaTex(Texture tex) { return Particle("Legacy Shaders/Particles/Alpha Blended", tex); }

        private static Material Particle(string shader, Texture tex)
        {
            var m = new Material(Shader.Find(shader)) { mainTexture = tex };
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return m;
        }

        // A unit quad facing -Z, so a camera's rotation turns it to face that camera.
        public static GameObject Quad(Transform parent, Material mat, string name)
        {
            if (!quad)
            {
                quad = new Mesh
                {
                    name = "FxQuad",
                    vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
                    uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                    triangles = new[] { 0, 3, 1, 3, 0, 2 }
                };
                quad.RecalculateNormals();
                quad.RecalculateBounds();
            }
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // A particle system that emits only when told: no rate, not playing on awake, not
        // looping. Callers Emit from it, or set a rate and Play it.
        public static ParticleSystem Particles(Transform parent, Material mat, Color color, float size, float life, float speed, int max)
        {
            var go = new GameObject("Particles");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startSize = size;
            main.startLifetime = life;
            main.startSpeed = speed;
            main.startColor = color;
            main.maxParticles = max;
            var em = ps.emission;
            em.rateOverTime = 0f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            return ps;
        }

        // Three lumpy octahedra about a unit across, built once.
        public static Mesh[] Rocks
        {
            get
            {
                if (rocks != null) return rocks;
                // A fixed seed, so the rocks come out the same on every run.
                var rng = new System.Random(7);
                int[] tri = { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
                rocks = new Mesh[3];
                for (int k = 0; k < rocks.Length; k++)
                {
                    var v = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    // Each corner sits between 0.35 and 0.65 from the centre.
                    for (int i = 0; i < v.Length; i++) v[i] *= 0.35f + 0.3f * (float)rng.NextDouble();
                    rocks[k] = new Mesh { name = "FxRock" + k, vertices = v, triangles = tri };
                    rocks[k].RecalculateNormals();
                    rocks[k].RecalculateBounds();
                }
                return rocks;
            }
        }

        // Throws count rock pieces out from around a point; each is gone after life seconds.
        public static void Debris(Vector3 at, float spread, int count, float speed, float size, float life, Material mat = null)
        {
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("HiruzenDebris");
                go.layer = LayerIndex.debris.intVal;
                go.transform.position = at + UnityEngine.Random.insideUnitSphere * spread;
                go.transform.rotation = UnityEngine.Random.rotation;
                go.transform.localScale = Vector3.one * size * UnityEngine.Random.Range(0.15f, 0.35f);
                go.AddComponent<MeshFilter>().sharedMesh = Rocks[UnityEngine.Random.Range(0, Rocks.Length)];
                go.AddComponent<MeshRenderer>().sharedMaterial = mat ? mat : EmberRockMat;
                go.AddComponent<SphereCollider>().radius = 0.5f;
                var rb = go.AddComponent<Rigidbody>();
                // Outward and upward, at half to full speed.
                rb.velocity = (UnityEngine.Random.onUnitSphere + Vector3.up).normalized * speed * UnityEngine.Random.Range(0.5f, 1f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                UnityEngine.Object.Destroy(go, life);
            }
        }

        // The camera effects turn to face.
        public static Camera Cam()
        {
            if (Camera.main) return Camera.main;
            foreach (var cr in CameraRigController.readOnlyInstancesList)
                if (cr && cr.sceneCam) return cr.sceneCam;
            return null;
        }
    }

    // Base of the effect looks. Start reads the data the effect was spawned with and calls
    // Begin, which sets life; the effect object is destroyed when its life runs out.
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float life = 1f;
        private float born;

        // Seconds since the effect began.
        protected float Age => Time.time - born;

        private void Start()
        {
            data = GetComponent<EffectComponent>().effectData;
            born = Time.time;
            Begin();
            Destroy(gameObject, life);
        }

        protected abstract void Begin();
    }

    // The look of the plain effects (smoke, slam impact, cast flash, staff hit): one burst of
    // particles sized by data.scale and tinted by data.color.
    public sealed class BurstFx : FxBase
    {
        public bool smoke;
        public Color color = Color.white;
        public float size = 1f, speed = 1f, last = 0.5f;
        public int count = 8;

        protected override void Begin()
        {
            life = last + 0.1f;
            float k = data.scale;
            var ps = Fx.Particles(transform, smoke ? Fx.SmokeMat : Fx.Glow, color * data.color, size * k, last, speed * k, count);
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.2f * k;
            ps.Emit(count);
        }
    }
}

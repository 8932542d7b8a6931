using System.Collections.Generic;
using UnityEngine;

namespace HiruzenMod
{
    /// <summary>Water Vortex: a calm swirling pool, a spinning funnel of water that rises out of it,
    /// spray, foam, mist and crests around the rim, then everything breaks up together.</summary>
    public sealed class VortexLook : MonoBehaviour
    {
        public VortexActor actor;

        private GameObject pool;
        private Material poolMat;
        private ParticleSystem spray, foam, drops, mist, crest, sparks;
        private readonly List<Transform> splashRings = new List<Transform>();
        private readonly List<Material> splashMats = new List<Material>();
        private readonly List<Transform> layers = new List<Transform>();
        private readonly List<Material> mats = new List<Material>();
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        private static Texture2D foamTex, whirl;

        private static Texture2D Foam
        {
            get
            {
                // Seeded with 5, so every run produces the same foam pattern.
                if (foamTex) return foamTex;
                // Curling tendril fingers; each finger reads as one solid smooth mass
                const int R = 128;
                foamTex = new Texture2D(R, R, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                Color[] px = new Color[R * R];
                System.Random rnd = new System.Random(5);
                int fingers = 9;
                float[,] cx = new float[fingers, 3];
                // Each finger stores a horizontal centre in 0..1, a half-width of 0.015 to 0.05,
                // and a peak strength of 0.5 to 1.
                for (int f = 0; f < fingers; f++) { cx[f, 0] = (float)rnd.NextDouble(); cx[f, 1] = 0.015f + (float)rnd.NextDouble() * 0.035f; cx[f, 2] = 0.5f + (float)rnd.NextDouble() * 0.5f; }
                for (int y = 0; y < R; y++)
                {
                    for (int x = 0; x < R; x++)
                    {
                        float u = x / (float)R, v = y / (float)R;
                        float best = 0f;
                        for (int f = 0; f < fingers; f++)
                        {
                            // Wrapped horizontal distance to the finger's centre line, kept within
                            // -0.5..0.5. The v * 0.35 term slants every finger across the texture.
                            float d = Mathf.Repeat(u - v * 0.35f - cx[f, 0] + 0.5f, 1f) - 0.5f;
                            // The finger's width varies along v, and 12.6 is close to 4π, so it
                            // swells and narrows about twice from bottom to top.
                            float th = cx[f, 1] * (0.6f + 0.4f * Mathf.Sin(v * 12.6f + f));
                            best = Mathf.Max(best, Mathf.Clamp01(1f - Mathf.Abs(d) / th) * cx[f, 2]);
                        }
                        // Squaring the alpha sharpens the edges. A pixel on a finger's centre line
                        // with strength 0.7 gets alpha 0.49.
                        px[y * R + x] = new Color(1f, 1f, 1f, best * best);
                    }
                }
                foamTex.SetPixels(px); foamTex.Apply(true);
                return foamTex;
            }
        }

        /// <summary>Builds the procedural textures and mesh and loads the water textures ahead of use.</summary>
        public static void Warm()
        {
            _ = Foam;
            _ = Whirl;
            Funnel();
            foreach (string name in new[] { "water_body.png", "water_web.png", "water_swirl.png", "water_spray.png" })
                Media.Texture(name);
        }

        // Whirl swirl: procedural spiral arms
        private static Texture2D Whirl
        {
            get
            {
                if (!whirl)
                {
                    whirl = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                    Color[] px = new Color[128 * 128];
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            // Maps the pixel to -1..1 about the texture centre, so r is 1 at the
                            // edge midpoints.
                            float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy), ang = Mathf.Atan2(dy, dx);
                            // ang * 3 gives three arms, and r * 11 twists them as they move
                            // outward.
                            float arm = 0.5f + 0.5f * Mathf.Sin(ang * 3f + r * 11f);
                            // Alpha fades out over the inner quarter and the outer third. At r =
                            // 0.5 both clamps are 1, so alpha is 0.35 to 1 depending on the arm.
                            float a = Mathf.Clamp01((1f - r) * 3f) * Mathf.Clamp01(r * 4f) * (0.35f + 0.65f * arm * arm);
                            float c = 0.75f + 0.25f * arm;
                            px[y * 128 + x] = new Color(c, c, 1f, a);
                        }
                    whirl.SetPixels(px); whirl.Apply(); whirl.wrapMode = TextureWrapMode.Clamp;
                }
                return whirl;
            }
        }

        private static Mesh funnel;
        /// <summary>Funnel mesh: spiralling rings whose radius grows toward the top. Lathe profile:
        /// ring radius as a function of height t (0 bottom .. 1 top).</summary>
        private static Mesh Funnel()
        {
            if (funnel) return funnel;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            // 11 rings of 29 vertices each. The extra vertex per ring duplicates the seam so U can
            // run 0..2 without wrapping back.
            const int R = 10, S = 28;
            for (int ri = 0; ri <= R; ri++)
            {
                float t = ri / (float)R;
                // The lerp factor runs 0..1 as t runs 0..1. At t = 0.5 it is 0.35, so the radius
                // is 0.42 + 0.58 * 0.35 ≈ 0.62 of a unit.
                float r = Mathf.Lerp(0.42f, 1f, t * t * 0.6f + t * 0.4f);
                for (int s = 0; s <= S; s++)
                {
                    float ang = s / (float)S * Mathf.PI * 2f + t * 2.4f; // rings spiral upward
                    v.Add(new Vector3(Mathf.Cos(ang) * r, t, Mathf.Sin(ang) * r));
                    // U covers 0..2 around each ring, so a texture repeats twice around the funnel
                    // before material tiling is applied.
                    uv.Add(new Vector2(s / (float)S * 2f, t));
                }
            }
            for (int ri = 0; ri < R; ri++)
                for (int s = 0; s < S; s++)
                {
                    // Index of the lower-left corner of the quad between ring ri and ring ri + 1.
                    // Each quad adds two triangles, 560 in total.
                    int a = ri * (S + 1) + s;
                    tris.AddRange(new[] { a, a + S + 1, a + 1, a + 1, a + S + 1, a + S + 2 });
                }
            funnel = new Mesh { name = "HiruzenFunnel" };
            funnel.SetVertices(v); funnel.SetUVs(0, uv); funnel.SetTriangles(tris, 0);
            funnel.RecalculateNormals(); funnel.RecalculateBounds();
            return funnel;
        }

        private void Start()
        {
            // Needs actor to be set already, since it reads actor.center here.
            transform.position = actor.center;
            Texture2D body = Media.Texture("water_body.png"), web = Media.Texture("water_web.png"); Media.Texture("water_swirl.png");
            // Calm swirling pool on the ground
            pool = Fx.Quad(transform, null, "Pool");
            poolMat = Fx.AlphaTex(Whirl);
            pool.GetComponent<Renderer>().sharedMaterial = poolMat;
            // A 90 degree tilt on X lays the quad flat. Update later overwrites this rotation
            // every frame and keeps the tilt.
            pool.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            pool.transform.localPosition = Vector3.up * 0.12f;

            // Funnel: mesh layers spinning about the cast axis
            for (int i = 0; i < 5; i++)
            {
                // five layers: water body, web highlight, inner body, tendril foam, additive foam edge
                GameObject plate = new GameObject("Funnel" + i); plate.transform.SetParent(transform, false);
                plate.AddComponent<MeshFilter>().sharedMesh = Funnel();
                MeshRenderer mr = plate.AddComponent<MeshRenderer>(); mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Layers 0 and 2 are alpha-blended body water, layer 1 is the additive web, layer
                // 3 is alpha foam and layer 4 is additive foam. A missing texture falls back to
                // Fx.Soft.
                Material m = i == 3 ? Fx.AlphaTex(Foam) : i == 4 ? Fx.Additive(Foam) : i == 1 ? Fx.Additive(web ? web : Fx.Soft) : Fx.AlphaTex(body ? body : Fx.Soft);
                m.mainTextureScale = i == 4 ? new Vector2(5f, 2.5f) : i == 3 ? new Vector2(3f, 1.5f) : new Vector2(i == 1 ? 3f : 2f, i == 1 ? 2f : 1f);
                mr.sharedMaterial = m; mats.Add(m); layers.Add(plate.transform);
            }
            // Foam band sitting at the rim, orbiting and rising
            foam = Fx.Particles(transform, Fx.SmokeMat, new Color(0.92f, 0.97f, 1f, 0.7f), 1.6f, 0.9f, 1f, 160);
            ParticleSystem.ShapeModule fsh = foam.shape; fsh.shapeType = ParticleSystemShapeType.Circle;
            // The radius used in Update. These emitters keep their shape radius from Start.
            fsh.radius = VortexActor.Radius * 0.95f; fsh.radiusThickness = 0.15f; fsh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule fvol = foam.velocityOverLifetime;
            fvol.enabled = true; fvol.orbitalY = new ParticleSystem.MinMaxCurve(3.2f); fvol.y = new ParticleSystem.MinMaxCurve(1.2f);
            // Local simulation carries the orbiting foam along if the vortex object moves.
            ParticleSystem.MainModule fm = foam.main; fm.loop = true; fm.simulationSpace = ParticleSystemSimulationSpace.Local;
            foam.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f;
            foam.Play();
            // Raindrops spraying out from the rim spin zone
            drops = Fx.Particles(transform, Fx.AlphaSoft, new Color(0.75f, 0.9f, 1f, 0.95f), 0.22f, 1.1f, 11f, 220);
            // The cone radius is a fixed 6.8 units, not derived from VortexActor.Radius.
            ParticleSystem.ShapeModule dsh = drops.shape; dsh.shapeType = ParticleSystemShapeType.Cone; dsh.angle = 70f; dsh.radius = 6.8f;
            dsh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.MainModule dm = drops.main; dm.loop = true; dm.gravityModifier = 1.4f; dm.startSpeed = new ParticleSystem.MinMaxCurve(6f, 14f);
            ParticleSystem.VelocityOverLifetimeModule dvol = drops.velocityOverLifetime;
            // A start speed of 6 to 14, an outward radial push and 1.4 gravity throw the drops up
            // and out so they fall back down.
            dvol.enabled = true; dvol.radial = new ParticleSystem.MinMaxCurve(6f);
            drops.Play();
            // Mist ring where air meets pond
            mist = Fx.Particles(transform, Fx.SmokeMat, new Color(0.8f, 0.9f, 1f, 0.22f), 5f, 1.8f, 1.5f, 40);
            ParticleSystem.ShapeModule msh = mist.shape; msh.shapeType = ParticleSystemShapeType.Circle; msh.radius = VortexActor.Radius * 1.05f; msh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.MainModule mm = mist.main; mm.loop = true;
            mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.3f;
            mist.Play();
            // White crests spinning around the rim - they read as the surface swirl
            crest = Fx.Particles(transform, Fx.AlphaSoft, new Color(0.95f, 1f, 1f, 0.85f), 0.5f, 0.7f, 5f, 160);
            // This is the only shape radius that Update changes later. It also moves the shape up
            // to the funnel's top.
            ParticleSystem.ShapeModule csh = crest.shape; csh.shapeType = ParticleSystemShapeType.Circle; csh.radius = VortexActor.Radius;
            csh.radiusThickness = 0.05f; csh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule cvol = crest.velocityOverLifetime;
            cvol.enabled = true; cvol.orbitalY = new ParticleSystem.MinMaxCurve(4f); cvol.radial = new ParticleSystem.MinMaxCurve(3f);
            ParticleSystem.MainModule cm = crest.main; cm.loop = true; cm.gravityModifier = 0.8f; cm.simulationSpace = ParticleSystemSimulationSpace.Local;
            crest.Play();
            // Three splash rings on the ground
            for (int i = 0; i < 3; i++)
            {
                GameObject ring = Fx.Quad(transform, Fx.AlphaTex(Fx.Ring), "SplashRing" + i);
                ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // The rings sit at 0.18, 0.21 and 0.24, each above the pool at 0.12 and above the
                // ring before it.
                ring.transform.localPosition = Vector3.up * (0.18f + i * 0.03f);
                // Each ring has its own material, so Update can fade each one on its own cycle.
                splashRings.Add(ring.transform); splashMats.Add(ring.GetComponent<Renderer>().sharedMaterial);
            }
            Texture2D spr = Media.Texture("water_spray.png");
            spray = Fx.Particles(transform, Fx.AlphaTex(spr ? spr : Fx.Soft), new Color(0.7f, 0.88f, 1f, 0.85f), 0.8f, 1f, 6f, 160);
            ParticleSystem.EmissionModule sem = spray.emission; sem.rateOverTime = 70f;
            ParticleSystem.ShapeModule ssh = spray.shape; ssh.shapeType = ParticleSystemShapeType.Circle; ssh.radius = VortexActor.Radius * 0.7f;
            ssh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule svol = spray.velocityOverLifetime;
            svol.enabled = true; svol.orbitalY = new ParticleSystem.MinMaxCurve(2.4f);
            // Spray rises at 9 units per second while being pulled inward at 1.8 and orbiting at
            // 2.4.
            svol.y = new ParticleSystem.MinMaxCurve(9f); svol.radial = new ParticleSystem.MinMaxCurve(-1.8f); // rising & inward
            ParticleSystem.MainModule spm = spray.main; spm.loop = true; spm.simulationSpace = ParticleSystemSimulationSpace.Local;
            spray.Play();
            // No Play call is made. Update releases sparks in bursts with Emit while the vortex is
            // electrified.
            sparks = Fx.Particles(transform, Fx.Glow, new Color(0.7f, 0.9f, 1f), 0.4f, 0.35f, 12f, 80);
        }

        private void Update()
        {
            // Removes only this component. Its objects stay, frozen at their last state.
            if (!actor) { Destroy(this); return; }
            float age = actor.Age;
            float radius = VortexActor.Radius;
            float depth = VortexActor.Height;                     // funnel height
            // Grows from 0 to 1 over the first 0.45 seconds.
            float grow = Mathf.Clamp01(age / 0.45f);
            // Smooth 0..1 ramp between ages 0.27 and 0.72. At age 0.5 the input is about 0.51,
            // giving about 0.52. It drives how tall the funnel rises.
            float collapse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.27f) / 0.45f));

            // Expects CollapseEnd to be later than VortexEnd. Otherwise this divides by zero or a
            // negative span.
            float fade = Mathf.Clamp01((age - VortexActor.VortexEnd) / (VortexActor.CollapseEnd - VortexActor.VortexEnd)); // funnel narrows and sinks before the break-up
            float vein = Mathf.Clamp01((age - VortexActor.CollapseEnd) / 0.25f); // last beat: everything breaks up together
            bool thunder = actor.electrified && age >= actor.electrifyTime;
            float clarity = 1f;  // fades the funnel when the camera is close to the center
            Camera cam = Fx.Cam();
            if (cam)
            {
                Vector3 d = cam.transform.position - actor.center; d.y = 0;
                // Horizontal distance only. Within half a radius of the centre the layers drop to
                // 22% opacity, and from 1.4 radii out they are fully opaque.
                clarity = Mathf.Lerp(0.22f, 1f, Mathf.Clamp01((d.magnitude - radius * 0.5f) / (radius * 0.9f)));
            }

            // The pool's diameter reaches 1.9 radii once grown and shrinks to zero as the break-up
            // finishes.
            pool.transform.localScale = Vector3.one * radius * 1.9f * grow * (1f - vein);
            pool.transform.localRotation = Quaternion.Euler(90f, age * 140f, 0f);
            poolMat.SetColor("_TintColor", thunder
                ? new Color(0.7f, 0.9f, 1f, 0.9f * (1f - vein))
                : new Color(0.45f, 0.75f, 1f, 0.85f * grow * (1f - vein)));
            // Five funnel layers, each with its own width, spin speed, scroll and tint
            for (int li = 0; li < layers.Count; li++)
            {
                float w = new[] { 1.0f, 0.82f, 0.66f, 1.02f, 1.05f }[li];
                // Squaring fade delays the narrowing, so a layer shrinks toward 18% of its width
                // mostly near CollapseEnd.
                float widen = radius * w * Mathf.Lerp(1f, 0.18f, fade * fade);
                float rise = depth * collapse * Mathf.Lerp(1f, 0.55f, fade) * (1f - vein);
                // The 0.01 floor keeps the height scale from reaching zero after break-up.
                layers[li].localScale = new Vector3(widen, Mathf.Max(0.01f, rise), widen);
                // Each layer has its own speed and direction. Layer 1 spins at 440 * -0.7 = -308
                // degrees per second, against layer 0 at +300.
                layers[li].localRotation = Quaternion.Euler(0f, age * new[] { 300f, 440f, 580f, 360f, 520f }[li] * new[] { 1f, -0.7f, 1f, -1f, 1f }[li], 0f);
                // Fast strong scroll so the water visibly SWIRLS
                Material mm = mats[li];
                // Higher layers scroll faster. Layer 4 moves 1.15 in U and -3.3 in V per second.
                mm.mainTextureOffset = new Vector2(age * (0.35f + li * 0.2f), -age * (1.3f + li * 0.5f));
                Color tint = thunder
                    ? Color.Lerp(new Color(0.75f, 0.92f, 1f), Color.white, Mathf.PingPong(Time.time * 9f, 1f))
                    : new[] { new Color(0.12f, 0.38f, 0.85f), new Color(0.75f, 0.92f, 1f), new Color(0.3f, 0.62f, 1f), new Color(0.92f, 0.98f, 1f), new Color(0.7f, 0.9f, 1f) }[li];
                // Per-layer base opacity is scaled by rise, break-up and camera closeness, so the
                // funnel is invisible before collapse starts ramping.
                tint.a = new[] { 0.55f, 0.38f, 0.45f, 0.6f, 0.3f }[li] * collapse * (1f - vein) * clarity;
                mm.SetColor("_TintColor", tint);
            }
            ParticleSystem.EmissionModule em = spray.emission;
            // All emission stops at CollapseEnd. Particles already alive finish their lifetimes.
            em.rateOverTime = (age < VortexActor.CollapseEnd) ? 90f * collapse : 0f;
            bool act = age < VortexActor.CollapseEnd;
            // Foam + extras run out the same window as the spray
            ParticleSystem.EmissionModule fem = foam.emission; fem.rateOverTime = act ? 120f * grow : 0f;
            ParticleSystem.EmissionModule dem = drops.emission; dem.rateOverTime = act ? 110f * collapse : 0f;
            ParticleSystem.EmissionModule mem = mist.emission; mem.rateOverTime = act ? 14f * grow : 0f;
            ParticleSystem.EmissionModule cem = crest.emission; cem.rateOverTime = act ? 90f * collapse : 0f;
            // crests ride the top of the funnel
            ParticleSystem.ShapeModule cs = crest.shape; cs.position = Vector3.up * depth * collapse * Mathf.Lerp(1f, 0.55f, fade) * 0.97f;
            cs.radius = radius * Mathf.Lerp(1f, 0.3f, fade);
            // Splash rings pulse outward in a staggered cycle
            for (int i = 0; i < splashRings.Count; i++)
            {
                // Each ring cycles every 0.55 seconds, a third of a cycle apart. At age 0 the
                // rings start at p = 0, 0.33 and 0.67.
                float p = Mathf.Repeat(age / 0.55f + i / 3f, 1f);
                // Each ring's diameter goes from 0.9 to 1.45 times the vortex diameter, fading out
                // as it widens.
                splashRings[i].localScale = Vector3.one * radius * 2f * Mathf.Lerp(0.9f, 1.45f, p) * grow;
                splashMats[i].SetColor("_TintColor", new Color(0.85f, 0.95f, 1f, 0.55f * (1f - p) * grow * (1f - vein)));
            }
            // Lightning arcs while electrified
            if (thunder && age < 6f)
            {
                if (Random.value < 0.35f) sparks.Emit(4);
                // The five arc renderers are created once, on the first electrified frame, and
                // reused afterward.
                while (arcs.Count < 5) { GameObject a = new GameObject("Arc"); a.transform.SetParent(transform, false); LineRenderer lr = a.AddComponent<LineRenderer>(); lr.sharedMaterial = Fx.Glow; lr.useWorldSpace = true; lr.positionCount = 8; lr.widthMultiplier = 0.22f; lr.startColor = lr.endColor = new Color(0.85f, 0.95f, 1f, 1f); arcs.Add(lr); }
                foreach (LineRenderer lr in arcs)
                {
                    // About half the arcs pick a new path each frame, and the rest keep their
                    // previous points.
                    if (Random.value < 0.5f)
                    {
                        float a0 = Random.value * 6.28f;
                        float h0 = Random.value * depth * 0.8f;
                        for (int k = 0; k < 8; k++)
                        {
                            float p = k / 7f;
                            // The arc climbs 4 units while sweeping 1.5 radians around the axis
                            // and moving out from 0.4 to 0.9 of the radius. Fade pulls it inward,
                            // down to 20% at full fade.
                            float rr = radius * (0.4f + 0.5f * p) * (1f - fade * 0.8f);
                            lr.SetPosition(k, actor.center + new Vector3(Mathf.Cos(a0 + p * 1.5f) * rr, h0 + p * 4f, Mathf.Sin(a0 + p * 1.5f) * rr) + Random.insideUnitSphere * 0.5f);
                        }
                    }
                    // Random hiding makes the arcs flicker. They are only disabled, not destroyed,
                    // once thunder ends or age reaches 6.
                    lr.enabled = Random.value < 0.8f;
                }
            }
            else foreach (LineRenderer lr in arcs) lr.enabled = false;
        }
    }
}

using System;
using RoR2;
using UnityEngine;

namespace HiruzenMod
{
    // Tar. Stream and head thrust share one clock; a brown sheen runs over the core;
    // blobs shed along the stream, a splash on landing and a ground pool that fades out.
    public sealed class MudSpew : MonoBehaviour
    {
        public static float Reach = 0.20f;      // time for the front to reach the target
        /// <summary>
        /// The tail leaves the mouth at PourEnd and reaches the target at FallEnd. FallEnd must
        /// stay above PourEnd, or the tail phase divides by zero or runs backwards.
        /// </summary>
        public static float PourEnd = 0.50f;
        public static float FallEnd = 0.68f;
        public static float Arc = 0.42f;        // high and slow: a pour, not a jet
        public static float Side = 0.20f;
        public static float WidthMouth = 0.26f; // thick rushing slab
        public static float WidthGround = 1.15f;
        public static float JawDeg = 20f;
        public static float Thrust = 9f;
        /// <summary>
        /// Full pool size: PoolW across the shot, PoolD along it.
        /// </summary>
        public static float PoolW = 9f;
        public static float PoolD = 3.6f;
        public static Color BlobCol = new Color(0.34f, 0.22f, 0.11f, 1f);
        public static Color MudCol = new Color(0.19f, 0.125f, 0.07f, 1f);
        public static Color MudDark = new Color(0.11f, 0.075f, 0.045f, 1f);
        public static Color SheenCol = new Color(0.27f, 0.19f, 0.11f, 0.5f);

        /// <summary>
        /// These are built once and shared by every instance. OnDestroy frees only the per-instance
        /// copies made from them.
        /// </summary>
        static Material streakMat, blobMat, poolBase, mudRock;

        CharacterBody body;
        CharVisual    v;
        Vector3       target, fwd;
        float         born;
        LineRenderer  core, sheen;
        ParticleSystem blobs, splash, mouthBurst;
        bool          burst;
        Transform     pool;
        Material      poolMat, coreMat, sheenMat;
        bool          landed;

        public static MudSpew Begin(CharacterBody body, Vector3 target, Vector3 fwd)
        {
            // The object sits at the world origin. It serves as a parent and as the last mouth
            // fallback.
            var m = new GameObject("HiruzenMudSpew").AddComponent<MudSpew>();
            m.body = body;
            m.v = CharVisual.Find(body);
            m.target = target;
            m.fwd = fwd;
            m.born = Time.time;
            m.Build();
            Combat.Trace?.Invoke("MUDSPEW start target=" + target.ToString("F1"));
            return m;
        }

    private void Build()
        {
            // Files may ship later; a missing one must not break the build.
            if (!streakMat)
            {
                streakMat = Fx.AlphaTex(Media.Texture("mud.png"));
                var blobTex = Media.Texture("mud_blobs.png");
                blobMat = Fx.AlphaTex(blobTex ? blobTex : Fx.Cloud);
                poolBase = Fx.AlphaTex(Fx.Cloud);
            }
            // Each animates on its own clock, so two instances never share a tiling offset.
            coreMat = new Material(streakMat);
            coreMat.SetColor("_TintColor", new Color(MudCol.r, MudCol.g, MudCol.b, 1f));
            // Core and sheen differ in tiling (3 vs 5) and scroll speed (6 vs 9), so their
            // patterns never move in step.
            coreMat.mainTextureScale = new Vector2(3f, 1f);

            sheenMat = new Material(streakMat);
            sheenMat.SetColor("_TintColor", SheenCol);
            sheenMat.mainTextureScale = new Vector2(5f, 1f);

            core = Line("MudStream", coreMat, 1f);
            sheen = Line("MudSheen", sheenMat, 0.30f);

            // Blobs shed along the stream.
            blobs = Fx.Particles(transform, blobMat, BlobCol, 0.55f, 0.70f, 3f, 120);
            Sheet(blobs);
            var bm = blobs.main;
            bm.gravityModifier = 1.6f; // mud does not fly, it falls away
            bm.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.55f);
            bm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var bs = blobs.shape;
            bs.radius = 0.15f;

            // Landing splash: big flat spray.
            splash = Fx.Particles(transform, blobMat, BlobCol, 0.9f, 0.8f, 7f, 80);
            mouthBurst = Fx.Particles(transform, blobMat, BlobCol, 0.6f, 0.45f, 5f, 40);
            Sheet(mouthBurst);
            var mm = mouthBurst.main;
            mm.gravityModifier = 1.2f;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            mm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            Sheet(splash);
            var sm = splash.main;
            sm.gravityModifier = 1.8f;
            sm.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
            sm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var ss = splash.shape;
            ss.shapeType = ParticleSystemShapeType.Hemisphere;
            ss.radius = 0.8f;
            // Turns the hemisphere's opening from +Z to up, so the landing spray rises off the
            // ground.
            ss.rotation = new Vector3(-90f, 0f, 0f);

            // 0.68 + 2.4 = 3.08 s, which outlives the pool; the pool is fully faded at 0.20 + 1.4
            // + 0.9 = 2.5 s.
            Destroy(gameObject, FallEnd + 2.4f);
        }

        static void Sheet(ParticleSystem ps)
        {
            // Blobs run through the 8-tile sheet over their life.
            var ts = ps.textureSheetAnimation;
            ts.enabled = true;
            ts.numTilesX = 1;
            ts.numTilesY = 8;
            ts.frameOverTime = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            // Size stays constant; they fade out at the end of their life.
            var so = ps.sizeOverLifetime;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1f));
            var col = ps.colorOverLifetime;
            var g = new Gradient();
            // Full alpha for the first 70% of life, then a linear fade to zero.
            g.SetKeys(
                new [] { new GradientColorKey(Color.white, 0f),
                         new GradientColorKey(Color.white, 1f) },
                new [] { new GradientAlphaKey(1f, 0f),
                         new GradientAlphaKey(1f, 0.7f),
                         new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

    private LineRenderer Line(string name, Material mat, float widthMul)
        {
            var o = new GameObject(name);
            o.transform.SetParent(transform, false);
            var lr = o.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = 24;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 3;
            lr.alignment = LineAlignment.View;
            // Width for widthMul 1 is 0.26 at the mouth, (0.26 + 1.15) × 0.45 ≈ 0.63 at 55% of the
            // length, and 1.15 at the ground. The sheen gets 0.30 of each.
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, WidthMouth * widthMul),
                new Keyframe(0.55f, (WidthMouth + WidthGround) * 0.45f * widthMul),
                new Keyframe(1f, WidthGround * widthMul));
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        // Just in front of the face, below the snout, at jaw height. The pour
        // has to read as coming out of the mouth, not out of the cheek.
        Vector3 Mouth()
        {
            // Head bone first, then a point above the body core, then this object's own position.
            var head = v ? v.Bone("head") : null;
            var f = v && v.Presentation ? v.Presentation.forward : fwd;
            return head
                ? head.position + f * 0.20f - Vector3.up * 0.07f
                : (body
                    ? body.corePosition + Vector3.up * 0.5f + f * 0.30f
                    : transform.position);
        }

        /// <summary>
        /// This is zero when fwd is vertical, because a zero vector normalizes to zero. The
        /// sideways bend then drops out.
        /// </summary>
        Vector3 Right => Vector3.Cross(Vector3.up, fwd).normalized;

        Vector3 At(Vector3 a, float s)
        {
            var b = target;
            float d = Vector3.Distance(a, b);
            // Quadratic Bézier to the target. For d = 10 the control point sits 4.2 up, 0.8
            // forward and 2 right of the chord midpoint, so the curve's midpoint is offset by half
            // of each.
            var m = (a + b) * 0.5f + Vector3.up * d * Arc + fwd * d * 0.08f + Right * d * Side;
            float u = 1f - s;
            return u * u * a + 2f * u * s * m + s * s * b;
        }

    private void Update()
        {
            float age = Time.time - born;
            var mouth = Mouth();
            // head and tail are curve parameters in 0..1. Squaring the tail makes it leave slowly
            // and then speed up: at age 0.59 it is 0.5² = 0.25.
            float head = Mathf.Clamp01(age / Reach);
            float tail = Mathf.Clamp01((age - PourEnd) / (FallEnd - PourEnd));
            tail *= tail;

            // The jaw drops open at shot release, stays open while the mud
            // flows, then snaps shut once the last of it has left. This and the
            // head thrust both follow the same age clock as the rope itself.
            if (v)
            {
                // The jaw is fully open by 0.08 s and shut by PourEnd + 0.15 = 0.65 s.
                float jawIn = Mathf.Clamp01(age / 0.08f);
                float jawOut = 1f - Mathf.Clamp01((age - PourEnd) / 0.15f);
                v.MouthOpen = jawIn * jawOut;
                // A half sine: zero at the start, peak Thrust at 0.30 s, zero again at 0.60 s.
                v.HeadThrust = Thrust * Mathf.Sin(Mathf.Clamp01(age / (PourEnd + 0.1f)) * Mathf.PI);
            }

            // Muzzle burst: a radial spray at the mouth that travels forward
            // so the designated mouth point has a readable source of its own.
            if (!burst)
            {
                burst = true;
                var side = Right;
                for (int i = 0; i < 16; i++)
                {
                    var dir = (fwd + Vector3.up * UnityEngine.Random.Range(0.1f, 0.7f)
                        + side * UnityEngine.Random.Range(-0.9f, 0.9f)).normalized;
                    mouthBurst.Emit(new ParticleSystem.EmitParams
                    {
                        position = mouth + UnityEngine.Random.insideUnitSphere * 0.08f,
                        velocity = dir * UnityEngine.Random.Range(2.5f, 6f),
                        applyShapeToPosition = false
                    }, 1);
                }
            }

            float fade = Mathf.Clamp01((age - 0.03f) / 0.12f);
            core.widthMultiplier = fade;
            sheen.widthMultiplier = fade;
            // The 0.01 margin hides a line whose ends have nearly met. Nothing is drawn before
            // 0.03 s or from FallEnd on.
            bool alive = head > tail + 0.01f && age < FallEnd && age > 0.03f;
            foreach (var lr in new[] { core, sheen })
            {
                lr.enabled = alive;
                if (!alive)
                {
                    continue;
                }
                for (int i = 0; i < lr.positionCount; i++)
                {
                    // Points are spaced evenly in curve parameter between tail and head, so the
                    // drawn part shortens from behind.
                    float s = Mathf.Lerp(tail, head, i / (lr.positionCount - 1f));
                    var point = At(mouth, s);
                    if (lr == sheen)
                    {
                        // Band it off a little above the body so it reads as surface.
                        point += Vector3.up * 0.07f * (1f - s);
                    }
                    lr.SetPosition(i, point);
                }
            }

            if (alive)
            {
                // Scroll both textures along the stream.
                coreMat.mainTextureOffset = new Vector2(-age * 6f, 0f);
                sheenMat.mainTextureOffset = new Vector2(-age * 9f, 0.1f);
            }

            // Blobs: shed along the live part of the stream, about 70 per second.
            if (alive && Time.deltaTime > 0f)
            {
                // At 60 fps this gives 1 blob per frame, at 30 fps 2. The floor of one per frame
                // means higher frame rates shed more than 70 per second.
                int count = Mathf.Max(1, Mathf.RoundToInt(70f * Time.deltaTime));
                for (int i = 0; i < count; i++)
                {
                    float s = UnityEngine.Random.Range(tail, head);
                    var p = At(mouth, s);
                    // At s = 1 the step ahead is empty, so the direction is zero and the blob
                    // keeps only its random velocity.
                    var next = At(mouth, Mathf.Min(1f, s + 0.03f)) - p;
                    var d = next.normalized;
                    blobs.Emit(new ParticleSystem.EmitParams
                    {
                        position = p + UnityEngine.Random.insideUnitSphere * 0.15f,
                        velocity = d * UnityEngine.Random.Range(4f, 9f)
                            + UnityEngine.Random.insideUnitSphere * 1.5f,
                        applyShapeToPosition = false
                    }, 1);
                }
            }

            // Runs once, when the front reaches the target at age Reach.
            if (!landed && age >= Reach)
            {
                landed = true;
                Land();
            }

            // The pool spreads under the target; while the pour lasts,
            // splashes keep kicking up from it.
            if (pool)
            {
                // a is the time since landing. The pool reaches full size 0.4 s after it, holds
                // full alpha until 1.4 s, and is transparent by 2.3 s.
                float a = age - Reach;
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(a / 0.4f));
                // Opaque at first, then it fades out.
                float alpha = 1f - Mathf.Clamp01((a - 1.4f) / 0.9f);
                // Wide and flat: spilled tar across the ground.
                pool.localScale = new Vector3(PoolW * (0.25f + 0.75f * grow),
                    PoolD * (0.35f + 0.65f * grow), 1f);
                poolMat.SetColor("_TintColor", new Color(MudDark.r, MudDark.g, MudDark.b, alpha));
                // Emits on about half the frames until PourEnd, so the splash count follows the
                // frame rate.
                if (age < PourEnd && UnityEngine.Random.value < 0.5f)
                {
                    splash.Emit(new ParticleSystem.EmitParams
                    {
                        position = target + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.6f,
                        velocity = Vector3.up * UnityEngine.Random.Range(3f, 6f)
                            + UnityEngine.Random.insideUnitSphere * 3f,
                        applyShapeToPosition = false
                    }, 1);
                }
            }

            // Jaw always closes and head thrust always ends, even if the state drops early.
            if (v && age > FallEnd + 0.2f && v.MouthOpen > 0f)
            {
                v.MouthOpen = 0f;
                v.HeadThrust = 0f;
            }
        }

        void Land()
        {
            // Moved here because Emit(26) spawns from the system's own shape. The later emits pass
            // their own positions.
            splash.transform.position = target + Vector3.up * 0.15f;
            splash.Emit(26);
            var quad = Fx.Quad(transform, null, "MudPool");
            poolMat = new Material(poolBase);
            quad.GetComponent<Renderer>().sharedMaterial = poolMat;
            pool = quad.transform;
            pool.position = target + Vector3.up * 0.1f;
            // The quad faces down with its up along fwd, so width runs across the shot and depth
            // along it.
            pool.rotation = Quaternion.LookRotation(Vector3.down, fwd);
            pool.localScale = Vector3.one * 0.1f;
            // Landing debris around the target.
            Fx.Debris(target, 1.2f, 6, 5f, 0.9f, 0.8f, MudRock);
            Combat.Trace?.Invoke("MUDSPEW landed t=" + (Time.time - born).ToString("0.00"));
        }

        // Mud-coloured rock for splashes and landing debris.
        static Material MudRock
        {
            get
            {
                if (!mudRock)
                {
                    // Copied once from the ember material and shared. Emission is turned off only
                    // where the shader has that property.
                    mudRock = new Material(Fx.EmberRockMat);
                    mudRock.color = new Color(0.42f, 0.3f, 0.2f);
                    if (mudRock.HasProperty("_EmPower"))
                    {
                        mudRock.SetFloat("_EmPower", 0f);
                    }
                }
                return mudRock;
            }
        }

        void OnDestroy()
        {
            if (v)
            {
                v.MouthOpen = 0f;
                v.HeadThrust = 0f;
            }
            // poolMat is null when the stream never landed; the check skips it.
            foreach (var m in new[] { coreMat, sheenMat, poolMat })
            {
                if (m)
                {
                    Destroy(m);
                }
            }
        }
    }
}

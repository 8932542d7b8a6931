/*
 * Builds one flame out of seven looping particle systems under a single GameObject, sharing static
 * materials made on first use. A caller uses Create, then calls Set repeatedly to place and aim
 * the stream and give it a heat h from 0 to 1 and a front flag, then calls Stop. Set refreshes
 * lifetimes, sizes, rates and cone angles on every call. It rebuilds the colour gradients only
 * when heat or the front flag has changed enough. Stop ends emission, shortens particles already
 * in flight and destroys the object 2.6 s later.
 */
using System;
using UnityEngine;

namespace HiruzenMod
{
    // Heat 0 = a dull red flame. 1 = a white-hot core. Several layered particle systems
    // (body, billow, roll, core, smoke, embers, front) make up one stream.
    public sealed class FlameStream : MonoBehaviour
    {
        /// <summary>
        /// Rise, EmitX/Y and NoiseX/Y are read only in Build, so changes affect new streams. Cone,
        /// ConeHeat, Rate and SprX/Y are read on every Set.
        /// </summary>
        public static float Rise = -0.32f;
        public static float Cone = 11f;
        public static float ConeHeat = 4f;
        public static float Rate = 58f;
        public static float SprX = 1.2f, SprY = 0.84f;
        public static float EmitX = 1.35f, EmitY = 0.75f;
        public static float NoiseX = 1f, NoiseY = 0.85f;
        private ParticleSystem body, roll, core, smoke, embers, front, billow;
        /// <summary>
        /// Starts at -1 so the first Set always builds the gradients.
        /// </summary>
        private float lastHeat = -1f;
        private bool lastFront;
        /// <summary>
        /// Makes Stop run once; repeat calls return at once.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Shared by every stream; the static check on softMat stands for all five, which are
        /// created together.
        /// </summary>
        private static Material softMat, coreMat, frontMat, celMat, cloudMat;

        public static FlameStream Create()
        {
            var g = new GameObject("HiruzenFlameStream");
            var fs = g.AddComponent<FlameStream>();
            fs.Build();
            return fs;
        }

        /// <summary>
        /// Shared setup. The body call passes size 5, speed 30, lifetime 1.0, cone angle 22, rate
        /// 80, max 420, screen cap 0.55 and initial growth 0.22.
        /// </summary>
        private static ParticleSystem Make(Transform parent, Material mat, float size, float speed, float life, float angle,
            int rate, int max, float screenCap, float grow0 = 0.18f)
        {
            var ps = Fx.Particles(parent, mat, Color.white, size, life, speed, max);
            var m = ps.main;
            m.loop = true;
            // Start speed spreads from 80% to 100% of speed, e.g. 24 to 30 for the body.
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            // Random start rotation over a full turn in radians; Build narrows this for body,
            // billow and core.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angle;
            sh.radius = 0.12f;
            var em = ps.emission;
            em.rateOverTime = rate;
            var n = ps.noise;
            n.enabled = true;
            n.strength = new ParticleSystem.MinMaxCurve(1.4f);
            n.frequency = 0.55f;
            n.scrollSpeed = 1.4f;
            n.quality = ParticleSystemNoiseQuality.Medium;
            var sl = ps.sizeOverLifetime;
            sl.enabled = true;
            // Size multiplier eases from grow0 at birth to 1 at death.
            sl.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, grow0, 1f, 1.0f));
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // maxParticleSize is a fraction of the screen, so near particles stop growing on
            // screen past this cap.
            r.maxParticleSize = screenCap;
            r.minParticleSize = 0f;
            return ps;
        }

        // A sprite is not square, so the start size is split per axis by the sprite's aspect.
        private static void Wide(ParticleSystem.MainModule m, float lo, float hi)
        {
            // With lo = 4.5 and the default aspect factors, X starts at 5.4 and Y at 3.78.
            m.startSizeX = new ParticleSystem.MinMaxCurve(lo * SprX, hi * SprX);
            m.startSizeY = new ParticleSystem.MinMaxCurve(lo * SprY, hi * SprY);
            // Z is fixed at 1 because the sprites are flat.
            m.startSizeZ = 1f;
        }

        /// <summary>
        /// Colour keys pair c with ct and alpha keys pair a with at. The two sets are sized
        /// independently, and each time array must be at least as long as its values.
        /// </summary>
        private static Gradient G(Color[] c, float[] ct, float[] a, float[] at)
        {
            var grad = new Gradient();
            var ck = new GradientColorKey[c.Length];
            for (int i = 0; i < c.Length; i++) ck[i] = new GradientColorKey(c[i], ct[i]);
            var ak = new GradientAlphaKey[a.Length];
            for (int i = 0; i < a.Length; i++) ak[i] = new GradientAlphaKey(a[i], at[i]);
            grad.SetKeys(ck, ak);
            return grad;
        }

        private void Build()
        {
            if (!softMat)
            {
                softMat = Fx.AlphaTex(Fx.Soft);
                cloudMat = Fx.AlphaTex(Fx.Cloud);
                // A separate material from the same cloud texture, so the core does not share an
                // instance with body and billow.
                coreMat = Fx.AlphaTex(Fx.Cloud);
                frontMat = Fx.AlphaTex(Media.Texture("wind_streak.png"));
                celMat = Fx.AlphaTex(Media.Texture("fire_flame.png"));
            }

            // growth holds back until late in each particle's life: tight at the mouth, full size by the end
            body  = Make(transform, cloudMat, 5f, 30,  1.0f, 22, 80, 420, 0.55f, 0.22f);
            billow= Make(transform, cloudMat, 6f, 26,  1.1f, 26, 26, 160, 0.55f, 0.3f);
            roll  = Make(transform, celMat, 3.0f,  27,  0.90f, 22,  8, 60, 0.3f, 0.25f);
            core  = Make(transform, coreMat, 3.0f, 31,  0.80f, 9,  60, 260, 0.4f, 0.35f);
            // Makes the smoke climb.
            smoke = Make(transform, Fx.SmokeMat, 6.0f, 18, 1.6f, 24, 10, 90, 0.45f, 0.3f);
            {
                var m = smoke.main; m.gravityModifier = -0.6f;   // the smoke climbs
            }
            // Screen cap 0.01 keeps embers as specks, and grow0 of 1 means they never grow.
            embers= Make(transform, Fx.Glow, 0.18f, 26, 1.3f, 30, 30, 160, 0.01f, 1f);
            { var m = embers.main; m.gravityModifier = -0.2f;
              var n = embers.noise; n.strength = 2.5f; }
            // Rate 0 here; only Set with fr true turns the front on, at 16 per second.
            front = Make(transform, frontMat, 4.5f, 22, 0.8f, 34,  0,  80,  0.25f, 0.18f);

            // the smoke, the roll, and the billow emit just ahead of the mouth
            foreach (var ps in new[] { smoke, roll, billow })
            { var sh = ps.shape; sh.position = new Vector3(0f, 0f, 3f); }
            // the motion comes from per-axis noise rather than a curve along the stream
            foreach (var ps in new[] { body, billow, roll, core })
            { var sh = ps.shape; sh.scale = new Vector3(EmitX, EmitY, 1f); }
            // startSize3D lets Wide's separate X and Y sizes apply. Rotation is held within ±0.1
            // rad so the stretched sprites stay roughly aligned with the stream.
            foreach (var ps in new[] { body, billow, core })
            {
                var m = ps.main;
                m.startSize3D = true;
                m.startRotation  = new ParticleSystem.MinMaxCurve(-0.10f, 0.10f);
                var rot = ps.rotationOverLifetime;
                rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
                var n = ps.noise;
                n.separateAxes = true;
                n.strengthX = NoiseX;          // the pull off the axis
                n.strengthY = NoiseY;
                n.strengthZ = 1.2f;
            }
            // Rise is negative, so these layers drift upward.
            foreach (var ps in new[] { body, billow, roll })
            { var m = ps.main; m.gravityModifier = Rise; }

            foreach (var ps in new[] { body, billow, roll, core, smoke, embers, front }) ps.Play();
        }

        public void Set(Vector3 at, Vector3 dir, float h, bool fr, float dist = 17f)
        {
            transform.position = at;
            transform.rotation = Quaternion.LookRotation(dir);
            // Lifetime is 28/27 ≈ 1.04 s normally and 40/27 ≈ 1.48 s with the front.
            float sp = fr ? 40f : 28f;
            float life = sp / 27f;
            var m = body.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.85f, life);
            // At h = 0.5 this gives a size range of 5.75 to 9 before the aspect factors, i.e. X
            // 6.9–10.8. The rate is 58 × 1.5 = 87 per second and the cone is 11 + 4 × 0.5 = 13°.
            Wide(m, 4.5f + 2.5f * h, 7f + 4f * h);
            { var e = body.emission; e.rateOverTime = Rate * (1f + h); }
            // the cone widens with heat
            { var sh = body.shape; sh.angle = fr ? 36f : Cone + ConeHeat * h; }
            var b = billow.main;
            b.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.05f);
            Wide(b, 5f + 2f * h, 8f + 4f * h);
            { var sh = billow.shape; sh.angle = fr ? 40f : Cone + 3f + ConeHeat * h; }
            var r = roll.main;
            r.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life * 0.9f);
            var c = core.main;
            c.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life * 0.75f);
            Wide(c, 2.5f + 2f * h, 4f + 3.5f * h);
            { var e = core.emission; e.rateOverTime = 30f + 50f * h; }
            // the core's cone is a little under half the body's
            { var sh = core.shape; sh.angle = (fr ? 36f : Cone + ConeHeat * h) * 0.45f; }
            var s = smoke.main;
            s.startLifetime = new ParticleSystem.MinMaxCurve(life * 1.2f, life * 1.6f);
            { var e = smoke.emission; e.rateOverTime = 6f + 10f * h; }
            { var e = front.emission; e.rateOverTime = fr ? 16 : 0; }

            // Gradients are rebuilt only when heat moves by 0.05 or more, or the front flag flips.
            // Everything above still updates every call.
            if (Mathf.Abs(h - lastHeat) < 0.05f && fr == lastFront) return;
            lastHeat = h; lastFront = fr;

            var white = new Color(1f, 0.965f, 0.878f);
            var yellow = new Color(1f, 0.9f, 0.55f);
            var orange = new Color(1f, 0.74f, 0.20f);
            var red = new Color(1f, 0.42f, 0.07f);
            var deep = new Color(0.82f, 0.10f, 0.03f);
            var smokeC = new Color(0.32f, 0.05f, 0.02f);

            // Colours lerp from dull at h = 0 to bright at h = 1.
            var tip = Color.Lerp(red, orange, h);    // the envelope, wrapping around

            Color tail = Color.Lerp(deep, yellow, h);  // tail
            Color head = Color.Lerp(deep, red, h);     // scarlet head
            Color edge = Color.Lerp(smokeC, deep, h);  // dark edge

            // the body ends in the smoke colour
            var ct = body.colorOverLifetime;
            ct.enabled = true;
            // Body alpha rises from 0 to 0.8 by 0.45 of its life, then fades out as the colour
            // darkens to smoke.
            ct.color = G(new[] { tip, tail, head, edge, smokeC },
                new[] { 0f, 0.30f, 0.55f, 0.80f, 1f },
                new[] { 0f, 0.20f, 0.75f, 0.80f, 0.55f, 0f },
                new[] { 0f, 0.10f, 0.22f, 0.45f, 0.80f, 1f });

            var ct2 = billow.colorOverLifetime;
            ct2.enabled = true;
            ct2.color = G(new[] { head, edge, smokeC },
                new[] { 0f, 0.5f, 1f },
                new[] { 0f, 0.6f, 0.45f, 0f },
                new[] { 0f, 0.20f, 0.70f, 1f });

            var ct3 = roll.colorOverLifetime;
            ct3.enabled = true;
            ct3.color = G(new[] { tail, head, edge, deep },
                new[] { 0f, 0.35f, 0.7f, 1f },
                new[] { 0f, 0.7f, 0.55f, 0f },
                new[] { 0f, 0.20f, 0.70f, 1f });

            var cC = core.colorOverLifetime;
            cC.enabled = true;
            Color core_born = Color.Lerp(red, white, h);
            Color core_mid  = Color.Lerp(red, white, h * 0.9f);
            Color core_end  = Color.Lerp(deep, orange, h);
            // Core alpha stays 0 for its first 30% of life, so it appears only once clear of the
            // mouth.
            cC.color = G(new[] { core_born, core_mid, core_end },
                new[] { 0f, 0.6f, 1f },
                new[] { 0f, 0f, 0.75f, 0.7f, 0f },
                new[] { 0f, 0.30f, 0.45f, 0.75f, 1f });

            var cS = smoke.colorOverLifetime;
            cS.enabled = true;
            var paper = new Color(0.12f, 0.09f, 0.08f);
            // near-black smoke, at full opacity by 0.35 of its life, denser with heat
            cS.color = G(new[] { paper, paper },
                new[] { 0f, 1f },
                new[] { 0f, 0.50f + 0.20f * h, 0f },
                new[] { 0f, 0.35f, 1f });

            var cE = embers.colorOverLifetime;
            cE.enabled = true;
            // Embers start fully opaque and fade to nothing, yellow to deep red.
            cE.color = G(new[] { yellow, red, deep }, new[] { 0f, 0.5f, 1f },
                new[] { 1f, 0.8f, 0f }, new[] { 0f, 0.6f, 1f });

            var cF = front.colorOverLifetime;
            cF.enabled = true;
            cF.color = G(new[] { yellow, red }, new[] { 0f, 1f },
                new[] { 0f, 0.45f, 0f }, new[] { 0f, 0.30f, 1f });
        }

        public void Stop()
        {
            if (stopping) return;
            stopping = true;
            foreach (var ps in new[] { body, billow, roll, core, smoke, embers, front })
                if (ps) { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); TrimTail(ps); }
            // Particles already trimmed to 0.18 s are gone well before the object is destroyed.
            UnityEngine.Object.Destroy(gameObject, 2.6f);
        }

        // A particle's lifetime is fixed at birth, so the ones already in the air would keep their
        // full lifetime after the flame goes out. Capping the remaining lifetime ends them quickly.
        private static ParticleSystem.Particle[] tailBuf;

        private static void TrimTail(ParticleSystem p)
        {
            int n = p.particleCount;
            if (n == 0) return;
            // One static buffer, reused by all streams and grown to at least 256 or the current
            // count.
            if (tailBuf == null || tailBuf.Length < n) tailBuf = new ParticleSystem.Particle[Mathf.Max(n, 256)];
            n = p.GetParticles(tailBuf);
            const float cap = 0.18f;
            for (int i = 0; i < n; i++)
            {
                float r = tailBuf[i].remainingLifetime;
                if (r <= cap) continue;
                // Scaling startLifetime by the same factor keeps each particle's normalized age.
                // For example, remaining 0.6 of 1.0 gives k = 0.3, start 0.3 and remaining 0.18,
                // and the age stays 0.4, so colour and size curves do not jump.
                float k = cap / r;
                tailBuf[i].startLifetime *= k;
                tailBuf[i].remainingLifetime = cap;
            }
            // Only the n particles read back are written, so the count is unchanged.
            p.SetParticles(tailBuf, n);
        }
    }
}

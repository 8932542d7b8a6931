using RoR2;
using UnityEngine;

namespace HiruzenMod;

/// <summary>Hiruzen's smoke puff. It has three parts:
///  - a burst of soft, procedurally textured puffs that spring out from the centre, slow down and thin;
///  - a few wisps that orbit, rise and trail behind them;
///  - one short flash.
/// The puff texture has a few soft blobs and a warped rim, so a particle never reads as a ring.</summary>
public sealed class PoofFx : FxBase
{
    /// <summary>
    /// Tunables are static, so a change affects every puff spawned after it; BurstN and WispN are
    /// rounded to whole counts at emit time.
    /// </summary>
    public static float BurstN = 18, Speed = 4.2f, Size = 1.25f, Life = 0.65f, Drag = 0.22f;
    public static float WispN = 7, Flash = 0.3f, FrontFor = 0.15f;
    private static Texture2D puff;
    private static Material puffMat, wispMat;
    private Material front;
    private float frontUntil;
    private bool depthOn;

    private void Update()
    {
        // Depth on at the instant the smoke is past the wall's near edge, not a frame later: a fixed frame
        // count hides at 180 fps and shows the tail of the cloud against the wall at 30.
        if (!depthOn && front && Time.time >= frontUntil)
        {
            // Set first, so the depth switch happens only once.
            depthOn = true;
            front.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        }
    }

    private void OnDestroy()
    {
        if (front) Destroy(front);
    }

    /// <summary>
    /// Built on first use and then shared by every puff.
    /// </summary>
    private static Texture2D Puff => puff ? puff : (puff = MakePuff());

    private static Texture2D MakePuff()
    {
        const int n = 128;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
        var c = new Color[n * n];
        // Fixed seed, so the texture comes out the same on every run.
        var rng = new System.Random(23);
        // One value-noise grid: a handful of soft blobs and an uneven rim, so a particle turns into a bump
        // instead of a medal. Low-frequency everywhere; high frequency alpha is what reads as a hot spot
        // glaring through the cloud.
        var g = new float[17, 17];
        float Noise(float u, float v, int cells)
        {
            u *= cells; v *= cells;
            // The index wraps at 16 but the lookup also reads x + 1 and y + 1, so the grid must be
            // 17 wide; at u = 1 with 16 cells the index wraps to 0 with a zero fraction.
            int x = (int)u % 16, y = (int)v % 16;
            float fx = Mathf.SmoothStep(0, 1, u - (int)u), fy = Mathf.SmoothStep(0, 1, v - (int)v);
            return Mathf.Lerp(Mathf.Lerp(g[x, y], g[x + 1, y], fx), Mathf.Lerp(g[x, y + 1], g[x + 1, y + 1], fx), fy);
        }
        // The grid is filled here, before the first Noise call below.
        for (int x = 0; x < 17; x++) for (int y = 0; y < 17; y++) g[x, y] = (float)rng.NextDouble();
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (n - 1f), v = y / (n - 1f);
                // Corners reach about 1.41, which the clamp on alpha absorbs.
                float r = Vector2.Distance(new(u, v), new(0.5f, 0.5f)) / 0.5f;             // 0 centre, 1 edge
                // Soft blobs at three scales eat into the round falloff; brightness is highest near the
                // centre and drops towards the rim, so the puff is not a flat paint.
                float blob = Noise(u, v, 4) * .55f + Noise(u, v, 8) * .3f + Noise(u, v, 16) * .15f;
                // With blob = .5 the alpha is 1 at the centre (2.2 - .15 = 2.05, clamped) and
                // reaches 0 at r ≈ .93, so the rim fades before the quad's edge.
                float a = Mathf.Clamp01((1f - r) * 2.2f - (blob - .5f) * 1.4f - .15f);
                // Smoothstep on the alpha, so the edge has no visible crease.
                a = a * a * (3 - 2 * a);
                float lit = .86f + .14f * Mathf.Clamp01(1 - r) - (blob - .5f) * .12f;
                c[y * n + x] = new Color(lit, lit, lit, a);
            }
        // The texture was created with mipmaps, and Apply(true) rebuilds them from these pixels.
        t.SetPixels(c); t.Apply(true);
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    protected override void Begin()
    {
        // Runs .25 s past the longest puff lifetime, which also covers the wisps at Life * 1.1
        // (0.715 s against 0.9 s).
        life = Life + .25f;
        // Floored at .4, so a zero or tiny scale still gives a visible puff.
        float k = Mathf.Max(.4f, data.scale);
        // Both shared materials are made together, so testing puffMat alone is enough.
        if (!puffMat) { puffMat = Fx.AlphaTex(Puff); wispMat = Fx.AlphaTex(Fx.Soft); }

        // 1. the puffs: bursting out and settling while they thin.
        var burst = Fx.Particles(transform, puffMat, new Color(.94f, .94f, .93f, .95f), Size * k, Life, Speed * k, 40);
        var sh = burst.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = .4f * k;
        var main = burst.main;
        // A range of greys, so overlapping puffs do not stack into one white slab.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.74f, .74f, .76f, .95f), new Color(.98f, .98f, .97f, .95f));
        // 6.28 radians is a full turn, so each puff starts at a random angle.
        main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
        // Slight negative gravity, so the puffs drift upward as they settle.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-.06f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(Life * .7f, Life);

        // Drag stops a puff skating long after the cloud should have become still.
        var limit = burst.limitVelocityOverLifetime;
        limit.enabled = true; limit.limit = new ParticleSystem.MinMaxCurve(.4f * k); limit.dampen = Drag;
        // Rolled, but slowly.
        var roll = burst.rotationOverLifetime;
        roll.enabled = true; roll.z = new ParticleSystem.MinMaxCurve(-.9f, .9f);
        // ...and expanding: it starts small and ends a little fatter, like cloud in still air.
        var grow = burst.sizeOverLifetime;
        grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .45f), new Keyframe(.25f, 1), new Keyframe(1, 1.35f)));
        // Alpha drops quickly at first and then tails off, so the dense core thins before the end.
        var grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new(Color.white, 0f), new(new Color(.86f, .86f, .86f), 1f) },
            new GradientAlphaKey[] { new(1f, 0), new(.72f, .25f), new(.28f, .6f), new(0f, 1f) });
        var cl = burst.colorOverLifetime; cl.color = grad;
        var r = burst.GetComponent<ParticleSystemRenderer>();
        // Capped on screen, so a puff close to the camera cannot fill the view.
        r.maxParticleSize = .7f;
        // Drawn over everything for the first moment, so a nearby wall does not cut the burst; Update
        // switches back to normal depth testing after FrontFor.
        front = new Material(puffMat);
        front.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        r.sharedMaterial = front;
        burst.Emit(Mathf.RoundToInt(BurstN));

        // 2. wisps around the cloud for direction: orbiting, rising and trailing.
        var wisp = Fx.Particles(transform, wispMat, new Color(.88f, .88f, .9f, .7f), .6f * k, Life * 1.1f, 5 * k, 12);
        var wsh = wisp.shape; wsh.shapeType = ParticleSystemShapeType.Sphere; wsh.radius = .3f * k;
        var vel = wisp.velocityOverLifetime;
        vel.enabled = true; vel.orbitalY = new ParticleSystem.MinMaxCurve(4f, 7f);
        vel.radial = new ParticleSystem.MinMaxCurve(-1.5f);
        vel.y = new ParticleSystem.MinMaxCurve(.6f, 1.4f);
        var wlim = wisp.limitVelocityOverLifetime;
        wlim.enabled = true; wlim.limit = new ParticleSystem.MinMaxCurve(1.2f * k); wlim.dampen = .15f;
        var n = wisp.noise;
        n.enabled = true; n.strength = .9f; n.frequency = 1.3f; n.scrollSpeed = .6f;
        var tr = wisp.trails;
        tr.enabled = true; tr.lifetime = .28f; tr.minVertexDistance = .06f;
        tr.widthOverTrail = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, 0));
        tr.dieWithParticles = true; tr.inheritParticleColor = true;
        var wr = wisp.GetComponent<ParticleSystemRenderer>();
        wr.trailMaterial = wispMat; wr.maxParticleSize = .3f;
        wisp.Emit(Mathf.RoundToInt(WispN));

        // 3. one held flash, fast enough to be the light of the act.
        if (Flash > 0)
            Fx.Particles(transform, Fx.Glow, new Color(1, 1, 1, Flash), 1.6f * k, .14f, 0, 2).Emit(1);

        // Set after the particles are built; Update compares against this time.
        frontUntil = Time.time + FrontFor;
        // The sound plays unless the spawner asked for a silent puff.
        if (data.genericFloat < .5f)
        {
            uint sound = Snd.Sfx("S_Poof", gameObject);
            Combat.Trace?.Invoke("POOF_SOUND id=" + sound + " at=" + data.origin.ToString("F1"));
        }
    }
}

/*
 * Drives the visuals of a five-element cast sequence from one actor's Age. Clone rigs come from a
 * static pool, one per frame, and each holds a frozen pose. Each cast time in
 * FiveStyleActor.CastAt fires one element's effect, and a charging core then builds over the
 * target. At DetonateAt, Boom starts a layered ground blast, and UpdateBoom and UpdatePulses
 * advance its emitters, rings, pulses and bolts every frame. Update is the per-frame driver, and
 * it checks the boom flag and the per-burst bools so that each one-shot step runs once. Clones and
 * spikes go at CloneOut through Cleanup(false); the blast releases its own emitters, and
 * Cleanup(true) from OnDestroy or a missing actor tears everything down.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace HiruzenMod
{
    /// <summary>
    /// The actor field must be set before Start runs, because Start reads actor.origin without a
    /// null check. Update checks the actor each frame and does a full Cleanup when it is gone, but
    /// the component itself stays alive.
    /// </summary>
    public sealed class FiveStyleLook : MonoBehaviour
    {
        /// <summary>
        /// Supplies Age, origin, forward, target, owner and the per-element cast points. Every
        /// timing value in Update is read against actor.Age.
        /// </summary>
        public FiveStyleActor actor;
        /// <summary>
        /// Slot i holds clone i, which plays cloneClips[i] and scrubs its pose against element
        /// i+1's cast time. A null slot means that clone is not spawned yet or has already gone
        /// back to the pool.
        /// </summary>
        private readonly GameObject[] clones = new GameObject[4];
        /// <summary>
        /// Filled once in Start from FiveStyleActor.ClonePos. Update pins each clone back to this
        /// spot every frame, so nothing else can move them.
        /// </summary>
        private readonly Vector3[] clonePos = new Vector3[4];
        /// <summary>
        /// One flag per element 0..4, so Cast(e) runs exactly once per element however many frames
        /// pass its time.
        /// </summary>
        private bool[] cast = new bool[5];
        /// <summary>
        /// Counts clones spawned so far, from 0 to 4. Update spawns clone number spawned and then
        /// increments it, one per frame.
        /// </summary>
        private int spawned;
        /// <summary>
        /// Set when Age reaches CloneOut. Once set, no more clones spawn and the Cleanup(false) at
        /// CloneOut is not repeated.
        /// </summary>
        private bool clonesOut;
        /// <summary>
        /// Set when Age first reaches DetonateAt. It stops UpdateCore, makes Boom run only once,
        /// and turns on UpdateBoom for every later frame.
        /// </summary>
        private bool boom;

        // agni
        private FlameStream fire;
        /// <summary>
        /// A Time.time deadline, not an actor Age. Cast(0) sets it so that the stream's planned end
        /// falls on detonation.
        /// </summary>
        private float fireUntil;
        /// <summary>
        /// Built and played on the owner's CharVisual only when Cast(0) finds an owner.
        /// </summary>
        private Gesture fireGesture;   // the agni gesture used while the fire stream plays
        // clone pose clips, scrubbed from start to end frame as each cast charges
        private static readonly string[] cloneClips = { "skl3_s", "sptypespt01", "skl2_s", "sptypespt00" };
        /// <summary>
        /// Clip frames at 30 per second; SpawnClone and Update divide them by 30. For example,
        /// clone 0 scrubs from frame 10 (0.333 s) to frame 40 (1.333 s).
        /// </summary>
        private static readonly float[] cloneStart = { 10f, 4f, 8f, 2f };
        /// <summary>
        /// Same index order as cloneClips and cloneStart. Each end frame is reached when that
        /// clone's local progress in Update hits 1.
        /// </summary>
        private static readonly float[] cloneEnd = { 40f, 30f, 40f, 16f };

        // suiton
        public static float WaterWidth = 1.2f;
        /// <summary>
        /// Height of the sine offsets along the water line, in world units. The offsets are damped
        /// to zero at the cast end by sin(u·π).
        /// </summary>
        public static float WaterWave = 0.4f;
        /// <summary>
        /// Created by Cast(1). Update destroys it and sets it back to null once the close-out taper
        /// reaches zero.
        /// </summary>
        private LineRenderer water;
        /// <summary>
        /// A per-cast material whose texture offset Update scrolls every frame.
        /// </summary>
        private Material waterMat;

        // raiton
        private GameObject shell, flash, inner;
        /// <summary>
        /// flashMat is shared by flash and flash2, so one tint change in UpdateBoom affects both
        /// quads. UpdateBoom measures the camera distance from inner when inner exists, and from
        /// boomAt otherwise.
        /// </summary>
        private Material shellMat, flashMat, innerMat;
        /// <summary>
        /// Both are built lazily by Sphere() and Bands() and shared by every instance.
        /// </summary>
        private static Mesh sphere;
        private static Texture2D bands;
        /// <summary>
        /// The ground point under the target, found in Boom. Rings, pulses, dust, spray, mist,
        /// swirl, arcs and sparks are all anchored here.
        /// </summary>
        private Vector3 boomAt;
        /// <summary>
        /// True when the target is more than 3.5 m above the ground point. Airborne blasts use
        /// full-sphere emitter shapes centred on the target.
        /// </summary>
        private bool airborne;
        /// <summary>
        /// Shares flashMat, and UpdateBoom keeps it at half the flash's scale with the same
        /// rotation.
        /// </summary>
        private GameObject flash2;   // additive double core

        // kara
        private readonly List<Transform> spikes = new List<Transform>();
        /// <summary>
        /// A value of -1 means Doton has not been cast. Update animates spikes only once Cast(3)
        /// has stored an Age here.
        /// </summary>
        private float spikeStart = -1f;

        // futon
        private readonly List<Crescent> crescents = new List<Crescent>();
        /// <summary>
        /// A value type, so Update works on copies. That is harmless here because the loop only
        /// reads fields and changes objects through the Transform and Material references.
        /// </summary>
        private struct Crescent { public Transform t; public Vector3 from, to; public float start, roll; public Material mat; }

        // shared climax fx
        private readonly List<KeyValuePair<Transform, float>> decals = new List<KeyValuePair<Transform, float>>();
        /// <summary>
        /// rings, ringMats, ringAt and ringCol are parallel lists, appended together by AddRing so
        /// that index i names the same ring in all four. Finished rings are set to null rather than
        /// removed, which keeps the indices aligned.
        /// </summary>
        private readonly List<Transform> rings = new List<Transform>();
        private readonly List<Material> ringMats = new List<Material>();
        private readonly List<float> ringAt = new List<float>();
        private readonly List<Color> ringCol = new List<Color>();
        /// <summary>
        /// Number of elements cast so far (e+1 after Cast(e)). UpdateCore blends and samples the
        /// colours of elements 0..absorbed-1.
        /// </summary>
        private int absorbed;
        /// <summary>
        /// Created lazily on the first UpdateCore call and destroyed by EndCore just before the
        /// blast.
        /// </summary>
        private GameObject core, coreGlow;     // charging core over the target
        /// <summary>
        /// Render queues 3090 and 3089 make the glow draw before the core.
        /// </summary>
        private Material coreMat, coreGlowMat;
        /// <summary>
        /// Emitted by hand each frame in UpdateCore, so its count rises with the charge.
        /// </summary>
        private ParticleSystem inflow;
        /// <summary>
        /// Makes the S_EarthRise rumble play once during the charge.
        /// </summary>
        private bool rumbled;
        /// <summary>
        /// A shared template that each Decal copies, so every scorch gets its own tint.
        /// </summary>
        private static Material decalMat;
        /// <summary>
        /// Created in Boom. UpdateBoom fades their near-camera particles and hands them to a
        /// delayed Destroy after 1.6 s.
        /// </summary>
        private ParticleSystem fireball, spray, smokeCol, embers;
        private ParticleSystem coreBurst, dust;
        /// <summary>
        /// One-shot guards for the delayed Emit bursts in UpdateBoom.
        /// </summary>
        private bool sprayed, smoked, dusted, embered;
        private GameObject airRing;
        /// <summary>
        /// Records the blast core position chosen in Boom, which is at the target or 2 m above
        /// ground.
        /// </summary>
        private Vector3 core0;
        private ParticleSystem mist, swirl;
        private bool misted, swirled;
        /// <summary>
        /// Boom-relative time when the next lingering spark arc may spawn.
        /// </summary>
        private float nextSpark;
        /// <summary>
        /// Count of ground arc threads spawned so far, capped at 14 in UpdateBoom.
        /// </summary>
        private int arcs;
        /// <summary>
        /// Static parent for parked clones. It is created once by Park and kept across scene loads.
        /// </summary>
        private static Transform poolRoot;
        /// <summary>Climax explosion sound volume.</summary>
        public static float SlamVol = 0.5f;
        /// <summary>
        /// Output bus volume for the S_EarthRise rumble, applied through PostQuiet.
        /// </summary>
        public static float RumbleVol = 0.55f;
        /// <summary>
        /// Amplitude of the climax camera shake, which is created at boomAt with frequency 28.
        /// </summary>
        public static float ClimaxShake = 0.85f;
        /// <summary>
        /// FlashHold is the time at full brightness, FlashFall is the exponential decay constant
        /// after it, and FlashCapK multiplies the screen-size cap. For example, at t = 0.07 with
        /// both at 0.035, the brightness is e^-1 ≈ 0.37 before the distance factor.
        /// </summary>
        public static float FlashHold = 0.035f, FlashFall = 0.035f, FlashCapK = 1.35f;

        /// <summary>
        /// Computes the four clone resting spots once. This must happen before Update, which reads
        /// clonePos on its first frame.
        /// </summary>
        private void Start()
        {
            // Each clone stands at its resting spot around the cast origin.
            for (int i = 0; i < 4; i++) clonePos[i] = FiveStyleActor.ClonePos(actor.origin, actor.forward, i);
        }

        /// <summary>
        /// Returns the horizontal unit direction of v and falls back to world forward when the
        /// flattened length squared is 0.01 or less. For example, (0, 5, 0.05) flattens to a length
        /// squared of 0.0025, so the result is Vector3.forward and LookRotation never gets a
        /// near-zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f; return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.forward;
        }

        // Cached: GetComponentsInChildren allocates an array.
        private static readonly System.Collections.Generic.Dictionary<GameObject,
            SkinnedMeshRenderer[]> smrs = new System.Collections.Generic.Dictionary<GameObject,
            SkinnedMeshRenderer[]>();
        /// <summary>
        /// Looks up, and on a miss fills, the renderer array for a rig, including inactive
        /// children. Entries are keyed by the GameObject and never removed.
        /// </summary>
        private static SkinnedMeshRenderer[] Smrs(GameObject g)
        {
            if (!smrs.TryGetValue(g, out SkinnedMeshRenderer[] r) || r == null)
                smrs[g] = r = g.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            return r;
        }

        // Pre-instantiate the clone rigs. The particle/material prewarm is opt-in
        // (PrewarmFx, off by default).
        private static readonly Stack<GameObject> pool = new Stack<GameObject>();
        /// <summary>
        /// When false, the particle textures and materials are built on first use in Boom, Decal,
        /// AddRing and AddPulse instead of in WarmPool.
        /// </summary>
        public static bool PrewarmFx = false;

        /// <summary>Warms a clone rig pool + look caches.</summary>
        public static void WarmPool()
        {
            // Any exception is logged as a warning and skips the rest of the warm-up. Later calls
            // retry from wherever the caches stopped.
            try
            {
                // Tops the pool up to four rigs, one per clone. A pool that already holds four or
                // more gets no new instances.
                while (pool.Count < 4)
                {
                    GameObject g = Rigs.Instantiate("Battle");
                    // Sample each clone clip once, then park the instance inert.
                    Animation a = g.GetComponent<Animation>();
                    // Plays and samples only the clips the rig actually has, then stops and
                    // disables the rig through Park.
                    if (a) foreach (string c in cloneClips) if (a[c])
                    {
                        a.Play(c); a.Sample();     // materialize state + run output curves once
                    }
                    Park(g);
                    // A pushed rig is already parked, so it is invisible and its Animation is
                    // disabled.
                    pool.Push(g);
                }
                // Static lazy builders; calling them here only moves their creation cost earlier.
                Bands();
                Sphere();
                AirBladeFx.BladeMesh();    // the bladed-cylinder geometry
                AirBladeFx.BladeMat();     // the Futon gust sheet
                // From here on, the caches are built whether or not PrewarmFx is set.
                VortexLook.Warm();

                // Particle textures and materials are only created here when PrewarmFx is enabled.
                if (PrewarmFx) { _ = Fx.Soft; _ = Fx.Ring; _ = Fx.Cloud; _ = Fx.Glow; _ = Fx.SmokeMat; _ = Fx.EmberRockMat; Media.Texture("water_body.png"); Rigs.RestMesh("Wall", out _); }
                // Each shared material is built only if PrewarmFx is set and that material is
                // still missing, so a second warm-up does not replace it.
                if (PrewarmFx && !ringAdd) ringAdd = Fx.Additive(Fx.Ring);
                if (PrewarmFx && !decalMat) decalMat = Fx.AlphaTex(Fx.Cloud);
                if (PrewarmFx && !ringMat) ringMat = Fx.AlphaTex(Fx.Ring);
                if (PrewarmFx && !pulseAdd) pulseAdd = Fx.Additive(Fx.Ring);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("HIRUZEN_POOL " + e.Message); }
        }

        /// <summary>
        /// Hides and freezes a rig under poolRoot. GetClone undoes each of these steps when the rig
        /// is handed out again.
        /// </summary>
        private static void Park(GameObject g)
        {
            // Built the first time any rig is parked. DontDestroyOnLoad lets the pooled rigs, as
            // children, survive scene loads.
            if (!poolRoot)
            {
                poolRoot = new GameObject("HiruzenClonePool").transform;
                Object.DontDestroyOnLoad(poolRoot.gameObject);
                poolRoot.position = new Vector3(0f, -5000f, 0f);     // far below everything
            }
            // Stop the animation AND disable the component. A merely-stopped Animation still
            // runs its per-frame evaluation pass for every pooled clone.
            Animation a = g.GetComponent<Animation>();
            if (a) { a.Stop(); a.enabled = false; }
            // Renderers are switched off as well, so a parked rig draws nothing even where it
            // sits.
            foreach (SkinnedMeshRenderer m in Smrs(g)) if (m) m.enabled = false;
            // With worldPositionStays false and a zero local position, the rig sits at the root's
            // point 5000 m down.
            g.transform.SetParent(poolRoot, false);
            g.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Hands out a visible, animating rig at the scene root. The caller sets its position and
        /// rotation.
        /// </summary>
        private static GameObject GetClone()
        {
            // The loop below skips pooled entries that Unity has destroyed, since a destroyed
            // object tests false.
            GameObject g = null;
            while (pool.Count > 0 && !g) g = pool.Pop();
            // With an empty pool, or one holding only destroyed rigs, a fresh instance is made
            // without WarmPool's clip sampling.
            if (!g)
            {
                g = Rigs.Instantiate("Battle");     // retargeted like the warm-up instances
            }
            // Moves the rig out of poolRoot to the scene root, keeping local values. SpawnClone
            // places it right after.
            g.transform.SetParent(null, false);
            if (!g.activeSelf) g.SetActive(true);
            // Re-enables the renderers and the Animation that Park switched off.
            foreach (SkinnedMeshRenderer m in Smrs(g)) if (m) m.enabled = true;
            Animation a = g.GetComponent<Animation>();
            if (a) a.enabled = true;
            return g;
        }

        /// <summary>
        /// A null or destroyed rig is ignored. Any other rig is parked and pushed back, so the pool
        /// can grow past four when GetClone had to instantiate.
        /// </summary>
        private static void ReleaseClone(GameObject g)
        {
            if (!g) return;
            Park(g);
            pool.Push(g);
        }

        /// <summary>
        /// Places clone i facing the target and gives it the owner's skin when an owner visual
        /// exists. Its clip is frozen at the start frame, so the first frames show the starting
        /// pose.
        /// </summary>
        private void SpawnClone(int i)
        {
            Vector3 p = clonePos[i];
            // The poof is placed 0.95 m above the clone's feet, with the foot position as the
            // second point.
            Fx.Local(Fx.Poof, p + Vector3.up * 0.95f, 1f, p, i == 1 ? 0f : 1f);
            GameObject g = GetClone();
            g.transform.position = p;
            g.transform.rotation = Quaternion.LookRotation(Flat(actor.target - p));
            clones[i] = g;
            // No owner, or no CharVisual for the owner's body, leaves the rig in its default skin.
            CharVisual owner = actor.owner ? CharVisual.Find(actor.owner.GetComponent<CharacterBody>()) : null;
            if (owner) // the clone wears the owner's skin
                Rigs.ShowSkin(g, owner.SkinIndex);
            Animation an = g.GetComponent<Animation>();
            string cn = cloneClips[i];
            AnimationState st = an ? an[cn] : null;
            // A rig without an Animation or without this clip is spawned unposed, and Update skips
            // its scrubbing too.
            if (st)
            {
                an.Play(cn);
                // Speed 0 keeps the clip from advancing by itself. Update sets st.time directly
                // every frame.
                st.speed = 0f;
                st.time = cloneStart[i] / 30f;   // pre-build the pose
                // Holds the last pose if the set time ever passes the clip's end.
                st.wrapMode = WrapMode.ClampForever;
            }
        }

        private void Update()
        {
            // Cleanup(true) runs on every frame that the actor is missing.
            if (!actor) { Cleanup(true); return; }
            // Age drives every Update step. The fire stream and the pulses run on Time.time
            // instead.
            float t = actor.Age;

            // spawn one clone per frame
            if (spawned < 4 && !clonesOut)
            {
                // Spawns one clone per frame, so all four are out by the fourth frame unless
                // CloneOut comes first.
                SpawnClone(spawned);
                spawned++;
            }

            // clones – pose scrubs along with their cast's timing
            for (int i = 0; i < 4; i++)
            {
                // Skips slots that are unspawned or already released.
                if (!clones[i]) continue;
                Vector3 cp = clonePos[i];
                // Re-pins the clone to its resting spot every frame.
                clones[i].transform.position = cp;
                // turn toward the target
                clones[i].transform.rotation = Quaternion.Slerp(clones[i].transform.rotation, Quaternion.LookRotation(Flat(actor.target - cp)), Time.deltaTime * 8f);
                Animation an = clones[i].GetComponent<Animation>();
                string cn = cloneClips[i];
                AnimationState st = an ? an[cn] : null;
                if (st)
                {
                    // Local progress starts 0.08 s before element i+1's cast and reaches 1 after
                    // 0.38 s. For example, at 0.11 s past that cast, (0.11 + 0.08) / 0.38 = 0.5.
                    float local = Mathf.Clamp01((t - FiveStyleActor.CastAt[i + 1] + 0.08f) / 0.38f);
                    // Ease-out curve: a progress of 0.5 becomes 1 - 0.5² = 0.75.
                    local = 1f - (1f - local) * (1f - local);
                    // Maps progress to a clip frame and then to seconds. Clone 0 at 0.75 gives
                    // frame 10 + 30·0.75 = 32.5, which is 1.083 s.
                    st.time = Mathf.Lerp(cloneStart[i], cloneEnd[i], local) / 30f;
                    st.speed = 0f;
                }
            }

            // casts, timed by CastAt
            for (int e = 0; e < 5; e++)
                if (!cast[e] && t >= FiveStyleActor.CastAt[e])
                {
                    // If one frame jumps past several cast times, every pending element fires in
                    // that frame, in element order.
                    cast[e] = true;
                    Cast(e);
                }
            // agni stream follows the launch point and target until visuals close
            if (fire)
            {
                // The stream runs until the Time.time deadline or the detonation age, whichever
                // comes first.
                if (Time.time < fireUntil && t < FiveStyleActor.DetonateAt)
                {
                    Vector3 o = actor.CastPoint(0);
                    Vector3 tg = actor.target + Vector3.up * 0.35f;
                    // Power rises as the deadline nears: pow = 0.55 + (1 - remaining/1.25)·0.6,
                    // clamped to 0..1. With 1.25 s left it is 0.55, with 0.5 s left 0.91, and it
                    // reaches 1 at 0.3125 s.
                    float pow = Mathf.Clamp01(0.55f + (1f - (fireUntil - Time.time) / 1.25f) * 0.6f);
                    // Aims from the Katon cast point at a spot 0.35 m above the target and passes
                    // the exact distance, so the stream ends at the target each frame.
                    fire.Set(o, (tg - o).normalized, pow, false, Vector3.Distance(o, tg));
                }
                else { fire.Stop(); fire = null; }
            }


            // water dragon: a wavy line growing from the cast point to the target
            if (water)
            {
                // Recomputed every frame, so the water follows the cast point as it moves.
                Vector3 o = actor.CastPoint(1);
                // The line reaches the target 0.35 s after the Suiton cast time.
                float grow = Mathf.Clamp01((t - FiveStyleActor.CastAt[1]) / 0.35f);
                for (int i = 0; i < water.positionCount; i++)
                {
                    // All 28 points are spread over the grown part only. With grow = 0.5, point 27
                    // sits halfway to the target.
                    float u = i / (water.positionCount - 1f) * grow;
                    // The sine offsets are in world x and y, not relative to the line. The
                    // sin(u·π) factor makes the offset zero at the cast point, and at the target
                    // once fully grown.
                    Vector3 p = Vector3.Lerp(o, actor.target, u)
                                + new Vector3(Mathf.Sin(u * 14f + t * 9f), Mathf.Cos(u * 11f + t * 7f), 0f)
                                  * Mathf.Sin(u * Mathf.PI) * WaterWave;
                    water.SetPosition(i, p);
                }
                // Scrolls the tiled texture backward along the line by 2.5 units per second of
                // Age.
                waterMat.mainTextureOffset = new Vector2(-t * 2.5f, 0f);
                // close-out taper and distance scaling.
                float wclose = Mathf.Clamp01((1.77f - t) / 0.08f);
                Camera wcam = Fx.Cam();
                // Thins the line when the camera is near: camera distance / 14, clamped to
                // 0.45..1, so 7 m gives 0.5. Without a camera the factor is 1.
                float wlift = wcam ? Mathf.Clamp(Vector3.Distance(wcam.transform.position, o) / 14f, 0.45f, 1f) : 1f;
                water.widthMultiplier = WaterWidth * wclose * wlift;
                // The line object is destroyed once the width is zero, and the null reference ends
                // this block for later frames.
                if (wclose <= 0f) { Object.Destroy(water.gameObject); water = null; }

            }

            // stone spikes rise from the ground around the closing sequence
            if (spikeStart >= 0f)
            {
                // Time since Doton was cast, in Age seconds.
                float u = t - spikeStart;
                for (int i = 0; i < spikes.Count; i++)
                {
                    // Spike i starts rising 0.03 s after spike i-1 and is fully up 0.12 s later.
                    // All spikes then sink to zero over the 0.12 s after DetonateAt. For example,
                    // spike 4 at u = 0.18 has k = 0.5.
                    float k = Mathf.Clamp01((u - i * 0.03f) / 0.12f) * (1f - Mathf.Clamp01((t - FiveStyleActor.DetonateAt) / 0.12f));
                    // The y scale is 2k + 0.01, so it never reaches exactly zero. Spikes with i %
                    // 3 == 1 are 20% larger on every axis.
                    spikes[i].localScale = new Vector3(0.62f, 2f * k + 0.01f, 0.8f) * (i % 3 == 1 ? 1.2f : 1f);
                }
            }

            // wind crescents fly forward along their paths
            for (int i = crescents.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so RemoveAt does not skip the next crescent.
                Crescent c = crescents[i];
                // Drops entries whose object was destroyed elsewhere, for example by Cleanup.
                if (!c.t) { crescents.RemoveAt(i); continue; }
                // Each crescent takes 0.3 s of Age to reach its target. Its staggered start comes
                // from Cast(2).
                float u = (t - c.start) / 0.3f;
                // Stays hidden until its own start, because Cast(2) adds all four crescents at
                // once.
                if (u < 0f) { c.t.gameObject.SetActive(false); continue; }
                c.t.gameObject.SetActive(true);
                float k = Mathf.Clamp01(u);
                // The path blends 30% smoothstep with 70% linear. Both equal 0.5 at k = 0.5, so
                // the blend only changes the pace near the ends, and the upward arc peaks 0.8 m up
                // at mid-flight.
                Vector3 target = actor.target + (c.to - actor.target);
                // eased flight with a small arc upward
                Vector3 p = Vector3.Lerp(c.from, target,
                    (k * k * (3f - 2f * k)) * 0.3f + k * 0.7f)
                    + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.8f;
                Vector3 dir = (target - c.from).normalized;
                c.t.position = p;
                // The per-crescent roll fans the four blades out around their flight direction.
                c.t.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, c.roll);
                // fade out and widen past arrival
                float fade = u > 1f ? Mathf.Clamp01(1f - (u - 1f) / 0.4f) : 1f;
                Camera wc = Fx.Cam();
                float lift = wc ? Mathf.Clamp(Vector3.Distance(wc.transform.position, p) / 14f, 0.45f, 1f) : 1f;
                // The scale grows from 0.55 to 1 times 8.5·lift during flight, then widens by 0.8
                // per unit of u. At u = 1.4 it is 1.32 times the base.
                c.t.localScale = Vector3.one * 8.5f * lift * (u > 1f ? 1f + (u - 1f) * 0.8f : Mathf.Lerp(0.55f, 1f, k));
                c.mat.SetColor("_TintColor", new Color(0.85f, 1f, 0.95f, 0.9f * fade));
                // Destroys the crescent's own material copy along with its object, then drops the
                // entry.
                if (fade <= 0f) { Object.Destroy(c.t.gameObject); Object.Destroy(c.mat); crescents.RemoveAt(i); }
            }

            // raiton: build the charging core before the climax
            if (!boom && t >= FiveStyleActor.HitAt[0] - 0.05f) UpdateCore(t);
            // The core starts charging 0.05 s before HitAt[0]. Once DetonateAt is reached, the
            // core is removed and the blast starts in that same frame.
            if (!boom && t >= FiveStyleActor.DetonateAt)
            {
                boom = true;
                EndCore();
                Boom();
            }
            // Runs every frame after detonation with blast-relative time. Boom has already applied
            // time 0 once.
            if (boom) UpdateBoom(t - FiveStyleActor.DetonateAt);

            // Pulses are advanced every frame whether or not the blast has started, since casts
            // add pulses before it.
            UpdatePulses();
            // At age 3.2 only clones and spikes go; blast effects keep running and release
            // themselves in UpdateBoom. clonesOut also stops clone spawning.
            if (!clonesOut && t >= FiveStyleActor.CloneOut)
            {
                // Cleanup(false) returns the clones to the pool and destroys the spikes 0.4 s
                // later, leaving the blast objects alone.
                clonesOut = true;
                Cleanup(false);
            }
        }

        /// <summary>
        /// Starts element e's own effect at its cast point. Every element then gets a tinted cast
        /// flash, a shake that grows with e, a scorch at the target and, except water, debris.
        /// </summary>
        private void Cast(int e)
        {
            Vector3 o = actor.CastPoint(e);
            switch (e)
            {
                case 0: // Katon – flame stream plus the owner's gesture
                    // Update aims the stream each frame and stops it at the deadline or at
                    // detonation.
                    fire = FlameStream.Create();
                    // Converts the Age gap to detonation into a Time.time deadline.
                    fireUntil = Time.time + (FiveStyleActor.DetonateAt - FiveStyleActor.CastAt[0]);
                    CharVisual owner = actor.owner ? CharVisual.Find(actor.owner.GetComponent<CharacterBody>()) : null;
                    if (owner)
                    {
                        // Plays frames 4 to 24 of the clip over 0.95 s on the owner.
                        fireGesture = new Gesture { clip = "sklchg_s", startF = 4f, endF = 24f, duration = 0.95f, fullBodyWhenStill = true };
                        owner.PlayGesture(fireGesture);
                    }
                    break;

                case 1: // Suiton – a thick water line toward the target
                    GameObject wg = new GameObject("FiveStyleWater");
                    water = wg.AddComponent<LineRenderer>();
                    // A missing texture tests false, and the water falls back to Fx.Soft.
                    Texture2D wTex = Media.Texture("water_body.png");
                    waterMat = Fx.AlphaTex(wTex ? wTex : Fx.Soft);
                    waterMat.SetColor("_TintColor", new Color(0.4f, 0.7f, 1f, 0.9f));
                    water.sharedMaterial = waterMat;
                    // Update places all 28 points every frame, starting in the next Update.
                    water.positionCount = 28;
                    water.textureMode = LineTextureMode.Tile;    // the streak tiles
                    water.numCapVertices = 4;
                    water.widthMultiplier = WaterWidth;
                    // Width multiplier along the line: 0.45 at the cast end, 0.85 halfway and 1 at
                    // the target.
                    water.widthCurve = new AnimationCurve(
                        new Keyframe(0f, 0.45f), new Keyframe(0.5f, 0.85f), new Keyframe(1f, 1f));
                    break;

                case 2: // Fūton – four gust crescents, no separate debris mesh.
                {
                    // fwd is replaced by the cross product of up and the target direction, which
                    // gives a horizontal axis sideways to the cast.
                    Vector3 up = Vector3.up, fwd = actor.target - o; fwd = Vector3.Cross(up, fwd.normalized);
                    Vector3 side = fwd.normalized;
                    for (int i = 0; i < 4; i++)
                    {
                        GameObject c = new GameObject("FiveStyleCrescent");
                        c.AddComponent<MeshFilter>().sharedMesh = AirBladeFx.BladeMesh();
                        // Each crescent gets its own material copy so that its fade is
                        // independent. Update and Cleanup destroy the copy with it.
                        Material cm = new Material(AirBladeFx.BladeMat());
                        MeshRenderer cr = c.AddComponent<MeshRenderer>();
                        cr.sharedMaterial = cm;
                        cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        // a short wake trail behind the blade
                        TrailRenderer ct = c.AddComponent<TrailRenderer>();
                        ct.sharedMaterial = Fx.Glow;
                        ct.time = 0.10f; ct.startWidth = 1.2f; ct.endWidth = 0f;
                        ct.startColor = new Color(0.85f, 1f, 0.95f, 0.40f);
                        ct.endColor = new Color(0.85f, 1f, 0.95f, 0f);
                        // Lanes for i = 0..3 are -1.65, -0.55, 0.55 and 1.65.
                        float lane = (i - 1.5f) * 1.1f;
                        // Created inactive. Update activates each crescent when its start time
                        // arrives.
                        c.SetActive(false);
                        crescents.Add(new Crescent
                        {
                            t = c.transform,
                            from = o + side * lane * 0.6f + Vector3.up * (i % 2) * 0.5f,
                            to = actor.target + side * lane * 0.35f,
                            start = actor.Age + i * 0.055f,
                            roll = (i - 1.5f) * 22f,
                            mat = cm
                        });
                    }
                    break;
                }

                case 3: // Doton – a connected spike row lifts ahead of
                        // the target while the ground seam settles.
                {
                    // Arms the spike animation in Update from this Age.
                    spikeStart = actor.Age;
                    Mesh wedge = Rigs.RestMesh("Wall", out string wm);
                    Material stoneMat = Rigs.Mat(wm);
                    // The ground point below the target, searched from 1 m above it with a range
                    // of 30.
                    Vector3 gp = Combat.Ground(actor.target + Vector3.up, 30f);
                    int n = 9;
                    for (int i = 0; i < n; i++)
                    {
                        // Nine angles from -100 to 100 degrees in steps of 25, each jittered by up
                        // to ±5, set out 3.1–3.8 m along actor.forward as a half-moon.
                        float ang = Mathf.Lerp(-100f, 100f, i / (n - 1f)) + Random.Range(-5f, 5f);
                        float dist = 3.4f + Random.Range(-0.3f, 0.4f);  // in front, half-moon
                        Vector3 sp = gp + (Quaternion.AngleAxis(ang, Vector3.up) * actor.forward) * dist;
                        // Each spike is placed on the ground again at its own point, searched from
                        // 3 m above.
                        sp = Combat.Ground(sp + Vector3.up * 3f, 10f);
                        GameObject g = new GameObject("Spike");
                        g.AddComponent<MeshFilter>().sharedMesh = wedge;
                        g.AddComponent<MeshRenderer>().sharedMaterial = stoneMat;
                        // Sunk 0.3 m into the ground and turned toward the centre with a random
                        // tilt, yaw and roll.
                        g.transform.position = sp - Vector3.up * 0.3f;
                        g.transform.rotation = Quaternion.LookRotation(Flat(gp - sp)) *
                            Quaternion.Euler(10f + Random.Range(-4f, 6f), Random.Range(-15f, 15f), Random.Range(-8f, 8f));
                        // Starts almost invisible. Update scales it up from spikeStart.
                        g.transform.localScale = Vector3.one * 0.01f;
                        spikes.Add(g.transform);
                    }
                    Fx.Local(Fx.SlamImpact, gp, 4f, gp);
                    break;
                }
            }

            Camera cam = Fx.Cam();
            // Shrinks the flash near the camera: distance / 14, clamped to 0.4..1, so 5.6 m or
            // closer gives 0.4.
            float lift = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, o) / 14f, 0.4f, 1f) : 1f;
            Fx.Local(Fx.CastFlash, o, 1.4f * lift, o, 0f, PlaceholderIcons.ElementColor(FiveStyleActor.ElementOf(e)));
            // small per-cast shake at the target, stronger with each element
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(actor.target,
                new Wave { amplitude = 0.07f + 0.045f * e, frequency = 22f }, 0.16f, 60f, true);

            // Raises the count of colours that UpdateCore blends.
            absorbed = e + 1;
            Combat.Trace?.Invoke("FS_CAST e=" + e + " age=" + actor.Age.ToString("0.000") + " rt=" + Time.realtimeSinceStartup.ToString("F3"));
            // scorch at the target, plus debris for every element but water
            Vector3 cb = Combat.Ground(actor.target + Vector3.up, 20f);
            // Scorch radius is 3.2 + 0.4·e, for example 4.4 for Doton. Water gets a bluish tint,
            // the rest a brown-black one.
            Decal(cb, 3.2f + e * 0.4f, 3.5f, e == 1 ? new Color(0.05f, 0.1f, 0.16f, 0.7f) : new Color(0.05f, 0.03f, 0.02f, 0.8f));
            if (e != 1) Fx.Debris(cb, 1.6f, 6, 9f, 1f, 1f, null);
            // Fūton adds two expanding pulses, the second delayed 0.38 s, plus extra debris and a
            // slam impact.
            if (e == 2)
            {
                AddPulse(cb + Vector3.up * 0.3f, 13f, 0.5f, new Color(0.8f, 1f, 0.95f, 0.85f), false, 0.3f);
                AddPulse(cb + Vector3.up * 1.2f, 9f, 0.45f, new Color(0.85f, 1f, 0.95f, 0.7f), true, 0.38f);
                Fx.Debris(cb, 3f, 8, 12f, 1f, 1f, null);
                Fx.Local(Fx.SlamImpact, cb, 9f, cb);
            }
            // raiton arcs striking the target.
            if (e == 4)
            {
                // Six bolts run from random points within 3 m of the target to points 26 m above,
                // each offset sideways by up to 6 m.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 b = actor.target + Random.insideUnitSphere * 3f;
                    Fx.Local(Fx.Bolt, b, 1.7f, b + new Vector3(Random.Range(-6f, 6f), 26f, Random.Range(-6f, 6f)), 97 - i);
                }
                // One bolt links the target to 6 m above the raiton cast point.
                Fx.Local(Fx.Bolt, actor.target, 1.4f, o + Vector3.up * 6f, 91);
                Fx.Local(Fx.ElectricBurst, actor.target, 6f, actor.target);
                AddPulse(cb + Vector3.up * 0.3f, 12f, 0.45f, new Color(0.6f, 0.85f, 1f, 0.95f), true);
                AddPulse(cb + Vector3.up * 0.5f, 7f, 0.3f, new Color(0.9f, 0.97f, 1f, 0.9f), true, 0.08f);
            }
        }

        // The charging energy core over the target.
        private void UpdateCore(float a)
        {
            // Builds the core objects on the first call, then sizes, tints and feeds them every
            // frame until Boom.
            Camera cam = Fx.Cam();
            Vector3 tip = actor.target + Vector3.up * 0.3f;
            if (!core)
            {
                // Two camera-facing quads. With render queues 3089 and 3090, the glow draws first
                // and the white core over it.
                core = Fx.Quad(null, null, "FiveStyleCore");
                coreMat = Fx.Additive(Fx.Soft);
                coreMat.renderQueue = 3090;
                core.GetComponent<Renderer>().sharedMaterial = coreMat;
                coreGlow = Fx.Quad(null, null, "FiveStyleCoreGlow");
                coreGlowMat = Fx.Additive(Fx.Soft);
                coreGlowMat.renderQueue = 3089;
                coreGlow.GetComponent<Renderer>().sharedMaterial = coreGlowMat;

                inflow = Fx.Particles(null, Fx.Additive(Fx.Soft), Color.white, 0.7f, 0.42f, -16f, 220);
                // Motes are born on a thin shell of radius 7.5, and the negative speed passed to
                // Fx.Particles sends them inward. They shrink to a quarter of their size over
                // their lifetime.
                var sh = inflow.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 7.5f; sh.radiusThickness = 0.15f;
                var so = inflow.sizeOverLifetime; so.enabled = true; so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.25f));
                inflow.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.05f;
            }

            // charge progress from the first hit to the climax
            float phase = Mathf.Clamp01(Mathf.InverseLerp(FiveStyleActor.HitAt[0] - 0.05f, FiveStyleActor.DetonateAt, a));
            float cm = phase * phase * (3f - 2f * phase);
            Color blend = Color.black;
            // Averages the colours of the elements cast so far, using at least one. With absorbed
            // = 3, it is the mean of elements 0, 1 and 2.
            for (int i = 0; i < Mathf.Max(1, absorbed); i++) blend += PlaceholderIcons.ElementColor(FiveStyleActor.ElementOf(i));
            blend /= Mathf.Max(1, absorbed);
            // Whitens the blend from 25% to 80% as the charge grows.
            Color ec = Color.Lerp(blend, Color.white, 0.25f + 0.55f * cm);
            // breathing pulse - slow swell that quickens as the charge grows
            float pulse = 1f + (0.06f + 0.1f * cm) * Mathf.Sin(a * Mathf.Lerp(18f, 55f, cm));

            // Falls back to 20 m when no camera is found.
            float dist = cam ? Vector3.Distance(cam.transform.position, tip) : 20f;
            // billboard to the camera, size capped by distance.
            float capSize = 0.5f * Mathf.Max(2f, dist);
            // The size limit is half the camera distance, never below 1. The core is capped at
            // half of that: at 4 m the core stays at or under 1, whereas full charge would ask for
            // 3.4·pulse.
            core.transform.position = tip;
            coreGlow.transform.position = tip;
            if (cam) { core.transform.rotation = cam.transform.rotation; coreGlow.transform.rotation = cam.transform.rotation; }
            // The breathing pulse swings by ±6% at low charge and ±16% at full charge, at a rate
            // rising from 18 to 55 rad/s.
            core.transform.localScale = Vector3.one * Mathf.Min(capSize * 0.5f, Mathf.Lerp(0.9f, 3.4f, cm) * pulse);
            coreGlow.transform.localScale = Vector3.one * Mathf.Min(capSize, Mathf.Lerp(2.2f, 8.5f, cm) * pulse);
            coreMat.SetColor("_TintColor", new Color(1f, 0.97f, 0.92f, Mathf.Lerp(0.35f, 0.9f, cm)));
            coreGlowMat.SetColor("_TintColor", new Color(ec.r, ec.g, ec.b, Mathf.Lerp(0.18f, 0.5f, cm)));

            if (inflow)
            {
                inflow.transform.position = tip;
                // Emits 1 mote per frame at low charge and up to 7 at full charge.
                int n = Mathf.RoundToInt(Mathf.Lerp(1f, 7f, cm));
                var ep = new ParticleSystem.EmitParams();
                for (int i = 0; i < n; i++)
                {
                    // Each mote takes a random colour from the elements cast so far.
                    Color c = PlaceholderIcons.ElementColor(FiveStyleActor.ElementOf(Random.Range(0, Mathf.Max(1, absorbed))));
                    ep.startColor = Color.Lerp(c, Color.white, 0.3f);      // never emit black motes
                    inflow.Emit(ep, 1);
                }
            }

            // Fires once, on the first charge frame at or past the Doton cast time.
            if (!rumbled && a >= FiveStyleActor.CastAt[3])
            {
                rumbled = true;
                // quiet rumble so it sits under the casts' own sounds
                PostQuiet("S_EarthRise", actor.target, RumbleVol);
            }
        }

        /// <summary>
        /// Plays a sound on a temporary object that carries AkGameObj, so its own output bus volume
        /// can be set before posting. The object is destroyed after 3 s.
        /// </summary>
        private static void PostQuiet(string key, Vector3 at, float vol)
        {
            GameObject go = new GameObject("FiveStyleSfx");
            go.transform.position = at;
            go.AddComponent<AkGameObj>();
            AkSoundEngine.SetGameObjectOutputBusVolume(go, null, vol);
            Snd.Sfx(key, go);
            Object.Destroy(go, 3f);
        }

        /// <summary>
        /// Destroys the core, the glow and the inflow emitter and nulls them. Clear removes the
        /// live motes so they vanish at once.
        /// </summary>
        private void EndCore()
        {
            if (core) Object.Destroy(core);
            if (coreGlow) Object.Destroy(coreGlow);
            if (inflow) { inflow.Clear(); Object.Destroy(inflow.gameObject); }
            core = coreGlow = null; inflow = null;
        }

        /// <summary>
        /// Each scorch gets its own material copy so that tints stay independent. The quad and the
        /// copy are both destroyed 0.1 s after the given life.
        /// </summary>
        private void Decal(Vector3 at, float radius, float life, Color c)
        {
            if (!decalMat) decalMat = Fx.AlphaTex(Fx.Cloud);
            GameObject g = Fx.Quad(null, new Material(decalMat), "FiveStyleScorch");
            g.transform.position = at + Vector3.up * 0.06f;
            // Lies flat on the ground with a random yaw, 0.06 m up.
            g.transform.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
            // Scaled to the diameter, since the scale is taken as the quad's full width.
            g.transform.localScale = Vector3.one * radius * 2f;
            g.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", c);
            // Records the quad with the Time.time at which its life ends.
            decals.Add(new KeyValuePair<Transform, float>(g.transform, Time.time + life));
            // Destroyed 0.1 s after its life ends, with its own material.
            Object.Destroy(g, life + 0.1f);
            Object.Destroy(g.GetComponent<Renderer>().sharedMaterial, life + 0.1f);
        }

        // ── raiton ──────────────────────────────────────────────────────────
        private static Mesh Sphere()
        {
            // Borrows the built-in sphere mesh once and destroys the primitive that carried it.
            if (!sphere)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere = g.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(g);
            }
            return sphere;
        }

        private static Texture2D Bands()
        {
            if (bands) return bands;
            // An 8×256 RGBA texture with mipmaps and repeat wrap, built once.
            bands = new Texture2D(8, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            Color[] spectrum =
            {
                new Color(0.78f, 0.5f, 0.18f), new Color(0.08f, 0.38f, 1f), new Color(1f, 0.36f, 0.04f),
                new Color(0.15f, 0.95f, 0.4f), new Color(0.62f, 0.9f, 1f)
            };
            Color[] px = new Color[8 * 256];
            for (int y = 0; y < 256; y++)
            {
                // t is the distance from the vertical centre: 0 at the middle rows and 1 at both
                // ends.
                float t = Mathf.Abs(y / 255f - 0.5f) * 2f;     // 1 = sphere edge
                // Splits 0..5 into a band index a (0..4) and a fraction f. For example, row 200
                // gives t ≈ 0.569, s ≈ 2.84, a = 2 and f ≈ 0.84.
                float s = t * 5f; int a = Mathf.Min(4, (int)s); float f = s - a;
                Color c = spectrum[a];
                Color next = spectrum[Mathf.Min(4, a + 1)];
                // hold each hue and morph over a short end of the segment so the
                // drawn rings show the discrete elements
                float morph = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((f - 0.78f) / 0.22f));
                c = Color.Lerp(c, next, morph);
                // Brightness is 0.78 at band edges and 1 at mid-band.
                float rim = 0.78f + 0.22f * Mathf.Sin(f * Mathf.PI);
                // Alpha drops by up to 40% toward the texture's ends, reaching ×0.6 at t = 1.
                float alpha = Mathf.Clamp01(0.92f * rim) * (1f - Mathf.Pow(t, 6f) * 0.4f);
                for (int x = 0; x < 8; x++) px[y * 8 + x] = new Color(c.r, c.g, c.b, alpha);
            }
            bands.SetPixels(px);
            // Applying with true also rebuilds the mip levels from the new pixels.
            bands.Apply(true);
            return bands;
        }

        private void Boom()
        {
            // The ground point, searched from 1 m above the target with a range of 20.
            boomAt = Combat.Ground(actor.target + Vector3.up, 20f);
            // the blast sits on the ground below the target; airborne targets
            // keep the whole structure at their level.
            airborne = actor.target.y - boomAt.y > 3.5f;
            // Airborne blasts centre on the target; ground blasts centre 2 m above the ground
            // point.
            Vector3 core = airborne ? actor.target : boomAt + Vector3.up * 2f;

            flash = Fx.Quad(null, null, "FiveStyleCoreFlash");
            flashMat = Fx.Additive(Fx.Soft);
            // ZTest Always draws the flash over any geometry, and queue 3100 puts it after the
            // core's queues.
            flashMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            flashMat.renderQueue = 3100;
            flash.GetComponent<Renderer>().sharedMaterial = flashMat;
            flash.transform.position = core;
            // Shares flashMat, so UpdateBoom's single tint update covers both flashes.
            flash2 = Fx.Quad(null, flashMat, "FiveStyleCoreFlash2");
            flash2.transform.position = core;
            {
                // white-hot core burst aging through orange to red
                coreBurst = Fx.Particles(null, Fx.Additive(Fx.Cloud), Color.white, 12f, 0.6f, 30f, 40);
                // The white-hot core burst: 14 particles emitted at once, slowed by velocity
                // limiting and turning from near-white to dark red as they fade.
                coreBurst.transform.position = core;
                var bm = coreBurst.main;
                bm.startSpeed = new ParticleSystem.MinMaxCurve(5f, 15f);
                bm.startSize = new ParticleSystem.MinMaxCurve(4f, 10f);
                bm.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
                bm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                var cs = coreBurst.shape;
                // A hemisphere rotated -90 degrees about x opens upward for ground blasts;
                // airborne blasts use a full sphere.
                cs.shapeType = airborne ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Hemisphere;
                cs.radius = 2.2f;
                cs.rotation = airborne ? Vector3.zero : new Vector3(-90f, 0f, 0f);
                var cl = coreBurst.limitVelocityOverLifetime; cl.enabled = true;
                cl.limit = 3f; cl.dampen = 0.25f;
                var cr = coreBurst.rotationOverLifetime; cr.enabled = true;
                cr.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
                var cso = coreBurst.sizeOverLifetime; cso.enabled = true;
                cso.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.7f));
                var cco = coreBurst.colorOverLifetime; cco.enabled = true;
                Gradient cg = new Gradient();
                cg.SetKeys(
                    new[] {
                        new GradientColorKey(new Color(1f, 0.96f, 0.85f), 0f),
                        new GradientColorKey(new Color(1f, 0.78f, 0.3f), 0.3f),
                        new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.65f),
                        new GradientColorKey(new Color(0.7f, 0.18f, 0.04f), 1f) },
                    new[] {
                        new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(0.4f, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
                cco.color = cg;
                var cn = coreBurst.noise; cn.enabled = true;
                cn.strength = 6f; cn.frequency = 0.4f; cn.scrollSpeed = 1.2f;
                coreBurst.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f;
                coreBurst.Emit(14);
            }
            // Nothing is emitted here. UpdateBoom emits 130 embers once at t ≥ 0.08.
            embers = Fx.Particles(null, Fx.Additive(Fx.Soft), new Color(1f, 0.55f, 0.15f, 1f), 0.7f, 2.8f, 22f, 160);
            embers.transform.position = core;
            var em = embers.main;
            em.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            em.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.9f);
            em.gravityModifier = 0.12f;   // embers settle slowly
            var es = embers.shape;
            es.shapeType = ParticleSystemShapeType.Hemisphere; es.radius = 4f; es.rotation = new Vector3(-90f, 0f, 0f);
            var en = embers.noise; en.enabled = true; en.strength = 1.6f; en.frequency = 0.5f;
            var el = embers.limitVelocityOverLifetime; el.enabled = true; el.limit = 3f; el.dampen = 0.08f;
            var eco = embers.colorOverLifetime; eco.enabled = true;
            Gradient eg = new Gradient();
            eg.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.5f, 0.12f), 0.5f), new GradientColorKey(new Color(0.8f, 0.2f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f), new GradientAlphaKey(0f, 1f) });
            eco.color = eg;
            embers.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.03f;

            // Nothing is emitted here. UpdateBoom emits 90 dust particles once at t ≥ 0.05 from a
            // flat ring of radius 5.
            dust = Fx.Particles(null, Fx.SmokeMat, new Color(0.55f, 0.45f, 0.34f, 0.45f), 7f, 1.7f, 34f, 120);
            dust.transform.position = boomAt + Vector3.up * 0.8f;
            var dmain = dust.main;
            dmain.startSpeed = new ParticleSystem.MinMaxCurve(12f, 26f);
            dmain.startSize = new ParticleSystem.MinMaxCurve(3f, 7.5f);
            dmain.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            dmain.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            dmain.gravityModifier = -0.05f;
            // a flat ring on the ground, open in the center
            var shmod = dust.shape;
            shmod.shapeType = ParticleSystemShapeType.Circle;
            shmod.radius = 5f; shmod.radiusThickness = 0f; shmod.rotation = new Vector3(-90f, 0f, 0f);
            var dlim = dust.limitVelocityOverLifetime; dlim.enabled = true; dlim.limit = 8f; dlim.dampen = 0.1f;
            var dso = dust.sizeOverLifetime; dso.enabled = true; dso.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 2f));
            dust.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.16f;

            // A non-looping fireball of 110 particles emitted at once, aging from white-hot
            // through orange and red to dark ash.
            fireball = Fx.Particles(null, Fx.AlphaTex(Fx.Cloud), Color.white, 9f, 1.5f, 34f, 200);
            fireball.transform.position = core;
            var main = fireball.main;
            main.loop = false;
            main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 22f);
            main.startSize = new ParticleSystem.MinMaxCurve(4f, 10f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.45f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var fshape = fireball.shape;
            fshape.shapeType = airborne ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Hemisphere;
            fshape.radius = 3f;
            fshape.rotation = airborne ? Vector3.zero : new Vector3(-90f, 0f, 0f);
            var lim = fireball.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 6f;
            lim.dampen = 0.12f;
            var fso = fireball.sizeOverLifetime;
            fso.enabled = true;
            fso.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1.5f));
            var rot = fireball.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            // white-hot core aging through orange/red to dark ash
            var co = fireball.colorOverLifetime;
            co.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] {
                    new GradientColorKey(new Color(1f, 0.97f, 0.88f), 0f), new GradientColorKey(new Color(1f, 0.62f, 0.16f), 0.16f),
                    new GradientColorKey(new Color(0.95f, 0.36f, 0.06f), 0.3f), new GradientColorKey(new Color(0.42f, 0.07f, 0.03f), 0.5f),
                    new GradientColorKey(new Color(0.2f, 0.14f, 0.12f), 0.72f), new GradientColorKey(new Color(0.1f, 0.09f, 0.09f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0.55f, 0.55f), new GradientAlphaKey(0.3f, 0.8f), new GradientAlphaKey(0f, 1f) });
            co.color = grad;
            var noise = fireball.noise;
            noise.enabled = true;
            noise.strength = 4f;
            noise.frequency = 0.3f;
            noise.scrollSpeed = 0.8f;
            fireball.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.2f;
            fireball.Emit(110);

            // Emitted once as 200 droplets by UpdateBoom at t ≥ 0.1, in a wide upward cone with
            // gravity pulling them back.
            spray = Fx.Particles(null, Fx.AlphaTex(Fx.Soft), new Color(0.6f, 0.85f, 1f, 0.9f),
                1.4f, 1.3f, 40f, 260);
            spray.transform.position = boomAt + Vector3.up * 0.5f;
            var sm = spray.main;
            sm.loop = false;
            sm.startSpeed = new ParticleSystem.MinMaxCurve(10f, 26f);
            sm.gravityModifier = 0.7f;
            // This range is replaced by 0.5–1.4 below, before any droplet is emitted.
            sm.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            sm.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
            var ss = spray.shape;
            ss.shapeType = ParticleSystemShapeType.Cone; ss.angle = 70f; ss.radius = 6f; ss.rotation = new Vector3(-90f, 0f, 0f);
            spray.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.05f;
            // final droplet size range
            sm.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);

            // A rising smoke column, emitted as 40 particles at t ≥ 0.35.
            smokeCol = Fx.Particles(null, Fx.SmokeMat, new Color(0.2f, 0.17f, 0.15f, 0.4f), 13f, 1.9f, 8f, 60);
            smokeCol.transform.position = core;
            var smk = smokeCol.main;
            smk.loop = false;
            smk.gravityModifier = -0.25f;
            var smsh = smokeCol.shape;
            smsh.shapeType = ParticleSystemShapeType.Hemisphere; smsh.radius = 8f; smsh.rotation = new Vector3(-90f, 0f, 0f);
            smokeCol.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.5f;

            // delayed shockwave rings
            AddRing(0.10f, new Color(0.25f, 0.6f, 1f, 0.6f));
            // Order matters: index 0 (delay 0.10) is the main ring in UpdateBoom, slower and
            // capped at radius 45. Each later ring sits 0.15 m higher than the previous one, and
            // the last one, brown, starts first at 0.05.
            AddRing(0.15f, new Color(0.8f, 1f, 0.95f, 0.8f));
            AddRing(0.45f, new Color(0.8f, 1f, 0.95f, 0.65f));
            AddRing(0.75f, new Color(0.8f, 1f, 0.95f, 0.5f));
            AddRing(0.05f, new Color(0.6f, 0.42f, 0.25f, 0.8f));
            Fx.Local(Fx.SlamImpact, boomAt, 24f, boomAt);
            Fx.Local(Fx.WaterBurst, core, 8f, core);
            // rock debris thrown up around the blast
            for (int i = 0; i < 5; i++)
                Fx.Debris(boomAt + Quaternion.AngleAxis(i * 72f, Vector3.up) * Vector3.forward * 4f, 5f, 6, 15f, 1f, 1.4f, Fx.EmberRockMat);
            // A wide, shorter soot field under a smaller hot centre that lasts longer.
            Decal(boomAt, 22f, 4f, new Color(0.04f, 0.03f, 0.02f, 0.45f));   // soot field
            Decal(boomAt, 9f, 6f, new Color(0.25f, 0.08f, 0.02f, 0.6f));     // hot center that lingers

            // The climax shake lasts 0.35 s with a radius of 160.
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(boomAt,
                new Wave { amplitude = ClimaxShake, frequency = 28f }, 0.35f, 160f, true);
            {
                // Three sounds layer at once: the mod's explosion, the game's BFG explosion and a
                // quieter slam at the ground point.
                Snd.Sfx("S_Explosion", gameObject);
                RoR2.Util.PlaySound("Play_item_use_BFG_explode", gameObject);
                // quieter slam under the explosion
                PostQuiet("S_Slam", boomAt, SlamVol);
                Combat.Trace?.Invoke("FS_BOOM age=" + actor.Age.ToString("0.000") + " frame=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3"));
            }

            // The additive ring template is built here if WarmPool did not build it.
            if (!ringAdd) ringAdd = Fx.Additive(Fx.Ring);
            // camera-facing air ring at the blast core
            airRing = Fx.Quad(null, new Material(ringAdd), "FiveStyleAirRing");
            // The air ring is billboarded and scaled by UpdateBoom.
            airRing.transform.position = core0 = core;

            // raiton ground lightning pulse
            AddPulse(boomAt + Vector3.up * 0.35f, 30f, 0.38f, new Color(1f, 0.93f, 0.8f, 1f), true);

            // mist/droplets
            mist = Fx.Particles(null, Fx.AlphaTex(Fx.Soft), new Color(0.62f, 0.82f, 1f, 0.32f),
                4.5f, 2.7f, 1.4f, 60);
            // Low, drifting mist, emitted as 45 particles at t ≥ 0.15 from a flat ring of radius
            // 7.
            mist.transform.position = boomAt + Vector3.up * 0.4f;
            var mm = mist.main;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 2.9f);
            mm.gravityModifier = -0.03f;
            var msh = mist.shape;
            msh.shapeType = ParticleSystemShapeType.Circle;
            msh.radius = 7f;
            msh.rotation = new Vector3(-90f, 0f, 0f);
            mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.14f;

            // swirl – a rotating smoke spiral over the lasting mist, so the
            // finale reads as churning shock, not a bare ripple
            swirl = Fx.Particles(null, Fx.SmokeMat, new Color(0.78f, 0.72f, 0.62f, 0.34f), 2.4f, 2.6f, 2f, 90);
            swirl.transform.position = boomAt + Vector3.up * 0.6f;
            var swm = swirl.main;
            swm.startLifetime = new ParticleSystem.MinMaxCurve(2f, 2.8f);
            var swsh = swirl.shape;
            swsh.shapeType = ParticleSystemShapeType.Circle;
            swsh.radius = 6f;
            swsh.rotation = new Vector3(-90f, 0f, 0f);
            var swvel = swirl.velocityOverLifetime;
            swvel.enabled = true; swvel.space = ParticleSystemSimulationSpace.Local;
            // Orbits around the emitter's local y axis at 1.6 while rising 0.6, with no x or z
            // drift.
            swvel.orbitalY = new ParticleSystem.MinMaxCurve(1.6f);
            swvel.y = new ParticleSystem.MinMaxCurve(0.6f);
            swvel.x = 0f; swvel.z = 0f;
            swirl.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.12f;

            // Applies time 0 right away, so the flash and rings have valid scale and tint on the
            // blast's first frame.
            UpdateBoom(0f);
        }

        // Fades individual particles that come close to the camera, so the
        // emitter itself never has to be hidden.
        private static ParticleSystem.Particle[] fadeBuf;
        /// <summary>
        /// Lowers the alpha of particles within 16 m of the camera. The change is written into each
        /// particle's start colour, so it persists.
        /// </summary>
        private static void FadeNearCamera(ParticleSystem ps, Vector3 cam)
        {
            int n = ps.particleCount;
            if (n == 0) return;
            // One static buffer shared by every call, grown to the emitter's maxParticles when too
            // small.
            if (fadeBuf == null || fadeBuf.Length < ps.main.maxParticles) fadeBuf = new ParticleSystem.Particle[ps.main.maxParticles];
            n = ps.GetParticles(fadeBuf);
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                // Measures to the particle's near edge: the distance minus half its current size.
                float cd = Vector3.Distance(fadeBuf[i].position, cam) - fadeBuf[i].GetCurrentSize(ps) * 0.5f;
                if (cd > 16f) continue;   // far particles stay untouched
                Color32 c = fadeBuf[i].startColor;
                // Target alpha is 0.15–0.6 within 10 m and 0.6–1 from 10 to 16 m. For example, cd
                // = 5 gives byte 95 and cd = 13 gives 204.
                byte want = (byte)(255f * (cd < 10f ? Mathf.Lerp(0.15f, 0.6f, Mathf.Clamp01(cd / 10f)) : Mathf.Lerp(0.6f, 1f, (cd - 10f) / 6f)));
                if (c.a <= want) continue;   // only ever fades, never brightens
                c.a = want;
                fadeBuf[i].startColor = c;
                changed = true;
            }
            // Writes back only when at least one particle changed.
            if (changed) ps.SetParticles(fadeBuf, n);
        }

        /// <summary>
        /// ringMat is the alpha-blended ring template and ringAdd the additive one. Each ring
        /// copies a template so it can be tinted alone.
        /// </summary>
        private static Material ringMat, ringAdd;
        private void AddRing(float at, Color c)
        {
            // Adds a ring with a delay of at seconds after detonation. It stays tiny until
            // UpdateBoom starts it.
            if (!ringMat) ringMat = Fx.AlphaTex(Fx.Ring);
            GameObject g = Fx.Quad(null, new Material(ringMat), "FiveStyleRing");
            g.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Rings stack 0.15 m apart in height by index, above 0.4 m.
            g.transform.position = boomAt + Vector3.up * (0.4f + rings.Count * 0.15f);
            g.transform.localScale = Vector3.one * 0.01f;
            rings.Add(g.transform);
            ringMats.Add(g.GetComponent<Renderer>().sharedMaterial);
            ringAt.Add(at);
            ringCol.Add(c);
        }

        /// <summary>
        /// Advances every blast piece by t, the seconds since detonation. One-shot bursts are gated
        /// by flags, and the long-lived emitters are released after 1.6 s.
        /// </summary>
        private void UpdateBoom(float t)
        {
            Camera cam = Fx.Cam();
            // The radius every ring but the first expands to.
            float capSize = 80f;
            // distance-based fade factor for the flash and air ring
            float dEv = cam ? Vector3.Distance(cam.transform.position, inner ? inner.transform.position : boomAt) : 99f;
            // envS is 0 with the camera at the blast and 1 at 30 m or more. It dims the flash and
            // the air ring up close.
            float envS = Mathf.Clamp01(dEv / 30f);

            // Individual particle fade (no camera parenting). Cloud wisps become
            // transparent near the camera rather than the whole emitter being
            // hidden — see FadeNearCamera.
            if (fireball && cam) FadeNearCamera(fireball, cam.transform.position);
            // Each live emitter gets the near-camera fade every frame.
            if (coreBurst && cam) FadeNearCamera(coreBurst, cam.transform.position);
            if (dust && cam) FadeNearCamera(dust, cam.transform.position);
            if (spray && cam) FadeNearCamera(spray, cam.transform.position);
            if (embers && cam) FadeNearCamera(embers, cam.transform.position);
            // Dust and embers each burst once, on the first frame past their delay.
            if (dust && t >= 0.05f && !dusted) { dusted = true; dust.Emit(90); }
            if (embers && t >= 0.08f && !embered) { embered = true; embers.Emit(130); }

            // screen-size cap for the camera-facing quads
            float targetSize = cam ? 2f * 0.348f * Mathf.Max(2f, dEv) : 99f;
            // climax flash
            if (flash)
            {
                // Full brightness for FlashHold, then exponential decay, scaled from 0.5 to 1 by
                // envS.
                float ff = (t < FlashHold ? 1f : Mathf.Exp(-(t - FlashHold) / FlashFall))
                           * Mathf.Lerp(0.5f, 1f, envS);
                if (cam) flash.transform.rotation = cam.transform.rotation;
                flash.transform.localScale = Vector3.one *
                    Mathf.Min(targetSize * FlashCapK, Mathf.Lerp(10f, 16f, Mathf.Sqrt(Mathf.Clamp01(t / 0.12f))));
                flashMat.SetColor("_TintColor", new Color(1f, 0.97f, 0.9f, ff * 0.95f));
                // After 0.3 s the flash counts as finished even though its tint was set this
                // frame, so it is destroyed below.
                if (t > 0.3f) ff = 0f;
                if (flash2) { flash2.transform.rotation = flash.transform.rotation;
                    flash2.transform.localScale = flash.transform.localScale * 0.5f; }
                if (ff <= 0f)
                {
                    // flash is nulled so this block stops. flash2 is destroyed but its field is
                    // not cleared, which the truthiness check above tolerates.
                    Object.Destroy(flash); flash = null;
                    if (flash2) Object.Destroy(flash2);
                }
            }
            if (inner)
            {
                // Fades over 0.55 s, dimmed to 25% when the camera is at the blast.
                float fi = Mathf.Clamp01(1f - t / 0.55f) * Mathf.Lerp(0.25f, 1f, envS);
                inner.transform.localScale = Vector3.one * Mathf.Min(targetSize * 1.2f, Mathf.Lerp(6f, 26f, Mathf.Sqrt(Mathf.Clamp01(t / 0.55f))));
                innerMat.SetColor("_TintColor", new Color(1f, 0.8f, 0.45f, fi * 0.55f));
                if (fi <= 0f)
                {
                    Object.Destroy(inner);
                    inner = null;
                }
            }

            // burst emitters
            if (spray && t >= 0.1f && spray.particleCount == 0 && !sprayed)
            {
                // Fires only when the spray has no live particles yet, and once.
                sprayed = true;
                spray.Emit(200);
            }
            if (smokeCol && t >= 0.35f && !smoked)
            {
                smoked = true;
                smokeCol.Emit(40);
            }

            // shockwave rings – unit quad scaled; the first ring is slower and
            // stops at its own radius, the rest expand quicker to the cap.
            for (int i = 0; i < rings.Count; i++)
            {
                // Slots of finished rings are null and skipped.
                if (!rings[i]) continue;
                float age = t - ringAt[i];
                // Rings whose delay has not passed stay at their tiny starting scale.
                if (age < 0f) continue;
                bool main = i == 0;
                // The main ring grows over 1.2 s to radius 45, the others over 0.7 s to capSize,
                // all with ease-out. For example, a secondary ring at age 0.35 has u = 0.5, giving
                // radius 3 + 77·0.75 = 60.75.
                float u = Mathf.Clamp01(age / (main ? 1.2f : 0.7f));
                float rad = Mathf.Lerp(3f, main ? 45f : capSize, 1f - (1f - u) * (1f - u));
                rings[i].localScale = Vector3.one * rad * 2f;
                Color c = ringCol[i];
                // The main ring fades on a cubic curve and the others linearly.
                c.a *= main ? 1f - u * u * u : 1f - u;
                if (cam)   // fade where the ring's edge passes near the camera
                {
                    Vector3 o = cam.transform.position - boomAt;
                    float y = Mathf.Abs(o.y);
                    // Distance from the camera to the ring's edge, placed at 82% of the radius,
                    // combining the horizontal gap and the height.
                    float plane = Mathf.Sqrt(Mathf.Pow(Mathf.Abs(new Vector2(o.x, o.z).magnitude - rad * 0.82f), 2f) + y * y);
                    // Alpha is 5% within 4 m of the edge and full beyond 20 m.
                    c.a *= Mathf.Lerp(0.05f, 1f, Mathf.Clamp01((plane - 4f) / 16f));
                }
                ringMats[i].SetColor("_TintColor", c);
                if (u >= 1f)
                {
                    Object.Destroy(rings[i].gameObject);
                    // The slot is set to null, not removed, to keep the four parallel lists
                    // aligned.
                    rings[i] = null;
                }
            }

            // subtle ground arc threads
            while (arcs < 14 && t >= 0.2f + arcs * 0.05f)
            {
                // One thread every 0.05 s from t = 0.2, so the 14th comes at t = 0.85. Several can
                // spawn in one frame after a hitch.
                float angle = arcs * 137.5f;          // golden-angle spread
                // Reach grows by 3.8 m per thread, from 4 m to 53.4 m. The top end is 45% of it,
                // and the ground end is 25 degrees further round.
                float radius = 4f + arcs * 3.8f;
                Vector3 a = boomAt + (Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward) * (radius * 0.45f) + Vector3.up;
                Vector3 gb = Combat.Ground(boomAt + (Quaternion.AngleAxis(angle + 25f, Vector3.up) * Vector3.forward) * radius + Vector3.up * 3f, 12f);
                // A bolt is drawn only when there is no camera or both ends are more than 14 m
                // from it. The counter still advances when one is skipped.
                if (!cam || Vector3.Distance(cam.transform.position, gb) > 14f && Vector3.Distance(cam.transform.position, a) > 14f) Fx.Local(Fx.Bolt, gb, 1.1f, a, 90 - arcs);
                arcs++;
            }

            // expanding air ring; ease-out burst to full size, capped on screen.
            if (airRing)
            {
                // The ring reaches full size in 0.32 s with an ease-out, and its alpha falls
                // linearly to zero over the same time.
                float p = Mathf.Clamp01(t / 0.32f);
                float anim = 1f - (1f - p) * (1f - p);
                if (cam) airRing.transform.rotation = cam.transform.rotation;  // always faces the player
                // Grows from 3 to 34, capped at 1.6 times the screen-size cap.
                airRing.transform.localScale = Vector3.one * Mathf.Min(targetSize * 1.6f, Mathf.Lerp(3f, 34f, anim));
                airRing.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor", new Color(1f, 0.95f, 0.85f, (1f - p) * 0.85f * Mathf.Lerp(0.4f, 1f, envS)));
                if (p >= 1f)
                {
                    Object.Destroy(airRing);
                    airRing = null;
                }
            }

            // mist and swirl bursts
            if (mist && t >= 0.15f && !misted) { misted = true; mist.Emit(45); }
            // Mist and swirl each burst once after their delays.
            if (swirl && t >= 0.3f && !swirled) { swirled = true; swirl.Emit(70); }

            // lingering electrical discharge — small arcs around the blast
            if (t >= 0.35f && t < 2.4f && t >= nextSpark)
            {
                // A new spark at most every 0.2 s between t = 0.35 and t = 2.4. It starts 1.5–6 m
                // from the blast and runs 1–2.2 m sideways and 0.3–1.2 m up, and it is skipped
                // within 12 m of the camera.
                nextSpark = t + 0.2f;
                Vector3 a = boomAt + Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) *
                            Vector3.forward * Random.Range(1.5f, 6f);
                Vector3 b = a + Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) *
                            Vector3.forward * Random.Range(1f, 2.2f) + Vector3.up * Random.Range(0.3f, 1.2f);
                if (!cam || Vector3.Distance(cam.transform.position, a) > 12f) Fx.Local(Fx.Bolt, a, 0.45f, b, 70 + (int)(t * 10f));
            }

            // release the lingering emitters
            if (t > 1.6f && mist) { Object.Destroy(mist.gameObject, 3f); mist = null; }
            // After 1.6 s each emitter is handed to a delayed Destroy so its live particles can
            // finish. Nulling the fields makes this run once and stops the fades above.
            if (t > 1.6f && swirl) { Object.Destroy(swirl.gameObject, 3f); swirl = null; }
            if (t > 1.6f)
            {
                // coreBurst is cleared whether or not it existed, which is harmless.
                if (coreBurst) Object.Destroy(coreBurst.gameObject, 0.5f); coreBurst = null;
                if (dust) { Object.Destroy(dust.gameObject, 2f); dust = null; }
                if (embers) { Object.Destroy(embers.gameObject, 3f); embers = null; }
                if (fireball) Object.Destroy(fireball.gameObject, 1.8f);
                fireball = null;
                if (spray) Object.Destroy(spray.gameObject, 1.5f);
                spray = null;
                if (smokeCol) { Object.Destroy(smokeCol.gameObject, 3.5f); smokeCol = null; }
            }
        }

        // Radial lightning wavefronts: a flat unit ring on the ground, additively
        // scaled fast outward from the core and faded (one Update, no per-frame alloc).
        private struct Pulse { public Transform t; public Material m; public float start, dur, r; public Color c; public Vector3 at; }
        /// <summary>
        /// Live pulses, added by AddPulse and advanced and removed by UpdatePulses.
        /// </summary>
        private readonly List<Pulse> pulses = new List<Pulse>();

        private static Material pulseAdd;
        /// <summary>
        /// Builds a flat ring quad starting tiny and fully transparent, so nothing shows before its
        /// delayed start. The delay is added to Time.time, not to Age.
        /// </summary>
        private void AddPulse(Vector3 at, float r, float dur, Color c, bool additive, float delay = 0f)
        {
            if (!ringMat) ringMat = Fx.AlphaTex(Fx.Ring);
            if (!pulseAdd) pulseAdd = Fx.Additive(Fx.Ring);
            // Each pulse copies the additive or the alpha template, so its tint is its own.
            GameObject g = Fx.Quad(null, new Material(additive ? pulseAdd : ringMat), "FiveStylePulse");
            g.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            g.transform.position = at;
            g.transform.localScale = Vector3.one * 0.01f;
            Material m = g.GetComponent<Renderer>().sharedMaterial;
            m.SetColor("_TintColor", new Color(c.r, c.g, c.b, 0f));
            pulses.Add(new Pulse { t = g.transform, m = m, start = Time.time + delay, dur = dur, r = r, c = c, at = at });
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next pulse.
        /// </summary>
        private void UpdatePulses()
        {
            Camera cam = Fx.Cam();
            for (int i = pulses.Count - 1; i >= 0; i--)
            {
                Pulse p = pulses[i];
                // Drops pulses whose object was destroyed elsewhere.
                if (!p.t)
                {
                    pulses.RemoveAt(i);
                    continue;
                }
                // Pulses still waiting on their delay are left untouched.
                float raw = (Time.time - p.start) / p.dur;
                if (raw < 0f) continue;
                float u = Mathf.Clamp01(raw);
                // radius ease-out from 0.6 and squared fade.
                float rad = Mathf.Lerp(0.6f, p.r, 1f - (1f - u) * (1f - u));
                p.t.localScale = Vector3.one * rad * 2f;
                Color col = p.c;
                col.a *= 1f - u * u;
                // fade where the ring's edge passes near the camera
                if (cam)
                {
                    Vector3 o = cam.transform.position - p.at;
                    float plane = new Vector2(o.x, o.z).magnitude;
                    float y = Mathf.Abs(o.y);
                    float d = Mathf.Sqrt(Mathf.Pow(Mathf.Abs(plane - rad * 0.82f), 2f) + y * y);
                    // Alpha is 5% within 4 m of the ring's edge and full from 16 m.
                    col.a *= Mathf.Lerp(0.05f, 1f, Mathf.Clamp01((d - 4f) / 12f));
                }
                p.m.SetColor("_TintColor", col);
                if (u >= 1f)
                {
                    // Finished pulses are destroyed and removed in the same pass.
                    Object.Destroy(p.t.gameObject);
                    pulses.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// With all false, it returns clones to the pool and removes the spikes. With all true, it
        /// also tears down the core, blast objects, rings, pulses, water, fire and crescents.
        /// </summary>
        private void Cleanup(bool all)
        {
            // Only the first released clone's poof passes 0 as its last argument; every later one
            // passes 1.
            bool pf = false;
            for (int i = 0; i < 4; i++)
                if (clones[i])
                {
                    Fx.Local(Fx.Poof, clones[i].transform.position + Vector3.up * 0.95f, 1f, clones[i].transform.position, pf ? 1f : 0f);
                    pf = true;
                    // Clones go back to the pool rather than being destroyed.
                    ReleaseClone(clones[i]);
                    clones[i] = null;
                }

            // Spikes are destroyed 0.4 s later, and the list is cleared at once so Update stops
            // scaling them.
            foreach (Transform s in spikes) if (s) Object.Destroy(s.gameObject, 0.4f);
            spikes.Clear();

            if (all)
            {
                EndCore();
                if (airRing) Object.Destroy(airRing);
                if (mist) Object.Destroy(mist.gameObject, 1f);
                if (swirl) Object.Destroy(swirl.gameObject, 1f);
                foreach (Pulse p in pulses) if (p.t) Object.Destroy(p.t.gameObject);
                pulses.Clear();
                if (coreBurst) Object.Destroy(coreBurst.gameObject);
                if (dust) Object.Destroy(dust.gameObject, 1f);
                if (embers) Object.Destroy(embers.gameObject, 1.5f);
                foreach (Transform r in rings) if (r) Object.Destroy(r.gameObject);
                rings.Clear();
                if (fireball) Object.Destroy(fireball.gameObject, 1.5f);
                if (spray) Object.Destroy(spray.gameObject, 1.2f);
                if (smokeCol) Object.Destroy(smokeCol.gameObject, 3f);
                // agni trace clears with the move so nothing lingers past the closing release
                if (water) Object.Destroy(water.gameObject);
                // Stops the stream without clearing the field.
                if (fire) fire.Stop();
                if (shell) Object.Destroy(shell);
                if (flash) Object.Destroy(flash);
                if (flash2) Object.Destroy(flash2);
                if (inner) Object.Destroy(inner);
                foreach (Crescent c in crescents) if (c.t) { Object.Destroy(c.t.gameObject); Object.Destroy(c.mat); }
                crescents.Clear();
            }
        }

        /// <summary>
        /// Tearing down on destroy releases clones to the static pool and removes any objects this
        /// look still holds.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup(true);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // Verlet chain built from a declarative chain set: Init(v, chains) joins sets like
    // "a,b,c|d,e" (chains split by '|', bones by ',').
    // hang: pull of each link toward gravity; resetRest: restores every bone's rest
    // rotation each LateUpdate before the solver turns it.
    [DefaultExecutionOrder(1200)]
    public sealed class ChainSpring : MonoBehaviour
    {
        readonly List<List<Link>> chains = new List<List<Link>>();
        public string spec;
        public bool resetRest, collide; // collide: push links off the body capsule (robe/sleeve)
        /// <summary>
        /// Each pair is a capsule axis between two bones. The "head","head" pair has zero length,
        /// so Push treats it as a sphere around the head.
        /// </summary>
        static readonly string[][] Caps = { // true-global names (Bone(n) suffix-matches!)
            new[]{"pelvis","spine"}, new[]{"spine","spine1"},
            new[]{"spine1","neck"}, new[]{"neck","head"}, new[]{"head","head"} };
        /// <summary>
        /// Indexed like Caps. The radius is scaled by the rig's lossyScale.x and then Margin is
        /// added: 0.15 * 1 + 0.07 = 0.22.
        /// </summary>
        static readonly float[] CapR = { .15f, .17f, .15f, .13f, .155f };
        public static float StaffR = 0.11f, Margin = 0.07f, BackBias = 0.35f;
        public static float Splay = 0.22f, Lift = 1.7f, StaffStill = -1f, Flutter = 0.9f,
            FanMove = 2.0f, Clear = 0.45f, RootDrop = 0f;
        // Shared, time-limited staff capsule (links are pushed off it).
        public Vector3 staffA, staffB; public float staffUntil;
        Transform[] capA, capB;
        Transform rigRoot; Vector3 lastRoot; bool rootKnown;
        public float hang, hangEnd, trail, maxDev; // hangEnd>0: gravity ramps root→tip within one chain
        public float stiffScale = 1f;
        CharVisual owner; float acc, still; Vector3 bodyVel;
        bool primed;
        /// <summary>
        /// Only spec is stored here, and the chains are built from it in Start. This must therefore
        /// run before Start. {{"a","b"},{"c"}} gives "a,b|c".
        /// </summary>
        public void Init(CharVisual v, params string[][] names)
        {
            spec = string.Join("|", names.Select(n => string.Join(",", n)));
        }
        void Start()
        {
            var v = GetComponentInParent<CharVisual>();
            // An empty spec turns the component off for good.
            if (string.IsNullOrEmpty(spec)) { enabled = false; return; }
            // Without a visual, bones are found by a " name" suffix under this object.
            Transform[] all = null;
            Func<string, Transform> bone = n =>
            {
                if (v) return v.Bone(n);
                if (all == null) all = GetComponentsInChildren<Transform>(true);
                // The first bone in hierarchy order whose name ends with a space plus the name
                // wins.
                foreach (var c in all) if (c.name.EndsWith(" " + n)) return c;
                return null;
            };
            rigRoot = transform;
            if (collide)
            {
                capA = Caps.Select(c => bone(c[0])).ToArray();
                capB = Caps.Select(c => bone(c[1])).ToArray();
            }
            foreach (var set in spec.Split('|').Select(c => c.Split(',')))
            {
                var chain = new List<Link>();
                var bs = set.Select(bone).ToArray(); // root first
                for (int i = 0; i < bs.Length; i++)
                {
                    // The first bone that is not found ends the chain, and every bone after it is
                    // dropped.
                    var b = bs[i]; if (!b) break;
                    // The link direction is the next bone's local position. The last bone reuses
                    // its own offset, and a lone bone gets 0.15 up.
                    Vector3 dir = i + 1 < bs.Length && bs[i + 1] ? bs[i + 1].localPosition
                                : i > 0 && bs[i - 1] ? b.localPosition : Vector3.up * 0.15f;
                    // A zero-length link is skipped, but the bones after it are still added.
                    if (dir.sqrMagnitude < 1e-6f) continue;
                    chain.Add(new Link { bone = b, local = dir, len = dir.magnitude * b.lossyScale.x, rest = b.localRotation });
                }
                if (chain.Count > 0) chains.Add(chain);
            }
        }
        sealed class Link
        {
            public Transform bone;
            public Vector3 local, tail, prev;
            public float len;
            public Quaternion rest;
        }
        void LateUpdate()
        {
            if (!owner) owner = GetComponentInParent<CharVisual>();
            if (resetRest)
                foreach (var chain in chains)
                    foreach (var l in chain) if (l.bone) l.bone.localRotation = l.rest;
            // Collide chains take their tuning from Rigs every frame, so values set on these
            // fields are overwritten.
            if (collide) { hang = Rigs.RibHang; hangEnd = Rigs.RibHangEnd; trail = Rigs.RibTrail;
                stiffScale = Rigs.RibStiff; maxDev = Rigs.RibMaxDev; }
            var m = owner && owner.body ? HiruzenRemoteMotion.For(owner.body) : null;
            Vector3 p = rigRoot.position;
            // Pelvis velocity; remote bodies have NO physics rigidbody, so their
            // velocity comes from the mirrored motion instead.
            Vector3 v = rootKnown && Time.deltaTime > 0.0001f
                ? (p - lastRoot) / Time.deltaTime : Vector3.zero;
            // Moving more than 2 units in one frame (squared distance above 4) counts as a
            // teleport.
            bool teleport = rootKnown && (p - lastRoot).sqrMagnitude > 4f;
            lastRoot = p; rootKnown = true;
            if (teleport) primed = false; // teleport: restart the chains at rest
            // Velocity comes from the mirrored motion first. With an owner but no motion it is
            // zero. Otherwise it is the measured velocity, capped at 30.
            v = m ? m.Velocity : owner ? Vector3.zero : Vector3.ClampMagnitude(v, 30f);
            // Vertical speed counts half. For example, v = (1, 2, 0) gives 1 + 1 = 2, which is
            // above 1.5 and counts as moving.
            float speed = new Vector2(v.x, v.z).magnitude + Mathf.Abs(v.y) * 0.5f;
            // Goes from 0 to 1 in about 0.67 s.
            still = Mathf.MoveTowards(still, speed < 1.5f ? 1f : 0f, Time.deltaTime * 1.5f); // settles in ~0.7s
            bodyVel = v;
            if (!primed)
            { // first frame or after a teleport: every tail starts at its rest position
                foreach (var chain in chains) foreach (var l in chain)
                        if (l.bone) l.prev = l.tail = l.bone.TransformPoint(l.local);
                primed = true; return;
            }
            // Capped at 0.1 s, which is exactly 12 steps of 1/120 s. Any remainder carries over to
            // the next frame.
            acc = Mathf.Min(acc + Time.deltaTime, 0.1f);
            const float step = 1f / 120f; int n = 0;
            while (acc >= step && n++ < 12) { acc -= step; Simulate(step); }
            // A constrained link may not change length and may not move its anchor.
            // Only its direction is solved here, so the skinned bone cannot stretch.
            foreach (var chain in chains) for (int i = 0; i < chain.Count; i++)
            {
                var l = chain[i]; if (!l.bone) continue;
                Vector3 anchor = l.bone.position, target = l.bone.TransformPoint(l.local);
                Vector3 current = l.tail - anchor, rest = target - anchor;
                float len = rest.magnitude;
                // A tail sitting on its anchor has no direction, so the bone is left as it is.
                if (current.sqrMagnitude < 1e-6f) continue;
                l.tail = anchor + current.normalized * len;
                if (collide)
                    // Push and re-project twice: one push can land the link inside
                    // a neighbouring capsule.
                    for (int it = 0; it < 2; it++)
                {
                    l.tail = Push(l.tail); // never inside the body/staff
                    l.tail = anchor + (l.tail - anchor).normalized * len; // keep length
                }
                // Solver owns the tip direction; twist is freely driven.
                l.bone.rotation = Quaternion.FromToRotation(target - anchor, l.tail - anchor) * l.bone.rotation;
            }
        }
        Vector3 Push(Vector3 p)
        {
            if (capA == null) return p;
            float rs = rigRoot ? rigRoot.lossyScale.x : 1f;
            // Index capA.Length is the staff capsule, checked after the body capsules.
            for (int c = 0; c <= capA.Length; c++)
            {
                Vector3 ca, cb; float cr;
                if (c < capA.Length)
                {
                    if (!capA[c] || !capB[c]) continue;
                    ca = capA[c].position; cb = capB[c].position; cr = CapR[c] * rs + Margin;
                }
                else
                { // staff capsule only counts while it is active
                    // With StaffStill at -1, still (0..1) is never below it, so only staffUntil
                    // gates the staff.
                    if (Time.time > staffUntil || still < StaffStill) continue;
                    ca = staffA; cb = staffB; cr = StaffR + Margin;
                }
                Vector3 seg = cb - ca;
                // t is the closest point along the segment. A degenerate segment falls back to ca.
                float t = seg.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - ca, seg) / seg.sqrMagnitude) : 0f;
                Vector3 h = ca + seg * t, d = p - h;
                float dist = d.magnitude;
                if (dist < cr)
                {
                    Vector3 fwd = rigRoot ? rigRoot.forward : Vector3.forward;
                    if (c < capA.Length && seg.sqrMagnitude > 1e-6f)
                    {
                        // Forward, made perpendicular to the capsule axis.
                        Vector3 rim = Vector3.ProjectOnPlane(fwd, seg);
                        if (rim.sqrMagnitude > 1e-4f) fwd = rim.normalized;
                    }
                    // Sleeves hang AT our sides; a near-center push would pin them to the
                    // body (no walk wiggle). Near-forward normals are mixed back to the tangent.
                    Vector3 n = dist > 1e-4f ? d / dist : -fwd;
                    float ff = Vector3.Dot(n, fwd);
                    // A normal whose forward component is above -BackBias is shifted to exactly
                    // -BackBias and renormalised. With ff = 0.2 and BackBias 0.35, the normal
                    // loses 0.55 of fwd.
                    if (c < capA.Length && ff > -BackBias) { n -= fwd * (ff + BackBias); n = n.sqrMagnitude > 1e-4f ? n.normalized : -fwd; }
                    // Puts the point on the capsule surface.
                    p = h + n * cr;
                }
            }
            return p;
        }
        void Simulate(float dt)
        {
            float now = Time.time;
            for (int ci = 0; ci < chains.Count; ci++)
            {
                var chain = chains[ci];
                for (int i = 0; i < chain.Count; i++)
                {
                    var l = chain[i]; if (!l.bone) continue;
                    Vector3 pos = l.bone.TransformPoint(l.local);
                    // 0 at the root and 1 at the tip. A single-link chain gives 0.
                    float along = i / Mathf.Max(1f, chain.Count - 1f);
                    // Kinematic chain: child roots follow the parent tail they attach at,
                    // INCLUDING its rest offset (the body outline is not on one straight line).
                    Vector3 root = resetRest && i > 0 && chain[i - 1].bone ? chain[i - 1].tail : l.bone.position;
                    if (resetRest) pos = root + (pos - l.bone.position);
                    if (hang > 0f || trail > 0f)
                    {
                        Vector3 dvec = pos - root; float len = dvec.magnitude;
                        // hangEnd>0: the pull toward gravity ramps from root to tip.
                        float h = hangEnd > 0f ? Mathf.Lerp(hang, hangEnd, along) : hang;
                        if (collide) h *= Mathf.Lerp(0.12f, 1f, still); // blanket clings when still, floats when moving
                        // The Slerp pulls the direction toward down by h. Subtracting bodyVel *
                        // trail tilts it against the motion.
                        Vector3 want = Vector3.Slerp(dvec / Mathf.Max(1e-5f, len), Vector3.down, h)
                            - bodyVel * trail;
                        if (collide && rigRoot)
                        { // collide chains fan out, lift and flutter while moving
                            // The first chain fans out to the rig's left and every later chain to
                            // the right.
                            float side = ci == 0 ? -1f : 1f;
                              float moving = 1f - still;
                            Vector3 sp = rigRoot.right * side * (Splay + FanMove * moving)
                                * (0.4f + 0.6f * along)
                                + Vector3.up * Lift * moving
                                // Puff-back when still: front-stacking robe layers
                                // get pushed back toward the body's silhouette.
                                - rigRoot.forward * Clear * still * (1f - along * 0.5f);
                            want += sp;
                            want += (rigRoot.right * Mathf.Sin(now * 11f + ci * 1.7f - i * 0.9f) * Flutter
                                     + Vector3.up * Mathf.Sin(now * 8f + ci * 2.3f - i * .7f) * Flutter * .6f)
                                * moving * along;
                        }
                        // Only the direction changes; the length from the root is kept.
                        pos = root + want.normalized * len;
                    }
                    {
                        // Stiffer while moving, softer when still; stiffScale scales both.
                        float stiff = Mathf.Lerp(Mathf.Lerp(40f, 16f, along), Mathf.Lerp(26f, 14f, along), still) * stiffScale;
                        float drag = Mathf.Lerp(5f, 14f, still);
                        // Damped Verlet inertia, clamped harder when still.
                        Vector3 inertia = Vector3.ClampMagnitude((l.tail - l.prev) * Mathf.Exp(-drag * dt),
                                                                 Mathf.Lerp(0.05f, 0.012f, still));
                        l.prev = l.tail;
                        // Airflow rides along outside the velocity clamp (microphysics is
                        // meant to show through); amplitude grows toward the tip.
                        Vector3 micro = still > 0.5f
                            ? new Vector3(Mathf.Sin(now * 0.9f + i * 0.7f), 0, Mathf.Sin(now * 0.63f + i * 0.5f + 1.3f)) * 0.12f * still * along
                            : Vector3.zero;
                        l.tail += inertia + (Vector3.down * Mathf.Lerp(2.5f, 1.4f, still) + micro) * dt * dt;
                        // Each step moves this fraction toward the target. With stiff 40 and dt
                        // 1/120 that is about 0.28.
                        l.tail = Vector3.Lerp(l.tail, pos, 1f - Mathf.Exp(-stiff * dt));
                        if (collide) l.tail = Push(l.tail);
                        if (resetRest)
                        { // KINEMATIC CLAMP: skinned rest chains must never lengthen.
                          // Direction stays fully simulated and Push still wins, so
                          // robes/sleeves/scarves/face ribbons remain body-safe.
                            Vector3 target = pos - root;
                            float max = target.magnitude;
                            Vector3 move = l.tail - root;
                            if (move.sqrMagnitude > 1e-8f)
                                l.tail = root + move.normalized * max;
                        }
                    }
                    // KINEMATIC CONE against a stable parent direction. Never clamp
                    // against the now-corrected tail or the joint re-violates the
                    // limit every frame.
                    Vector3 parent = root, constrainedPos = pos - parent, constrainedTail = l.tail - parent;
                    if (constrainedPos.sqrMagnitude > 1e-8f && constrainedTail.sqrMagnitude > 1e-8f)
                    {
                        // maxDev in degrees when set. Otherwise it runs from 40° when moving to
                        // 25° when still.
                        float cone = (maxDev > 0f ? maxDev : Mathf.Lerp(40f, 25f, still)) * Mathf.Deg2Rad;
                        if (Vector3.Angle(constrainedPos, constrainedTail) * Mathf.Deg2Rad > cone)
                        {
                            l.tail = parent + Vector3.RotateTowards(constrainedPos.normalized, constrainedTail.normalized, cone, 0)
                                * constrainedTail.magnitude;
                            // Moving prev halfway takes away part of the velocity that would carry
                            // the tail past the cone again.
                            l.prev = Vector3.Lerp(l.prev, l.tail, 0.5f);
                        }
                    }
                }
            }
        }
    }
}

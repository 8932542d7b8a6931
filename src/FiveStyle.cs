/*
 * Drives a timed five-strike special: the cast state holds the caster's horizontal movement at
 * zero, plays a gesture and sounds, and at SpawnAt the server spawns a networked FiveStyleActor.
 * Spawn fixes a target from the aim, using a hit body's core position, else a cone fallback, else
 * a point 35 units along the ray. It then stamps origin, forward and start time. On the server,
 * the actor's FixedUpdate follows a live target, fires each strike once its HitAt time passes and
 * fires one detonation, then destroys itself at Life or when its owner is gone. Build must run
 * before Spawn, because Spawn instantiates Prefab.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // The cast state: one gesture, and at SpawnAt the server spawns a FiveStyleActor that
    // runs five timed strikes and a final detonation.
    public sealed class FiveStyleCast : BaseSkillState
    {
        private const float Duration = 1.15f;
        /// <summary>
        /// The actor's timers count from its own spawn, so a strike at HitAt 0.80 lands about 1.10
        /// s into this 1.15 s cast.
        /// </summary>
        private const float SpawnAt = 0.30f;
        /// <summary>
        /// Keeps the spawn step to one run, since FixedUpdate goes on past SpawnAt.
        /// </summary>
        private bool spawned;
        /// <summary>
        /// Kept so OnExit ends the same gesture; it stays null when no visual was found.
        /// </summary>
        private Gesture g;

        public override void OnEnter()
        {
            base.OnEnter();
            // Both the aim timer and aim mode last 2 s, longer than Duration, so the body faces
            // the aim for the whole cast.
            characterBody.SetAimTimer(2f);
            StartAimMode(2f, false);
            var vis = CharVisual.Find(characterBody);
            if (vis)
            {
                g = new Gesture { clip = "skl2_s", startF = 0, endF = 52, duration = Duration, fullBodyWhenStill = true };
                vis.PlayGesture(g);
            }
            Snd.Voice(characterBody, "FiveStyleFull", 5.7f, false);
            Snd.Sfx("S_Change", gameObject);
        }

        // horizontal movement is held at zero while casting
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);

            // Clients set spawned too but spawn nothing; the actor reaches them through
            // NetworkServer.Spawn.
            if (!spawned && fixedAge >= SpawnAt)
            {
                spawned = true;
                if (NetworkServer.active) FiveStyleActor.Spawn(characterBody, GetAimRay());
            }

            // Only the authority ends the state; other copies follow it.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The visual is looked up again and the gesture blends out over 0.12 s.
            if (g != null) CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
            base.OnExit();
        }

        /// <summary>
        /// Death priority means only a death-level interrupt can cut the cast short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public sealed class FiveStyleActor : NetworkBehaviour
    {
        /// <summary>
        /// Set by Build and instantiated by Spawn.
        /// </summary>
        public static GameObject Prefab;

        public static readonly float[] CastAt = { 0.50f, 0.70f, 0.90f, 1.05f, 1.25f };
        /// <summary>
        /// The detonation comes 0.40 s after the last strike at 1.35, and Life 4.4 ends the actor.
        /// </summary>
        public const float DetonateAt = 1.75f;
        public const float CloneOut = 3.20f;
        public const float Life = 4.4f;

        // when each of the five strikes lands, in seconds after the spawn
        public static readonly float[] HitAt = { 0.80f, 1.05f, 1.20f, 1.35f, 1.35f };
        /// <summary>
        /// Coefficients go to Combat.Deal and Combat.Blast; Radius is also the distance handed to
        /// Combat.Ground in ClonePos.
        /// </summary>
        public const float StrikeCoef = 7.0f;
        public const float DetonateCoef = 15.0f;
        public const float Radius = 7.0f;
        public const float DetonateRadius = 80f;

        // four cast positions around the origin, turned from the forward direction
        public static Vector3 ClonePos(Vector3 origin, Vector3 fwd, int i)
        {
            // Angles are degrees about world up and i must be 0 to 3. For example, i = 0 turns
            // forward by -95° and places the point 3.4 units out and 1.5 units up.
            float[] ang = { -95f, -45f, 45f, 95f };
            float[] rad = { 3.4f, 3.7f, 3.7f, 3.4f };
            var p = origin + Quaternion.AngleAxis(ang[i], Vector3.up) * fwd * rad[i] + Vector3.up * 1.5f;
            return Combat.Ground(p, Radius);
        }

        /// <summary>
        /// Of these, OnSerialize writes only owner, origin, forward, target and startTime;
        /// ownerBody, targetBody and the strike flags are server state.
        /// </summary>
        public GameObject owner;
        private CharacterBody ownerBody;
        public GameObject targetBody;
        public Vector3 origin;
        public Vector3 forward;
        public Vector3 target;
        public float startTime;
        private bool detonated;
        private readonly bool[] hitDone = new bool[5];

        private FiveStyleLook look;

        /// <summary>
        /// Uses the same clock as startTime in Spawn, so clients that receive startTime compute
        /// matching ages.
        /// </summary>
        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;

        public static void Build()
        {
            // The template is cloned through R2API's PrefabAPI with network registration, then
            // destroyed; only the clone is kept and listed in Plugin.NetworkPrefabs.
            var template = new GameObject("HiruzenFiveStyle");
            template.AddComponent<NetworkIdentity>();
            template.AddComponent<FiveStyleActor>();
            Prefab = R2API.PrefabAPI.InstantiateClone(template, "HiruzenFiveStyle", true);
            UnityEngine.Object.DestroyImmediate(template);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        public static void Spawn(CharacterBody owner, Ray aim)
        {
            // Aim is flattened. If the horizontal part is under 0.1 long (sqrMagnitude 0.01), as
            // when looking straight up or down, world forward is used.
            var d = aim.direction; d.y = 0f;
            var fwd = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            GameObject body = null;

            // aim at what the cursor is over
            Vector3 tgt;
            {
                // Ray of up to 70 units; a HurtBox with a body swaps the hit point for that body's
                // core position.
                if (Combat.AimHit(aim, owner, 70f, out var h, true))
                {
                    tgt = h.point;
                    var hb = h.collider.GetComponent<HurtBox>();
                    if (hb && hb.healthComponent && hb.healthComponent.body)
                    { body = hb.healthComponent.body.gameObject; tgt = hb.healthComponent.body.corePosition; }
                }
                else tgt = aim.GetPoint(35f);
            }

            if (!body)   // nothing under the cursor - fall back to the nearest thing in the cone
            {
                // Runs only when no body came from the ray; a found body overrides the point
                // chosen above.
                var fb = LightningCast.PrimaryTarget(owner, aim, 60f, out _);
                if (fb && fb.healthComponent.body)
                { body = fb.healthComponent.body.gameObject; tgt = fb.healthComponent.body.corePosition; }
            }

            // All fields are set before NetworkServer.Spawn so the initial serialization carries
            // them to clients.
            var go = UnityEngine.Object.Instantiate(Prefab, owner.footPosition, Quaternion.LookRotation(fwd));
            var a = go.GetComponent<FiveStyleActor>();
            a.owner = owner.gameObject;
            a.ownerBody = owner;
            a.origin = owner.footPosition;
            a.forward = fwd;
            a.target = tgt;
            a.targetBody = body;
            a.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            NetworkServer.Spawn(go);
            Combat.Trace?.Invoke("FIVESTYLE target=" + tgt + " body=" + (body ? body.name : "-"));
        }

        private void Start()
        {
            // ownerBody is not serialized, so clients rebuild it from owner. The FiveStyleLook
            // component is added on every instance, server and client alike.
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            look = gameObject.AddComponent<FiveStyleLook>();
            look.actor = this;
        }

        // where each strike starts from - the first from the caster's own head bone,
        // the rest from their cast positions
        public Vector3 CastPoint(int e)
        {
            // Strike 0 starts just ahead of the head bone, else above the core position, else 1.4
            // units above origin when there is no body.
            if (e == 0)
            {
                var body = owner ? owner.GetComponent<CharacterBody>() : null;
                var vis = body ? CharVisual.Find(body) : null;
                var head = vis ? vis.Bone("head") : null;
                if (head && body.characterDirection)
                    return head.position + body.characterDirection.forward * 0.22f
                        + Vector3.up * -0.05f;
                return body ? body.corePosition + Vector3.up * 0.45f + body.characterDirection.forward * 0.3f
                            : origin + Vector3.up * 1.4f;
            }
            // e = 1..4 maps to ClonePos indices 0..3, raised a further 1.1 units.
            return ClonePos(origin, forward, e - 1) + Vector3.up * 1.1f;
        }

        private void FixedUpdate()
        {
            // All timing, damage and destruction run on the server only.
            if (!NetworkServer.active) return;
            float age = Age;
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            // without an owner there is nothing to strike for, so the actor goes
            if (!ownerBody || age >= Life) { NetworkServer.Destroy(gameObject); return; }
            // A dead or missing target leaves target at its last position, and later strikes land
            // there.
            if (targetBody)
            {
                var tb = targetBody.GetComponent<CharacterBody>();
                if (tb && tb.healthComponent.alive)
                {
                    target = tb.corePosition;
                    // follow the target and mark the actor dirty once it has moved far enough
                    if ((target - lastSent).sqrMagnitude > 0.25f) { lastSent = target; SetDirtyBit(1u); }
                }
            }
            // If a step skips past several HitAt times, every overdue strike fires in that step in
            // index order; indices 3 and 4 share 1.35 and always fire together.
            for (int e = 0; e < 5; e++)
                if (!hitDone[e] && age >= HitAt[e]) { hitDone[e] = true; Strike(e); }

            if (!detonated && age >= DetonateAt) { detonated = true; Detonate(); }
        }

        private void Strike(int e)
        {
            // Combat.Source is given a label built from the element before any damage is dealt.
            var elem = (Element)ElementOf(e);
            Combat.Source = "FiveStyle" + elem;
            // One crit roll is shared by every victim of this strike.
            bool crit = ownerBody.RollCrit();
            var hit = new HashSet<HealthComponent>();
            var victims = new List<HurtBox>();
            var from = CastPoint(e);

            // Victims come from a 1.8-radius capsule from the cast point to the target, plus a
            // Radius sphere around the target, merged without repeated HurtBoxes.
            Combat.Capsule(ownerBody, from, target, 1.8f, victims, hit);
            foreach (var b in Combat.Around(ownerBody, target, Radius))
                if (!victims.Contains(b)) victims.Add(b);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int dealt = 0;
            foreach (var v in victims)
            {   // the impact sits on the target
                if (!hit.Add(v.healthComponent)) continue;   // count each HealthComponent once
                var imp = Combat.Point(v, target);
                // Knockback of 600 points from the cast point toward the impact. Strike 4 applies
                // expose, strike 0 ignites and the rest are generic.
                Combat.Deal(ownerBody, v, imp, StrikeCoef, 0.7f, crit, (imp - from).normalized * 600f,
                    e == 4 ? DamageType.ApplyMercExpose : e == 0 ? DamageType.IgniteOnHit : DamageType.Generic,
                    gameObject, DamageColorIndex.Default, DamageSource.Special);
                dealt++;
            }
            // The stopwatch only feeds this trace, which is emitted just when Combat.Trace is set.
            Combat.Trace?.Invoke($"FS_STRIKE e={e} victims={dealt} dealMs={sw.Elapsed.TotalMilliseconds:0.0} rt={Time.realtimeSinceStartup:F3}");
            // Strike 4 alone adds two bolt effects, one jittered up to 2 units around the target.
            if (e == 4) { Fx.Emit(Fx.Bolt, target, 0.7f, from, 99f); Fx.Emit(Fx.Bolt, target + UnityEngine.Random.insideUnitSphere * 2f, 0.4f, from, 98f); }
        }

        /// <summary>
        /// Maps strike index to element value: 0→3, 1→0, 2→2, 3→4, and 4 (or anything else)→1.
        /// </summary>
        public static int ElementOf(int e) { switch (e) { case 3: return 4; case 2: return 2; case 1: return 0; case 0: return 3; default: return 1; } }

        private void Detonate()
        {
            // the detonation lands on the marked target
            Combat.Source = "FiveStyleDetonation";
            // Radius 80, coefficient 15, force 2500, with a 1 s stun.
            Combat.Blast(ownerBody, target, DetonateRadius, DetonateCoef, 1f, 2500f, DamageType.Stun1s, null, gameObject, 0.6f, DamageSource.Special);
            Plugin.Log.LogInfo("HIRUZEN_FIVESTYLE detonated at " + target);
        }

        private Vector3 lastSent;

        /// <summary>
        /// Every call writes all five fields and returns true, whatever initial is; OnDeserialize
        /// must read them in this same order.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(owner); w.Write(origin); w.Write(forward); w.Write(target); w.Write(startTime);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            owner = r.ReadGameObject(); origin = r.ReadVector3(); forward = r.ReadVector3();
            target = r.ReadVector3(); startTime = r.ReadSingle();
        }
    }
}

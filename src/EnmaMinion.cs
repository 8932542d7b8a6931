/*
 * Server-side control for a summoned companion body, along with its melee swing state and its
 * death state. EnmaBrain acts only on the server. Init stores the owner, controller, entry point
 * and a starting health fraction. On the first tick it applies that health and launches an entry
 * leap. After that, each tick it either steers an active leap, teleports back near the owner, or
 * picks a target and writes move, aim, jump and sprint into the body's InputBankTest. Strikes are
 * queued as EnmaStrike on the body's "Weapon" state machine, and each strike deals one hit at a
 * per-variant contact time. EnmaDeath hides the visual, reports the death position to the owner's
 * EnmaController and destroys the object a quarter second later.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    public sealed class EnmaBrain : MonoBehaviour
    {
        /// <summary>
        /// Set by Init. While it is missing or dead, the brain only zeroes movement and does
        /// nothing else.
        /// </summary>
        public CharacterBody owner;
        EnmaController ctrl;
        CharacterBody body;
        InputBankTest input;
        CharacterMotor motor;
        EntityStateMachine weapon;
        public CharacterBody Target;
        /// <summary>
        /// Running counts bumped as events happen. Attacks only counts grounded strikes, not the
        /// mid-air strike issued in Leap. Stalls grows by one every tick spent stalled past one
        /// second.
        /// </summary>
        public int Leaps, Teleports, Attacks, Defends, Gaveups, Stalls;
        bool defending;
        /// <summary>
        /// Label of the current behaviour: "idle" until the first decision, then "entry", "defend",
        /// "engage", "follow", "follow-leap" or "teleport-" plus a reason.
        /// </summary>
        public string Mode = "idle";
        /// <summary>
        /// Horizontal distance and height difference to the current target's nearest hurt point,
        /// copied each tick the target is processed.
        /// </summary>
        public float DebugD, DebugH;
        Vector3 entryPoint;
        bool entryPending, entryReward;
        bool leaping, leapSlam;
        /// <summary>
        /// leapReadyAt blocks new leaps until 2.2 s after the last one started. stuckTime grows by
        /// 0.5 at each half-second progress check that finds the body moving but not getting
        /// anywhere. progressAt is the time of the next such check.
        /// </summary>
        float leapStart, leapReadyAt, retargetAt, attackReadyAt, stuckTime, progressAt;
        Vector3 progressPos;
        int combo;
        Vector3 leapTo;
        CharacterBody contactTarget;
        float contactAt;
        float stallTime;
        /// <summary>
        /// A negative value means no starting health is waiting to be applied.
        /// </summary>
        float pendingHealth = -1f;
        /// <summary>
        /// Expiry time per skipped target. Expired entries stay in the map until PickTarget prunes
        /// it once it holds more than 24 entries.
        /// </summary>
        readonly Dictionary<CharacterBody, float> ignoreUntil = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Either +1 or -1, the side of the owner's aim the follow slot sits on. It starts at -1,
        /// which is the owner's left, because Cross(up, aim) points right.
        /// </summary>
        float slotSide = -1f;

        /// <summary>
        /// Ignores the body for 6 s and drops it if it is the current target. Zeroing retargetAt
        /// makes the next tick pick a new target immediately, and the stall timer is reset so it
        /// does not carry over to that target.
        /// </summary>
        void GiveUp(CharacterBody t, string why)
        {
            if (!t) return;
            ignoreUntil[t] = Time.time + 6f;
            Gaveups++;
            if (Target == t) Target = null;
            retargetAt = 0f;
            stallTime = 0f;
            Plugin.Log.LogInfo($"HIRUZEN_ENMA skip target {t.name} reason={why}");
        }

        // nearest hurt point of the target: aiming and contact measure against the enemy body rather than
        // its feet or single authored centre, so a tall model is still reachable
        Vector3 Closest(CharacterBody t)
        {
            // The result starts at the core position. If a hurtbox group exists but all of its
            // entries are null, the core position is what gets returned.
            Vector3 best = t.corePosition;
            float bestD = float.MaxValue;
            var hg = t.hurtBoxGroup;
            if (hg && hg.hurtBoxes != null && hg.hurtBoxes.Length > 0)
                foreach (var hb in hg.hurtBoxes)
                {
                    if (!hb) continue;
                    var p = Combat.Point(hb, body.corePosition);
                    float d = (p - body.corePosition).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
            else if (t.mainHurtBox) best = Combat.Point(t.mainHurtBox, body.corePosition);
            return best;
        }

        bool Ignored(CharacterBody b)
        {
            // An entry that has expired counts as not ignored, even though it is still stored.
            return ignoreUntil.TryGetValue(b, out float u) && Time.time < u;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            input = GetComponent<InputBankTest>();
            motor = GetComponent<CharacterMotor>();
            // If no state machine named "Weapon" is found, weapon is null and every strike is
            // skipped.
            weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        /// <summary>
        /// Without this call, entryPending stays false and owner stays null, so the body would just
        /// stand still.
        /// </summary>
        public void Init(CharacterBody o, EnmaController c, Vector3 aimPoint, bool reward, float healthFraction)
        {
            owner = o;
            ctrl = c;
            entryPoint = aimPoint;
            entryPending = true;
            entryReward = reward;
            pendingHealth = healthFraction;
        }

        void FixedUpdate()
        {
            // All AI runs only on the server. Clients receive the result through the networked
            // body.
            if (!NetworkServer.active || !body || !body.healthComponent.alive || !input) return;
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                input.moveVector = Vector3.zero;  // orphaned: stand still
                return;
            }

            if (pendingHealth >= 0f && body.maxHealth > 0f)
            {
                // The fraction is clamped to 0.25–1, so 0.1 starts the body at a quarter of its
                // max health. It is applied once, and waits until maxHealth is positive.
                body.healthComponent.health = body.maxHealth * Mathf.Clamp(pendingHealth, 0.25f, 1f);
                pendingHealth = -1f;
            }

            // The entry leap needs a motor. If the motor is missing, the leap stays pending and is
            // retried on later ticks.
            if (entryPending && motor)
            {
                entryPending = false;
                var p = EntryTarget();
                StartLeap(p, entryReward);
                Mode = "entry";
            }

            // While airborne, nothing else runs: no recovery, no retargeting and no ground
            // movement until Leap clears the flag.
            if (leaping)
            {
                Leap();
                return;
            }

            // recovery: fell far below the owner, strayed too far or got stuck; checked before engage/follow
            float dOwner = Vector3.Distance(body.footPosition, owner.footPosition);
            // The thresholds are more than 45 units below the owner, more than 70 units away, or
            // over 2.6 s of accumulated stuck time (six failed progress checks).
            if (body.footPosition.y < owner.footPosition.y - 45f || dOwner > 70f || (stuckTime > 2.6f))
            {
                // Being far takes precedence. A stuck body that is also far away is reported as
                // "far" and keeps its target.
                bool isStuck = stuckTime > 2.6f && dOwner <= 70f;
                if (isStuck && Target) GiveUp(Target, "stuck");
                TeleportNear(dOwner > 70f ? "far" : isStuck ? "stuck" : "fell");
                return;
            }

            // target selection only every quarter second so aggro does not flicker between equidistant targets
            if (Time.time >= retargetAt)
            {
                retargetAt = Time.time + 0.25f;
                Target = PickTarget(out defending);
            }

            // Switching target restarts both the five-second contact timer and the stall timer.
            if (Target != contactTarget) { contactTarget = Target; contactAt = Time.time; stallTime = 0f; }

            Vector3 destination;
            bool attackIntent = false;
            if (Target)
            {
                Mode = defending ? "defend" : "engage";
                var tf = Target.footPosition;
                // contact range is measured to the nearest hurt point, not the foot or the authored hurtbox centre
                var ct = Closest(Target);
                var toT = ct - body.corePosition;
                float dy = ct.y - body.footPosition.y;
                // The height is removed after dy is taken, so dist is purely horizontal and
                // measured from the body's core to the nearest hurt point.
                toT.y = 0;
                float dist = toT.magnitude;
                bool high = dy > 3.2f;
                DebugD = dist;
                DebugH = dy;
                // Being within 4.5 units in full 3D counts as contact. Five seconds without it
                // makes the brain give up on the target.
                if ((ct - body.corePosition).sqrMagnitude < 4.5f * 4.5f) contactAt = Time.time;
                if (Time.time - contactAt > 5f) { GiveUp(Target, "no contact 5s"); return; }
                if (motor.isGrounded && Time.time >= leapReadyAt)
                {
                    // a target well above us is reached by leaping onto it, a distant one by leaping across
                    if (((dist > 7.5f && dist < 30f) || (high && dist < 9f && dy < 14f)))
                    {
                        // A high target is landed on 0.8 below its nearest point and 1.2 back
                        // toward us. A distant one is landed 1.8 short of its feet. For example,
                        // dist 12 leaps across, and dy 5 at dist 4 leaps onto it.
                        var to = high
                            ? ct - Vector3.up * 0.8f - toT.normalized * 1.2f
                            : tf - toT.normalized * 1.8f;
                        StartLeap(to, false);
                        return;
                    }
                }

                destination = tf;
                // Strike only when within 3.2 units horizontally and less than 3 units up. Below
                // the target, dy is negative, so that case always passes the height test.
                attackIntent = dist < 3.2f && dy < 3f;
                // Close enough horizontally but too far up to strike. After 1 s of this the brain
                // leaps onto the target if it can, and after 2.2 s it gives the target up.
                if (!attackIntent && dist <= 2.4f)
                {
                    stallTime += Time.fixedDeltaTime;
                    if (stallTime > 1f)
                    {
                        Stalls++;
                        if (motor.isGrounded && Time.time >= leapReadyAt && dy < 14f)
                        {
                            // close but unable to strike: leap up onto the target
                            stallTime = 0f;
                            StartLeap(ct - Vector3.up * 0.8f - toT.normalized * 0.6f, false);
                            return;
                        }
                        // still out of reach overhead: drop the target for a while
                        if (stallTime > 2.2f) { GiveUp(Target, "overhead"); return; }
                    }
                }
                else stallTime = 0f;
            }
            else
            {
                Mode = "follow";
                destination = FollowSlot();
                // If the owner is more than 20 units away while following, the body leaps to the
                // ground under the follow slot instead of walking.
                if (dOwner > 20f && motor.isGrounded && Time.time >= leapReadyAt)
                {
                    StartLeap(Combat.Ground(destination, 20f), false);
                    Mode = "follow-leap";
                    return;
                }
            }

            var flat = destination - body.footPosition;
            flat.y = 0;
            float gap = flat.magnitude;
            var dir = gap > 0.01f ? flat / gap : Vector3.zero;
            // The body stops within 2.2 units of the target's feet (1.8 of the follow slot), and
            // also stops whenever it is in striking position.
            bool moving = gap > (Target ? 2.2f : 1.8f) && !attackIntent;
            input.moveVector = moving ? dir : Vector3.zero;
            // With no target, it looks 5 units ahead along the move direction, otherwise along the
            // body's facing, otherwise world forward.
            var look = Target ? Target.corePosition : body.corePosition + (moving ? dir : body.characterDirection ? body.characterDirection.forward : Vector3.forward) * 5f;
            input.aimDirection = (look - input.aimOrigin).normalized;
            // hop over a low obstacle straight ahead
            if (moving && motor.isGrounded && Physics.Raycast(body.footPosition + Vector3.up * 0.6f, dir, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                input.jump.PushState(true);
            else
                input.jump.PushState(false);
            // The body sprints only on longer runs: beyond 6 units from a target, or 3 from the
            // slot.
            body.isSprinting = moving && gap > (Target ? 6f : 3f);

            if (Time.time >= progressAt)
            {
                float moved = Vector3.Distance(body.footPosition, progressPos);
                // Checked every 0.5 s. Less than 0.6 units of progress while moving adds 0.5.
                // Standing still or making progress resets the count. Three failures (1.5) trigger
                // a leap here, and six (3.0) trigger the recovery teleport.
                stuckTime = moving && moved < 0.6f ? stuckTime + 0.5f : 0f;
                progressPos = body.footPosition;
                progressAt = Time.time + 0.5f;
                if (stuckTime >= 1.5f && Time.time >= leapReadyAt && motor.isGrounded)
                    StartLeap(Target ? Target.footPosition : Combat.Ground(destination, 20f), false);
            }

            // The weapon machine must be idle, and the 0.82 s cooldown is kept, so swings never
            // overlap.
            if (attackIntent && Time.time >= attackReadyAt && weapon && weapon.state is EntityStates.Idle && Target)
            {
                body.SetAimTimer(1f);
                if (body.characterDirection) body.characterDirection.forward = Target.corePosition - body.corePosition;
                // combo cycles the variants 0, 1, 2, 0 and so on across successive grounded
                // strikes.
                weapon.SetNextState(new EnmaStrike { variant = combo++ % 3 });
                attackReadyAt = Time.time + 0.82f;
                Attacks++;
            }
        }

        Vector3 AimFlat()
        {
            // Fallback order: the owner's input aim, then its character direction, then its
            // transform forward.
            var dir = owner.inputBank ? owner.inputBank.aimDirection : (owner.characterDirection ? owner.characterDirection.forward : owner.gameObject.transform.forward);
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = owner.gameObject.transform.forward;
            dir.y = 0;
            // The result is always a unit vector. It is world forward when every source is
            // vertical or zero.
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        }

        public Vector3 FollowSlot()
        {
            // standing spot ahead of and beside the owner along his aim; the side flips when the body
            // has drifted across to the other one
            Vector3 aim = AimFlat();
            // Perp points to the right of the aim on the horizontal plane. The slot is 3.4 units
            // ahead and 2.9 units to the side.
            Vector3 perp = Vector3.Cross(Vector3.up, aim);
            float side = Vector3.Dot(body.footPosition - owner.footPosition, perp) * slotSide;
            // The side flips once the body is more than 1.2 units onto the opposite side, so it is
            // never asked to cross back behind the owner.
            if (side < -1.2f) slotSide = -slotSide;
            var near = owner.footPosition + aim * 3.4f + perp * (2.9f * slotSide);
            // The slot is checked for line of sight from the owner's core to one unit above it. If
            // both sides are walled off, the fallback is 3.6 units straight ahead.
            if (Physics.Linecast(owner.corePosition, near + Vector3.up, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // blocked: try the mirrored side, else straight ahead of the owner
                var away = owner.footPosition + aim * 3.4f - perp * (2.9f * slotSide);
                near = Physics.Linecast(owner.corePosition, away + Vector3.up, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? owner.footPosition + aim * 3.6f
                    : away;
            }
            return near;
        }

        /// <summary>
        /// Tests a horizontal cone extending behind the owner, opposite his aim. Points more than
        /// 0.5 units in front of him, or 9 or more units behind, are rejected. The allowed lateral
        /// offset widens by 0.45 per unit, so 4 units back allows up to 3.2 sideways.
        /// </summary>
        public bool InCameraCone(Vector3 p)
        {
            var fwd = -AimFlat(); // toward the viewer, behind the owner
            var off = p - owner.footPosition;
            off.y = 0;
            float along = Vector3.Dot(off, fwd);
            if (along < -0.5f) return false;
            return (off - fwd * along).magnitude < 1.4f + Mathf.Max(0f, along) * 0.45f && along < 9f;
        }

        Vector3 EntryTarget()
        {
            var p = entryPoint;
            int near = 0;
            CharacterBody heavy = null;
            int heavyScore = 0;
            // Counts enemies within 8 units of the aim point. Each enemy within 28 units of the
            // owner is then scored.
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!Combatant(b)) continue;
                if ((b.footPosition - p).sqrMagnitude < 8f * 8f) near++;
                if ((b.footPosition - owner.footPosition).sqrMagnitude > 28f * 28f) continue;
                // score each candidate near the owner by the number of enemies clustered around it
                int score = 0;
                foreach (var o in CharacterBody.readOnlyInstancesList)
                    if (Combatant(o) && (o.footPosition - b.footPosition).sqrMagnitude < 6f * 6f) score++;
                if (score > heavyScore) { heavyScore = score; heavy = b; }
            }
            // an enemy near the aim point keeps the aim point; otherwise land on the densest cluster
            var at = near > 0 || !heavy ? p : heavy.footPosition;
            // The landing spot is clamped to 32 units from the body before Combat.Ground is
            // applied.
            if ((at - body.footPosition).sqrMagnitude > 32f * 32f)
                at = body.footPosition + Vector3.ClampMagnitude(at - body.footPosition, 32f);
            return Combat.Ground(at, 25f);
        }

        bool Combatant(CharacterBody b)
        {
            // Beyond Combat.TargetBody, bodies on the Neutral or None team are never treated as
            // combatants.
            return b && Combat.TargetBody(b, body) && b.teamComponent && b.teamComponent.teamIndex != TeamIndex.Neutral
                && b.teamComponent.teamIndex != TeamIndex.None;
        }

        CharacterBody PickTarget(out bool defending)
        {
            bool swinging = false;
            var sw = EntityStateMachine.FindByCustomName(owner.gameObject, "Weapon");
            // The owner counts as swinging when his "Weapon" machine is in any state other than
            // Idle or GenericCharacterMain.
            if (sw && sw.state != null && !(sw.state is EntityStates.Idle) && !(sw.state is EntityStates.GenericCharacterMain))
                swinging = true;
            // a wider leash around the owner while he is attacking
            float leash = swinging ? 30f : 22f;
            CharacterBody nearest = null, defend = null;
            float nearestD = float.MaxValue, defendD = float.MaxValue;
            // Pruning removes entries whose body is destroyed or whose ignore time has passed.
            if (ignoreUntil.Count > 24)
            {
                var stale = new List<CharacterBody>();
                foreach (var kv in ignoreUntil) if (!kv.Key || Time.time >= kv.Value) stale.Add(kv.Key);
                foreach (var b in stale) ignoreUntil.Remove(b);
            }
            // The controller's last attacker is defended against for 3 s after the hit, if it is
            // inside the leash around the owner and not ignored.
            if (ctrl && ctrl.LastAttacker && Time.time - ctrl.LastAttackedAt < 3f && Combatant(ctrl.LastAttacker) && !Ignored(ctrl.LastAttacker))
            {
                float d = (ctrl.LastAttacker.corePosition - owner.corePosition).sqrMagnitude;
                if (d < leash * leash) defend = ctrl.LastAttacker;
            }
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!Combatant(b) || Ignored(b)) continue;
                float oD = (b.corePosition - owner.corePosition).sqrMagnitude;
                if (oD > 32f * 32f) continue;
                float d = (b.corePosition - body.corePosition).sqrMagnitude;
                // an enemy whose AI is targeting the owner is a threat to defend against, and outranks
                // the nearest-enemy fallback
                var ai = b.master ? b.master.GetComponent<BaseAI>() : null;
                // Because of !defend, the first qualifying enemy in list order wins, and the
                // defendD comparison never replaces it.
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject == owner.gameObject && oD < leash * leash
                    && oD < defendD && !defend) { defendD = oD; defend = b; }
                // The fallback is the enemy nearest this body, among those within 32 units of the
                // owner.
                if (d < nearestD) { nearestD = d; nearest = b; }
            }
            defending = defend != null;
            // Counted only when a defend target is newly taken, not on every quarter-second
            // reselect of the same one.
            if (defending && defend != Target) Defends++;
            return defend != null ? defend : nearest;
        }

        void StartLeap(Vector3 to, bool slam)
        {
            if (!motor) return;
            var from = body.footPosition;
            var diff = to - from;
            // ballistic arc: flight time follows the horizontal distance, clamped, plus extra time for climbing
            float time = Mathf.Clamp(new Vector2(diff.x, diff.z).magnitude / 20f, 0.42f, 0.9f) + (diff.y > 0 ? diff.y / 40f : 0f);
            var g = Physics.gravity;
            // Solves diff = v·t + ½·g·t² for v. At the flat 12-unit, 0.6 s leap, the upward speed
            // is 0.3 times the gravity magnitude and the horizontal speed is 20.
            var v = diff / time - 0.5f * g * time;
            // Forcing the motor off the ground briefly stops ground snapping from cancelling the
            // upward launch.
            motor.Motor.ForceUnground(0.1f);
            motor.velocity = v;
            leaping = true;
            leapSlam = slam;
            leapStart = Time.time;
            leapTo = to;
            // Another leap cannot begin until 2.2 s after this one started, whichever path asks
            // for it.
            leapReadyAt = Time.time + 2.2f;
            Leaps++;
            input.moveVector = Vector3.zero;
            if (body.characterDirection)
            {
                var flat = diff;
                flat.y = 0;
                if (flat.sqrMagnitude > 0.01f) body.characterDirection.forward = flat;
            }
        }

        void Leap()
        {
            input.moveVector = Vector3.zero;
            float t = Time.time - leapStart;
            // strike mid-air as soon as the target is within reach, unless this leap ends in a slam
            // (which owns its own swing)
            if (Target && !leapSlam && t > 0.2f)
            {
                var c = Closest(Target);
                // The squared distance 12 is about 3.46 units. The mid-air strike always uses
                // variant 1 and refreshes contact so the target is not given up.
                if ((c - body.corePosition).sqrMagnitude < 12f && weapon && weapon.state is EntityStates.Idle)
                {
                    weapon.SetNextState(new EnmaStrike { variant = 1 });
                    attackReadyAt = Time.time + 0.8f;
                    contactAt = Time.time;
                }
            }
            // The leap ends on landing, once past 0.18 s so the launch frame is not mistaken for
            // ground. It also ends after 1.8 s even in the air.
            if (motor.isGrounded && t > 0.18f || t > 1.8f)
            {
                leaping = false;
                if (leapSlam) LandSlam();
            }
        }

        void LandSlam()
        {
            Combat.Source = "EnmaDeploySlam";
            // Deals a 6.5-unit stunning blast at 4 times the tuned damage scale. A landing strike
            // follows if the weapon is free, and it skips the forward lunge.
            float c = 4.0f * Tuning.EnmaDamageScale.Value;
            Combat.Blast(body, body.footPosition + Vector3.up * 0.5f, 6.5f, c, 1f, 1700f,
                DamageType.Stun1s, null, null, 0.9f, DamageSource.Special);
            Fx.Emit(Fx.SlamImpact, body.footPosition, 6.5f, body.footPosition);
            Snd.Sfx("S_Slam", gameObject);
            if (weapon && weapon.state is EntityStates.Idle) weapon.SetNextState(new EnmaStrike { variant = 2, landing = true });
        }

        void TeleportNear(string why)
        {
            var from = body.corePosition;
            var to = Combat.Ground(FollowSlot() + Vector3.up * 2f, 12f);
            // The capsule from 0.6 to 1.8 units above the ground point, radius 0.45, tests whether
            // the body fits there.
            if (Physics.CheckCapsule(to + Vector3.up * 0.6f, to + Vector3.up * 1.8f, 0.45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to = owner.footPosition;   // the follow slot is occupied: drop at his feet instead
            Fx.Emit(Fx.Smoke, from, 1.2f, from);
            // Adding the transform-to-feet offset places the body's feet, not its pivot, on the
            // chosen point.
            TeleportHelper.TeleportBody(body, to + (body.transform.position - body.footPosition));
            if (motor) motor.velocity = Vector3.zero;
            Fx.Emit(Fx.Smoke, to + Vector3.up, 1.2f, to);
            stuckTime = 0f;
            // Clears any airborne leap and stuck time so recovery does not fire again straight
            // away.
            leaping = false;
            Teleports++;
            Mode = "teleport-" + why;
            Plugin.Log.LogInfo("HIRUZEN_ENMA recovery teleport reason=" + why);
        }
    }

    public sealed class EnmaStrike : BaseState
    {
        /// <summary>
        /// Index into the per-variant tables below. It is clamped to 0–2 on entry.
        /// </summary>
        public int variant;
        public bool landing;
        static readonly string[] clips = { "E_cmb11", "E_cmb13", "E_cmb22" };
        static readonly float[] startF = { 4f, 3f, 10f };
        static readonly float[] endF = { 22f, 24f, 34f };
        static readonly float[] seconds = { 0.52f, 0.55f, 0.66f };
        /// <summary>
        /// Fraction of the scaled duration at which the single hit happens.
        /// </summary>
        static readonly float[] contact = { 0.5f, 0.52f, 0.5f };
        static readonly float[] coef = { 1.8f, 2.0f, 2.5f };
        static readonly float[] force = { 700f, 1300f, 1800f };
        static readonly float[] radius = { 2.6f, 2.8f, 3.2f };
        bool hit;
        ActionPlay play;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            variant = Mathf.Clamp(variant, 0, 2);
            // Attack speed is floored at 0.6. Variant 2 at speed 2 lasts 0.33 s. At speed 0.5 it
            // lasts 0.66/0.6 = 1.1 s.
            duration = seconds[variant] / Mathf.Max(0.6f, attackSpeedStat);
            var cv = CharVisual.Find(characterBody);
            play = new ActionPlay { clip = clips[variant], startF = startF[variant], endF = endF[variant], duration = duration };
            cv?.PlayAction(play);
            characterBody.SetAimTimer(duration + 0.2f);
            // The forward lunge of 7 applies only on the authority, on the ground, and not for a
            // landing strike.
            if (isAuthority && characterMotor && characterMotor.isGrounded && !landing) characterMotor.velocity += characterDirection.forward * 7f;
            Snd.Sfx("S_Swing", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit flag makes this a one-shot per state. Damage is dealt only on the server,
            // from 1.5 units ahead of the core.
            if (!hit && fixedAge >= duration * contact[variant])
            {
                hit = true;
                if (NetworkServer.active)
                {
                    Combat.Source = "Enma" + variant;
                    var origin = characterBody.corePosition + characterDirection.forward * 1.5f;
                    bool crit = RollCrit();
                    int n = 0;
                    foreach (var h in Combat.Around(characterBody, origin, radius[variant], true))
                    {
                        var p = Combat.Point(h, origin);
                        // Knockback points forward and slightly upward, and only variant 2 stuns.
                        // Hits that land are counted so the impact sound plays once.
                        if (Combat.Deal(characterBody, h, p, coef[variant] * Tuning.EnmaDamageScale.Value, 1f, crit,
                            (characterDirection.forward + Vector3.up * 0.35f).normalized * force[variant],
                            variant == 2 ? DamageType.Stun1s : DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special))
                        {
                            n++;
                            Fx.Emit(Fx.StaffHit, p, 1.1f, origin);
                        }
                    }
                    if (n > 0) Snd.Sfx("S_StaffHit", gameObject);
                }
            }
            // Only the authority ends the state, once the full scaled duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            CharVisual.Find(characterBody)?.EndAction(play);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
        /// <summary>
        /// variant and landing are written so the receiving side rebuilds the same swing.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(variant); w.Write(landing); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); variant = r.ReadInt32(); landing = r.ReadBoolean(); }
    }

    public sealed class EnmaDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var v = CharVisual.Find(characterBody);
            if (v) v.Hide();
            if (NetworkServer.active)
            {
                var brain = GetComponent<EnmaBrain>();
                var ctrl = brain && brain.owner ? brain.owner.GetComponent<EnmaController>() : null;
                // Reports the death position to the owner's controller. This runs on the server
                // only and is skipped if the brain or owner is gone.
                if (ctrl) ctrl.ServerEnmaDown(characterBody.corePosition);
            }
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            // no death animation: the body is removed shortly after
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The networked object is destroyed by the server 0.25 s after death.
            if (NetworkServer.active && fixedAge > 0.25f) NetworkServer.Destroy(gameObject);
        }
    }
}

/*
 * Runs a four-stage staff melee attack as a skill state: OnEnter picks a stage spec, builds a
 * StaffAction describing the staff segment over time, and hands it to the character visual for
 * playback. Each fixed tick refreshes aim pitch, maps elapsed time to a clip frame, and evaluates
 * the segment in world space. On the server, inside the contact window, it either sweeps capsules
 * along the segment or resolves one slam. On authority, when the duration ends, a held primary key
 * chains to the next stage; stage and empowered are serialized so every copy plays the same stage.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    /// Describes the staff's ball→tip segment for one action and evaluates it per frame.
    public sealed class StaffAction
    {
        public ClipMeta meta;            // captured staff and hand trajectories
        public float pitch;              // aim pitch in degrees
        public float pitchWeight;        // share of the aim pitch applied to the staff
        public float elevation;          // degrees subtracted from the weighted pitch
        public bool glow;                // set on empowered strikes
        public AnimationCurve roll;      // optional overhead-slam blade orbit (cma04)
        public bool hasAim;              // cmb17: blend tip line onto the crosshair
        public Vector3 aimPoint;         //   world point of the aim ray at thrust range
        public AnimationCurve aimBlend;  //   0 = captured angle, 1 = straight at the crosshair

        /// <summary>
        /// Reads a flat xyz array as n keyed points and interpolates at a fractional frame. The
        /// frame is clamped to [0, n-1] and the index capped at n-2 so i+1 stays valid; at frame
        /// n-1, i is n-2 and t is 1, giving the last point exactly. Example: n=3, frame 1.25 gives
        /// i=1, t=0.25, a quarter of the way from point 1 to point 2. An empty array gives zero and
        /// one point gives that point.
        /// </summary>
        static Vector3 At(float[] arr, float frame)
        {
            int n = arr.Length / 3;
            if (n == 0) return Vector3.zero;
            frame = Mathf.Clamp(frame, 0f, n - 1);
            int i = Mathf.Min((int)frame, (n - 2) < 0 ? 0 : n - 2);
            float t = n > 1 ? frame - i : 0f;
            var a = new Vector3(arr[i * 3], arr[i * 3 + 1], arr[i * 3 + 2]);
            if (n == 1) return a;
            var b = new Vector3(arr[i * 3 + 3], arr[i * 3 + 4], arr[i * 3 + 5]);
            return Vector3.LerpUnclamped(a, b, t);   // linear between keys
        }

        /// <summary>
        /// Defaults give no extension and unit thickness; StaffCombo replaces both with per-stage
        /// curves read over normalized time.
        /// </summary>
        public AnimationCurve extension = AnimationCurve.Constant(0f, 1f, 0f);
        public AnimationCurve thickness = AnimationCurve.Constant(0f, 1f, 1f);
        /// <summary>
        /// True makes b the striking end that is extended and returned as tip; false does the same
        /// with a.
        /// </summary>
        public bool strikeTop = true;
        public float clampReach = -1f;

        /// <summary>
        /// frame indexes the captured trajectories while t is the 0..1 time used for every curve.
        /// Without a visual, the identity matrix, a zero pivot and world right are used.
        /// </summary>
        public StaffSample Evaluate(CharVisual v, float frame, float t)
        {
            var body = v ? v.Presentation : null;
            var model = body ? body.localToWorldMatrix : Matrix4x4.identity;
            var pivot = v ? v.SpinePivot() : Vector3.zero;
            var axisR = body ? body.right : Vector3.right;
            // Example: pitch 30, pitchWeight 0.45, elevation 0 tilts the staff 13.5 degrees about
            // the body's right axis.
            var pr = Quaternion.AngleAxis(pitch * pitchWeight - elevation, axisR);
            // The lambda captures the variable pr, not its value, so the roll composed just below
            // still applies to every point mapped afterwards.
            System.Func<Vector3, Vector3> P = local =>
            {
                var wpt = model.MultiplyPoint3x4(local);
                return pivot + pr * (wpt - pivot);
            };
            // Pitch is applied first, then the roll about the body's forward axis.
            if (roll != null && body)
                pr = Quaternion.AngleAxis(roll.Evaluate(t), body.forward) * pr;

            var pa = P(At(meta.A, frame));
            var pb = P(At(meta.B, frame));
            var rh = P(At(meta.RH, frame));
            var lh = P(At(meta.LH, frame));
            var axis = pb - pa;
            float seg = axis.magnitude;
            // A segment shorter than 1e-4 falls back to up so the projections and later directions
            // stay finite.
            var dir = seg > 1e-4f ? axis / seg : Vector3.up;
            float prjR = Vector3.Dot(rh - pa, dir), prjL = Vector3.Dot(lh - pa, dir);
            // Grip is the mean of both hands projected onto the staff, clamped to [0, seg] so it
            // stays on the segment. Example: seg 2, projections 0.8 and 1.4 give gripS 1.1.
            float gripS = Mathf.Clamp((prjR + prjL) * 0.5f, 0f, seg);
            var grip = pa + dir * gripS;

            // With an aim point set, the line blends from the captured ball→tip
            // angle onto the crosshair, pivoting around the grip.
            if (hasAim && aimBlend != null)
            {
                float targetBlend = Mathf.Clamp01(aimBlend.Evaluate(t));
                var toAim = aimPoint - grip;
                var baseDir = strikeTop ? dir : -dir;
                // Steering is skipped at zero blend or when the aim point lies within 0.5 units of
                // the grip.
                if (targetBlend > 0f && toAim.sqrMagnitude > 0.25f)
                {
                    // baseDir is the striking direction, so the striking end is what turns toward
                    // the aim; tipDir converts back to the a→b sense.
                    var d2 = Vector3.Slerp(baseDir, toAim.normalized, targetBlend);
                    var tipDir = strikeTop ? d2 : -d2;
                    pa = grip - tipDir * gripS;          // grip fixed; seg unchanged
                    pb = grip + tipDir * (seg - gripS);
                    dir = tipDir;
                }
            }

            float ext = Mathf.Max(0f, extension.Evaluate(t));
            // Extension is floored at 0 and thickness at 0.2.
            float th = Mathf.Max(0.2f, thickness.Evaluate(t));
            // Wall clamp: the extension never reaches past the first world
            // surface in the strike line.
            var fwd = strikeTop ? dir : -dir;
            var tipEnd = strikeTop ? pb : pa;
            // extRoom is the full reach from grip to the extended striking end.
            float extRoom = (tipEnd - grip).magnitude + ext;
            if (ext > 0.01f && Physics.Raycast(grip, fwd, out var wallHit, extRoom,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                ext = Mathf.Max(0f, ext - (extRoom - wallHit.distance) - 0.1f);
            if (strikeTop) pb = pb + dir * ext;
            else           pa = pa - dir * ext;
            var tip = strikeTop ? pb : pa;
            return new StaffSample { a = pa, b = pb, grip = grip, tip = tip, thick = th, extension = ext };
        }
    }

    /// One evaluated staff pose: the segment a→b, the grip between the hands, the striking tip,
    /// and the thickness and extension used.
    public struct StaffSample
    {
        public Vector3 a, b, grip, tip;
        public float thick, extension;
    }

    /// Hiruzen's primary attack: cmb05 (stage 0), cmb10 (stage 1), cmb17 thrust
    /// aimed at the crosshair (stage 2), cma04 overhead slam (stage 3, roll-blended
    /// orbit). Holding the key chains the stages; a stored empower turns the
    /// opener into an empowered slam.
    public sealed class StaffCombo : BaseSkillState
    {
        /// <summary>
        /// Set by whoever creates the state; OnEnter clamps it to 0..3 and uses it to index Specs.
        /// </summary>
        public int stage;
        public bool empowered;

        /// <summary>
        /// startF and endF bound the clip frames played; seconds is the base duration; contactFrom
        /// and contactTo are fractions of normalized time bounding the damage window.
        /// </summary>
        private sealed class Spec
        {
            public string clip; public float startF, endF, seconds, contactFrom, contactTo;
            public float coefficient, force, pitchWeight, elevation;
            public bool top, slam, autoYaw;                 // autoYaw: face the thrust's horizontal heading
            public AnimationCurve ext, thick;
            public string swing;
        }
        /// <summary>
        /// Builds a curve from time, value pairs with flat tangents; an odd trailing value is
        /// dropped. Example: C(0, 1, 1, 1) is constant 1.
        /// </summary>
        static AnimationCurve C(params float[] kv)
        {
            var k = new Keyframe[kv.Length / 2];
            for (int i = 0; i < k.Length; i++) k[i] = new Keyframe(kv[i * 2], kv[i * 2 + 1], 0f, 0f);
            return new AnimationCurve(k);
        }
        static Spec[] specs;
        /// <summary>
        /// Built on first access and shared by every instance; array index equals stage.
        /// </summary>
        static Spec[] Specs => specs ?? (specs = new[]
        {
            // seconds are base durations, scaled by attack speed.
            new Spec { clip = "cmb05", startF = 0f,  endF = 20f, seconds = 0.42f, contactFrom = 0.26f, contactTo = 0.56f,
                       coefficient = 2f, force = 500f, pitchWeight = 0.55f, top = false,
                       ext = C(0f, 0f, 0.30f, 0.6f, 0.6f, 0.9f, 1f, 0.3f),
                       thick = C(0f, 1f, 1f, 1f), swing = "Play_merc_sword_swing" },
            new Spec { clip = "cmb10", startF = 8f, endF = 30f, seconds = 0.55f, contactFrom = 0.30f, contactTo = 0.66f,
                       coefficient = 2.2f, force = 900f, pitchWeight = 0.45f, top = true,
                       ext = C(0f, 0f, 0.28f, 1.8f, 0.42f, 6f, 0.62f, 6f, 0.82f, 1.5f, 1f, 0f),
                       thick = C(0f, 1f, 0.4f, 1.25f, 1f, 1f), swing = "Play_merc_sword_swing" },
            new Spec { clip = "cmb17", startF = 6f, endF = 30f, seconds = 0.60f, contactFrom = 0.27f, contactTo = 0.66f,
                       coefficient = 2.6f, force = 1400f, pitchWeight = 1f, elevation = 13f, top = true,
                       ext = C(0f, 0f, 0.25f, 0f, 0.34f, 24f, 0.66f, 24f, 0.9f, 1.6f, 1f, 0f),
                       thick = C(0f, 1f, 0.30f, 1.6f, 0.7f, 1.45f, 1f, 1f), swing = "Play_loader_m1_swing" },
            new Spec { clip = "cma04", startF = 4f, endF = 30f, seconds = 0.82f, contactFrom = 0.38f, contactTo = 0.50f,
                       coefficient = 5f, force = 2200f, pitchWeight = 0.15f, top = false, slam = true,
                       ext = C(0f, 0f, 0.28f, 0.6f, 0.4f, 5.1f, 0.8f, 5.1f, 1f, 1.5f),
                       thick = C(0f, 1f, 0.28f, 1.3f, 0.4f, 2.3f, 0.8f, 2.3f, 1f, 1.3f),
                       swing = "Play_loader_m1_swing" }
        });

        private Spec spec;
        private float duration;
        private StaffAction action;
        private ActionPlay play;
        private CharVisual visual;
        private EnmaController controller;
        /// <summary>
        /// Health components already damaged in this state, so each target takes at most one hit
        /// per stage across all sweeps.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        /// <summary>
        /// Reused query buffer, cleared before each sweep or slam.
        /// </summary>
        private readonly List<HurtBox> found = new List<HurtBox>();
        /// <summary>
        /// Previous tick's sample, used to sub-sample between ticks.
        /// </summary>
        private StaffSample last;
        private bool haveLast, slammed, swung;
        private float yaw, maxReach;

        public override void OnEnter()
        {
            base.OnEnter();
            controller = GetComponent<EnmaController>();
            visual = CharVisual.Find(characterBody);
            // Empower: the opening attack becomes the enhanced slam.
            if (isAuthority && stage == 0 && controller && controller.ConsumeEmpower())
            {
                stage = 3;
                empowered = true;
            }
            stage = Mathf.Clamp(stage, 0, 3);
            spec = Specs[stage];
            // Attack speed is floored at 0.5. Example: 0.55 s at attack speed 2 gives 0.275 s;
            // attack speed 0.3 counts as 0.5, giving 1.1 s.
            duration = spec.seconds / Mathf.Max(0.5f, attackSpeedStat);
            var meta = Media.Meta(spec.clip);
            action = new StaffAction
            {
                meta = meta,
                strikeTop = spec.top,
                pitchWeight = spec.pitchWeight,
                elevation = spec.elevation,
                extension = spec.ext,
                thickness = spec.thick,
                glow = empowered
            };
            // Zero until 0.2, fully on the crosshair from 0.3 to 0.7, easing to 0.3 by 0.95 and 0
            // at the end. Only stage 2 gets this curve, and UpdatePitch sets hasAim only when it
            // exists.
            if (stage == 2)
                // Thrust: blend onto the crosshair for the strike, then back before the retract.
                action.aimBlend = C(0f, 0f, 0.20f, 0f, 0.30f, 1f, 0.70f, 1f, 0.95f, 0.3f, 1f, 0f);
            if (empowered)
            {
                action.thickness = C(0f, 1.2f, 0.28f, 1.4f, 0.4f, 2.1f, 0.8f, 2.1f, 1f, 1.3f);
                // Empowered slam: thicker and longer blade.
                action.extension = C(0f, 0f, 0.28f, 0.75f, 0.42f, 6.9f, 0.8f, 6.9f, 1f, 1.8f);
            }
            if (spec.slam)
            {
                // Roll reaches the dip by 0.06, holds to 0.28 and returns to 0 by 0.37, just
                // before the 0.38 contact start.
                float dip = empowered ? -34f : -24f;
                action.roll = C(0f, 0f, 0.06f, dip, 0.28f, dip, 0.37f, 0f, 1f, 0f);
            }
            // Start pointed along the thrust's heading.
            yaw = spec.autoYaw && meta != null
                ? ThrustYaw(meta, Mathf.Lerp(spec.startF, spec.endF, (spec.contactFrom + spec.contactTo) * 0.5f))
                : 0f;
            // Runs before the play is built so the first frame already has pitch and, for the
            // thrust, an aim point.
            UpdatePitch();
            play = new ActionPlay { clip = spec.clip, startF = spec.startF, endF = spec.endF,
                                    duration = duration, yaw = yaw, staff = action };
            visual?.PlayAction(play);

            characterBody.SetAimTimer(duration + 1f);
            StartAimMode(duration + 1f);
            // An airborne slam keeps 40% of horizontal speed and at least 6 upward.
            if (characterMotor && !characterMotor.isGrounded && spec.slam && isAuthority)
                characterMotor.velocity = new Vector3(characterMotor.velocity.x * 0.4f,
                    Mathf.Max(characterMotor.velocity.y, 6f), characterMotor.velocity.z * 0.4f);
            Combat.Trace?.Invoke("STAFF_ENTER stage=" + stage + " empowered=" + empowered
                + " duration=" + duration.ToString("0.000") + " yaw=" + yaw.ToString("0")
                + " meta=" + (meta != null));
        }

        /// Horizontal heading of the ball→tip line at a frame, in degrees.
        static float ThrustYaw(ClipMeta m, float frame)
        {
            // Rounds the frame and clamps it to A's key count, then uses only the x and z of b −
            // a. Example: d = (1, 0, 1) gives atan2 45, so −45; a near-vertical line returns 0.
            int f = Mathf.Clamp(Mathf.RoundToInt(frame), 0, m.A.Length / 3 - 1);
            var d = new Vector3(m.B[f * 3] - m.A[f * 3], 0f, m.B[f * 3 + 2] - m.A[f * 3 + 2]);
            return d.sqrMagnitude < 1e-4f ? 0f : -Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        void UpdatePitch()
        {
            var aim = GetAimRay();
            // Looking down (negative y) gives positive pitch. Example: y = −0.5 gives asin −30, so
            // pitch 30; the result is clamped to ±70.
            float pitch = -Mathf.Asin(Mathf.Clamp(aim.direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(pitch, -70f, 70f);
            action.pitch = pitch;
            if (visual)
                visual.PitchDegrees = pitch * spec.pitchWeight - spec.elevation;
            if (action.aimBlend != null)
            {
                var a = GetAimRay();
                // Thrust range is 26 plus the distance from aim origin to spine pivot (1.5 without
                // a visual); the aim point is the ray's hit or the point at that range.
                float range = 26f + (visual ? Vector3.Distance(a.origin, visual.SpinePivot()) : 1.5f);
                action.aimPoint = Combat.AimHit(a, characterBody, range, out var h, true)
                    ? h.point : a.GetPoint(range);
                action.hasAim = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Leaving staff form cancels the combo.
            if (isAuthority && controller && controller.CurrentForm != EnmaController.Form.Staff)
            { outer.SetNextStateToMain(); return; }
            UpdatePitch();
            // f is clamped 0..1 and maps linearly onto startF..endF.
            float f = Mathf.Clamp01(fixedAge / duration);
            // Visual frame follows the same normalized timeline the model plays.
            float fr = Mathf.Lerp(spec.startF, spec.endF, f);
            // Fires once at 80% of the contact start. Example: stage 0 swings at 0.208.
            if (!swung && f >= spec.contactFrom * 0.8f)
            {
                swung = true;
                Snd.Sfx(stage >= 2 ? "S_SwingLarge" : "S_Swing", gameObject);
                Snd.Voice(characterBody, stage == 3 ? "Slam" : ("Hit" + (stage + 1)), 0.45f, stage != 3);
            }

            // Without clip data a zeroed sample is used and no damage is dealt.
            var s = action.meta != null ? action.Evaluate(visual, fr, f) : default(StaffSample);

            // Damage is server-only; the window runs 0.02 past contactTo.
            if (NetworkServer.active && action.meta != null && f >= spec.contactFrom && f <= spec.contactTo + 0.02f)
            {
                if (spec.slam)
                {
                    // Wind-up then impact: resolve at the contact midpoint.
                    if (!slammed && f >= (spec.contactFrom + spec.contactTo) * 0.5f)
                    {
                        slammed = true;
                        Slam(s);
                    }
                }
                else
                    Sweep(s);
            }

            if (stage == 2 && Combat.Trace != null && f >= spec.contactFrom && f <= spec.contactTo)
            {
                var aim = GetAimRay();
                Combat.Trace("THRUST t=" + f.ToString("0.00")
                    + " reach=" + (s.tip - s.grip).magnitude.ToString("0.0")
                    + " ext=" + s.extension.ToString("0.0")
                    + " aimAngle=" + Vector3.Angle(s.tip - s.grip, aim.direction).ToString("0")
                    + " tip=" + s.tip + " aimPt=" + action.aimPoint
                    + " tipMiss=" + Vector3.Cross(aim.direction, s.tip - aim.origin).magnitude.ToString("0.00"));
            }
            if (f >= spec.contactFrom && f <= spec.contactTo)
                maxReach = Mathf.Max(maxReach, (s.tip - s.grip).magnitude);
            // Stored every tick, including outside the window, so the first contact sweep
            // interpolates from the previous pose.
            last = s; haveLast = true;

            if (isAuthority && fixedAge >= duration)
            {
                Combat.Trace?.Invoke("STAFF_REACH stage=" + stage + " empowered=" + empowered
                    + " maxReach=" + maxReach.ToString("0.0"));
                // Chains only below stage 3, with the key held and staff form kept; the next stage
                // starts unempowered.
                if (stage < 3 && inputBank.skill1.down && controller
                    && controller.CurrentForm == EnmaController.Form.Staff)
                    outer.SetNextState(new StaffCombo { stage = stage + 1 });
                else
                    outer.SetNextStateToMain();
            }
        }

        void Sweep(in StaffSample s)
        {
            found.Clear();
            // Hitbox radius ties to the blade girth so what you see is hittable.
            float radius = 0.32f * s.thick + 0.28f;
            // Sub-sample back to the previous sample so fast thrusts never skip.
            int steps = haveLast ? 4 : 1;
            for (int i = 1; i <= steps; i++)
            {
                float u = (float)i / steps;
                var a = haveLast ? Vector3.Lerp(last.a, s.a, u) : s.a;
                var b = haveLast ? Vector3.Lerp(last.b, s.b, u) : s.b;
                Combat.Capsule(characterBody, a, b, radius, found, hit);
            }
            // Nothing found means no crit roll and no hit sound.
            if (found.Count == 0) return;
            bool crit = RollCrit();
            var dirWorld = GetAimRay().direction;
            foreach (var hurt in found)
            {
                if (!hit.Add(hurt.healthComponent)) continue;
                Combat.Source = "Staff" + (stage + 1);
                var point = Combat.Point(hurt, s.grip);
                // Other stages launch 60% from grip toward the hit point plus 40% along aim;
                // upward push is 300 for stage 1, 150 otherwise.
                var launch = stage != 2
                    ? ((point - s.grip).normalized * 0.6f + dirWorld * 0.4f).normalized
                    : dirWorld;  // cmb17: thrust along the line of sight
                Combat.Deal(characterBody, hurt, point, spec.coefficient, 1f, crit,
                    launch * spec.force + Vector3.up * (stage == 1 ? 300f : 150f),
                    DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary);
                Fx.Emit(Fx.StaffHit, point, stage == 2 ? 1.3f : 1f, s.grip);
            }
            Snd.Sfx("S_StaffHit", gameObject);
        }

        void Slam(in StaffSample s)
        {
            var point = s.tip;
            // Snaps to ground found within 6.5 below the tip; otherwise the tip itself is used.
            if (Physics.Raycast(s.tip + Vector3.up * 2.5f, Vector3.down, out var g, 9f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = g.point;
            float radius = empowered ? 9.5f : 7f;
            // Example: base coefficient 5 becomes 10 when empowered.
            float coef = spec.coefficient * (empowered ? 2f : 1f);
            Combat.Source = empowered ? "StaffSlamEmpowered" : "StaffSlam";
            found.Clear();
            // Direct hits along grip→tip land first, and the hit set is passed to the blast too.
            Combat.Capsule(characterBody, s.grip, s.tip, 0.32f * s.thick + 0.3f, found, hit);
            bool crit = RollCrit();
            foreach (var hurt in found)
                if (hit.Add(hurt.healthComponent))
                    Combat.Deal(characterBody, hurt, Combat.Point(hurt, point), coef, 1f, crit,
                        Vector3.up * spec.force, DamageType.Stun1s, null, DamageColorIndex.Default, DamageSource.Primary);
            Combat.Blast(characterBody, point + Vector3.up * 0.6f, radius, coef, 1f,
                spec.force, DamageType.Stun1s, hit, null, 0.7f, DamageSource.Primary);
            Fx.Emit(Fx.SlamImpact, point, radius, s.grip);
            Snd.Sfx("S_Slam", gameObject); Snd.Sfx("S_RockBreak", gameObject);
            if (empowered) RoR2.Util.PlaySound("Play_parent_attack1_slam", gameObject);
            Combat.Trace?.Invoke("STAFF_SLAM point=" + point + " radius=" + radius
                + " coef=" + coef + " empowered=" + empowered);
        }

        public override void OnExit()
        {
            // Ends playback and zeroes pitch so the visual no longer holds the attack pose.
            if (visual)
            {
                visual.EndAction(play);
                visual.PitchDegrees = 0f;
            }
            base.OnExit();
        }

        /// <summary>
        /// Before contactFrom + 0.05 of the duration only higher priorities interrupt. Example:
        /// stage 1 at 0.55 s stays protected for 0.1925 s.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge >= duration * (spec != null ? spec.contactFrom + 0.05f : 0.4f)
                ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Write order, stage then empowered, must match the read order in OnDeserialize.
            w.Write(stage);
            w.Write(empowered);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            stage = r.ReadInt32();
            empowered = r.ReadBoolean();
        }
    }
}

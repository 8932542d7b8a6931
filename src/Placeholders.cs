/*
 * Three placeholder skill states, each on a fixed timer. ElementPlaceholder fires one blast at the
 * aimed point, coloured by its synced element index. VaultPlaceholder launches the character once,
 * on the authority side only. FiveStylePlaceholder fires one large blast at a ground point. Damage
 * and flashes run only on the server, and only the authority returns the machine to main. Gestures
 * started in OnEnter are ended in OnExit.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // Element casts: a bounded blast with that element's colour language.
    public sealed class ElementPlaceholder : BaseSkillState
    {
        /// <summary>
        /// Element index, written and read by OnSerialize/OnDeserialize so every copy of the state
        /// uses the same value for the blast source tag and the flash colour.
        /// </summary>
        public int element;
        private const float Duration = 0.5f;
        private bool fired;
        Gesture g;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(1.2f);
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                g = new Gesture { clip = "skl2_s", startF = 6f, endF = 30f, duration = 0.55f };
                cv.PlayGesture(g);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag keeps this to a single shot at 0.30 s, inside the 0.5 s Duration.
            if (!fired && fixedAge >= 0.30f)
            {
                fired = true;
                var ray = GetAimRay();
                // A hit within 14 units gives the impact point; with no hit, the blast lands 8
                // units along the aim ray.
                var p = Combat.AimHit(ray, characterBody, 14f, out var hit, true)
                    ? hit.point
                    : ray.GetPoint(8f);
                // Damage and the flash run on the server only, while the impact sound plays on
                // every client.
                if (NetworkServer.active)
                {
                    Combat.Source = "Placeholder" + ((Element)element);
                    Combat.Blast(characterBody, p, 5f, 3f, 1f, 600f, DamageType.Generic, null, null, 0.35f, DamageSource.Secondary);
                    Fx.Emit(Fx.CastFlash, p, 5f, p, 0f, PlaceholderIcons.ElementColor(element));
                }
                Util.PlaySound("Play_mage_m2_impact", gameObject);
            }
            // Only the authority leaves the state, so it is not ended twice.
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (g != null)
            {
                // g stays null when no CharVisual was found, and then there is no gesture to end.
                CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(element);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            // Must read in the same order as OnSerialize wrote: base data first, then this int.
            element = r.ReadInt32();
        }
    }

    // Ninjutsu: a short launch in the move direction.
    public sealed class VaultPlaceholder : BaseSkillState
    {
        private bool launched;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_loader_m1_swing", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!launched && fixedAge >= 0.08f && isAuthority && characterMotor)
            {
                launched = true;
                // Input with squared length above 0.1 sets the direction; otherwise the
                // character's facing does.
                var dir = inputBank.moveVector.sqrMagnitude > 0.1f
                    ? inputBank.moveVector.normalized
                    : characterDirection.forward;
                dir.y = 0f;
                // Dropping y before normalizing gives a horizontal unit direction, so launch
                // height comes only from the fixed 21 up.
                dir.Normalize();
                // Ungrounding first keeps the motor from holding the character to the floor for
                // the 0.1 s window, so the velocity set next can lift it.
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = dir * 17f + Vector3.up * 21f;
            }
            if (isAuthority && fixedAge >= 0.25f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class FiveStylePlaceholder : BaseSkillState
    {
        private const float Cast = 0.80f;
        private const float Length = 1.05f;
        private bool fired;
        Gesture g;

        public override void OnEnter()
        {
            base.OnEnter();
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                g = new Gesture { clip = "skl2_s", startF = 0f, endF = 52f, duration = 1f };
                cv.PlayGesture(g);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Cast (0.80 s) comes before Length (1.05 s), so the blast always lands before the
            // state ends.
            if (!fired && fixedAge >= Cast)
            {
                fired = true;
                var ray = GetAimRay();
                // The five converge on the aimed ground point.
                var p = WaterCast.Aim(ray, characterBody);
                if (NetworkServer.active)
                {
                    Combat.Source = "FiveStylePlaceholder";
                    // Blast centre sits 1 unit above the aimed ground point.
                    Combat.Blast(characterBody, p + Vector3.up, 9f, 8f, 1f, 1500f, DamageType.Generic, null, null, 0.35f, DamageSource.Special);
                    // Flashes sit at 0, 72, 144, 216 and 288 degrees, 3 units from the centre and
                    // 1 unit up, each coloured by loop index 0 to 4 as an element.
                    for (int i = 0; i < 5; i++)
                    {
                        Fx.Emit(Fx.CastFlash,
                            p + Quaternion.Euler(0, i * 72f, 0) * Vector3.forward * 3f + Vector3.up,
                            6f, p, 0f, PlaceholderIcons.ElementColor(i));
                    }
                }
            }
            if (isAuthority && fixedAge >= Length)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (g != null)
            {
                CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
            }
            base.OnExit();
        }
    }
}

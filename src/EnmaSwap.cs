/*
 * Skill state that performs one swap. The authority reads the current form to choose deploy or
 * recall, samples the aim point and predicts the result. The server then acts on that choice,
 * while the gesture and sounds play wherever the state runs. Both values are serialized with the
 * state so other peers running it agree.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // Swap: staff → deploy (aim point under the crosshair) or monkey →
    // recall. Lasts 0.32s; authority-predicted form flip so actions are
    // correct instantly, server owns the summon. A recall grants the
    // swap reward when its cooldown allows.
    public sealed class EnmaSwap : BaseState
    {
        bool deploy;
        Vector3 aim;
        const float Duration = 0.32f;
        Gesture gesture;

        public override void OnEnter()
        {
            base.OnEnter();
            var c = GetComponent<EnmaController>();

            // Only the authority decides, and elsewhere deploy and aim come from OnDeserialize.
            if (isAuthority && c)
            {
                deploy = c.CurrentForm == EnmaController.Form.Staff;
                aim = AimPoint();
                c.PredictForm(deploy
                    ? EnmaController.Form.Monkey
                    : EnmaController.Form.Staff);
                if (!deploy)
                {
                    c.GrantEmpower();
                }
            }

            CharVisual vis = CharVisual.Find(characterBody);
            if (vis)
            {
                gesture = new Gesture
                {
                    clip = "awa0s",
                    startF = 0f,
                    endF = 6f,
                    duration = Duration,
                    fullBodyWhenStill = false
                };
                vis.PlayGesture(gesture);
            }
            Snd.Sfx("S_Change", gameObject);
            // The deploy voice line is sent with 1.6 and the recall line with 0.8.
            Snd.Voice(characterBody, deploy ? "Deploy" : "Recall", deploy ? 1.6f : 0.8f);

            // A host uses its own choice; a remote server uses the deserialized one.
            if (NetworkServer.active && c)
            {
                if (deploy)
                {
                    c.ServerDeploy(aim);
                }
                else
                {
                    c.ServerRecall();
                }
            }
            Combat.Trace?.Invoke(
                "ENMA_SWAP deploy=" + deploy + " aim=" + aim + " t=" + Time.time.ToString("0.000"));
        }

        // Crosshair ray: first hit, else ground under the 18m point.
        Vector3 AimPoint()
        {
            Ray ray = GetAimRay();
            // The ray is capped at 40 m.
            if (Combat.AimHit(ray, characterBody, 40f, out RaycastHit hit))
            {
                return hit.point;
            }
            return Combat.Ground(ray.GetPoint(18f));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Only death can interrupt the swap.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Write order must match OnDeserialize.
            w.Write(deploy);
            w.Write(aim);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            deploy = r.ReadBoolean();
            aim = r.ReadVector3();
        }
    }
}

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // Earth cast: spews mud ahead, then raises an earth wall along the aim direction.
    public sealed class EarthCast : BaseSkillState
    {
        // Timings in seconds: wall seal, state end, mud spew.
        private const float Seal = 0.42f, Duration = 0.62f, SpewAt = 0.14f;
        private bool fired, spewed;
        private Gesture g;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(1.2f);
            if (CharVisual.CastHold) StartAimMode(1.2f, false);
            CharVisual v = CharVisual.Find(characterBody);
            if (v) { g = new Gesture { clip = "skl2_s", startF = 8, endF = 40, duration = 0.67f, holdUpper = CharVisual.CastHold }; v.PlayGesture(g); }
            Snd.Voice(characterBody, "Earth", 1.0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires once, 0.14 s into the cast.
            if (!spewed && fixedAge >= SpewAt)
            {
                spewed = true;
                // Aim is flattened. Aiming almost straight up or down falls back to the facing
                // direction.
                Vector3 dir = GetAimRay().direction; dir.y = 0; dir = dir.sqrMagnitude > 0.01f ? dir.normalized : characterDirection.forward;
                Vector3 p = characterBody.footPosition + dir * 8.5f;
                // With TryGround's own 1.5 m, the probe starts 5.5 m above the point. When it
                // finds no ground, the unadjusted point is used.
                if (Combat.TryGround(p + Vector3.up * 4f, 12f, out Vector3 ground)) p = ground;
                MudSpew.Begin(characterBody, p, dir);
            }
            if (!fired && fixedAge >= Seal)
            {
                fired = true;
                Vector3 dir = GetAimRay().direction; dir.y = 0;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : characterDirection.forward;
                // The wall spawns only on the server. The authority refunds a blocked cast; off the
                // server it runs the same ground probes without spawning.
                if ((NetworkServer.active || isAuthority) && !EarthWall.TrySpawn(characterBody, dir, NetworkServer.active) && isAuthority)
                    RefundElement();
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        // Blocked cast refunds the element instead of wasting it.
        private void RefundElement()
        {
            ElementController ec = GetComponent<ElementController>();
            // The Earth skill holds the element stock.
            GenericSkill s = ec ? ec.Skills[(int)Element.Earth] : null;
            if (s) s.AddOneStock();
        }

        public override void OnExit()
        {
            if (g != null) CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}

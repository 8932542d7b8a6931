using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod {
    // Wind release. Casting spawns a gale zone at the caster's feet, then fires two
    // waves of air blades: first a wide ring around the caster, then a burst angled
    // overhead. Each wave hits a target at most once.
    public sealed class WindCast : BaseSkillState {
        public const float Seal = 0.32f, UpAt = 0.58f, Duration = 0.75f;
        public const float RingRange = 20f, UpRange = 24f, Speed = 23f;
        public const float HitRadius = 4.0f, UpHitRadius = 5.0f, Coef = 3.5f;
        Gesture g;
        uint seed;
        bool ringDone, upDone;
        public static int LastBlades;
        // On = the tiered layout below. Off = the older fixed ring and overhead fan.
        public static bool EvenLayout = true;
        // Columns: wave, blades, pitch above the horizon, yaw offset, range, hit radius,
        // height above the body centre.
        static readonly float[][] Tiers = {
            new float[] {0, 16,  1f, 0f,                      20, 4.0f, 0f},
            new float[] {0, 16, 13f, 11.25f,                  20, 4.0f, 0f},
            new float[] {0, 12, 30f,  0,                      22, 4.5f, 1.2f},
            new float[] {1, 10, 54f, 18f,                     24, 5.0f, 2.2f},
            new float[] {1,  6, 72f,  0,                      24, 5.0f, 2.2f},
            new float[] {1,  1, 90f,  0,                      24, 5.0f, 2.2f},
        };
        public override void OnEnter() {
            base.OnEnter();
            characterBody.SetAimTimer(1.2f);
            if (CharVisual.CastHold) StartAimMode(1.2f, false); // torso holds the wind at aim, not forward
            var cv = CharVisual.Find(characterBody);
            if (cv) { g = new Gesture { clip = "sptypespt01", startF = 4, endF = 30, duration = Duration, holdUpper = CharVisual.CastHold }; cv.PlayGesture(g); }
            Snd.Voice(characterBody, "Wind", 1f);
            Snd.Sfx("S_Wind", gameObject);
            if (NetworkServer.active) { GaleZone.Spawn(characterBody, characterBody.footPosition); seed = (uint)Random.Range(1, 100000); }
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Blades spawn only on the server. The flags fire each wave once, at 0.32 s and 0.58
            // s, both before the 0.75 s exit.
            if (NetworkServer.active && !ringDone && fixedAge >= Seal) { ringDone = true; Ring(); }
            if (NetworkServer.active && !upDone && fixedAge >= UpAt) { upDone = true; Up(); }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        // one ring of blades at the given wave, every tier of that wave
        void Wave(int wave) {
            Vector3 d = GetAimRay().direction;
            // Heading in degrees, with 0 along +Z; aiming along +X gives 90.
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // fresh victim set per WAVE, not per cast — otherwise wave two would
            // be deaf to everything wave one already clipped. The tiers inside
            // one wave still share a set, so nothing is hit twice.
            var set = new HashSet<HealthComponent>();
            Vector3 c = characterBody.corePosition;
            // Codes rise by one per blade, so wave one uses 1000 to 1043 and wave two 1500 to
            // 1516, and the two ranges never meet.
            int wCode = wave == 0 ? 1000 : 1500; // distinct burst-search layer per wave
            // Wave 0 has 16 + 16 + 12 = 44 blades and wave 1 has 10 + 6 + 1 = 17. The 11.25°
            // offset is half the 22.5° gap between 16 blades, so the second row sits in the first
            // row's gaps.
            foreach (var t in Tiers) {
                if ((int)t[0] != wave) continue;
                int n = (int)t[1];
                Vector3 o = c + Vector3.up * t[6];
                for (int i = 0; i < n; i++) {
                    // Pitch is negated because a positive X rotation tips forward downward. The
                    // 90° tier points straight up whatever the yaw, so it skips the rotation.
                    Vector3 dir = t[2] >= 89.9f ? Vector3.up
                        : Quaternion.Euler(-t[2], yaw + t[3] + i * (360f / n), 0) * Vector3.forward;
                    Slash(o, dir, t[4], wCode++, set, wave == 0 ? 0.9f : 1.0f, t[5]);
                    LastBlades++;
                }
            }
        }
        // Wave one. Older layout: 12 blades around the caster, alternating between two pitches.
        void Ring() {
            // The count restarts here and wave two adds to it, so the trace after wave two reports
            // both waves, 61 blades.
            if (EvenLayout) { LastBlades = 0; Wave(0); return; }
            Vector3 d = GetAimRay().direction;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            var set = new HashSet<HealthComponent>();
            Vector3 c = characterBody.corePosition;
            for (int i = 0; i < 12; i++) {
                float down = (i % 2 == 0) ? 3f : 9f;
                Slash(c, Quaternion.Euler(-down, yaw + i * 30f, 0) * Vector3.forward, RingRange, 1000 + i, set, 0.9f, HitRadius);
            }
        }
        // Wave two. Older layout: one blade straight up and two interleaved rings of
        // eight, all starting above the caster's head.
        void Up() {
            if (EvenLayout) { Wave(1); Combat.Trace?.Invoke("WIND_BLADES n=" + LastBlades
                + " core=" + characterBody.corePosition.ToString("F2")
                + " feet=" + characterBody.footPosition.ToString("F2")); return; }
            var set = new HashSet<HealthComponent>();
            Vector3 org = characterBody.corePosition + Vector3.up * 2.2f;
            Slash(org, Vector3.up, UpRange, 1500, set, 1f, UpHitRadius); // straight up — drives the vertical
            for (int i = 0; i < 8; i++)  // rim, arcs 73°
                Slash(org, Quaternion.Euler(-73f, i * 45f, 0) * Vector3.forward, UpRange, 1501 + i, set, 1f, UpHitRadius);
            for (int i = 0; i < 8; i++)  // inner, interleaved, arcs 54°
                Slash(org, Quaternion.Euler(-54f, i * 45f + 22.5f, 0) * Vector3.forward, UpRange, 1509 + i, set, 1f, UpHitRadius);
        }
        void Slash(Vector3 c, Vector3 dir, float range, int code, HashSet<HealthComponent> set, float push, float radius) {
            Vector3 a = c + dir * 1.2f;                    // blade starts a little out from its origin
            RaycastHit hit;
            Vector3 b = a + dir * range;
            if (Physics.Linecast(a, b, out hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) b = hit.point + dir * 0.5f; // end just past the wall
            // With no wall a 20 m blade flies 20 / 23 ≈ 0.87 s, longer than the state lasts, so
            // VacuumBlades does the hits after the state ends. The 0.08 s floor keeps a blade
            // starting against a wall from having zero flight.
            float fly = Mathf.Max(0.08f, Vector3.Distance(a, b) / Speed);
            Fx.Emit(Fx.AirBlade, b, fly, a, code, null);
            VacuumBlades.Schedule(characterBody, a, b, Time.fixedTime + fly * 0.5f, Time.fixedTime + fly,
                dir, set, push, radius);
        }
        public override void OnExit() { if (g != null) CharVisual.Find(characterBody)?.EndGesture(g); base.OnExit(); }
        /// <summary>
        /// Only a PrioritySkill or higher state can cut the cast short, and a cut before 0.58 s
        /// drops any wave not yet fired.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }
}

using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod {
    // Sweeps each blade's flight over time, server side: the first half of the line
    // at mid-flight, the second half on arrival. The shared set keeps a target from
    // being hit twice in one wave.
    public sealed class VacuumBlades : MonoBehaviour {
        static VacuumBlades inst;
        public static void Schedule(CharacterBody owner, Vector3 a, Vector3 b, float mid, float at, Vector3 dir,
            HashSet<HealthComponent> set, float push, float radius) {
            if (!inst) { var g = new GameObject("HiruzenVacuumBlades"); DontDestroyOnLoad(g); inst = g.AddComponent<VacuumBlades>(); }
            inst.pending.Add(new Pending { owner = owner, a = a, b = b, mid = mid, at = at, dir = dir,
                set = set, push = push, radius = radius });
        }
        class Pending { public CharacterBody owner; public Vector3 a, b, dir; public float mid, at; public HashSet<HealthComponent> set; public float push, radius; public bool half; }
        readonly List<Pending> pending = new List<Pending>();
        readonly List<HurtBox> found = new List<HurtBox>();
        void FixedUpdate() {
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--) {
                var p = pending[i];
                // Blades are dropped unswept once the server stops or the caster's body is gone.
                if (!NetworkServer.active || !p.owner) { pending.RemoveAt(i); continue; }
                Vector3 m = (p.a + p.b) * 0.5f;
                if (!p.half && Time.fixedTime >= p.mid) { p.half = true; Sweep(p, p.a, m); }
                // If mid-flight and arrival pass in the same step, the first half is swept before
                // the second, so both halves still run in order.
                if (Time.fixedTime >= p.at) { pending.RemoveAt(i); Sweep(p, m, p.b); }
            }
        }
        void Sweep(Pending p, Vector3 from, Vector3 to) {
            found.Clear();
            var hitSet = new HashSet<HealthComponent>();
            Combat.Capsule(p.owner, from, to, p.radius, found, hitSet);
            Combat.Source = "WindSlash";
            bool crit = p.owner.RollCrit(); // one roll per blade, not per target it clips
            foreach (var hb in found) {
                if (!hb || !hb.healthComponent || !p.set.Add(hb.healthComponent)) continue;
                var d = p.dir;
                // Give blades aimed near level a small lift so they pick targets up;
                // steeply upward blades are untouched.
                if (d.y < 0.3f) d.y = Mathf.Max(d.y, 0f) + 0.35f;
                Combat.Deal(p.owner, hb, Combat.Point(hb, from), WindCast.Coef, 0.8f, crit,
                    d.normalized * 1500f * p.push, DamageType.Freeze2s, null, DamageColorIndex.Default, DamageSource.Secondary);
            }
        }
    }
}

/*
 * Loads the character's Wwise sound bank, posts "Play_Hiruzen_" events, and provides the combat
 * helpers for targeting, area queries, damage, aim rays and ground probes. Voice sits on top of
 * Sfx and adds a per-body cooldown, random grunt skipping and a language prefix. Blast uses Around
 * to collect targets and Deal to hit each one. Deal and Blast act only on the server. Capsule and
 * Around fill one shared static collider buffer, so each query returns at most 96 colliders.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // Loads the character's sound bank and posts its events.
    public static class Snd
    {
        public static void Init()
        {
            string path = System.IO.Path.Combine(Media.Assets, "Audio", "Hiruzen.bnk");
            // Reads the whole bank into memory and registers it with R2API. A missing file is only
            // logged.
            if (System.IO.File.Exists(path)) SoundAPI.SoundBanks.Add(System.IO.File.ReadAllBytes(path));
            else Plugin.Log.LogWarning("HIRUZEN_AUDIO bank missing");
        }

        public static uint Sfx(string key, GameObject at)
        {
            // A null or destroyed object returns 0 without posting. Otherwise the return value is
            // the playing ID from PostEvent.
            if (!at) return 0;
            return AkSoundEngine.PostEvent("Play_Hiruzen_" + key, at);
        }

        // Each body has a small voice cooldown so many units cannot stack into noise; grunts are also thinned out at random.
        private static readonly Dictionary<int, float> voiceUntil = new Dictionary<int, float>();
        public static void Voice(CharacterBody body, string key, float length, bool grunt = false)
        {
            // Example: a 4.5 s line at time 10 blocks every later line for the same body until
            // 14.5. The cooldown is written only when a line actually plays, so a skipped grunt
            // leaves the body free to speak.
            if (!body) return;
            int id = body.GetInstanceID();
            float now = Time.time;
            if (voiceUntil.TryGetValue(id, out float until) && now < until) return;
            // A grunt gets through only when Random.value is at most 0.55, about 55% of the time.
            if (grunt && UnityEngine.Random.value > 0.55f) return; // keep mass battles audible
            voiceUntil[id] = now + length;
            // The key "Earth" posts "Play_Hiruzen_VE_Earth" for the English loadout and
            // "Play_Hiruzen_V_Earth" for any other.
            bool english = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            Sfx((english ? "VE_" : "V_") + key, body.gameObject);
            Combat.Trace?.Invoke("VOICE " + (english ? "VE_" : "V_") + key);
        }
    }

    public static class Combat
    {
        /// <summary>
        /// Shared by all non-alloc queries, so results from one call must be used before the next
        /// query.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[96];
        private static readonly RaycastHit[] rayHits = new RaycastHit[32];

        public static Action<string> Trace;     // optional debug sink for voice and damage traces
        public static string Source = "";        // tag written into damage traces

        public static bool Target(HurtBox hurt, CharacterBody attacker)
        {
            // Rejects a missing hurtbox, a dead target, an attacker without a team, and self-hits.
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent || hurt.healthComponent == attacker.healthComponent) return false;
            CharacterBody victim = hurt.healthComponent.body;
            // Uses the body's team when there is one and falls back to the hurtbox's team. A match
            // on either one means an ally.
            TeamIndex victimTeam = victim && victim.teamComponent ? victim.teamComponent.teamIndex : hurt.teamIndex;
            if (victimTeam == attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        public static bool TargetBody(CharacterBody victim, CharacterBody attacker)
        {
            if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive || !attacker.teamComponent) return false;
            // A victim with no team component counts as TeamIndex.None, so it passes the team
            // check.
            TeamIndex vt = victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.None;
            if (vt == attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        // True when no world geometry lies between the two points.
        public static bool Visible(Vector3 a, Vector3 b)
            => !Physics.Linecast(a, b, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        public static Vector3 Point(HurtBox h, Vector3 from)
        {
            Collider c = h ? h.collider : null;
            // The closest point on the collider to `from`. Without a collider it falls back to the
            // hurtbox position, and without a hurtbox to `from` itself.
            return c ? c.ClosestPoint(from) : (h ? h.transform.position : from);
        }

        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit,
            Vector3 force, DamageType type = DamageType.Generic, GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default, DamageSource source = DamageSource.NoneSpecified)
        {
            // Damage is attacker.damage × coefficient, for example 12 × 2.5 = 30 before crits and
            // armor. The inflictor defaults to the attacker.
            if (!NetworkServer.active || !Target(hurt, attacker)) return false;
            DamageInfo info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient, crit = crit, position = position, force = force,
                procCoefficient = proc, damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, source), damageColorIndex = color
            };
            HealthComponent health = hurt.healthComponent;
            float before = health.combinedHealth;
            health.TakeDamage(info);
            if (!info.rejected)
            {
                // On-hit item and proc events fire only for damage the health component accepted.
                GlobalEventManager.instance?.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance?.OnHitAll(info, health.gameObject);
            }
            // The reported loss is the drop in combinedHealth across TakeDamage, so shields count
            // toward it.
            Trace?.Invoke("DAMAGE source=" + Source + " victim=" + (health.body ? health.body.name : health.name)
                + " team=" + (health.body && health.body.teamComponent ? health.body.teamComponent.teamIndex.ToString() : "?")
                + " coef=" + coefficient.ToString("0.00") + " loss=" + (before - health.combinedHealth).ToString("0.0") + " rejected=" + info.rejected);
            return !info.rejected;
        }

        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude)
        {
            // Adds at most one hurtbox per health component to `into`, skipping those in
            // `exclude`. `exclude` must not be null. Returns only the number newly added.
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                HurtBox hb = buffer[i].GetComponent<HurtBox>();
                if (!Target(hb, attacker) || exclude.Contains(hb.healthComponent)) continue;
                bool seen = false;
                foreach (var h in into) if (h.healthComponent == hb.healthComponent) { seen = true; break; }
                if (!seen) { into.Add(hb); added++; }
            }
            return added;
        }

        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true)
        {
            var best = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                HurtBox hb = buffer[i].GetComponent<HurtBox>();
                if (!Target(hb, attacker)) continue;
                Vector3 p = buffer[i].ClosestPoint(origin);
                // Hits within 0.5 units of the origin (0.25 squared) skip the line-of-sight check.
                if (sight && (p - origin).sqrMagnitude > 0.25f && !Visible(origin, p)) continue;
                // Keeps, for each health component, the hurtbox whose surface is nearest the
                // origin.
                if (!best.TryGetValue(hb.healthComponent, out HurtBox prev) || (Point(hb, origin) - origin).sqrMagnitude < (Point(prev, origin) - origin).sqrMagnitude)
                    best[hb.healthComponent] = hb;
            }
            List<HurtBox> list = new List<HurtBox>(best.Values);
            // Nearest targets come first.
            list.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
            return list;
        }

        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force,
            DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = 0.35f, DamageSource source = DamageSource.NoneSpecified)
        {
            if (!NetworkServer.active || !attacker) return 0;
            // One crit roll covers every target in this blast.
            bool crit = attacker.RollCrit();
            int hit = 0;
            foreach (HurtBox h in Around(attacker, center, radius))
            {
                // A shared `once` set lets several blasts hit each health component only once.
                // Targets already in it are skipped.
                if (once != null && !once.Add(h.healthComponent)) continue;
                Vector3 p = Point(h, center);
                Vector3 dir = p - center; dir.y = 0;
                // Example: a target due east with upward 0.35 gives (1, 0.35, 0) normalized, about
                // (0.944, 0.330, 0), times force. A target straight above or below the center is
                // pushed straight up.
                dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
                if (Deal(attacker, h, p, coefficient, proc, crit, (dir + Vector3.up * upward).normalized * force, type, inflictor, DamageColorIndex.Default, source)) hit++;
            }
            return hit;
        }

        public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true)
        {
            best = default;
            float bestDist = float.MaxValue;
            // RaycastNonAlloc returns hits in no set order, so the loop tracks the nearest one
            // itself.
            int n = Physics.RaycastNonAlloc(ray, rayHits, range, RoR2.LayerIndex.world.mask | (entities ? RoR2.LayerIndex.entityPrecise.mask : 0), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = rayHits[i];
                if (h.distance >= bestDist || !h.collider) continue;
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                // Ignores ally and self hurtboxes, and non-hurtbox colliders under the owner's own
                // transform. Walls and valid enemies both count as hits.
                if (hb && !Target(hb, owner)) continue;
                if (!hb && owner && h.collider.transform.IsChildOf(owner.gameObject.transform)) continue;
                best = h; bestDist = h.distance;
            }
            return bestDist < float.MaxValue;
        }

        public static Vector3 Ground(Vector3 p, float down = 60f)
        {
            // Starts 3 units above p. If nothing lies within `down`, p is returned unchanged.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, down, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : p;
        }

        public static bool TryGround(Vector3 p, float down, out Vector3 g)
        {
            // Starts 1.5 units above p. EarthCast passes p + 4 up with down 12, so its ray runs
            // from 5.5 above the spot to 6.5 below it. On a miss, g is p and the result is false.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, down, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { g = h.point; return true; }
            g = p; return false;
        }

        // Champions, bosses and anything with a mass of 700 or more count as heavy.
        public static bool IsHeavy(CharacterBody b)
        {
            if (!b) return false;
            // Champions and bosses count as heavy whatever their mass. Others need a motor or
            // rigidbody mass of 700 or more.
            if (b.isChampion || b.isBoss) return true;
            if (b.characterMotor && b.characterMotor.mass >= 700f) return true;
            return b.rigidbody && b.rigidbody.mass >= 700f;
        }
        /// <summary>
        /// The motor mass comes first, then the rigidbody mass. A body with neither counts as 100.
        /// </summary>
        public static float Mass(CharacterBody b) { return b.characterMotor ? b.characterMotor.mass : (b.rigidbody ? b.rigidbody.mass : 100f); }
    }
}

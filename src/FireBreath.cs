/*
 * Each tick after the seal, finds the impact point along the aim ray and re-aims from the head
 * bone toward it. It drives a FlameStream visual, and on the server deals cone damage seven times
 * a second. When the stream first crosses a GaleZone, front mode latches for the rest of the cast:
 * the server marks the zone fed and uses longer range, a wider angle, more damage and fanned air
 * blades. The authority ends the state at Seal + Channel. OnExit stops the roar, the stream and
 * the gesture, and logs a summary.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // channelled fire breath: a short seal with no effect, then a stream that heats up over HeatUp seconds,
    // widened and lengthened when it crosses a gale zone
    public sealed class FireBreath : BaseSkillState
    {
        /// <summary>
        /// The whole cast is 4.34 s, covered by the 4.84 s aim timer. TickProc is the proc
        /// coefficient passed with every tick's damage.
        /// </summary>
        public const float Seal = 0.34f, Channel = 4.0f, HeatUp = 1.41f, Range = 28f, Angle = 15f,
            FrontRange = 40f, FrontAngle = 50f, TickProc = 0.3f;
        float nextTick, nextRide;
        FlameStream fx;
        Gesture g;
        /// <summary>
        /// Latches on the first gale crossing and is never cleared during this state.
        /// </summary>
        bool front;
        int ticks;
        float total;
        /// <summary>
        /// Static, so the setting is shared by every instance and passed into each new gesture.
        /// </summary>
        public static bool HoldUpper = true;
        /// <summary>
        /// The playing-ID of the roar sound. Zero means nothing to stop.
        /// </summary>
        uint roar;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(4.84f);
            StartAimMode(4.84f, false);
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                g = new Gesture { clip = "sklchg_s", startF = 0f, endF = 34f, duration = 4.44f, playSeconds = 1.1f, holdUpper = HoldUpper };
                cv.PlayGesture(g);
            }
            Snd.Voice(characterBody, "Fire", 3.2f, false);
        }

        public Vector3 Mouth()
        {
            var cv = CharVisual.Find(characterBody);
            var head = cv ? cv.Bone("head") : null;
            // just ahead of the mouth; above the body centre when there is no head bone
            if (!head) return characterBody.corePosition + Vector3.up * 0.5f;
            return head.position + characterDirection.forward * 0.22f - Vector3.up * 0.05f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody)
                characterBody.isSprinting = false;
            if (fixedAge < Seal) return;
            // Heat rises from 0 to 1 over 1.41 s after the seal. For example, at fixedAge 1.045 it
            // is 0.5.
            float heat = Mathf.Clamp01((fixedAge - Seal) / HeatUp);
            var aim = GetAimRay();
            var mouth = Mouth();
            // impact point first, then the direction is re-taken from the mouth toward it
            var flameDir = aim.direction;
            // The aim hit is searched up to 60 units. On a miss, the end point is 40 units along
            // the ray.
            Vector3 end = Combat.AimHit(aim, characterBody, 60f, out var aimHit, true)
                ? aimHit.point : aim.GetPoint(FrontRange);
            flameDir = (end - mouth).normalized;
            // Gale zones are checked only within the base 28-unit range, even after front mode
            // begins.
            GaleZone zone = GaleZone.Crossing(mouth, flameDir, Range);
            if (zone && !front)
            {
                front = true;
                if (NetworkServer.active)
                {
                    zone.fed = true;
                    zone.SetDirtyBit(1u);
                    Plugin.Log.LogInfo("HIRUZEN_COMBO flame front");
                }
                Snd.Sfx("S_Wind", gameObject);
            }
            if (front && NetworkServer.active && fixedAge >= nextRide)
            {
                nextRide = fixedAge + 0.5f;
                // Five blades fanned 12° apart, from -24° to +24°, every 0.5 s.
                for (int s = -2; s <= 2; s++)
                {
                    var dir = Quaternion.AngleAxis(s * 12f, Vector3.up) * flameDir;
                    Fx.Emit(Fx.AirBlade, mouth + dir * FrontRange, 0.72727275f, mouth + dir * 1.5f, 2000 + s + 2);
                }
            }
            // The stream and roar start lazily on the first tick after the seal, so the seal stays
            // silent.
            if (!fx)
            {
                fx = FlameStream.Create();
                roar = Snd.Sfx("S_FireRoar", gameObject);
                RoR2.Util.PlaySound("Play_mage_R_start", gameObject);  // layered under the roar
            }
            var streamEnd = end + Vector3.up * 0.35f;  // visual end point only, not hit detection
            fx.Set(mouth, (streamEnd - mouth).normalized, heat, front, Vector3.Distance(mouth, streamEnd));
            if (NetworkServer.active && fixedAge >= nextTick)
            {
                // One damage tick every 1/7 s.
                nextTick = fixedAge + 1f / 7f;
                ticks++;
                // The coefficient goes from 0.35 cold to 1.2 at full heat, times 1.25 in front
                // mode (1.5). Ignite applies once heat exceeds 0.35, about 0.49 s into the stream.
                float c = (0.35f + 0.85f * heat) * (front ? 1.25f : 1f);
                total += c;
                Combat.Source = front ? "FlameFront" : "Fire";
                bool crit = RollCrit();
                float range = front ? FrontRange : Range;
                float beamAngle = front ? FrontAngle : Angle;
                // one hit per health component per tick, inside a cone around the stream
                var seen = new HashSet<HealthComponent>();
                // The search sphere is centred halfway along the range with radius half the range
                // plus 3, so it covers the whole beam.
                foreach (var h in Combat.Around(characterBody, mouth + flameDir * range * 0.5f, range * 0.5f + 3f, false))
                {
                    if (!seen.Add(h.healthComponent)) continue;
                    var p = Combat.Point(h, mouth);
                    var off = p - mouth;
                    float dist = off.magnitude;
                    if (dist > range) continue;
                    // the cone is widened near the mouth so close targets just below the stream still count
                    float maxDeg = beamAngle + Mathf.Rad2Deg * Mathf.Atan2(1.2f, Mathf.Max(dist, 1f));
                    if (dist > 1.2f && Vector3.Angle(off, flameDir) > maxDeg) continue;
                    if (!Combat.Visible(mouth, p)) continue;
                    Combat.Deal(characterBody, h, p, c, TickProc, crit, flameDir * 120f, heat > 0.35f ? DamageType.IgniteOnHit : DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary);
                }
                // An earth wall in the stream's path is superheated on each damage tick.
                var wall = EarthWall.HitBy(mouth, flameDir, range);
                if (wall) wall.Superheat(characterBody);
            }
            if (isAuthority && fixedAge >= Seal + Channel) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Fades the roar out over 250 ms.
            if (roar != 0) { AkSoundEngine.StopPlayingID(roar, 250); roar = 0; }
            if (fx) fx.Stop();
            if (g != null) CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
            if (Combat.Trace != null) Combat.Trace("FIRE_END ticks=" + ticks + " totalCoef=" + total.ToString("0.0") + " front=" + front);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}

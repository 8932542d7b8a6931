/*
 * Pins a thrown fuma shuriken into the surface it hit and later removes it. Stick tilts the star
 * so it meets the surface at an angle of at least MinEmbed degrees, detaches it, pushes its tip
 * in, stops its trail, and adds it to a static list that holds at most Cap entries, evicting the
 * oldest first. Each StuckStar then holds still for Stay seconds, shrinks over Fade seconds, and
 * destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HiruzenMod
{
    // An embedded fuma shuriken: holds still, then shrinks away. At most Cap
    // stay in the world at once.
    public sealed class StuckStar : MonoBehaviour
    {
        public const float MinEmbed = 25f, Stay = 2.5f, Fade = 0.3f, EmbedFrac = 0.25f, StarRadius = 1.06f;
        public const int Cap = 40;
        static readonly List<StuckStar> live = new List<StuckStar>(Cap + 1);

        public static void Stick(Transform star, Vector3 point, Vector3 flight, Vector3 normal)
        {
            if (!star) return;
            // Evicts the oldest stars first, so the new star always fits under the cap.
            while (live.Count >= Cap)
            {
                StuckStar d = live[0]; live.RemoveAt(0);
                if (d) Object.Destroy(d.gameObject);
            }
            // Rake in: at least 25 degrees off the surface plane.
            float g = 90f - Vector3.Angle(-flight, normal);
            // g is the angle between flight and the surface plane: 90 for a head-on hit, 0 for a
            // graze, which is turned 25 degrees; values at or below -80 are left unturned.
            if (g < MinEmbed && g > -80f)
            {
                var axis = Vector3.Cross(flight, -normal);
                // A near-zero cross product means flight is parallel to the normal, so there is no
                // axis to turn around.
                if (axis.sqrMagnitude > 1e-6f)
                {
                    Quaternion r = Quaternion.AngleAxis(MinEmbed - g, axis.normalized);
                    flight = r * flight; star.rotation = r * star.rotation;
                }
            }
            star.SetParent(null, true);
            // Tip into the surface by EmbedFrac of the blade's length.
            star.position = point + flight.normalized * (StarRadius * star.localScale.x / 0.8f * EmbedFrac);
            var tr = star.GetComponent<TrailRenderer>();
            if (tr) tr.emitting = false;
            var s = star.GetComponent<StuckStar>() ?? star.gameObject.AddComponent<StuckStar>();
            s.born = Time.time; s.scale0 = star.localScale;
            live.Add(s);
            Combat.Trace?.Invoke("SHURIKEN_STUCK n=" + live.Count + " p=" + point.ToString("F1") + " ang=" + (90f - Vector3.Angle(-flight, normal)).ToString("0"));
        }

        void Update()
        {
            float t = Time.time - born;
            if (t < Stay) return;
            // Shrinking is quadratic: at t = 2.65, p = 0.5 and the scale is 0.75 of its starting
            // size.
            float p = Mathf.Clamp01((t - Stay) / Fade);
            transform.localScale = scale0 * (1f - p * p);
            if (p >= 1f) { live.Remove(this); Destroy(gameObject); }
        }

        /// <summary>
        /// Also takes evicted or externally destroyed stars out of the list.
        /// </summary>
        void OnDestroy() => live.Remove(this);

        float born;
        Vector3 scale0;
    }
}

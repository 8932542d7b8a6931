// Stand-in for the character controller library: moves a character's capsule through the world's colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        const float Probe = 0.1f;
        static readonly Collider[] buffer = new Collider[64];
        static readonly int mask = RoR2.LayerIndex.world.mask | RoR2.LayerIndex.collideWithCharacterHullOnly.mask;
        float ungroundUntil = -1;

        internal bool ungrounding => Time.fixedTime < ungroundUntil;
        public void ForceUnground(float time) => ungroundUntil = Time.fixedTime + time;
        /// <summary>
        /// This stub only moves the transform. The library's SetPosition also takes a
        /// bypassInterpolation flag and updates the motor's own transient and interpolation
        /// positions.
        /// </summary>
        public void SetPosition(Vector3 position) => transform.position = position;

        /// <summary>Moves by delta in steps shorter than the capsule radius, pushing out of valid colliders and taking
        /// the velocity into each surface away; returns whether the feet then stand on walkable ground.</summary>
        internal bool Move(Vector3 delta, ref Vector3 velocity, Func<Collider, bool> valid)
        {
            var cap = GetComponent<CapsuleCollider>();
            float r = cap ? cap.radius : 0.5f;
            int steps = Mathf.Clamp(Mathf.CeilToInt(delta.magnitude / (r * 0.4f)), 1, 20);
            for (int s = 0; s < steps; s++)
            {
                transform.position += delta / steps;
                for (int pass = 0; pass < 6; pass++)
                {
                    var hits = Contacts(cap, r, 0f, valid);
                    if (hits.Count == 0) break;
                    var (n, depth) = hits.OrderByDescending(h => h.depth).First();
                    transform.position += n * depth;
                    float into = Vector3.Dot(velocity, n);
                    if (into < 0) velocity -= n * into;
                }
            }
            if (ungrounding || velocity.y > 0.01f) return false;
            float snap = float.MaxValue;
            foreach (var (n, depth) in Contacts(cap, r, Probe, valid))
                if (n.y > 0.7f) snap = Mathf.Min(snap, Probe - depth);
            if (snap == float.MaxValue) return false;
            transform.position -= Vector3.up * snap;
            return true;
        }

        /// <summary>Valid colliders within reach of the capsule grown by extra: the direction out of each and the depth.</summary>
        List<(Vector3 normal, float depth)> Contacts(CapsuleCollider cap, float r, float extra, Func<Collider, bool> valid)
        {
            Vector3 center = cap ? transform.TransformPoint(cap.center) : transform.position;
            Vector3 half = transform.up * Mathf.Max(0, (cap ? cap.height * 0.5f : 1f) - r);
            Vector3 a = center + half, b = center - half;
            var list = new List<(Vector3, float)>();
            int n = Physics.OverlapCapsuleNonAlloc(a, b, r + extra, buffer, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = buffer[i];
                if (!c || c.transform.IsChildOf(transform) || !valid(c)) continue;
                Vector3 p = center;
                for (int k = 0; k < 3; k++) p = OnSegment(a, b, c.ClosestPoint(p));
                Vector3 d = p - c.ClosestPoint(p);
                float dist = d.magnitude;
                if (dist < r + extra) list.Add((dist > 1e-5f ? d / dist : Vector3.up, r + extra - dist));
            }
            return list;
        }

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 q)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(q - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }
    }
}

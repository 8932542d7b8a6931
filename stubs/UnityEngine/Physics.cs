// Stand-in for the host engine (Unity): colliders, rigidbodies, joints and geometric physics queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A collider takes part in queries while it is enabled and its object is active.</summary>
    public abstract class Collider : Component, IActivation
    {
        public bool enabled = true;
        public bool isTrigger;
        bool listed;
        public Bounds bounds => World().Bounds;
        public Vector3 ClosestPoint(Vector3 position) => World().Closest(position);

        internal Shape World() => World(transform.position, transform.rotation);
        /// <summary>The world shape with the transform at the given pose (its lossyScale kept).</summary>
        internal abstract Shape World(Vector3 position, Quaternion rotation);

        void IActivation.Activated(bool on)
        {
            if (on == listed) return;
            listed = on;
            if (on) Physics.colliders.Add(this); else Physics.colliders.Remove(this);
        }
        void IActivation.Destroyed() { }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
        internal override Shape World(Vector3 p, Quaternion q)
        {
            Vector3 s = transform.lossyScale;
            return new Shape(p + q * Vector3.Scale(s, center), q, Abs(Vector3.Scale(size, s)) * 0.5f, 0f);
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override Shape World(Vector3 p, Quaternion q)
        {
            Vector3 a = Abs(transform.lossyScale);
            return new Shape(p, q, Vector3.zero, Math.Abs(radius) * Mathf.Max(a.x, Mathf.Max(a.y, a.z)));
        }
    }

    /// <summary>direction 0, 1, 2: the capsule's axis is the local x, y or z axis; height includes both caps.</summary>
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public Vector3 center;
        internal override Shape World(Vector3 p, Quaternion q)
        {
            Vector3 s = transform.lossyScale, a = Abs(s);
            int d = Mathf.Clamp(direction, 0, 2);
            float r = Math.Abs(radius) * Mathf.Max(a[(d + 1) % 3], a[(d + 2) % 3]);
            var h = Vector3.zero;
            h[d] = Mathf.Max(Math.Abs(height) * a[d] * 0.5f, r) - r;
            return new Shape(p + q * Vector3.Scale(s, center), q, h, r);
        }
    }

    /// <summary>Holds its values; the stand-in simulates no bodies.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f;
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public CollisionDetectionMode collisionDetectionMode;
    }

    public class CharacterJoint : Component
    {
        public Rigidbody connectedBody;
        public bool enableProjection;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit;
    }

    [Serializable]
    public struct SoftJointLimit { public float limit; }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { ContinuousSpeculative = 3 }

    /// <summary>World geometry of a collider or query: an oriented box core (centre c, unit axes x y z, half
    /// extents h; a point or a segment when extents are zero) grown by radius r.</summary>
    internal struct Shape
    {
        internal Vector3 c, x, y, z, h;
        internal float r;
        internal Shape(Vector3 c, Quaternion q, Vector3 h, float r)
        {
            this.c = c; x = q * Vector3.right; y = q * Vector3.up; z = q * Vector3.forward; this.h = h; this.r = r;
        }
        internal Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
        Vector3 Local(Vector3 p) { var d = p - c; return new Vector3(Vector3.Dot(d, x), Vector3.Dot(d, y), Vector3.Dot(d, z)); }
        /// <summary>The point of the core nearest p.</summary>
        internal Vector3 Core(Vector3 p)
        {
            var l = Local(p);
            return c + x * Mathf.Clamp(l.x, -h.x, h.x) + y * Mathf.Clamp(l.y, -h.y, h.y) + z * Mathf.Clamp(l.z, -h.z, h.z);
        }
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 q = Core(p), d = p - q;
            float m = d.magnitude;
            return m <= Math.Max(r, 1e-5f) ? p : q + d * (r / m);
        }
        /// <summary>Outward normal at a point on or outside the surface.</summary>
        internal Vector3 Normal(Vector3 p)
        {
            var v = p - Core(p);
            if (v.sqrMagnitude > 1e-12f) return v.normalized;
            var l = Local(p);
            int i = 0;
            for (int k = 1; k < 3; k++) if (Math.Abs(l[k]) - h[k] > Math.Abs(l[i]) - h[i]) i = k;
            return Axis(i) * Mathf.Sign(l[i]);
        }
        /// <summary>Half the core's width along the unit direction n.</summary>
        internal float Half(Vector3 n) => Math.Abs(Vector3.Dot(n, x)) * h.x + Math.Abs(Vector3.Dot(n, y)) * h.y + Math.Abs(Vector3.Dot(n, z)) * h.z;
        internal Bounds Bounds => new Bounds(c, 2f * (Collider.Abs(x) * h.x + Collider.Abs(y) * h.y + Collider.Abs(z) * h.z + Vector3.one * r));
        /// <summary>True when the core is a point or a segment (sphere, capsule), with its ends.</summary>
        internal bool Segment(out Vector3 a, out Vector3 b)
        {
            var e = x * h.x + y * h.y + z * h.z;
            a = c - e; b = c + e;
            return (h.x > 0 ? 1 : 0) + (h.y > 0 ? 1 : 0) + (h.z > 0 ? 1 : 0) <= 1;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Queries do not honour it (nor do Unity's), and nothing is simulated.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }

        static List<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (var c in colliders)
                if (c.enabled && c.go.activeInHierarchy && ((1 << c.go.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    list.Add(c);
            return list;
        }

        // ---- rays and sphere casts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => Cast(origin, direction, 0f, maxDistance, layerMask, qti, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, qti, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, qti);
        /// <summary>Fills results (unordered) up to its length; returns the count.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, qti, false);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction qti)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, qti);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction qti)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, qti);
        /// <summary>Colliders the sphere overlaps at the start are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => Nearest(Cast(origin, direction, radius, maxDistance, layerMask, qti, false), out hitInfo);
        /// <summary>Colliders the sphere overlaps at the start come back with distance 0, point = origin, normal = -direction.</summary>
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, qti, true).ToArray();

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (var h in hits) if (!hit.collider || h.distance < hit.distance) hit = h;
            return hits.Count > 0;
        }

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            var d = dir.normalized;
            if (d.sqrMagnitude == 0f) return hits;
            foreach (var c in Live(mask, q))
            {
                var s = c.World();
                float t = Enter(o, d, s, radius);
                if (t > max || (t == 0f && !keepStartOverlaps)) continue;
                if (t == 0f) { hits.Add(new RaycastHit { point = o, normal = -d, collider = c }); continue; }
                Vector3 at = o + d * t, n = s.Normal(at);
                hits.Add(new RaycastHit { point = at - n * radius, normal = n, distance = t, collider = c });
            }
            return hits;
        }

        /// <summary>Distance along the unit ray at which it enters s grown by extra: 0 when the origin is inside,
        /// infinity on a miss. The grown shape is the union of the core box grown along each axis and capsules
        /// on its edges, so the first entry is the nearest entry into any of them.</summary>
        static float Enter(Vector3 o, Vector3 d, Shape s, float extra)
        {
            float r = s.r + extra;
            if ((o - s.Core(o)).magnitude <= Math.Max(r, 1e-5f)) return 0f;
            if (s.Segment(out var a, out var b)) return Capsule(o, d, a, b, r);
            float t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                var g = s.h;
                g[i] += r;
                t = Math.Min(t, Box(o, d, s, g));
                if (r <= 0f) break;
                Vector3 u = s.Axis((i + 1) % 3) * s.h[(i + 1) % 3], v = s.Axis((i + 2) % 3) * s.h[(i + 2) % 3], e = s.Axis(i) * s.h[i];
                for (int k = 0; k < 4; k++)
                {
                    var m = s.c + (k < 2 ? u : -u) + (k % 2 == 0 ? v : -v);
                    t = Math.Min(t, Capsule(o, d, m - e, m + e, r));
                }
            }
            return t;
        }
        static float Box(Vector3 o, Vector3 d, Shape s, Vector3 h)
        {
            float t0 = 0f, t1 = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                var ax = s.Axis(i);
                float e = Vector3.Dot(o - s.c, ax), f = Vector3.Dot(d, ax);
                if (Math.Abs(f) < 1e-9f) { if (Math.Abs(e) > h[i]) return float.PositiveInfinity; continue; }
                float u = (-h[i] - e) / f, v = (h[i] - e) / f;
                t0 = Math.Max(t0, Math.Min(u, v)); t1 = Math.Min(t1, Math.Max(u, v));
                if (t0 > t1) return float.PositiveInfinity;
            }
            return t0;
        }
        static float Sphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r, disc = b * b - k;
            if ((k > 0f && b > 0f) || disc < 0f) return float.PositiveInfinity;
            return Math.Max(0f, -b - (float)Math.Sqrt(disc));
        }
        /// <summary>Entry of a ray starting outside the capsule: end spheres or the side between them.</summary>
        static float Capsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float t = Math.Min(Sphere(o, d, a, r), Sphere(o, d, b, r));
            var ab = b - a;
            float len = ab.magnitude;
            if (len < 1e-6f) return t;
            var ax = ab / len;
            Vector3 m = o - a, dp = d - ax * Vector3.Dot(d, ax), mp = m - ax * Vector3.Dot(m, ax);
            float A = dp.sqrMagnitude, B = Vector3.Dot(mp, dp), C = mp.sqrMagnitude - r * r, disc = B * B - A * C;
            if (A < 1e-12f || disc < 0f) return t;
            float tc = (-B - (float)Math.Sqrt(disc)) / A, along = Vector3.Dot(m + d * tc, ax);
            return tc >= 0f && along >= 0f && along <= len ? Math.Min(t, tc) : t;
        }

        // ---- overlaps ----
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction qti)
            => Fill(Overlap(new Shape(position, Quaternion.identity, Vector3.zero, radius), layerMask, qti), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction qti)
            => Fill(Overlapping(point0, point1, radius, layerMask, qti), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction qti)
            => Fill(Overlap(new Shape(center, orientation, Collider.Abs(halfExtents), 0f), layerMask, qti), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction qti)
            => Overlapping(start, end, radius, layerMask, qti).Length > 0;

        /// <summary>The colliders (enabled, active, in the mask, triggers by the rule) that overlap the world-space
        /// capsule from point0 to point1 with the given radius.</summary>
        internal static Collider[] Overlapping(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction qti)
            => Overlap(new Shape((point0 + point1) * 0.5f, Quaternion.FromToRotation(Vector3.up, point1 - point0),
                new Vector3(0f, (point1 - point0).magnitude * 0.5f, 0f), radius), layerMask, qti);

        static Collider[] Overlap(Shape q, int mask, QueryTriggerInteraction qti)
        {
            var qb = q.Bounds;
            return Live(mask, qti).Where(c => { var s = c.World(); return qb.Intersects(s.Bounds) && Gap(q, s) <= 0f; }).ToArray();
        }
        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>Parameter along segment ab of the point nearest the core of s; the distance to a convex set is
        /// convex along a segment, so a golden-section search finds it.</summary>
        static float Nearest(Vector3 a, Vector3 b, Shape s)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude < 1e-12f) return 0f;
            for (int i = 0; i < 48; i++)
            {
                float m1 = lo + (hi - lo) * 0.382f, m2 = hi - (hi - lo) * 0.382f;
                Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                if ((p1 - s.Core(p1)).sqrMagnitude <= (p2 - s.Core(p2)).sqrMagnitude) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }
        /// <summary>Distance between the surfaces of a and b; zero or less when they overlap.</summary>
        static float Gap(Shape a, Shape b)
        {
            if (!a.Segment(out var p, out var q))
            {
                if (!b.Segment(out _, out _)) return -Sat(a, b) - a.r - b.r;
                (a, b) = (b, a);
                a.Segment(out p, out q);
            }
            var m = Vector3.LerpUnclamped(p, q, Nearest(p, q, b));
            return (m - b.Core(m)).magnitude - a.r - b.r;
        }
        /// <summary>Separating axes of two core boxes: the smallest overlap (negative when apart).</summary>
        static float Sat(Shape a, Shape b)
        {
            float best = float.PositiveInfinity;
            var d = a.c - b.c;
            for (int i = 0; i < 15; i++)
            {
                var n = i < 3 ? a.Axis(i) : i < 6 ? b.Axis(i - 3) : Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                if (n.sqrMagnitude < 1e-8f) continue;
                n = n.normalized;
                float s = Vector3.Dot(d, n), o = a.Half(n) + b.Half(n) - Math.Abs(s);
                if (o < best) best = o;
            }
            return best;
        }
    }
}

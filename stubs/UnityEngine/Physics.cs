// Stand-in for the Unity engine (UnityEngine): physics queries that test the scene's live colliders with real ray and shape math, colliders (box, sphere, capsule, mesh) and bodies that keep their data, layers, for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Layer names; the host may name more layers through StubHost.Engine.LayerNames.</summary>
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName)
        {
            string[] names = StubHost.Engine.LayerNames;
            for (int i = 0; i < names.Length; i++)
                if (!string.IsNullOrEmpty(names[i]) && names[i] == layerName) return i;
            return -1;
        }

        public static string LayerToName(int layer)
        {
            string[] names = StubHost.Engine.LayerNames;
            return layer >= 0 && layer < names.Length ? names[layer] ?? "" : "";
        }
    }

    /// <summary>
    /// Queries against the colliders live in the scene at the moment of the query: enabled, on an
    /// active object (not an asset), on a layer of the mask. Triggers count unless the query says
    /// Ignore (UseGlobal is the engine's default: triggers are hit). Box, sphere and capsule are
    /// solid: a ray that starts inside one does not hit it, an overlap inside one finds it. A mesh
    /// collider is its triangles: rays hit them from the front only (the engine's default), an
    /// overlap finds it when the shape touches a triangle.
    /// </summary>
    public static class Physics
    {
        /// <summary>Whether UseGlobal queries hit triggers (the engine's default: true).</summary>
        internal static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        /// <summary>Every collider the ray hits (one hit each), nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (!Unit(direction, out Vector3 dir) || !(maxDistance >= 0f)) return hits.ToArray();
            List<Collider> live = Collider.Live();
            for (int i = 0; i < live.Count; i++)
            {
                Collider c = live[i];
                if (c.Counts(layerMask, queryTriggerInteraction) && c.RaycastShape(origin, dir, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit on the line from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Nearest(start, d, d.magnitude, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(point0, point1, radius, layerMask, queryTriggerInteraction, false).ToArray();

        /// <summary>True when the capsule between the two sphere centres touches any collider.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        // ---- the queries ----

        /// <summary>The nearest hit of the ray, leaving out colliders under ignore (the host's own body).</summary>
        internal static bool Nearest(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
            Transform ignore, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (!Unit(direction, out Vector3 dir) || !(maxDistance >= 0f)) return false;
            bool any = false;
            float best = maxDistance;
            List<Collider> live = Collider.Live();
            for (int i = 0; i < live.Count; i++)
            {
                Collider c = live[i];
                if (!c.Counts(layerMask, q)) continue;
                if (ignore != null && c.transform.IsChildOf(ignore)) continue;
                if (c.RaycastShape(origin, dir, best, out RaycastHit h) && (!any || h.distance < best))
                {
                    hitInfo = h;
                    best = h.distance;
                    any = true;
                }
            }
            return any;
        }

        static List<Collider> Overlapping(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q, bool firstOnly)
        {
            var found = new List<Collider>();
            if (!(radius >= 0f)) return found;
            List<Collider> live = Collider.Live();
            for (int i = 0; i < live.Count; i++)
            {
                Collider c = live[i];
                if (!c.Counts(layerMask, q) || !c.OverlapsCapsule(a, b, radius)) continue;
                found.Add(c);
                if (firstOnly) break;
            }
            return found;
        }

        static bool Unit(Vector3 v, out Vector3 unit)
        {
            float m = v.magnitude;
            unit = m > 1e-12f ? v / m : Vector3.zero;
            return m > 1e-12f;
        }

        // ---- shape math ----

        /// <summary>Entry of a ray into a box given in its own frame (centre 0, half sizes h); false when it starts inside or misses.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 h, float max, out float t, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = h[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin)
                {
                    tmin = near;
                    normal = Vector3.zero;
                    normal[i] = di > 0f ? -1f : 1f;
                }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max) return false;
            t = tmin;
            return true;
        }

        /// <summary>Entry of a ray (unit direction) into a sphere; false when it starts inside or misses.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Entry of a ray (unit direction) into a capsule (segment a-b, radius r); false when it starts inside or misses.</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude < r * r) return false;
            // The side: the infinite cylinder, kept between the ends.
            Vector3 ba = b - a;
            float len = ba.magnitude;
            if (len > 1e-9f)
            {
                Vector3 u = ba / len, oa = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = oa - u * Vector3.Dot(oa, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float ts = (-qb - (float)Math.Sqrt(disc)) / qa;
                    float y = Vector3.Dot(oa + d * ts, u);
                    if (ts >= 0f && y >= 0f && y <= len) t = ts;
                }
            }
            // The round ends.
            if (RaySphere(o, d, a, r, out float ta) && ta < t) t = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            return !float.IsPositiveInfinity(t);
        }

        /// <summary>
        /// Where a ray o + t d crosses a triangle: from its front side only (Cross(b - a, c - a)
        /// points to the front) or from either side.
        /// </summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool frontOnly, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            // det = -Dot(d, Cross(e1, e2)): positive when the ray comes at the front.
            if (frontOnly ? det <= 1e-12f : Math.Abs(det) < 1e-12f) return false;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, qv) / det;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) / det;
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-18f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return a + ab * t;
        }

        /// <summary>Squared distance between the segments p1-q1 and p2-q2.</summary>
        internal static float SegmentSegmentSq(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) return Vector3.Dot(r, r);
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            Vector3 diff = p1 + d1 * s - (p2 + d2 * t);
            return Vector3.Dot(diff, diff);
        }

        /// <summary>The point of triangle a-b-c nearest to p.</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (Math.Abs(sum) < 1e-20f) return a;
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        /// <summary>Squared distance between the segment p-q and the triangle a-b-c.</summary>
        internal static float SegmentTriangleSq(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            if (RayTriangle(p, q - p, a, b, c, false, out float t) && t <= 1f) return 0f;
            float best = (p - ClosestOnTriangle(p, a, b, c)).sqrMagnitude;
            best = Math.Min(best, (q - ClosestOnTriangle(q, a, b, c)).sqrMagnitude);
            best = Math.Min(best, SegmentSegmentSq(p, q, a, b));
            best = Math.Min(best, SegmentSegmentSq(p, q, b, c));
            best = Math.Min(best, SegmentSegmentSq(p, q, c, a));
            return best;
        }

        /// <summary>Squared distance between the segment p-q and a box given in its own frame (centre 0, half sizes h).</summary>
        internal static float SegmentBoxSq(Vector3 p, Vector3 q, Vector3 h)
        {
            Vector3 d = q - p;
            float len = d.magnitude;
            // Through the box (or inside it): touching.
            if (len > 1e-9f)
            {
                if (PointBoxSq(p, h) == 0f || RayBox(p, d / len, h, len, out _, out _)) return 0f;
            }
            else return PointBoxSq(p, h);
            // The distance along the segment is convex: narrow it down by golden sections.
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = PointBoxSq(p + d * x1, h), f2 = PointBoxSq(p + d * x2, h);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = PointBoxSq(p + d * x1, h); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = PointBoxSq(p + d * x2, h); }
            }
            return Math.Min(Math.Min(f1, f2), Math.Min(PointBoxSq(p, h), PointBoxSq(q, h)));
        }

        internal static float PointBoxSq(Vector3 p, Vector3 h)
        {
            float s = 0f;
            for (int i = 0; i < 3; i++)
            {
                float v = Math.Abs(p[i]) - h[i];
                if (v > 0f) s += v * v;
            }
            return s;
        }
    }

    /// <summary>
    /// A shape the physics queries test. Every collider made (added, or copied by Instantiate) is
    /// kept in a list of its own so that a query need not look through every object.
    /// </summary>
    public class Collider : Component
    {
        static readonly List<Collider> made = new List<Collider>();

        public Collider() { made.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        protected override Component CloneComponent()
        {
            var copy = (Collider)base.CloneComponent();
            made.Add(copy);
            return copy;
        }

        /// <summary>The colliders not destroyed (dead ones are dropped from the list here).</summary>
        internal static List<Collider> Live()
        {
            made.RemoveAll(c => c.destroyed);
            return made;
        }

        /// <summary>Whether a query with this mask and trigger rule sees this collider now.</summary>
        internal bool Counts(int layerMask, QueryTriggerInteraction q)
        {
            if (destroyed || isAsset || !enabled) return false;
            GameObject g = go;
            if ((object)g == null || g.destroyed) return false;
            if ((layerMask & (1 << g.layer)) == 0) return false;
            if (isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers))) return false;
            return g.activeInHierarchy;
        }

        /// <summary>The ray's entry into this shape within max (dir is a unit vector).</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        /// <summary>Whether this shape touches the capsule around the segment a-b (a sphere when a = b).</summary>
        internal virtual bool OverlapsCapsule(Vector3 a, Vector3 b, float radius) => false;

        /// <summary>
        /// One walk up the parents: where a point of this collider's local space is in the world,
        /// the world rotation and the lossy scale.
        /// </summary>
        internal void World(Vector3 local, out Vector3 point, out Quaternion rotation, out Vector3 scale)
        {
            point = local;
            rotation = Quaternion.identity;
            scale = Vector3.one;
            for (Transform t = transform; t != null; t = t.parentRaw)
            {
                Vector3 ls = t.localScale;
                Quaternion lr = t.localRotation;
                point = t.localPosition + lr * Vector3.Scale(ls, point);
                rotation = lr * rotation;
                scale = Vector3.Scale(ls, scale);
            }
        }

        internal RaycastHit Hit(Vector3 origin, Vector3 dir, float t, Vector3 normal) =>
            new RaycastHit { point = origin + dir * t, normal = normal.normalized, distance = t, collider = this };

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    /// <summary>A box: size around center in the object's space, turned and scaled with it.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        void Frame(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            World(center, out c, out rot, out Vector3 s);
            half = Abs(Vector3.Scale(size, s)) * 0.5f;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Frame(out Vector3 c, out Quaternion rot, out Vector3 half);
            Quaternion inv = Quaternion.Inverse(rot);
            if (!Physics.RayBox(inv * (origin - c), inv * dir, half, max, out float t, out Vector3 n)) return false;
            hit = Hit(origin, dir, t, rot * n);
            return true;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            Frame(out Vector3 c, out Quaternion rot, out Vector3 half);
            Quaternion inv = Quaternion.Inverse(rot);
            return Physics.SegmentBoxSq(inv * (a - c), inv * (b - c), half) <= radius * radius;
        }
    }

    /// <summary>A ball: radius around center, scaled by the object's largest scale.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        void Frame(out Vector3 c, out float r)
        {
            World(center, out c, out _, out Vector3 s);
            s = Abs(s);
            r = Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z));
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Frame(out Vector3 c, out float r);
            if (!Physics.RaySphere(origin, dir, c, r, out float t) || t > max) return false;
            hit = Hit(origin, dir, t, origin + dir * t - c);
            return true;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            Frame(out Vector3 c, out float r);
            float reach = r + radius;
            return (c - Physics.ClosestOnSegment(c, a, b)).sqrMagnitude <= reach * reach;
        }
    }

    /// <summary>A capsule: height end to end along the direction axis, radius, around center; scaled as the engine does.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        void Frame(out Vector3 a, out Vector3 b, out float r)
        {
            World(center, out Vector3 c, out Quaternion rot, out Vector3 s);
            s = Abs(s);
            int ax = direction >= 0 && direction <= 2 ? direction : 1;
            float along = s[ax], across = Math.Max(s[(ax + 1) % 3], s[(ax + 2) % 3]);
            r = Math.Abs(radius) * across;
            float half = Math.Max(0f, Math.Abs(height) * along * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[ax] = 1f;
            axis = rot * axis;
            a = c - axis * half;
            b = c + axis * half;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Frame(out Vector3 a, out Vector3 b, out float r);
            if (!Physics.RayCapsule(origin, dir, a, b, r, out float t) || t > max) return false;
            Vector3 p = origin + dir * t;
            hit = Hit(origin, dir, t, p - Physics.ClosestOnSegment(p, a, b));
            return true;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            Frame(out Vector3 p, out Vector3 q, out float r);
            float reach = r + radius;
            return Physics.SegmentSegmentSq(a, b, p, q) <= reach * reach;
        }
    }

    /// <summary>The triangles of sharedMesh, placed by the object's transform.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>A mesh's triangles in one list and its box, kept while the mesh keeps the same vertex and index arrays.</summary>
        sealed class Shape
        {
            public Vector3[] verts;
            public List<int[]> subs;
            public int[] tris;
            public Bounds box;
        }

        static readonly ConditionalWeakTable<Mesh, Shape> shapes = new ConditionalWeakTable<Mesh, Shape>();

        static Shape Of(Mesh m)
        {
            Vector3[] v = m.RawVertices;
            List<int[]> subs = m.RawSubMeshes;
            if (shapes.TryGetValue(m, out Shape s) && ReferenceEquals(s.verts, v) && ReferenceEquals(s.subs, subs)) return s;
            var tris = new List<int>();
            foreach (int[] sub in subs) tris.AddRange(sub);
            var box = new Bounds();
            if (v.Length > 0)
            {
                Vector3 lo = v[0], hi = v[0];
                foreach (Vector3 p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                box = new Bounds((lo + hi) * 0.5f, hi - lo);
            }
            s = new Shape { verts = v, subs = subs, tris = tris.ToArray(), box = box };
            shapes.AddOrUpdate(m, s);
            return s;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Mesh m = sharedMesh;
            Transform tr = transform;
            if (m == null || tr == null) return false;
            Shape s = Of(m);
            if (s.tris.Length == 0) return false;
            // The ray in the mesh's own space: o + t d there is the same point as origin + t dir
            // in the world, so t stays the world distance.
            Vector3 o = tr.InverseTransformPoint(origin);
            Vector3 d = tr.InverseTransformPoint(origin + dir) - o;
            Vector3 pad = Vector3.one * 1e-4f;
            if (!BoxReached(o, d, s.box.min - pad, s.box.max + pad, max)) return false;
            float best = max;
            int found = -1;
            Vector3[] v = s.verts;
            int[] tri = s.tris;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                if (Physics.RayTriangle(o, d, v[tri[i]], v[tri[i + 1]], v[tri[i + 2]], true, out float t) && t <= best)
                {
                    best = t;
                    found = i;
                }
            }
            if (found < 0) return false;
            Vector3 a = tr.TransformPoint(v[tri[found]]), b = tr.TransformPoint(v[tri[found + 1]]), c = tr.TransformPoint(v[tri[found + 2]]);
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(n, dir) > 0f) n = -n;
            hit = Hit(origin, dir, best, n);
            return true;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            Mesh m = sharedMesh;
            Transform tr = transform;
            if (m == null || tr == null) return false;
            Shape s = Of(m);
            if (s.tris.Length == 0) return false;
            Matrix4x4 toWorld = tr.localToWorldMatrix;
            Bounds world = Renderer.TransformBox(s.box, toWorld);
            Vector3 lo = Vector3.Min(a, b) - Vector3.one * radius, hi = Vector3.Max(a, b) + Vector3.one * radius;
            if (Apart(lo, hi, world.min, world.max)) return false;
            Vector3[] v = s.verts;
            int[] tri = s.tris;
            float rr = radius * radius;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p = toWorld.MultiplyPoint3x4(v[tri[i]]), q = toWorld.MultiplyPoint3x4(v[tri[i + 1]]), r = toWorld.MultiplyPoint3x4(v[tri[i + 2]]);
                if (Apart(lo, hi, Vector3.Min(p, Vector3.Min(q, r)), Vector3.Max(p, Vector3.Max(q, r)))) continue;
                if (Physics.SegmentTriangleSq(a, b, p, q, r) <= rr) return true;
            }
            return false;
        }

        /// <summary>Whether the boxes lo-hi and blo-bhi (both lined up with the axes) are apart.</summary>
        static bool Apart(Vector3 lo, Vector3 hi, Vector3 blo, Vector3 bhi) =>
            hi.x < blo.x || hi.y < blo.y || hi.z < blo.z || lo.x > bhi.x || lo.y > bhi.y || lo.z > bhi.z;

        /// <summary>Whether the ray o + t d, 0 &lt;= t &lt;= max, passes through the box lo-hi.</summary>
        static bool BoxReached(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float max)
        {
            Vector3 c = (lo + hi) * 0.5f, h = (hi - lo) * 0.5f;
            return Physics.PointBoxSq(o - c, h) == 0f || Physics.RayBox(o - c, d, h, max, out _, out _);
        }
    }

    public class Rigidbody : Component
    {
    }

    public class Joint : Component
    {
    }

    public class ConstantForce : Behaviour
    {
    }
}

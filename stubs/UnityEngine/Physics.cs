// Stand-in for the engine's physics: box, sphere and capsule colliders in their transform's space, ray, line
// and sphere-overlap queries against that real geometry (layer masks, trigger handling), and rigidbodies that
// integrate gravity, forces and velocity in the fixed step and rest on static colliders below them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct LayerMask
    {
        int _mask;
        public int value { get { return _mask; } set { _mask = value; } }
        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int i) => new LayerMask { _mask = i };
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
        // As in the engine: the rigidbody's transform if there is one, else the collider's.
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null) return rb.transform;
                return _collider != null ? _collider.transform : null;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => GetBounds();

        // The first Rigidbody on this object or a parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; (object)t != null; t = t._parent)
                {
                    Rigidbody rb = t._gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // The closest point on the collider; the position itself when it is inside.
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal abstract Bounds GetBounds();
        // Ray with unit direction; no hit when the origin is inside.
        internal abstract bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);

        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        // Entry distance of a ray into a sphere; false if missed or the origin is inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half => new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 p = t.InverseTransformPoint(position) - center, h = Half, q = p;
            for (int i = 0; i < 3; i++) q[i] = Mathf.Clamp(p[i], -h[i], h[i]);
            return q == p ? position : t.TransformPoint(center + q);
        }

        internal override Bounds GetBounds()
        {
            Transform t = transform;
            Vector3 h = Half;
            var b = new Bounds(t.TransformPoint(center - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
            return b;
        }

        // Slab test in the box's local space (the affine map keeps the ray parameter).
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(origin) - center, ld = t.InverseTransformVector(dir), h = Half;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (Math.Abs(lo[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i], s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            distance = tmin;
            // Normals map by the inverse transpose: component j is the axis row of the inverse map.
            Vector3 n = Vector3.zero;
            for (int j = 0; j < 3; j++)
            {
                Vector3 e = Vector3.zero;
                e[j] = 1f;
                n[j] = t.InverseTransformVector(e)[axis] * sign;
            }
            normal = n.normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => radius * MaxAbs(transform.lossyScale);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }

        internal override Bounds GetBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            normal = Vector3.zero;
            if (!RaySphere(origin, dir, c, r, out distance)) return false;
            normal = (origin + dir * distance - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z

        // The world segment between the two end-sphere centres, and the world radius.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale, axis = Vector3.zero;
            int d = Mathf.Clamp(direction, 0, 2);
            axis[d] = 1f;
            float other = Math.Max(Math.Abs(s[(d + 1) % 3]), Math.Abs(s[(d + 2) % 3]));
            r = radius * other;
            float half = Math.Max(height * Math.Abs(s[d]) * 0.5f - r, 0f);
            Vector3 c = t.TransformPoint(center), w = t.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = OnSegment(position, a, b), d = position - s;
            return d.sqrMagnitude <= r * r ? position : s + d.normalized * r;
        }

        internal override Bounds GetBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }

        // Entry into the union of the two end spheres and the side of the cylinder between them.
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((OnSegment(origin, a, b) - origin).sqrMagnitude <= r * r) return false;
            foreach (Vector3 c in new[] { a, b })
                if (RaySphere(origin, dir, c, r, out float ts) && ts < distance)
                {
                    distance = ts;
                    normal = (origin + dir * ts - c).normalized;
                }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, m = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r;
                float disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / A;
                    Vector3 p = origin + dir * tc;
                    float along = Vector3.Dot(p - a, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < distance)
                    {
                        distance = tc;
                        normal = (p - (a + u * along)).normalized;
                    }
                }
            }
            return !float.IsPositiveInfinity(distance);
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 _force, _torque; // accelerations gathered until the next fixed step

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; } // radians per second
        public float mass { get; set; } = 1f;
        public float drag { get; set; } // ignored
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Force/Acceleration act over the next fixed step; Impulse/VelocityChange change the velocity at once.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: _force += force / m; break;
                case ForceMode.Acceleration: _force += force; break;
                case ForceMode.Impulse: velocity += force / m; break;
                default: velocity += force; break;
            }
        }

        // Inertia is taken as the mass.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: _torque += torque / m; break;
                case ForceMode.Acceleration: _torque += torque; break;
                case ForceMode.Impulse: angularVelocity += torque / m; break;
                default: angularVelocity += torque; break;
            }
        }

        /// <summary>
        /// Both moves write the transform at once. In Unity, MovePosition and MoveRotation take
        /// effect during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion q) { transform.rotation = q; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        // Sorted by distance.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // Colliders whose closest point lies within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (Collider c in s_colliders)
                if (Usable(c, layerMask, queryTriggerInteraction) && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    r.Add(c);
            return r.ToArray();
        }

        static bool Usable(Collider c, int mask, QueryTriggerInteraction q)
        {
            GameObject go = c._gameObject;
            // UseGlobal always counts as Collide here, so triggers are hit unless Ignore is
            // passed. Unity instead reads the global Physics.queriesHitTriggers setting, which
            // this stub does not have.
            return !c._destroyed && c.enabled && !go._isAsset && (mask & (1 << go.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && go.activeInHierarchy;
        }

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 dir = direction / len;
            foreach (Collider c in s_colliders)
            {
                if (!Usable(c, mask, q) || !c.Cast(origin, dir, out float dist, out Vector3 n) || dist > maxDistance) continue;
                hits.Add(new RaycastHit { _collider = c, point = origin + dir * dist, normal = n, distance = dist });
            }
            // RaycastAll returns the hits in this ascending-distance order. Unity makes no promise
            // about the order of RaycastAll results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // One fixed step for every non-kinematic body: gravity and forces, move and turn, then rest on
        // static colliders below (non-trigger, no Rigidbody of their own).
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in s_bodies.ToArray())
            {
                GameObject go = rb._gameObject;
                if (rb._destroyed || rb.isKinematic || go._isAsset || !go.activeInHierarchy) continue;
                Vector3 v = rb.velocity + rb._force * dt;
                if (rb.useGravity) v += gravity * dt;
                rb.angularVelocity += rb._torque * dt;
                rb._force = rb._torque = Vector3.zero;

                var own = new List<Collider>();
                var prevBottom = new List<float>();
                foreach (Collider c in s_colliders)
                    if (!c.isTrigger && Usable(c, AllLayers, QueryTriggerInteraction.Ignore) && c.attachedRigidbody == rb)
                    {
                        own.Add(c);
                        prevBottom.Add(c.bounds.min.y);
                    }

                Transform t = go._transform;
                t.position += v * dt;
                Vector3 w = rb.angularVelocity;
                if (!rb.freezeRotation && w.sqrMagnitude > 1e-12f)
                    t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;

                float push = 0f;
                for (int i = 0; i < own.Count; i++)
                {
                    Bounds b = own[i].bounds;
                    float bottom = b.min.y;
                    foreach (Collider s in s_colliders)
                    {
                        if (s.isTrigger || own.Contains(s) || !Usable(s, AllLayers, QueryTriggerInteraction.Ignore) || s.attachedRigidbody != null) continue;
                        Bounds sb = s.bounds;
                        float top = sb.max.y;
                        if (bottom >= top || b.min.x >= sb.max.x || b.max.x <= sb.min.x || b.min.z >= sb.max.z || b.max.z <= sb.min.z) continue;
                        // Only what lies below: the collider was on or above the top before this step, or its centre still is.
                        if (prevBottom[i] < top - 0.05f && b.center.y < top) continue;
                        push = Math.Max(push, top - bottom);
                    }
                }
                if (push > 0f)
                {
                    t.position += Vector3.up * push;
                    if (v.y < 0f) v.y = 0f;
                }
                rb.velocity = v;
            }
        }
    }
}

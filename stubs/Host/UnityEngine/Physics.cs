// Stand-in for Unity's physics: colliders as axis-aligned world boxes, scene queries, trigger messages, Rigidbody state, joints.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, sphere-sweep and overlap queries by testing the world bounds of every enabled,
    /// live collider that passes the layer mask and trigger filter. Rays use a slab test, and
    /// sphere sweeps find the point of least distance to the box and then bisect back to first
    /// contact. Step breaks joints whose break force or torque is zero or less. It then compares
    /// the trigger pairs touching now with the previous step's set to send enter, stay or exit.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool isTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rigidbody attachedRigidbody => go.GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        internal bool Queryable => m_Enabled && Live;

        // World AABB of a local box, through the transform's position, rotation and scale.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(center - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * MaxScale));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds
        {
            get
            {
                Vector3 axis = Vector3.zero;
                axis.y = Math.Max(0f, height * 0.5f - radius);
                float r = radius * MaxScale;
                var b = new Bounds(transform.TransformPoint(center + axis), Vector3.one * (2f * r));
                b.Encapsulate(new Bounds(transform.TransformPoint(center - axis), Vector3.one * (2f * r)));
                return b;
            }
        }
    }

    public class Rigidbody : Component
    {
        // No simulation: forces change velocity, nothing moves the body but its transform.
        public float mass = 1f;
        public bool useGravity = true, isKinematic;
        [NonSerialized] public Vector3 velocity, angularVelocity;
        static Vector3 Change(Vector3 f, ForceMode mode, float m) => mode switch
        {
            ForceMode.Force => f / m * Time.fixedDeltaTime,
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            ForceMode.Impulse => f / m,
            _ => f,
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Change(force, mode, mass); }
        /// <summary>
        /// Torque is divided by mass here, where Unity divides it by the body's inertia tensor, so
        /// angular changes match Unity only when that tensor is uniform and equal to the mass.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode, mass); }
    }

    public class Joint : Component
    {
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity;
    }
    public class HingeJoint : Joint
    {
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers = true;
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction queryTriggerInteraction) =>
            EngineLoop.components.ToArray().OfType<Collider>().Where(c => c.Queryable && ((1 << c.gameObject.layer) & mask) != 0
                && (!c.isTrigger || queryTriggerInteraction == QueryTriggerInteraction.Collide || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        // ---- rays ----
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        // ---- sphere sweeps: the single cast skips colliders the sphere starts in; All/NonAlloc report them at distance 0 ----
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => BoxMeets(center, halfExtents, orientation, c.bounds)).ToArray();

        static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (T t in found) { if (n >= results.Length) break; results[n++] = t; }
            return n;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction queryTriggerInteraction, bool reportInitialOverlap)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (Collider c in Candidates(mask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (radius <= 0f ? RayBox(origin, d, b, maxDistance, out RaycastHit h) : SweepBox(origin, d, radius, maxDistance, b, reportInitialOverlap, out h))
                {
                    h.collider = c;
                    hits.Add(h);
                }
            }
            return hits;
        }

        // Slab test; a ray that starts inside the box does not hit it (as in Unity).
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, float maxD, out RaycastHit hit)
        {
            hit = default;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            Vector3 mn = b.min, mx = b.max, n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; n = Vector3.zero; n[i] = d[i] > 0 ? -1f : 1f; }
                tFar = Math.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            if (tNear < 0f || tNear > maxD) return false;
            hit = new RaycastHit { point = o + d * tNear, normal = n, distance = tNear };
            return true;
        }

        // Exact sphere-vs-box sweep: the distance from the moving center to the box is convex along the ray.
        static bool SweepBox(Vector3 o, Vector3 d, float r, float maxD, Bounds b, bool reportInitial, out RaycastHit hit)
        {
            hit = default;
            float Dist(float t) => (float)Math.Sqrt(b.SqrDistance(o + d * t));
            if (Dist(0f) <= r)
            {
                if (!reportInitial) return false;
                hit = new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f };
                return true;
            }
            float lo = 0f, hi = Math.Min(maxD, Math.Max(0f, Vector3.Dot(b.center - o, d)) + b.extents.magnitude + r);
            for (int i = 0; i < 80; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist(m1) <= Dist(m2)) hi = m2; else lo = m1;
            }
            float tMin = (lo + hi) * 0.5f;
            if (Dist(tMin) > r) return false;
            lo = 0f; hi = tMin;
            for (int i = 0; i < 50; i++) { float m = (lo + hi) * 0.5f; if (Dist(m) > r) lo = m; else hi = m; }
            Vector3 c = o + d * hi, p = b.ClosestPoint(c);
            Vector3 n = (c - p).normalized;
            hit = new RaycastHit { point = p, normal = n == Vector3.zero ? -d : n, distance = hi };
            return true;
        }

        // Oriented box vs world AABB, separating axes of both boxes' faces.
        static bool BoxMeets(Vector3 center, Vector3 half, Quaternion rot, Bounds b)
        {
            var world = new Bounds(center, Vector3.zero);
            var local = new Bounds(Quaternion.Inverse(rot) * (b.min - center), Vector3.zero);
            Quaternion inv = Quaternion.Inverse(rot);
            for (int i = 0; i < 8; i++)
            {
                var s = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
                world.Encapsulate(center + rot * Vector3.Scale(half, s));
                local.Encapsulate(inv * (b.center + Vector3.Scale(b.extents, s) - center));
            }
            return world.Intersects(b) && local.Intersects(new Bounds(Vector3.zero, half * 2f));
        }

        // One physics step: joints set to break at zero force break; trigger enter/stay/exit between overlapping colliders.
        internal static void Step()
        {
            foreach (Joint j in EngineLoop.components.ToArray().OfType<Joint>())
                if (j.Live && (j.breakForce <= 0f || j.breakTorque <= 0f))
                {
                    EngineLoop.SendToObject(j.gameObject, "OnJointBreak", j.breakForce);
                    EngineLoop.DestroyNow(j);
                }

            Collider[] all = EngineLoop.components.ToArray().OfType<Collider>().Where(c => c.Queryable).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            if (all.Any(c => c.isTrigger))
                for (int i = 0; i < all.Length; i++)
                    for (int k = i + 1; k < all.Length; k++)
                    {
                        Collider a = all[i], b = all[k];
                        // Pairs of two solid colliders are skipped, and no OnCollisionEnter, Stay
                        // or Exit is ever sent, whereas Unity sends those messages for touching
                        // solid colliders when a non-kinematic Rigidbody is involved.
                        if (!a.isTrigger && !b.isTrigger) continue;
                        Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                        if ((ra == null && rb == null) || (ra != null && ReferenceEquals(ra, rb))) continue;
                        if (a.bounds.Intersects(b.bounds)) now.Add((a, b));
                    }
            foreach (var pair in now) Notify(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching) if (!now.Contains(pair) && pair.Item1 && pair.Item2) Notify(pair, "OnTriggerExit");
            touching = now;
        }

        static void Notify((Collider a, Collider b) p, string message)
        {
            Send(p.a, p.b, message);
            Send(p.b, p.a, message);
        }
        static void Send(Collider self, Collider other, string message)
        {
            if (!self) return;
            EngineLoop.SendToObject(self.gameObject, message, other);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, self.gameObject)) EngineLoop.SendToObject(rb.gameObject, message, other);
        }
    }
}

// Stand-in for UnityEngine's physics: sphere, box and capsule colliders by layer and trigger
// flag, answered by sphere tracing their distance fields (Raycast(All), SphereCastAll,
// OverlapSphere, Linecast, ClosestPoint), and Rigidbody velocity integrated on the fixed step
// with gravity and ground contact. Written for this project's host, not the engine's solver.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public struct ContactPoint { public Vector3 point, normal; }

    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        [NonSerialized] bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        /// <summary>Signed distance from p to the collider's surface in world space.</summary>
        internal abstract float Distance(Vector3 p);
        public abstract Vector3 ClosestPoint(Vector3 p);
        public abstract Bounds bounds { get; }
        internal override void OnAdded() => Physics.Colliders.Add(this);
        internal override void OnDestroyed() { Physics.Colliders.Remove(this); base.OnDestroyed(); }
        internal float Scale { get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        Vector3 World => transform.TransformPoint(center);
        internal override float Distance(Vector3 p) => (p - World).magnitude - radius * Scale;
        public override Vector3 ClosestPoint(Vector3 p) { Vector3 d = p - World; float r = radius * Scale; return d.magnitude <= r ? p : World + d.normalized * r; }
        public override Bounds bounds => new Bounds(World, Vector3.one * radius * Scale * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * Scale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Math.Max(0f, height * .5f - radius);
            a = transform.TransformPoint(center - axis * half); b = transform.TransformPoint(center + axis * half);
        }
        Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-9f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal override float Distance(Vector3 p) { Segment(out var a, out var b, out float r); return (p - OnSegment(p, a, b)).magnitude - r; }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r); Vector3 s = OnSegment(p, a, b), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out float r); var bb = new Bounds((a + b) * .5f, Vector3.zero); bb.Encapsulate(new Bounds(a, Vector3.one * 2 * r)); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb; } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
        Vector3 Half => Vector3.Scale(size, transform.lossyScale) * .5f;
        internal override float Distance(Vector3 p)
        {
            Vector3 q = Local(p), h = Half;
            Vector3 d = new Vector3(Math.Abs(q.x) - h.x, Math.Abs(q.y) - h.y, Math.Abs(q.z) - h.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Math.Min(Math.Max(d.x, Math.Max(d.y, d.z)), 0f);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 q = Local(p), h = Half;
            if (Math.Abs(q.x) <= h.x && Math.Abs(q.y) <= h.y && Math.Abs(q.z) <= h.z) return p;
            Vector3 c = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return transform.TransformPoint(center) + transform.rotation * c;
        }
        /// <summary>
        /// Unity's bounds enclose the rotated box on world axes, but this one ignores rotation, so
        /// the bounds of a turned box can miss its corners.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool useGravity = true, isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] internal bool grounded;
        /// <summary>
        /// Setting this moves the transform at once, whereas Unity moves a body's transform only
        /// after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        /// <summary>True after a fixed step that ended standing on a solid collider (stand-in only).</summary>
        public bool IsGrounded => grounded;
        internal override void OnAdded() => Physics.Bodies.Add(this);
        internal override void OnDestroyed() { Physics.Bodies.Remove(this); base.OnDestroyed(); }
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal static void Reset() { Colliders.Clear(); Bodies.Clear(); }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
            => Colliders.ToArray().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static Vector3 Normal(Collider c, Vector3 p)
        {
            const float e = 0.002f;
            Vector3 n = new Vector3(c.Distance(p + Vector3.right * e) - c.Distance(p - Vector3.right * e),
                c.Distance(p + Vector3.up * e) - c.Distance(p - Vector3.up * e), c.Distance(p + Vector3.forward * e) - c.Distance(p - Vector3.forward * e));
            return n.sqrMagnitude < 1e-12f ? Vector3.up : n.normalized;
        }

        /// <summary>Sphere tracing: the first point along the ray within radius of the collider.</summary>
        static bool Trace(Collider c, Vector3 origin, Vector3 dir, float max, float radius, out RaycastHit hit)
        {
            hit = default; float t = 0f;
            // With radius 0 this also reports a collider that the ray starts inside, at distance 0
            // and at the origin; Unity's raycasts skip a collider they start inside.
            if (c.Distance(origin) - radius <= 0f)
            {
                // As in Unity, a sphere that overlaps at the start reports distance 0 and the zero point.
                hit = new RaycastHit { collider = c, distance = 0f, point = radius > 0 ? Vector3.zero : origin, normal = -dir };
                return true;
            }
            for (int i = 0; i < 256 && t <= max; i++)
            {
                Vector3 p = origin + dir * t;
                float d = c.Distance(p) - radius;
                if (d < 0.001f)
                {
                    Vector3 n = Normal(c, p);
                    hit = new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0 ? c.ClosestPoint(p) : p };
                    return true;
                }
                t += Math.Max(d, 0.0005f);
            }
            return false;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q)) if (Trace(c, origin, dir, maxDistance, radius, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();

        /// <summary>One fixed step: gravity, velocity, and ground contact for every body.</summary>
        internal static void Simulate(float dt)
        {
            foreach (var body in Bodies.ToArray())
            {
                if (!body || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                // Only the ground below is sought, so the body moves to the new position straight
                // through walls and ceilings where Unity's solver would stop it, and
                // collisionDetectionMode is never read.
                Vector3 from = body.position, to = from + body.linearVelocity * dt;
                body.grounded = false;
                // The body's pivot is its feet: it stands on the highest solid surface below it.
                float reach = 0.6f + Math.Max(0f, from.y - to.y);
                int mask = ~0;
                var ground = Candidates(mask, QueryTriggerInteraction.Ignore).Where(c => !c.transform.IsChildOf(body.transform))
                    .Select(c => Trace(c, new Vector3(to.x, from.y + 0.5f, to.z), Vector3.down, reach + 0.05f, 0f, out var h) ? (RaycastHit?)h : null)
                    .Where(h => h.HasValue).Select(h => h.Value).OrderBy(h => h.distance).ToList();
                if (ground.Count > 0 && ground[0].point.y >= to.y - 0.05f && body.linearVelocity.y <= 0.01f)
                {
                    to.y = ground[0].point.y;
                    if (body.linearVelocity.y < 0) body.linearVelocity = new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z);
                    body.grounded = true;
                }
                body.position = to;
            }
        }
    }
}

// Stand-in for the Unity engine: plain physics. Sphere and axis-aligned box colliders, casts against them,
// a CharacterController that moves, stands on solid colliders and sends OnTriggerEnter; Rigidbody forces do nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        internal bool Active => !destroyed && enabled && gameObject.activeInHierarchy;
        internal abstract bool Overlaps(Vector3 point, float radius);
        /// <summary>Distance along a ray to this collider grown by <paramref name="radius"/>, or -1
        /// (also when the cast starts inside it: Unity's casts do not detect those).</summary>
        internal abstract float Cast(Vector3 origin, Vector3 dir, float radius, out Vector3 normal);
        internal abstract float Top { get; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// The centre uses only position plus center, and the radius is not scaled. Unity scales
        /// the radius by the transform's scale.
        /// </summary>
        Vector3 World => transform.position + center;
        internal override float Top => World.y + radius;
        internal override bool Overlaps(Vector3 p, float r) => Vector3.Distance(p, World) <= radius + r;
        internal override float Cast(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            normal = Vector3.up;
            var oc = o - World;
            float rr = radius + r, b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - rr * rr;
            if (c <= 0) return -1f;
            float disc = b * b - c;
            if (disc < 0 || b > 0) return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            normal = (o + d * t - World).normalized;
            return t;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        Vector3 Min => transform.position + center - size / 2f;
        Vector3 Max => transform.position + center + size / 2f;
        internal override float Top => Max.y;
        internal override bool Overlaps(Vector3 p, float r)
        {
            Vector3 min = Min, max = Max;
            var q = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            return Vector3.Distance(p, q) <= r;
        }
        internal override float Cast(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            // Growing the box by r on every axis gives it square corners. A sphere cast passing
            // near an edge or corner can therefore hit here where Unity's rounded sweep would
            // miss.
            Vector3 min = Min - Vector3.one * r, max = Max + Vector3.one * r;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            normal = Vector3.up;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return -1f;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tNear)
                {
                    tNear = t1;
                    var n = new float[3]; n[i] = sign;
                    normal = new Vector3(n[0], n[1], n[2]);
                }
                tFar = Math.Min(tFar, t2);
                if (tNear > tFar || tFar < 0) return -1f;
            }
            return tNear < 0 ? -1f : tNear;
        }
    }

    public class Rigidbody : Component
    {
        public void AddForce(Vector3 force, ForceMode mode) { }
        public void AddTorque(Vector3 torque, ForceMode mode) { }
    }

    public class CharacterController : Component
    {
        public Vector3 center;
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }
        readonly HashSet<Collider> inside = new HashSet<Collider>();

        /// <summary>Moves, lands on the top of solid colliders under it, and sends OnTriggerEnter for each trigger it enters.</summary>
        public void Move(Vector3 motion)
        {
            var before = transform.position;
            var pos = before + motion;
            isGrounded = false;
            float bottomOffset = center.y - height / 2f;
            foreach (var c in Physics.All().Where(c => !c.isTrigger && !Mine(c)))
            {
                float bottom = pos.y + bottomOffset;
                if (motion.y <= 0 && c.Overlaps(new Vector3(pos.x, bottom, pos.z), 0.001f) && before.y + bottomOffset >= c.Top - 0.01f)
                {
                    pos.y = c.Top - bottomOffset;
                    isGrounded = true;
                }
            }
            transform.position = pos;
            velocity = Time.deltaTime > 0 ? (pos - before) / Time.deltaTime : Vector3.zero;
            var mid = pos + center;
            foreach (var trigger in Physics.All().Where(c => c.isTrigger && !Mine(c)).ToList())
            {
                bool overlaps = trigger.Overlaps(mid, Math.Max(radius, height / 2f));
                // OnTriggerEnter goes only to this object's own behaviours, and no OnTriggerExit
                // is sent. Unity also calls OnTriggerEnter on the trigger's object and sends
                // OnTriggerExit when the controller leaves.
                if (overlaps && inside.Add(trigger))
                    foreach (var b in gameObject.GetComponents<MonoBehaviour>()) Engine.Send(b, "OnTriggerEnter", trigger);
                else if (!overlaps) inside.Remove(trigger);
            }
        }
        /// <summary>
        /// Every collider under the same root is skipped here. Unity's controller ignores only its
        /// own collider.
        /// </summary>
        bool Mine(Collider c) => c.transform.root == transform.root;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        internal static IEnumerable<Collider> All()
            => Engine.Objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => c.Active);

        static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return All().Where(c => ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => SphereCast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var c in Query(layerMask, queryTriggerInteraction))
            {
                float t = c.Cast(origin, dir, radius, out var normal);
                if (t < 0 || t > maxDistance || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = normal };
            }
            return hitInfo.collider != null;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            // Three spheres, at the two ends and the middle, stand in for the capsule. Anything
            // narrow that passes between them is missed, unlike Unity's swept capsule.
            foreach (var p in new[] { point1, (point1 + point2) / 2f, point2 })
                if (SphereCast(p, radius, direction, out var h, maxDistance, layerMask, queryTriggerInteraction)
                    && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Query(layerMask, queryTriggerInteraction).Any(c => c.Overlaps(position, radius));
    }
}

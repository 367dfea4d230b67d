// Stand-in for the Unity engine's physics (Physics, Collider, BoxCollider, CharacterController, RaycastHit,
// QueryTriggerInteraction, Bounds), which can't be had here. Every collider is an axis-aligned box (its
// transform's position and scale with its own size or radius); casts test rays against the live enabled
// colliders' boxes, a sphere cast against boxes grown by its radius. A cast that starts inside a box does not
// hit it (SphereCastAll reports it at distance 0).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every public cast and CharacterController.Move go through Cast, which yields its hits
    /// unsorted, so each caller orders them by distance itself; Move passes itself as skip so that
    /// it never hits its own box.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The box in the collider's own space: its centre and size.</summary>
        internal virtual (Vector3 center, Vector3 size) Local => (Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                var (c, s) = Local; var scale = transform.lossyScale;
                // The size follows only the scale, so a rotated collider keeps an unrotated box
                // here, unlike Unity, whose bounds grow to enclose the rotated shape.
                return new Bounds(transform.TransformPoint(c), Vector3.Scale(new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)), s));
            }
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) Local => (center, size);
    }

    /// <summary>A walking capsule (its box here). Move slides along the ground it finds below, stops at walls
    /// higher than stepOffset and climbs lower ones.</summary>
    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;
        /// <summary>
        /// Move never reads slopeLimit in this stub, unlike Unity, where it limits the slopes a
        /// controller can climb.
        /// </summary>
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        internal override (Vector3, Vector3) Local => (center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
        public void Move(Vector3 motion)
        {
            if (!enabled) return;
            var half = Mathf.Max(height, radius * 2f) * 0.5f; var p = transform.position;
            var flat = new Vector3(motion.x, 0, motion.z); var length = flat.magnitude;
            if (length > 0 && Physics.Cast(p + center + Vector3.down * (half - stepOffset), flat, 0, length + radius, ~0, QueryTriggerInteraction.Ignore, false, this).OrderBy(h => h.distance).FirstOrDefault() is var wall && wall.collider)
                flat = flat / length * Mathf.Max(0, wall.distance - radius - skinWidth);
            p += flat;
            var ground = motion.y > 0 ? default : Physics.Cast(p + center, Vector3.down, 0, half - motion.y + skinWidth, ~0, QueryTriggerInteraction.Ignore, false, this).OrderBy(h => h.distance).FirstOrDefault();
            isGrounded = ground.collider;
            transform.position = isGrounded ? new Vector3(p.x, ground.point.y + half - center.y, p.z) : p + Vector3.up * motion.y;
        }
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => SphereCast(origin, 0, direction, out hit, maxDistance, layerMask, query);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = Cast(origin, direction, radius, maxDistance, layerMask, query, false, null).OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider;
        }
        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, query, true, null).OrderBy(h => h.distance).ToArray();

        internal static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction query, bool starting, Collider skip)
        {
            direction = direction.normalized;
            if (direction == Vector3.zero) yield break;
            foreach (var c in Engine.Live<Collider>().ToList())
            {
                if (c == skip || !c.enabled || !c.gameObject.activeInHierarchy || (mask & 1 << c.gameObject.layer) == 0 || c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                var box = c.bounds; Vector3 min = box.min - Vector3.one * radius, max = box.max + Vector3.one * radius;
                float near = float.NegativeInfinity, far = float.PositiveInfinity; var miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Mathf.Abs(direction[i]) < 1e-8f) { miss = origin[i] < min[i] || origin[i] > max[i]; continue; }
                    float a = (min[i] - origin[i]) / direction[i], b = (max[i] - origin[i]) / direction[i];
                    near = Mathf.Max(near, Mathf.Min(a, b)); far = Mathf.Min(far, Mathf.Max(a, b));
                }
                if (miss || near > far || far < 0 || near > maxDistance) continue;
                // An overlapping start gets the cast's origin as its point here, unlike Unity,
                // which gives the zero vector.
                if (near < 0) { if (starting) yield return new RaycastHit { collider = c, point = origin, distance = 0 }; continue; }
                var at = origin + direction * near;
                yield return new RaycastHit { collider = c, distance = near, point = Vector3.Min(Vector3.Max(at, box.min), box.max) };
            }
        }
    }
}

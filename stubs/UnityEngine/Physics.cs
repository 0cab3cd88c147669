// Stand-in for Unity's physics API: colliders as world-space boxes, ray, sphere, capsule and line
// casts against the enabled colliders in the scene, and a CharacterController whose Move stops at
// what it runs into and reports it in collisionFlags.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query here tests axis-aligned world boxes, so colliders are their bounding boxes and
    /// casts sweep boxes, unlike Unity, which tests each collider's and each cast's true shape.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => WorldBounds();

        // The world box around a local box, rotation and scale included.
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal Bounds LocalBoxToWorld(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds WorldBounds() => LocalBoxToWorld(center, size);
    }

    // No mesh data here: its box is the object's own position.
    public class MeshCollider : Collider { }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float stepOffset = 0.3f;
        public CollisionFlags collisionFlags { get; private set; }

        internal override Bounds WorldBounds() => BoundsAt(transform.position);

        private Bounds BoundsAt(Vector3 position)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            return new Bounds(position + Vector3.Scale(center, s), new Vector3(r * 2f, Math.Max(height * Math.Abs(s.y), r * 2f), r * 2f));
        }

        // Touching counts as outside: the body is tested this much smaller than it is.
        private const float Skin = 0.01f;

        // Sideways movement stops at anything solid above the step height; vertical movement stops
        // at a floor or a ceiling.
        public CollisionFlags Move(Vector3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            Vector3 pos = transform.position;
            Collider[] solids = Physics.Colliders(~0, QueryTriggerInteraction.Ignore).Where(c => !c.transform.IsChildOf(transform)).ToArray();
            var flat = new Vector3(motion.x, 0f, motion.z);
            float dist = flat.magnitude;
            if (dist > 1e-6f)
            {
                Bounds body = BoundsAt(pos);
                Vector3 lo = body.min + new Vector3(Skin, stepOffset, Skin), hi = body.max - new Vector3(Skin, Skin, Skin);
                body = new Bounds((lo + hi) * 0.5f, hi - lo);
                Vector3 dir = flat / dist;
                float allowed = dist;
                foreach (Collider c in solids)
                    if (Physics.Sweep(body.center, body.extents, dir, dist, c.bounds, out float t, out _, out bool inside) && !inside && t <= allowed)
                    {
                        allowed = t;
                        flags |= CollisionFlags.Sides;
                    }
                // On a hit the body stops just short of the obstacle and keeps none of the rest of
                // the motion, unlike Unity's CharacterController, which slides along the surface
                // it meets.
                pos += dir * ((flags & CollisionFlags.Sides) != 0 ? Math.Max(0f, allowed - Skin) : dist);
            }
            if (Math.Abs(motion.y) > 1e-6f)
            {
                Bounds body = BoundsAt(pos);
                body.extents -= new Vector3(Skin, Skin, Skin);
                Vector3 dir = motion.y > 0 ? Vector3.up : Vector3.down;
                float allowed = Math.Abs(motion.y);
                bool stopped = false;
                foreach (Collider c in solids)
                    if (Physics.Sweep(body.center, body.extents, dir, allowed, c.bounds, out float t, out _, out bool inside) && !inside && t <= allowed)
                    {
                        allowed = t;
                        stopped = true;
                        flags |= motion.y > 0 ? CollisionFlags.Above : CollisionFlags.Below;
                    }
                pos += dir * (stopped ? Math.Max(0f, allowed - Skin) : allowed);
            }
            transform.position = pos;
            collisionFlags = flags;
            return flags;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers = true;

        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        // A box of half-size `extents` moved from `from` along `dir` (unit) for up to `maxDistance`:
        // where it first touches `target`, or whether it starts inside it.
        internal static bool Sweep(Vector3 from, Vector3 extents, Vector3 dir, float maxDistance, Bounds target, out float distance, out Vector3 normal, out bool startInside)
        {
            distance = 0f;
            normal = Vector3.zero;
            startInside = false;
            Vector3 lo = target.min - extents, hi = target.max + extents;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? from.x : i == 1 ? from.y : from.z;
                float d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                float a = i == 0 ? lo.x : i == 1 ? lo.y : lo.z;
                float b = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < a || o > b) return false;
                    continue;
                }
                float t0 = (a - o) / d, t1 = (b - o) / d;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                exit = Math.Min(exit, t1);
            }
            if (enter > exit || exit < 0f) return false;
            if (enter <= 0f) { startInside = true; return true; }
            if (enter > maxDistance) return false;
            distance = enter;
            float s = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
            normal = axis == 0 ? new Vector3(-Math.Sign(s), 0, 0) : axis == 1 ? new Vector3(0, -Math.Sign(s), 0) : new Vector3(0, 0, -Math.Sign(s));
            return true;
        }

        private static RaycastHit[] Cast(Vector3 center, Vector3 extents, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, query).ToArray())
            {
                Bounds b = c.bounds;
                if (!Sweep(center, extents, dir, maxDistance, b, out float t, out Vector3 n, out bool inside)) continue;
                // Casts report a shape that starts inside a collider at distance 0 with a zero point.
                hits.Add(inside
                    ? new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir }
                    : new RaycastHit { collider = c, distance = t, point = b.ClosestPoint(center + dir * t), normal = n });
            }
            return hits.ToArray();
        }

        private static bool Nearest(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Length == 0) return false;
            hitInfo = hits.OrderBy(h => h.distance).First();
            return true;
        }

        /// <summary>
        /// A ray that starts inside a collider reports it here at distance 0, unlike Unity, where
        /// Raycast does not detect a collider that contains its origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The sphere is swept as a cube with half-size radius, so corners hit earlier than in
        /// Unity, which sweeps a true sphere.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, new Vector3(radius, radius, radius), direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The capsule is swept as the box around its two end spheres, unlike Unity, which sweeps
        /// the rounded capsule shape.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new Vector3(radius, radius, radius);
            var box = new Bounds((point1 + point2) * 0.5f, Vector3.zero);
            box.Encapsulate(point1 - r); box.Encapsulate(point1 + r);
            box.Encapsulate(point2 - r); box.Encapsulate(point2 + r);
            return Cast(box.center, box.extents, direction, maxDistance, layerMask, queryTriggerInteraction);
        }
    }
}

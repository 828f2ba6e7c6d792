// Stand-in for UnityEngine's physics: colliders, rigidbodies and ray casts against oriented boxes.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal abstract Bounds LocalBox { get; }
        public Bounds bounds => LocalBox.Transformed(transform.localToWorldMatrix);

        // Slab test in the collider's own space; a ray starting inside the box does not hit it.
        internal bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Bounds box = LocalBox;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = box.min[i], hi = box.max[i];
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) exit = t2;
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            Vector3 n = Vector3.zero;
            float sign = d[axis] > 0f ? -1f : 1f;
            if (axis == 0) n.x = sign; else if (axis == 1) n.y = sign; else n.z = sign;
            hit = new RaycastHit
            {
                point = origin + direction * enter,
                normal = toLocal.MultiplyTransposed(n).normalized,
                distance = enter,
                collider = this
            };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Rays are tested against the mesh's bounding box. Unity tests them against the mesh's
        /// triangles, or its convex hull.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh == null ? new Bounds() : sharedMesh.bounds;
    }

    /// <summary>
    /// These fields are only stored, and nothing in this stub moves a body. Unity simulates gravity
    /// and velocity for non-kinematic rigidbodies.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(origin, direction.normalized, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, (end - start).normalized, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Engine.objects.OfType<Collider>().ToArray())
            {
                if (c.destroyed || !c.enabled || !c.gameObject.activeInHierarchy || c.gameObject.IsAsset) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
                if (c.Intersect(origin, direction, found ? hitInfo.distance : maxDistance, out RaycastHit hit))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }
    }
}

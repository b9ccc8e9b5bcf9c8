// Stand-in for UnityEngine's colliders: boxes placed by their transform, which the Physics queries intersect.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each collider registers itself when constructed, and the queries read that list. A plain
    /// Collider counts as a unit cube at its object's origin, and Raycast tests only that box,
    /// unlike Unity's per-shape collision.
    /// </summary>
    public class Collider : Component
    {
        static readonly List<Collider> s_All = new List<Collider>();

        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private LayerMask m_IncludeLayers;
        [SerializeField] private LayerMask m_ExcludeLayers;

        public Collider() { s_All.Add(this); }

        /// <summary>Enabled colliders of active objects in the scene.</summary>
        internal static List<Collider> Active
        {
            get
            {
                s_All.RemoveAll(c => c == null);
                return s_All.FindAll(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy);
            }
        }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public LayerMask includeLayers { get => m_IncludeLayers; set => m_IncludeLayers = value; }
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }

        /// <summary>The shape's box in the object's local space.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => BoundsUtility.ToWorld(transform, LocalBounds);

        /// <summary>Intersects the ray with the shape (in local space, so rotation and scale apply); a ray starting inside misses, as in Unity.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 localOrigin = transform.InverseTransformPoint(ray.origin);
            Vector3 localDir = transform.InverseTransformPoint(ray.origin + ray.direction) - localOrigin;
            Bounds box = LocalBounds;
            if (box.Contains(localOrigin)) return false;
            float tMin = 0f, tMax = float.PositiveInfinity;
            int axisHit = -1; float sign = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = localOrigin[axis], d = localDir[axis], min = box.min[axis], max = box.max[axis];
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axisHit = axis; sign = s; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axisHit < 0 || tMin > maxDistance) return false;
            var localNormal = Vector3.zero;
            localNormal[axisHit] = sign;
            hitInfo = new RaycastHit
            {
                point = ray.GetPoint(tMin),
                normal = transform.TransformDirection(localNormal).normalized,
                distance = tMin,
                collider = this
            };
            return true;
        }
    }

    /// <summary>
    /// Unlike Unity's BoxCollider, which offers public center and size properties, this stub keeps
    /// them private, so only serialized data sets them.
    /// </summary>
    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(m_Center, m_Size);
    }
}

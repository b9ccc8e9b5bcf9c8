// Stand-in for UnityEngine's colliders: shapes placed by their transform, which the Physics queries intersect.
using System.Collections.Generic;

namespace UnityEngine
{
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
        public virtual Bounds bounds => BoundsUtility.ToWorld(transform, LocalBounds);

        /// <summary>Intersects the ray with the shape (in local space, so rotation and scale apply); a ray starting inside misses, as in Unity.</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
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

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds => new Bounds(m_Center, m_Size);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }

        internal override Bounds LocalBounds => new Bounds(m_Center, Vector3.one * (m_Radius * 2f));
        public override Bounds bounds => new Bounds(transform.TransformPoint(m_Center), Vector3.one * (WorldRadius * 2f));

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 c = transform.TransformPoint(m_Center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            Vector3 p = ray.GetPoint(t);
            hitInfo = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
            return true;
        }
    }

    /// <summary>Treated as its box (radius across, height along the axis).</summary>
    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * (m_Radius * 2f);
                size[m_Direction] = Mathf.Max(m_Height, m_Radius * 2f);
                return new Bounds(m_Center, size);
            }
        }
    }

    /// <summary>Treated as the box of its mesh (or, without one, of the object's renderer).</summary>
    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Convex;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }

        internal override Bounds LocalBounds
        {
            get
            {
                if (m_Mesh != null && m_Mesh.vertexCount > 0) return m_Mesh.bounds;
                if (TryGetComponent(out Renderer renderer)) return renderer.localBounds;
                return base.LocalBounds;
            }
        }
    }
}

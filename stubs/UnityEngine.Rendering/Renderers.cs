// Stand-in for UnityEngine's renderers and meshes: holders of the values set on them; bounds come from the transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        [SerializeField] private Vector3[] m_Vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value ?? new Vector3[0];
        }

        public int vertexCount => m_Vertices.Length;

        public Bounds bounds
        {
            get
            {
                if (m_Vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(m_Vertices[0], Vector3.zero);
                foreach (var v in m_Vertices) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private List<Material> m_Materials = new List<Material>();
        [SerializeField] private Bounds m_LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        [System.NonSerialized] private bool materialsInstanced;
        [System.NonSerialized] private MaterialPropertyBlock propertyBlock;

        /// <summary>The mesh-space box: the mesh's bounds if the object has one, else the serialized local bounds.</summary>
        public virtual Bounds localBounds
        {
            get
            {
                // Every renderer type, line and particle renderers included, takes its box from a
                // mesh filter or from the stored bounds (a unit cube unless set); Unity sizes line
                // and particle renderers from their points and particles.
                if (TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null && filter.sharedMesh.vertexCount > 0)
                    return filter.sharedMesh.bounds;
                return m_LocalBounds;
            }
            set => m_LocalBounds = value;
        }

        /// <summary>The world-space box around the local bounds placed by the transform.</summary>
        public Bounds bounds => BoundsUtility.ToWorld(transform, localBounds);

        public Material sharedMaterial
        {
            get => m_Materials.Count > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Count == 0) m_Materials.Add(value); else m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => m_Materials.ToArray();
            set => m_Materials = new List<Material>(value);
        }

        /// <summary>This renderer's own copies of its materials (made on first access, as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                if (!materialsInstanced)
                {
                    if (m_Materials.Count == 0) m_Materials.Add(null);
                    for (int i = 0; i < m_Materials.Count; i++)
                        m_Materials[i] = m_Materials[i] != null ? new Material(m_Materials[i]) : new Material();
                    materialsInstanced = true;
                }
                return m_Materials.ToArray();
            }
            set { m_Materials = new List<Material>(value); materialsInstanced = true; }
        }

        public Material material
        {
            get => materials[0];
            set { sharedMaterial = value; materialsInstanced = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties == null ? null : new MaterialPropertyBlock(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (propertyBlock != null) dest.CopyFrom(propertyBlock);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Transform m_RootBone;
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> m_Positions = new List<Vector3>();
        [SerializeField] private AnimationCurve m_WidthCurve;
        [SerializeField] private float m_WidthMultiplier = 1f;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
                if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode;
        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    }

    internal static class BoundsUtility
    {
        /// <summary>The axis-aligned world box around the 8 corners of a local box.</summary>
        public static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Visual-only components the game names as types; they hold nothing the game reads.</summary>
    public class ReflectionProbe : Behaviour { }
    public class LODGroup : Component { }
    public class ParticleSystemForceField : Behaviour { }
}

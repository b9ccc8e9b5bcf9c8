// Stand-in for UnityEngine's physics queries: rays are cast against the active colliders of the scene
// (boxes and character controllers), with layer masks and max distance.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Queries test each active collider's box directly, filtered by layer and trigger setting,
    /// nearest first; with no physics scene, moved transforms count at once.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Unlike Unity's LayerMask, this stub has no value, GetMask or NameToLayer; it only converts
    /// to and from int.
    /// </summary>
    [System.Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Bits;

        public static implicit operator int(LayerMask mask) => mask.m_Bits;
        public static implicit operator LayerMask(int bits) => new LayerMask { m_Bits = bits };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitTriggers { get; set; } = true;

        static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        /// <summary>All hits of the ray within maxDistance, nearest first.</summary>
        internal static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q, System.Predicate<Collider> skip = null)
        {
            var hits = new List<RaycastHit>();
            foreach (var collider in Collider.Active)
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !HitsTriggers(q)) continue;
                if (skip != null && skip(collider)) continue;
                if (collider.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(new Ray(start, delta), out hitInfo, delta.magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>Transforms are read live by the queries: nothing to sync.</summary>
        public static void SyncTransforms() { }
    }
}

using UnityEngine;

namespace EVROLIN.WorldMap
{
    /// <summary>Puts the colliders of a dressing or a POI on the line-of-sight occluder layer once it is placed in its sector.</summary>
    public class LosOccluderGenerator : MonoBehaviour
    {
        /// <summary>
        /// Inactive children are included, so colliders switched on later are already on the
        /// occluder layer.
        /// </summary>
        public void Setup(WorldMapComponent worldMap, Sector sector)
        {
            foreach (var collider in GetComponentsInChildren<Collider>(true))
                collider.gameObject.layer = GlobalSettings.Settings.losOccluderLayer;
        }
    }
}

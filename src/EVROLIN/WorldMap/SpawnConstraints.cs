/*
 * Decides whether a candidate object may be placed on a tile. A candidate carrying this component
 * is checked against its water, land and optional height rules. Any other candidate is allowed
 * only on a totally empty height-map cell.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class SpawnConstraints : MonoBehaviour
    {
        [SerializeField]
        private bool spawnOnWater = false;
        [SerializeField]
        private bool spawnOnLand = true;

        [SerializeField]
        private bool heightConstraints = false;
        [SerializeField]
        private float minHeight = -1.0f;
        [SerializeField]
        private float maxHeight = -1.0f;

        public static bool CanSpawn(TileHolder tile, GameObject candidate)
        {
            if (candidate.TryGetComponent<SpawnConstraints>(out var constraints))
            {
                return constraints.CanSpawn(tile);
            }

            return tile.heightMapCell.IsTotallyEmpty;
        }

        private bool CanSpawn(TileHolder tile)
        {
            var cell = tile.heightMapCell;

            // Flooded cells need spawnOnWater and dry cells need spawnOnLand, so clearing both
            // flags rejects every tile.
            if (cell.IsFlooded && !spawnOnWater)
            {
                return false;
            }

            if (!cell.IsFlooded && !spawnOnLand)
            {
                return false;
            }

            if (heightConstraints)
            {
                // A negative bound switches off that side of the check. For example, with min 2,
                // max -1 and a height of 5, the cell passes.
                if (minHeight >= 0.0f && cell.height < minHeight)
                {
                    return false;
                }

                if (maxHeight >= 0.0f && cell.height > maxHeight)
                {
                    return false;
                }
            }

            return true;
        }
    }
}

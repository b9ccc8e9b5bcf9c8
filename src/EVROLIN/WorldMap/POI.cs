/*
 * Describes a multi-tile point of interest as a pattern of grid offsets and decides where and how
 * it can be placed on the world map. In the editor, OnValidate marks the pattern tiles under
 * interaction anchors as needing to be reachable. FindValidRandomRotation rotates the pattern with
 * GetRotateTilesPattern and tests each rotation against sector bounds, landmarks, water and
 * height, then flood-fills for reachability. ComputePoiGaoPosition and ComputePoiGaoRotation then
 * apply the chosen rotation to each child object's offset and orientation.
 */
using System;
using System.Collections.Generic;
using Helpers;
using EVROLIN.GPE;
using UnityEngine;
using UnityEngine.Serialization;

namespace EVROLIN.WorldMap
{
    [RequireComponent(typeof(PoolablePrefab))]
    public class POI : MonoBehaviour
    {
        /// <summary>
        /// One tile of the footprint: x and z are integer grid offsets from the POI origin, y is a
        /// height in world units, and the flags feed the placement and reachability checks.
        /// </summary>
        [Serializable]
        public class TilePattern
        {
            public int x;
            public int z;
            public float y;
            public bool walkable;
            public float navigationCellOffset; // How to position pathfinding cell relatively
            public bool mustBeReachable; // For this tile to be valid, this tile shloud have something neighbour accessible

            /// <summary>
            /// Grid offsets are scaled by tileSize while y is used as is; x 2, z -1 with tileSize 2
            /// gives (4, y, -2).
            /// </summary>
            public Vector3 GetAsVector3(float tileSize)
            {
                return new Vector3()
                {
                    x = x * tileSize,
                    y = y,
                    z = z * tileSize
                };
            }

            /// <summary>
            /// A null on the left is handled here; a null on the right reaches Equals, which
            /// returns false.
            /// </summary>
            public static bool operator ==(TilePattern p1, TilePattern p2)
            {
                if (ReferenceEquals(p1, null))
                {
                    return ReferenceEquals(p2, null);
                }

                return p1.Equals(p2);
            }

            public static bool operator !=(TilePattern p1, TilePattern p2)
            {
                return !(p1 == p2);
            }

            /// <summary>
            /// Equality and the XOR hash use only x, y and z, so tiles that differ only in their
            /// walkable or reachability flags count as equal; y is compared exactly as a float.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || obj.GetType() != GetType())
                {
                    return false;
                }

                TilePattern p2 = (TilePattern)obj;
                return (x == p2.x) && (y == p2.y) && (z == p2.z);
            }

            public override int GetHashCode()
            {
                return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
            }

            /// <summary>
            /// All fields are value types, so the member-wise copy is fully independent of the
            /// original.
            /// </summary>
            public TilePattern Clone()
            {
                return (TilePattern)this.MemberwiseClone();
            }
        }

        public enum POIRotation { Rotate0, Rotate90, Rotate180, Rotate270 }

        // List of coordinates (x,z) of the tiles required to place the POI
        [SerializeField] private List<TilePattern> tilesPattern = new List<TilePattern>();
        public List<TilePattern> TilesPattern
        {
            get { return tilesPattern; }
        }

        // A POI is suppose to be placed on regular grid with fixed size tiles
        [SerializeField] private float tileSize = 2.0f;
        public float TileSize
        {
            get { return tileSize; }
        }

        public int TilesCount
        {
            get { return tilesPattern.Count; }
        }

        [SerializeField] private float relativeWaterLevel;
        public float RelativeWaterLevel
        {
            get { return relativeWaterLevel; }
        }

        /// <summary>
        /// This serialized value is exposed for callers; FindValidRandomRotation uses its own
        /// borderOffset argument instead.
        /// </summary>
        [SerializeField] private int borderOffset;
        public int BorderOffset
        {
            get { return borderOffset; }
        }

        /// <summary>
        /// Set by UpdateMustBeReachable when the prefab has at least one InteractionAnchor; it
        /// switches on the tracking of blocked and interactable tiles in FindValidRandomRotation.
        /// </summary>
        [SerializeField] private bool hasInteractionAnchor;

        /// <summary>
        /// Clears every mustBeReachable flag. Each InteractionAnchor is then mapped to the tile
        /// under it by taking its position in POI local space, dividing by tileSize and rounding:
        /// local (3.1, 0, -1.8) with tileSize 2 gives tile (2, -1). Anchors that land outside the
        /// pattern mark no tile.
        /// </summary>
        private void UpdateMustBeReachable()
        {
            foreach (TilePattern tile in tilesPattern)
            {
                tile.mustBeReachable = false;
            }

            InteractionAnchor[] anchors = GetComponentsInChildren<InteractionAnchor>();
            foreach (InteractionAnchor anchor in anchors)
            {
                Vector3 relativeAnchorPosition = transform.InverseTransformPoint(anchor.transform.position);
                Vector2Int anchorPosition =
                    new Vector2Int(
                        Mathf.RoundToInt(relativeAnchorPosition.x / tileSize),
                        Mathf.RoundToInt(relativeAnchorPosition.z / tileSize));
                TilePattern tilePattern = tilesPattern.Find(p => p.x == anchorPosition.x && p.z == anchorPosition.y);
                if (tilePattern != null)
                {
                    tilePattern.mustBeReachable = true;
                }

                hasInteractionAnchor = true;
            }
        }

        /// <summary>
        /// Unity calls this in the editor when the prefab is loaded or edited, which keeps the
        /// serialized reachability flags in step with the anchors.
        /// </summary>
        private void OnValidate()
        {
            UpdateMustBeReachable();
        }

        /// <summary>
        /// Starts from the centre of the POI's origin cell, using x * tileSize + tileSize / 2
        /// (likewise for z) and the cell height as y. It then adds the child's offset from the POI
        /// root, turned by the landmark rotation. Rotate90 maps (x, y, z) to (z, y, -x), so an
        /// offset of (1, 0, 0) becomes (0, 0, -1); this matches Quaternion.Euler(0, 90, 0) and the
        /// tile mapping in GetRotateTilesPattern. Rotate0 leaves the offset unchanged.
        /// </summary>
        public Vector3 ComputePoiGaoPosition(HeightMap.Cell poiCell, GameObject gao)
        {
            Vector3 position = new Vector3(
                poiCell.xCoordinate * tileSize + (tileSize / 2.0f),
                poiCell.height,
                poiCell.zCoordinate * tileSize + (tileSize / 2.0f));

            Vector3 relativePosition = gao.transform.position - transform.position;
            switch (poiCell.landmark.rotation)
            {
                case POIRotation.Rotate270:
                    relativePosition = new Vector3(-relativePosition.z, relativePosition.y, relativePosition.x);
                    break;
                case POIRotation.Rotate180:
                    relativePosition = new Vector3(-relativePosition.x, relativePosition.y, -relativePosition.z);
                    break;
                case POIRotation.Rotate90:
                    relativePosition = new Vector3(relativePosition.z, relativePosition.y, -relativePosition.x);
                    break;
            }

            return position + relativePosition;
        }

        /// <summary>
        /// Applies the landmark's yaw in world space on top of the child's current world rotation,
        /// using the same angles as the position offset in ComputePoiGaoPosition.
        /// </summary>
        public Quaternion ComputePoiGaoRotation(HeightMap.Cell poiCell, GameObject gao)
        {
            Quaternion rotationOffset = Quaternion.identity;

            switch (poiCell.landmark.rotation)
            {
                case POIRotation.Rotate0:
                    rotationOffset = Quaternion.Euler(0f, 0f, 0f);
                    break;
                case POIRotation.Rotate90:
                    rotationOffset = Quaternion.Euler(0f, 90f, 0f);
                    break;
                case POIRotation.Rotate180:
                    rotationOffset = Quaternion.Euler(0f, 180f, 0f);
                    break;
                case POIRotation.Rotate270:
                    rotationOffset = Quaternion.Euler(0f, 270f, 0f);
                    break;
            }

            return rotationOffset * gao.transform.rotation;
        }

        // Returns a copy of the tile pattern rotated
        public List<TilePattern> GetRotateTilesPattern(POIRotation rotation)
        {
            // Clones each tile so that y and the flags carry over and the stored pattern is left
            // unchanged, then turns x and z. Tile (2, 1) becomes (1, -2) for Rotate90, (-2, -1)
            // for Rotate180 and (-1, 2) for Rotate270.
            List<TilePattern> tilePatterns = new List<TilePattern>(tilesPattern.Count);
            for (int i = 0; i < tilesPattern.Count; ++i)
            {
                TilePattern t = tilesPattern[i].Clone();
                if (rotation == POIRotation.Rotate0)
                {
                    t.x = (tilesPattern[i].x);
                    t.z = (tilesPattern[i].z);
                }
                else if (rotation == POIRotation.Rotate90)
                {
                    t.x = (tilesPattern[i].z);
                    t.z = (-tilesPattern[i].x);
                }
                else if (rotation == POIRotation.Rotate180)
                {
                    t.x = (-tilesPattern[i].x);
                    t.z = (-tilesPattern[i].z);
                }
                else if (rotation == POIRotation.Rotate270)
                {
                    t.x = (-tilesPattern[i].z);
                    t.z = (tilesPattern[i].x);
                }
                tilePatterns.Add(t);
            }
            return tilePatterns;
        }

        /// <summary>
        /// Looks up the unrotated pattern only; returns false when the list is null or no tile
        /// matches.
        /// </summary>
        public bool HasTilePattern(int x, int z)
        {
            return tilesPattern != null && tilesPattern.Exists(pattern => pattern.x == x && pattern.z == z);
        }

        // Tells if it's possible to spawn the POI in the sector at the tile position coordinates
        // Returns the valid rotation
        // tilePosition spawned as of the bottom left tiles of the poi
        public POIRotation? FindValidRandomRotation(
            WorldMapComponent worldMap,
            Sector sector,
            TypedCoordinates<TileCoordinates> tileCoordinates,
            int borderOffset,
            System.Random randomGenerator)
        {
            // Tries the four rotations in turn, starting from a random one and wrapping with
            // modulo 4, and returns the first that fits. tileCoordinates is the world tile that
            // pattern offset (0, 0) lands on.
            int rotationCount = Enum.GetValues(typeof(POIRotation)).Length;
            HeightMap.Cell origin = worldMap.GetHeightMapCell(tileCoordinates);
            int startRotationIndex = randomGenerator.Next(0, rotationCount);
            HeightMap.CellConnectedPredicate ccPredicate = null;
            HashSet<TypedCoordinates<TileCoordinates>> blockedTiles = null;

            List<TypedCoordinates<TileCoordinates>> interactableTiles = null;

            // Counts the free cells in the sector once; every rotation reuses this count as its
            // reachability target. The count is only needed when the prefab has interaction
            // anchors.
            int interactableTilesCount = 0;
            if (hasInteractionAnchor)
            {
                foreach (HeightMap.Cell cell in worldMap.HeightMap.CellsInSector(sector))
                {
                    if (!cell.takenByLandmark)
                    {
                        interactableTilesCount++;
                    }
                }
            }

            for (int i = 0; i < rotationCount; ++i)
            {
                bool clearTiles = true;
                TilePattern firstTile = null;
                POIRotation rot = (POIRotation)((startRotationIndex + i) % 4);
                // Drops the previous rotation's results. The predicate built later reads
                // blockedTiles through the captured variable, so it always sees the current
                // rotation's set.
                blockedTiles?.Clear();
                interactableTiles?.Clear();

                var rotatedPattern = GetRotateTilesPattern(rot);
                foreach (TilePattern pattern in rotatedPattern)
                {
                    TypedCoordinates<TileCoordinates> tileCoords = new TypedCoordinates<TileCoordinates>(
                        tileCoordinates.x + pattern.x,
                        tileCoordinates.z + pattern.z);
                    if (!worldMap.IsInsideSector(sector, tileCoords, borderOffset))
                    {
                        clearTiles = false;
                    }
                    else
                    {
                        HeightMap.Cell cell = worldMap.GetHeightMapCell(tileCoords);
                        // Gives the expected water depth over this tile in whole units.
                        // RelativeWaterLevel 2 and pattern y 1 give 1, so the cell's own depth
                        // (waterLevel - height, rounded) must also be 1. A pattern tile at or
                        // above the water level instead requires a cell that is not flooded.
                        var waterLevelAbovePattern = Mathf.RoundToInt(Mathf.Max(0.0f, RelativeWaterLevel - pattern.y));
                        int waterLevel = Mathf.RoundToInt(cell.waterLevel - cell.height);

                        if (cell.takenByLandmark)
                        {
                            clearTiles = false;
                        }
                        else
                        {
                            if (waterLevelAbovePattern == 0 && cell.IsFlooded)
                            {
                                clearTiles = false;
                            }
                            else if (waterLevelAbovePattern > 0 && waterLevel != waterLevelAbovePattern)
                            {
                                clearTiles = false;
                            }
                            else if (firstTile != null)
                            {
                                // The height check skips the first pattern tile. For each later
                                // tile, it compares the cell's rise above the origin cell with the
                                // pattern's rise above the first tile, exactly as floats.
                                float heightDelta = cell.height - origin.height;
                                float patternDelta = pattern.y - firstTile.y;
                                if (heightDelta != patternDelta)
                                {
                                    clearTiles = false;
                                }
                            }
                        }
                    }

                    // Any failure stops the scan of this rotation. With anchors, passing walkable
                    // tiles marked mustBeReachable become flood-fill seeds, and non-walkable tiles
                    // become blocked cells.
                    if (!clearTiles)
                    {
                        break;
                    }
                    else if (hasInteractionAnchor)
                    {
                        if (pattern.walkable)
                        {
                            if (pattern.mustBeReachable)
                            {
                                if (interactableTiles == null)
                                {
                                    interactableTiles = new List<TypedCoordinates<TileCoordinates>>();
                                }

                                interactableTiles.Add(tileCoords);
                            }
                        }
                        else
                        {
                            if (blockedTiles == null)
                            {
                                blockedTiles = new HashSet<TypedCoordinates<TileCoordinates>>();
                            }

                            blockedTiles.Add(tileCoords);
                        }
                    }

                    // firstTile is set after the checks, so the first tile never compares its
                    // height against itself.
                    if (firstTile == null)
                    {
                        firstTile = pattern;
                    }
                }

                if (clearTiles)
                {
                    // Without anchors, or with no tile that must be reachable, the rotation is
                    // accepted as soon as every tile passes.
                    if (interactableTiles != null)
                    {
                        bool isCompliant = true;
                        foreach (TypedCoordinates<TileCoordinates> tile in interactableTiles)
                        {
                            // Built once and reused: a step is allowed only within the same
                            // sector, with a height change under 2, and not onto a non-walkable
                            // tile of the current footprint.
                            ccPredicate = ccPredicate ?? ((currentCell, destinationCell) =>
                            {
                                TypedCoordinates<TileCoordinates> destinationCoordinates =
                                    new TypedCoordinates<TileCoordinates>(
                                        destinationCell.xCoordinate,
                                        destinationCell.zCoordinate);
                                Sector destinationSector = worldMap.GetSector(destinationCoordinates);
                                if (sector != destinationSector)
                                {
                                    return false;
                                }

                                if (Mathf.Abs(currentCell.height - destinationCell.height) >= 2.0f)
                                {
                                    return false;
                                }

                                if (blockedTiles?.Contains(destinationCoordinates) ?? false)
                                {
                                    return false;
                                }

                                return true;
                            });

                            // Each seed must reach at least the free cells minus the pattern size.
                            // With 100 free cells and a 6-tile pattern, a fill of fewer than 94
                            // cells rejects the rotation.
                            var reachableCells = worldMap.HeightMap.FloodFill(tile, ccPredicate);
                            if (reachableCells.Count < (interactableTilesCount - tilesPattern.Count))
                            {
                                isCompliant = false;
                                break;
                            }
                        }

                        if (isCompliant)
                        {
                            return rot;
                        }
                    }
                    else
                    {
                        return rot;
                    }
                }
            }

            // Null means no rotation fits at this position.
            return null;
        }
    }
}

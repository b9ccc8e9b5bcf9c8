/*
 * Handles a pooled landmark prefab that caches its landmark types and child components in the
 * editor. It then uses per-type spawn chances to decide whether, and where, to place itself in a
 * sector of the world height map. ComputeChancesOfSpawn merges the chances of all its types: any
 * blocking type blocks the whole landmark, otherwise the highest chance wins and the tier masks
 * are intersected. TryPlaceLandmark uses that merged result to visit tiles around a random start
 * until one accepts the POI, and it marks the covered cells as taken. FindClosestLandmarksOfType
 * runs the same grid visit around a tile to collect content references of landmarks already
 * placed. LandmarkChancesOfSpawn is the result record passed between LandmarkType and these steps.
 */
using Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class Landmark : MonoBehaviour
    {
        /// <summary>
        /// Filled only by OnValidate, one entry per LandmarksTypeContainer child.
        /// ComputeChancesOfSpawn indexes the chances dictionary with every entry, so each type must
        /// be a key there or the indexer throws.
        /// </summary>
        [SerializeField] List<LandmarkType> landmarkTypes = new List<LandmarkType>();
        [SerializeField] List<LandmarksTypeContainer> landmarksTypeContainters = new List<LandmarksTypeContainer>();
        [SerializeField] List<ContentDispatchTarget> contentDispatchTargets = new List<ContentDispatchTarget>();
        [SerializeField] List<GameUI.InventoryMapPoiContainer> inventoryMapPoiContainers = new List<GameUI.InventoryMapPoiContainer>();
        /// <summary>
        /// Re-activated when the instance goes back to the pool, so a reused instance has every
        /// flammable child active again.
        /// </summary>
        [SerializeField] List<FlammableComponentBase> flammableComponents = new List<FlammableComponentBase>();
        public List<LandmarkType> LandmarkTypes { get => landmarkTypes; }
        public List<GameUI.InventoryMapPoiContainer> InventoryMapPoiContainers { get => inventoryMapPoiContainers; }
        public List<ContentDispatchTarget> ContentDispatchTargets { get => contentDispatchTargets; }
        public List<LandmarksTypeContainer> LandmarksTypeContainers { get => landmarksTypeContainters; }
        /// <summary>
        /// When set, TryPlaceLandmark logs each attempt, each success and each failure.
        /// </summary>
        public bool debugSpawning;

        public bool HasLandmarkType(LandmarkType landmarkType)
        {
            return landmarkTypes.Contains(landmarkType);
        }

        /// <summary>
        /// Hooks the pool return event; without a PoolablePrefab the flammable children are never
        /// re-activated on reuse.
        /// </summary>
        private void Awake()
        {
            if (TryGetComponent<PoolablePrefab>(out var poolablePrefab))
            {
                poolablePrefab.onReturnToPool.AddListener(OnReturnToPool);
            }
            else
            {
                Debug.LogError("Landmark " + name + " doesn't have a PoolablePrefab component, it won't be able to be pooled");
            }
        }

        private void OnReturnToPool(GameObject gao)
        {
            foreach(FlammableComponentBase flammableComponent in flammableComponents)
            {
                flammableComponent.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Rebuilds every cached list from the current children whenever Unity validates the
        /// component in the editor. landmarkTypes is cleared first so that it mirrors the
        /// containers one to one, in order, including duplicates. At runtime the lists hold
        /// whatever was last serialized.
        /// </summary>
        private void OnValidate()
        {
            landmarkTypes.Clear();
            landmarksTypeContainters = GetComponentsInChildren<LandmarksTypeContainer>().ToList();
            foreach (LandmarksTypeContainer landmarkTypeContainer in landmarksTypeContainters)
            {
                landmarkTypes.Add(landmarkTypeContainer.landmarkType);
            }
            inventoryMapPoiContainers = GetComponentsInChildren<GameUI.InventoryMapPoiContainer>().ToList();
            contentDispatchTargets = GetComponentsInChildren<ContentDispatchTarget>().ToList();
            flammableComponents = GetComponentsInChildren<FlammableComponentBase>().ToList();
        }

        /// <summary>
        /// Merges the per-type results into one: any blocked type blocks the landmark, and an empty
        /// type list returns null. Otherwise chance, shouldSpawn and hasReachMinimumCount come from
        /// the single type with the highest chance, and the tier mask is the AND of all types.
        /// Example: A (chance 30, shouldSpawn true) and B (chance 60, shouldSpawn false) give
        /// chance 60 and shouldSpawn false.
        /// </summary>
        public LandmarkChancesOfSpawn ComputeChancesOfSpawn(Dictionary<LandmarkType, LandmarkChancesOfSpawn> landmarkTypeChances)
        {
            float highestChanceOfSpawn = 0;
            LandmarkType highestChanceLandmark = null;
            Progression.ProgressionTierRestriction progressionTierRestriction = Progression.ProgressionTierRestriction.All;

            for (int i = 0; i < landmarkTypes.Count; i++)
            {
                // The AND keeps only tiers allowed by every type; a blocked result discards the
                // mask and returns 0 instead.
                progressionTierRestriction &= landmarkTypeChances[landmarkTypes[i]].progressionTierRestriction;
                if (landmarkTypeChances[landmarkTypes[i]].blockSpawn)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 0,
                        shouldSpawn = false,
                        blockSpawn = true,
                        progressionTierRestriction = 0
                    };
                }

                // The null test lets the first type win even at chance 0. Later types replace it
                // only with a strictly higher chance, so ties keep the earlier type.
                if (highestChanceLandmark == null || landmarkTypeChances[landmarkTypes[i]].chancesOfLandmark > highestChanceOfSpawn)
                {
                    highestChanceOfSpawn = landmarkTypeChances[landmarkTypes[i]].chancesOfLandmark;
                    highestChanceLandmark = landmarkTypes[i];
                }
            }

            // Reached with no type only when landmarkTypes is empty, which yields null.
            if (highestChanceLandmark)
            {
                return new LandmarkChancesOfSpawn
                {
                    chancesOfLandmark = landmarkTypeChances[highestChanceLandmark].chancesOfLandmark,
                    shouldSpawn = landmarkTypeChances[highestChanceLandmark].shouldSpawn,
                    hasReachMinimumCount = landmarkTypeChances[highestChanceLandmark].hasReachMinimumCount,
                    blockSpawn = false,
                    progressionTierRestriction = progressionTierRestriction
                };
            }

            return null;
        }

        /// <summary>
        /// Returns the largest getValue result over the list, keeping the first value on ties, or
        /// default(T) for an empty list. For bool, true compares greater than false, so the result
        /// is true if any type has the flag.
        /// </summary>
        internal static T Max<T>(List<LandmarkType> landmarkTypes, Func<LandmarkType, T> getValue) where T : IComparable
        {
            T result = default;
            for (int i = 0; i < landmarkTypes.Count; i++)
            {
                T value = getValue(landmarkTypes[i]);
                if (i == 0 || value.CompareTo(result) > 0)
                {
                    result = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the anchor cell of the placed landmark. It returns null if the type list is
        /// empty, if the merged chances say not to spawn, or if no tile in the visited area fits.
        /// On success the sector is updated with the landmark distances and its battle validity.
        /// </summary>
        public HeightMap.Cell TryPlaceLandmark(System.Random randomGenerator, WorldMapComponent worldMap, Sector sector,
            Dictionary<LandmarkType, LandmarkChancesOfSpawn> landmarkTypeChances)
        {
            HeightMap.Cell landmarkCell = null;
            // Stays 0 here, so the random start and the search span cover the whole sector; the
            // same value goes to the rotation check.
            int borderOffset = 0;

            // Assigns landmarkCell as a side effect on every call. A cell is accepted only if it
            // is inside the sector, on a tier allowed by the mask, totally empty, and has a
            // rotation the POI accepts.
            bool CheckIfPoiCanBePlacedAt(TypedCoordinates<TileCoordinates> tileCoordinates, Progression.ProgressionTierRestriction progressionTierRestriction)
            {
                landmarkCell = worldMap.IsInsideSector(sector, tileCoordinates) ? worldMap.GetHeightMapCell(tileCoordinates) : null;

                // Tier n maps to mask bit 1 << n; for example, tier 2 needs the bit with value 4.
                if (landmarkCell != null &&
                    progressionTierRestriction.HasFlag((Progression.ProgressionTierRestriction)(1 << (int)worldMap.GetProgressionTier(landmarkCell))) &&
                    landmarkCell.IsTotallyEmpty)
                {
                    POI poi = this.GetComponent<POI>();
                    POI.POIRotation? rotation = poi.FindValidRandomRotation(worldMap, sector, tileCoordinates, borderOffset, randomGenerator);

                    if (rotation != null)
                    {
                        // The anchor cell stores the prefab and rotation. Each cell of the rotated
                        // tile pattern, offset from the anchor by the pattern's x and z, is only
                        // flagged as taken.
                        landmarkCell.takenByLandmark = true;
                        landmarkCell.landmark = new HeightMap.Cell.Landmark
                        {
                            prefab = poi,
                            rotation = (POI.POIRotation)rotation
                        };

                        foreach (POI.TilePattern pattern in poi.GetRotateTilesPattern((POI.POIRotation)rotation))
                        {
                            worldMap.HeightMap[tileCoordinates.x + pattern.x, tileCoordinates.z + pattern.z].takenByLandmark = true;
                        }

                        return true;
                    }
                }
                return false;
            }

            if (landmarkTypes.Count > 0)
            {
                // True if any of the landmark's types forbids battles.
                bool noBattleOnThisLandmark = Max(landmarkTypes, t => t.noBattleOnThisLandmark);

                LandmarkChancesOfSpawn chanceOfSpawn = ComputeChancesOfSpawn(landmarkTypeChances);

                if (debugSpawning)
                {
                    Debug.Log($"Trying to place landmark {this.name} with a chances of spawn: {chanceOfSpawn.chancesOfLandmark} => Succes: {chanceOfSpawn.shouldSpawn}");
                }

                if (chanceOfSpawn != null && chanceOfSpawn.shouldSpawn)
                {
                    var sectorSize = worldMap.SectorSize;
                    int areaOriginX = sector.Coordinates.x * sectorSize;
                    int areaOriginZ = sector.Coordinates.z * sectorSize;

                    // Random.Next excludes its upper bound, so with sectorSize 16 and offset 0
                    // each start coordinate is origin + 0..15, a tile inside the sector.
                    int randomXInArea = areaOriginX + randomGenerator.Next(borderOffset, sectorSize - borderOffset);
                    int randomZInArea = areaOriginZ + randomGenerator.Next(borderOffset, sectorSize - borderOffset);

                    // The lambda returns false to stop the visit once a cell is accepted, and a
                    // false result from the visit is read as success. The last argument limits the
                    // search to the sector width.
                    bool successfullyPlaced = !Helpers.Collection.VisitItemAroundPositionIn2dGrid(randomXInArea, randomZInArea,
                        (int x, int z) => !CheckIfPoiCanBePlacedAt(new TypedCoordinates<TileCoordinates>(x, z), chanceOfSpawn.progressionTierRestriction),
                        sectorSize - borderOffset * 2);

                    if (successfullyPlaced)
                    {
                        // A distance of 0 on this sector feeds
                        // LandmarkType.ComputeChancesOfSpawn's min and max sectors between
                        // landmarks.
                        foreach (var landmarkType in landmarkTypes)
                        {
                            sector.SetDistanceFromLandmark(landmarkType, 0);
                        }
                        sector.SetValidForBattle(!noBattleOnThisLandmark);

                        if (debugSpawning)
                        {
                            Debug.Log($"{this.name} successfully placed on sector {sector.Coordinates}");
                        }
                        // Because the visit stops at the first accepted cell, landmarkCell still
                        // holds that accepted cell.
                        return landmarkCell;
                    }
                    else if (debugSpawning)
                    {
                        Debug.Log($"{this.name} failed to place on sector {sector.Coordinates}");
                    }
                }
            }
            else
            {
                Debug.LogError("Landmark " + this.name + " doesn't contain any Landmark type");
            }
            return null;
        }

        /// <summary>
        /// Collects references to landmarks holding any of targetLandmarks, visiting cells around
        /// origin within chessBoardRadius. It stops once landmarkCount references have been
        /// gathered. When nothing matches it returns null rather than an empty list, and results
        /// appear in the grid helper's visit order.
        /// </summary>
        public static List<PoiContentReference> FindClosestLandmarksOfType(WorldMapComponent worldMap, TypedCoordinates<TileCoordinates> origin, int chessBoardRadius,
            List<LandmarkType> targetLandmarks, int landmarkCount = 1, Func<PoiContentReference, LandmarksTypeContainer, bool> predicate = null,
            List<LandmarkType> landmarksToExclude = null)
        {
            List<PoiContentReference> collectedLandmarks = null;

            bool TryGetWithinARange(TypedCoordinates<TileCoordinates> tileCoordinates)
            {
                HeightMap.Cell cell = worldMap.TryGetHeightMapCell(tileCoordinates);
                if (cell != null && cell.landmark != null && cell.landmark.prefab.TryGetComponent<Landmark>(out var poi))
                {
                    // A landmark with any excluded type is skipped entirely, even if it also
                    // carries a target type.
                    if (landmarksToExclude != null && landmarksToExclude.Count > 0 &&
                        poi.LandmarkTypes.Exists((LandmarkType type) => { return landmarksToExclude.Contains(type); }))
                    {
                        return false;
                    }

                    // One landmark can yield several references, one for each matching container,
                    // each built from that container.
                    foreach (var landmarkContainer in poi.LandmarksTypeContainers)
                    {
                        if (targetLandmarks.Contains(landmarkContainer.landmarkType))
                        {
                            var foundLandmark = worldMap.BuildPoiContentReference(cell, landmarkContainer);

                            if (predicate == null || predicate(foundLandmark, landmarkContainer))
                            {
                                if (collectedLandmarks == null)
                                {
                                    collectedLandmarks = new List<PoiContentReference>();
                                }
                                collectedLandmarks.Add(foundLandmark);

                                // Returning true ends the visit. With landmarkCount 2 and a first
                                // landmark holding two matching containers, the search ends at
                                // that cell.
                                if (collectedLandmarks.Count >= landmarkCount)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }

            Helpers.Collection.VisitItemAroundPositionIn2dGrid(origin.x, origin.z,
                (int x, int z) => !TryGetWithinARange(new TypedCoordinates<TileCoordinates>(x, z)),
                chessBoardRadius);

            return collectedLandmarks;
        }
    }

    /// <summary>
    /// Result of a spawn decision. chancesOfLandmark is 0 when blocked, 100 when spawning is forced
    /// or overdue, and otherwise the type's configured chance. blockSpawn vetoes the whole landmark
    /// in Landmark.ComputeChancesOfSpawn, and progressionTierRestriction is a flag mask of the
    /// tiers allowed.
    /// </summary>
    public class LandmarkChancesOfSpawn
    {
        public int chancesOfLandmark;
        public bool shouldSpawn;
        public bool blockSpawn;
        public bool hasReachMinimumCount;
        public Progression.ProgressionTierRestriction progressionTierRestriction;
    }
}

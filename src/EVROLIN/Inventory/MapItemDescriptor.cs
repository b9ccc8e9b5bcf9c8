/*
 * Defines an ephemeral map item that reveals intel on a nearby point of interest. CanBeTaken asks
 * whether at least one qualifying landmark lies within chessBoardRadius of the hero's tile. OnTake
 * asks for up to three of the closest, picks one at random, and registers it with IntelsManager as
 * full or partial intel. Full intel on a portal also records the portal's coordinates in the run
 * save. Landmarks are skipped when their sector is missing, already charted, or already has intel,
 * or when their type container lacks InventoryMapPoiContainer.
 */
using EVROLIN.GameUI;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace EVROLIN.Inventory
{
    [CreateAssetMenu(fileName = "new map", menuName = "Shining Legacy/Item/Map Item", order = 1)]
    public class MapItemDescriptor : ItemDescriptor
    {
        // the max distance between the player and the PoI (expressed in number of squares away)
        [SerializeField] int chessBoardRadius = 100;
        /// <summary>
        /// Passed to AddIntel. Partial intel also skips recording portal coordinates.
        /// </summary>
        [SerializeField] private bool isPartial;

        /// <summary>
        /// The list of LandmarkType we search for.
        /// Store only one of each type therefore using a list is fine.
        /// </summary>
        [SerializeField] List<LandmarkType> targetLandmarks = new();

        // List of Landmark types we exclude from the intel generation. For example Losange Battle shouldn't be part of the intel.
        [SerializeField] List<LandmarkType> landmarksToExclude = new();

        /// <summary>
        /// Ephemeral, so InventoryManager only calls OnTake and never stores the item.
        /// </summary>
        public override bool Stackable => false;
        public override bool Ephemeral => true;

        protected override void OnTake()
        {
            base.OnTake();
            // With no candidate, taking the item has no further effect.
            if (FindIntel(out PoiContentReference contentReference))
            {
                if (!this.isPartial)
                {
                    var landmark = contentReference.GetFirstComponent<Landmark>(false);
                    if (landmark != null)
                    {
                        if (landmark.HasLandmarkType(GlobalSettings.Settings.portal))
                        {
                            // Only full intel on a landmark with the portal type adds its
                            // coordinates to the run save's portal list.
                            SaveDataSingleton<RunSaveData>.ActiveSave.portalsCoordinates.Add(contentReference.Coordinates);
                        }
                    }

                }

                GameManagers.GetManager<IntelsManager>().AddIntel(contentReference, isPartial);
            }
        }

        public override bool CanBeTaken(InventoryManager inventoryManager)
        {
            if (!base.CanBeTaken(inventoryManager))
            {
                return false;
            }
            // Requires the world map and the main hero, since the search starts from the hero's
            // tile.
            var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            TypedCoordinates<TileCoordinates> playerCoordinates = worldMap.ConvertToTileCoordinates(GameManagers.GetManager<CharactersManager>().GetMainHero().transform.position);
            // A count of 1 only asks whether any landmark qualifies. CollectPoiInRange returns
            // null when no IntelsManager is registered, which makes the item untakeable.
            return CollectPoiInRange(worldMap, playerCoordinates, 1) != null;
        }

        private List<PoiContentReference> CollectPoiInRange(WorldMapComponent worldMap, TypedCoordinates<TileCoordinates> origin, int count)
        {
            var intelsManager = GameManagers.TryGetManager<IntelsManager>();
            if (intelsManager)
            {
                // The filter runs for each candidate and returns true to keep a landmark.
                var result = Landmark.FindClosestLandmarksOfType(worldMap, origin, chessBoardRadius, targetLandmarks, count, (contentReference, landmarksTypeContainer) =>
                {
                    Sector sector = worldMap.GetSector(contentReference.Coordinates);
                    // we don't allow intels for sectors that are already charted
                    if (!sector || SaveDataSingleton<RunSaveData>.ActiveSave.IsSectorCharted(sector, false))
                    {
                        return false;
                    }

                    // Sectors that already have intel are skipped, so the same sector is not
                    // revealed twice.
                    if (intelsManager.HasIntelOnSector(sector))
                    {
                        return false;
                    }

                    // Only landmarks whose type container carries InventoryMapPoiContainer
                    // qualify.
                    return landmarksTypeContainer.TryGetComponent(out InventoryMapPoiContainer _);
                }, landmarksToExclude);

                return result;
            }

            return null;
        }

        public bool FindIntel(out PoiContentReference outResult)
        {
            var hero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            TypedCoordinates<TileCoordinates> playerCoordinates = worldMap.ConvertToTileCoordinates(hero.transform.position);

            // Asks for up to three candidates, then shuffles them and takes the first, so with
            // three candidates any of them can be chosen.
            List<PoiContentReference> landmarkReferences = CollectPoiInRange(worldMap, playerCoordinates, 3);
            if (landmarkReferences != null && landmarkReferences.Count > 0)
            {
                Helpers.Random.Shuffle(landmarkReferences);
                outResult = landmarkReferences[0];
                return true;
            }

            // When nothing qualifies, the out value is null and the method returns false.
            outResult = null;
            return false;
        }
    }
}

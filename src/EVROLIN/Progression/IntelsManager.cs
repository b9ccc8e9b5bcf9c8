/*
 * Holds the list of intels: points on the world map, each optionally tied to a POI content
 * reference and marked partial or new. Intels are keyed by coordinates, so adding at an occupied
 * point updates that entry instead of duplicating it, and discovering a sector drops every intel
 * inside it. The list is loaded in Awake from the active save, or started empty when there is
 * none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EVROLIN.Save;
using EVROLIN.WorldMap;

namespace EVROLIN.Progression
{

    [Serializable]
    public class Intel 
    {
        public PoiContentReference contentRef;
        public TypedCoordinates<TileCoordinates> intelCoordinates;
        public bool isPartial;
        /// <summary>
        /// Set on creation, and set again whenever AddIntel changes an entry. Nothing here clears
        /// it.
        /// </summary>
        public bool isNew;

        public Intel(TypedCoordinates<TileCoordinates> intelCoordinates, PoiContentReference contentRef, bool isPartial = false)
        {
            this.contentRef = contentRef;
            this.isPartial = isPartial;
            this.intelCoordinates = intelCoordinates;
            this.isNew = true;
        }
    }

    public class IntelsManager : MonoBehaviour, ISaveInterface<IntelsManager.SaveData> 
    {
        [Serializable]
        public class SaveData 
        {
            public List<Intel> intels = new List<Intel>();
        }

        private WorldMapComponent worldMap;
        private List<Intel> intels;

        public List<Intel> Intels => intels;

        /// <summary>
        /// Loading here rather than in Start means the list is filled before any Start method runs.
        /// </summary>
        private void Awake()
        {
            //Obtaining references
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            worldMap.onSectorDiscovered.AddListener(OnSectorDiscovered);

            //Load save data
            if (RunSaveData.ActiveSave != null)
            {
                InitializeFromSaveData(RunSaveData.ActiveSave.intelsManagerData);
            }
            else
            {
                intels = new List<Intel>();
            }
        }

        /// <summary>
        /// Hands over the live list itself, so later changes to intels also show in that save data
        /// object.
        /// </summary>
        public void WriteToSaveData(SaveData saveData)
        {
            saveData.intels = intels;
        }

        /// <summary>
        /// Entries whose content reference no longer deserializes are dropped. Coordinate-only
        /// entries are kept as they are.
        /// </summary>
        public void InitializeFromSaveData(SaveData saveData)
        {
            if (intels == null)
            {
                intels = new List<Intel>();
            }
            intels.Clear();

            foreach (var intel in saveData.intels)
            {
                bool invalidEntry = false;
                if (intel.contentRef != null)
                {
                    intel.contentRef = intel.contentRef.Deserialize(worldMap);

                    if (intel.contentRef == null)
                    {
                        invalidEntry = true;
                    }
                }

                if (!invalidEntry)
                {
                    intels.Add(intel);
                }
            }
        }

        public bool AddIntel(PoiContentReference contentRef, bool isPartial = false)
        {
            return AddIntel(contentRef, contentRef.Coordinates, isPartial);
        }

        /// <summary>
        /// Coordinate-only intels are always partial.
        /// </summary>
        public bool AddIntel(TypedCoordinates<TileCoordinates> intelCoordinates)
        {
            return AddIntel(null, intelCoordinates, true);
        }

        /// <summary>
        /// Returns whether anything changed. Intels in charted sectors are refused. An existing
        /// entry at the same coordinates is updated only when its partial flag differs or it gains
        /// a content reference, and it is then flagged new again. Example: a partial
        /// coordinate-only intel at the destination becomes a full intel with content when
        /// AddIntel(contentRef, false) arrives.
        /// </summary>
        private bool AddIntel(PoiContentReference contentRef, TypedCoordinates<TileCoordinates> intelCoordinates, bool isPartial)
        {
            //We don't add an intel if the sector is charted
            if (worldMap.GetSector(intelCoordinates).IsCharted())
            {
                return false;
            }

            Intel existingIntel = intels.Find(intel => intel.intelCoordinates == intelCoordinates);
            if (existingIntel != null)
            {
                if (existingIntel.isPartial != isPartial || (contentRef != null && existingIntel.contentRef == null))
                {
                    existingIntel.isPartial = isPartial;
                    existingIntel.isNew = true;

                    if (contentRef != null)
                    {
                        existingIntel.contentRef = contentRef;
                    }

                    return true;
                }
                return false;
            }

            intels.Add(new Intel(intelCoordinates, contentRef, isPartial));
            return true;
        }

        public bool HasIntelOnSector(Sector sector)
        {
            return intels.Exists(intel => worldMap.IsInsideSector(sector, intel.intelCoordinates));
        }

        public Intel FindIntel(PoiContentReference contentRef)
        {
            return FindIntel(contentRef.Coordinates);
        }

        public Intel FindIntel(TypedCoordinates<TileCoordinates> intelCoordinates)
        {
            return intels.Find(intel => intel.intelCoordinates == intelCoordinates);
        }

        public void RemoveIntel(PoiContentReference contentRef)
        {
            RemoveIntel(contentRef.Coordinates);
        }

        public void RemoveIntel(TypedCoordinates<TileCoordinates> intelCoordinates)
        {
            intels.RemoveAll(intel => intel.intelCoordinates == intelCoordinates);
        }

        /// <summary>
        /// Removes every intel whose coordinates fall inside the discovered sector.
        /// </summary>
        private void OnSectorDiscovered(Sector sector)
        {
            intels.RemoveAll(intel => worldMap.IsInsideSector(sector, intel.intelCoordinates));
        }
    }
}

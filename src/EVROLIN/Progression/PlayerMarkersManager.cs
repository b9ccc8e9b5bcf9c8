/*
 * Keeps the player's map markers, each a tile position optionally linked to POI content or flagged
 * as the custom marker. Markers are equal when their coordinates are equal, so adding, checking
 * and removing all work per tile, and a second marker on an occupied tile is ignored. Every
 * addition or removal raises onMarked or onUnMarked before the list changes, and loading from the
 * save goes through the same path. ComputeProximityMarker suggests the nearest unmarked content in
 * charted sectors around a position.
 */
using System;
using System.Collections.Generic;
using EVROLIN.GameUI;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.Progression
{

    [Serializable]
    public class MarkerData : object 
    {
        public TypedCoordinates<TileCoordinates> coordinates;
        public PoiContentReference contentRef;
        public bool isCustomMarker;

        public MarkerData(PoiContentReference contentRef)
        {
            this.coordinates = contentRef.Coordinates;
            this.contentRef = contentRef;
        }

        public MarkerData(TypedCoordinates<TileCoordinates> coordinates, bool isCustomMarker = false)
        {
            this.coordinates = coordinates;
            this.contentRef = null;
            this.isCustomMarker = isCustomMarker;
        }

        /// <summary>
        /// Copies only the position and content; the intel's partial and new flags are not carried
        /// over.
        /// </summary>
        public MarkerData(Intel intel)
        {
            this.coordinates = intel.intelCoordinates;
            this.contentRef = intel.contentRef;
        }

        /// <summary>
        /// Resolves the content reference against the current map in place and returns this same
        /// object, or null when the content can no longer be found. Markers without content pass
        /// through unchanged.
        /// </summary>
        public MarkerData Deserialize(WorldMapComponent worldMap)
        {
            if (contentRef != null)
            {
                contentRef = contentRef.Deserialize(worldMap);
                if (contentRef == null)
                {
                    return null;
                }
            }

            return this;
        }

        /// <summary>
        /// Only coordinates count, so a custom marker and a content marker on the same tile are
        /// equal. List.Contains and Remove in the manager rely on this.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is MarkerData other)
            {
                return coordinates.Equals(other.coordinates);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return coordinates.GetHashCode();
        }

        /// <summary>
        /// Checks for null first, so comparing with null never calls Equals on a null left side.
        /// </summary>
        public static bool operator ==(MarkerData left, MarkerData right)
        {
            if (left is null)
            {
                return right is null;
            }
            return left.Equals(right);
        }

        public static bool operator !=(MarkerData left, MarkerData right)
        {
            return !(left == right);
        }
        
    }

    public class PlayerMarkersManager: MonoBehaviour, ISaveInterface<PlayerMarkersManager.SaveData>
    {
        [Serializable]
        public class SaveData
        {
            public List<MarkerData> markers = new List<MarkerData>();
        }

        private readonly List<MarkerData> markers = new List<MarkerData>();
        public List<MarkerData> Markers => markers;

        [NonSerialized]
        public UnityEvent<MarkerData> onMarked = new UnityEvent<MarkerData>();
        [NonSerialized]
        public UnityEvent<MarkerData> onUnMarked = new UnityEvent<MarkerData>();

        private WorldMapComponent worldMap;

        /// <summary>
        /// Serves both as the cell search range and as the largest content distance accepted in
        /// ComputeProximityMarker.
        /// </summary>
        [SerializeField] private int proximityRadius = 10;

        /// <summary>
        /// The first marker in insertion order that is not custom, or null if there is none.
        /// </summary>
        public MarkerData FirstNonCustomMarker => markers.Find(marker => marker.isCustomMarker == false);

        /// <summary>
        /// Among the cells returned around the position, only charted sectors with a landmark
        /// prefab that has a Landmark component are searched, and each of its containers gives one
        /// content reference. The strictly nearest content within proximityRadius wins, and on ties
        /// the first one found is kept. Example: contents at distances 3 and 7 with radius 10 pick
        /// the one at 3; if that tile is already marked the result is null, with no fallback to the
        /// one at 7.
        /// </summary>
        public MarkerData ComputeProximityMarker(TypedCoordinates<TileCoordinates> coordinates)
        {
            PoiContentReference closestContent = null;
            float minDistance = float.MaxValue;

            // Pre-fetch cells around the coordinates within the proximity radius
            IEnumerable<HeightMap.Cell> cellsInRange = worldMap.HeightMap.CellsAroundCoordinates(coordinates, proximityRadius);

            foreach (HeightMap.Cell cell in cellsInRange)
            {
                if (!cell.sector.IsCharted() || cell.landmark == null || cell.landmark.prefab == null
                    || !cell.landmark.prefab.TryGetComponent(out Landmark landmark))
                {
                    continue;
                }

                // Get all valid contents from the landmark's containers
                foreach (InventoryMapPoiContainer container in landmark.InventoryMapPoiContainers)
                {
                    PoiContentReference contentRef = worldMap.BuildPoiContentReference(cell, container);
                    if (contentRef == null) continue;

                    float distance = Vector2Int.Distance(contentRef.Coordinates, coordinates);
                    if (distance < minDistance && distance <= proximityRadius)
                    {
                        minDistance = distance;
                        closestContent = contentRef;
                    }
                }
            }

            // Return if the closest content is found and not already marked
            return closestContent != null && !markers.Exists(item => item.coordinates == closestContent.Coordinates)
                ? new MarkerData(closestContent)
                : null;
        }

        private void Awake()
        {
            //Obtaining references
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
        }

        private void Start()
        {
            //Loading save data
            if (RunSaveData.ActiveSave != null)
            {
                InitializeFromSaveData(RunSaveData.ActiveSave.playerMarkersManagerData);
            }
        }

        /// <summary>
        /// Gives the save data the live list, not a copy.
        /// </summary>
        public void WriteToSaveData(SaveData saveData)
        {
            saveData.markers = markers;
        }

        public void InitializeFromSaveData(SaveData saveData)
        {
            // Looks up the world map itself, so this works even before Awake has set the field.
            WorldMapComponent worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            // The tile might not exist which means the contentRef will be null when we deserialize it.
            foreach (MarkerData markerData in saveData.markers)
            {
                // Loaded markers go through AddMarker, so onMarked fires for each one and
                // duplicate tiles are dropped.
                MarkerData deserializedMarkerData = markerData.Deserialize(worldMap);
                if (deserializedMarkerData != null)
                {
                    AddMarker(deserializedMarkerData);
                }
            }
        }

        public bool IsMarked(MarkerData markerData)
        {
            return markers.Contains(markerData);
        }

        public void AddMarker(MarkerData markerData)
        {
            if (IsMarked(markerData))
            {
                return;
            }
            // Listeners are notified before the marker is in the list.
            onMarked.Invoke(markerData);
            markers.Add(markerData);
        }

        public void RemoveMarker(MarkerData markerData)
        {
            if (!IsMarked(markerData))
            {
                return;
            }
            onUnMarked.Invoke(markerData);
            // Removes the first marker equal by coordinates, which may be a different instance
            // from the one passed in.
            markers.Remove(markerData);
        }

        /// <summary>
        /// Clears the old custom marker first. If a non-custom marker already occupies the tile,
        /// the new one counts as already marked and is not added.
        /// </summary>
        public void SetCustomMarker(TypedCoordinates<TileCoordinates> coordinates)
        {
            ClearCustomMarker();

            MarkerData markerData = new MarkerData(coordinates, true);
            AddMarker(markerData);
        }

        /// <summary>
        /// Stops after the first custom marker found. The break also matters because removing from
        /// the list and then continuing the foreach would throw.
        /// </summary>
        public void ClearCustomMarker()
        {
            foreach (MarkerData markerData in markers)
            {
                if (markerData.isCustomMarker)
                {
                    onUnMarked.Invoke(markerData);
                    markers.Remove(markerData);
                    break;
                }
            }
        }

        /// <summary>
        /// Every marker gets its onUnMarked event while still in the list, and then all of them are
        /// removed at once.
        /// </summary>
        public void ClearAllMarkers()
        {
            foreach (MarkerData markerData in markers)
            {
                onUnMarked.Invoke(markerData);
            }
            markers.Clear();
        }
    }
}

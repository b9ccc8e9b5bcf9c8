/*
 * Provides a serializable handle to one piece of content inside a placed POI. It stores the POI's
 * anchor tile and the content's own tile so the handle can be saved and rebound later. After
 * loading, Deserialize must run before any position, rotation or component lookup, because it
 * restores the world map, cell and prefab links. Equality and hashing use only the content tile.
 * Component lookups match prefab children by rebuilding a reference for each child through
 * WorldMapComponent.BuildPoiContentReference and comparing it with this one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [System.Serializable]
    public class PoiContentReference
    {
        [SerializeField] TypedCoordinates<TileCoordinates> poiCoordinates;
        [SerializeField] TypedCoordinates<TileCoordinates> contentCoordinates;

        /// <summary>
        /// Not serialized; these stay null until the constructor or Deserialize sets them.
        /// </summary>
        private WorldMapComponent worldMap;
        private POI poiPrefab;
        private HeightMap.Cell poiCell;

        public TypedCoordinates<TileCoordinates> Coordinates { get => contentCoordinates; }
        public TypedCoordinates<TileCoordinates> PoiCoordinates { get => poiCoordinates; }
        public POI PoiPrefab { get => poiPrefab; }
        public HeightMap.Cell PoiCell => poiCell;

        public PoiContentReference(WorldMapComponent worldMap, HeightMap.Cell poiCell, TypedCoordinates<TileCoordinates> contentCoordinates)
        {
            this.worldMap = worldMap;
            this.poiCell = poiCell;
            // The cell must already carry a landmark, since the prefab is read from it.
            this.poiPrefab = poiCell.landmark.prefab;
            this.poiCoordinates = worldMap.ConvertToTileCoordinates(poiCell);
            this.contentCoordinates = contentCoordinates;
        }

        /// <summary>
        /// Returns this when the cell at the saved POI tile still holds a landmark; a null result
        /// means no landmark is found there any more.
        /// </summary>
        public PoiContentReference Deserialize(WorldMapComponent worldMap)
        {
            this.worldMap = worldMap;
            this.poiCell = worldMap.GetHeightMapCell(poiCoordinates);

            if (poiCell.landmark != null)
            {
                this.poiPrefab = poiCell.landmark.prefab;
                return this;
            }

            Debug.LogWarning(string.Format("Error while deserializing PoiContentReference: landmark not found at {0}. This is probably due to change in the map generation.", poiCoordinates));

            return null;
        }

        public Vector3 ComputePoiGaoPosition(GameObject gao)
        {
            // The POI computes the position in the world map's local space, and the map transform
            // converts it to world space.
            return worldMap.transform.TransformPoint(poiPrefab.ComputePoiGaoPosition(poiCell, gao));
        }

        public Quaternion ComputePoiGaoRotation(GameObject gao)
        {
            return worldMap.transform.rotation * poiPrefab.ComputePoiGaoRotation(poiCell, gao);
        }

        /// <summary>
        /// For a landmark prefab, returns the dispatch target whose rebuilt reference has the same
        /// content tile, or null if none does. Other prefabs fall back to the first matching
        /// component.
        /// </summary>
        public ContentDispatchTarget GetDispatchTarget()
        {
            if (this.PoiPrefab.TryGetComponent<Landmark>(out var landmark))
            {
                foreach (ContentDispatchTarget dispatchTarget in landmark.ContentDispatchTargets)
                {
                    if (worldMap.BuildPoiContentReference(PoiCell, dispatchTarget).contentCoordinates == this.contentCoordinates)
                    {
                        return dispatchTarget;
                    }
                }
                return null;
            }
            return this.GetFirstComponent<ContentDispatchTarget>();
        }

        public List<T> GetComponents<T>(bool includeInactive = false) where T : Component
        {
            var components = this.poiPrefab.GetComponentsInChildren<T>(includeInactive);
            List<T> matchedComponents = new List<T>(components.Length);
            foreach (var component in components)
            {
                if (worldMap.BuildPoiContentReference(this.poiCell, component) == this)
                {
                    matchedComponents.Add(component);
                }
            }
            return matchedComponents;
        }

        public T GetFirstComponent<T>(bool includeInactive = false) where T : Component
        {
            var components = this.poiPrefab.GetComponentsInChildren<T>(includeInactive);
            foreach (var component in components)
            {
                if (worldMap.BuildPoiContentReference(this.poiCell, component) == this)
                {
                    return component;
                }
            }
            return null;
        }
        
        /// <summary>
        /// References at the same content tile are equal even if their POI tiles differ.
        /// GetHashCode uses the same key, so such references act as one key in dictionaries and
        /// sets.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PoiContentReference other)
            {
                return this.Coordinates.Equals(other.Coordinates);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return this.Coordinates.GetHashCode();
        }

        /// <summary>
        /// Two nulls are equal; a null right side compares unequal because the pattern test in
        /// Equals fails.
        /// </summary>
        public static bool operator ==(PoiContentReference left, PoiContentReference right)
        {
            if (left is null)
            {
                return right is null;
            }
            return left.Equals(right);
        }

        public static bool operator !=(PoiContentReference left, PoiContentReference right)
        {
            return !(left == right);
        }
    }

}

/*
 * Narrows the player's search toward one landmark by placing circular tracking areas around chosen
 * tiles and turning the points where the circles cross into intels. The first area picks the
 * destination: the first landmark FindClosestLandmarksOfType returns, as long as its sector is not
 * charted in the active save. Every area's radius is the distance from its centre to that
 * destination, so the destination lies on all the circles. Each new area recomputes the pairwise
 * crossings, keeps points that lie near every circle in uncharted sectors, and passes them to
 * IntelsManager as partial or full intels. Sector discovery events prune or refresh these intels,
 * and only the area centres and the destination are saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EVROLIN.WorldMap;
using EVROLIN.Save;
using UnityEngine.Events;


namespace EVROLIN.Progression
{
    public class HeroTrackingManager : MonoBehaviour, ISaveInterface<HeroTrackingManager.SaveData>
    {
        /// <summary>
        /// Only area centres and the destination are stored, because InitializeFromSaveData
        /// rebuilds each radius from the destination.
        /// </summary>
        [Serializable]
        public class SaveData
        {
            public List<TypedCoordinates<TileCoordinates>> trackingOrigins = new List<TypedCoordinates<TileCoordinates>>();
            public PoiContentReference trackDestination;
        }

        /// <summary>
        /// Landmark types passed to FindClosestLandmarksOfType when the destination is chosen.
        /// </summary>
        [SerializeField] private List<LandmarkType> trackedLandmarks;
        /// <summary>
        /// Crossing points last turned into intels. UpdateIntelsOnIntersections compares fresh
        /// results against this list to decide whether intels change, and the list is emptied along
        /// with the areas when the destination's sector is discovered.
        /// </summary>
        private List<TypedCoordinates<TileCoordinates>> trackingAreaIntersections = new List<TypedCoordinates<TileCoordinates>>();
        public List<TypedCoordinates<TileCoordinates>> TrackingAreaIntersections => trackingAreaIntersections;

        [Serializable]
        public class TrackingArea
        {
            public TypedCoordinates<TileCoordinates> center;
            public float radius;
        }

        /// <summary>
        /// Circles in tile space on x and z. CanTrack refuses once three of them exist.
        /// </summary>
        private readonly List<TrackingArea> trackingAreas = new List<TrackingArea>();
        public IEnumerable<TrackingArea> TrackingAreas => trackingAreas;

        /// <summary>
        /// Chosen when the first area is added and reused for every later area. It is null until
        /// then, and stays null when no landmark qualifies.
        /// </summary>
        private PoiContentReference trackDestination;
        private WorldMapComponent worldMap;
        private IntelsManager intelsManager;

        /// <summary>
        /// The checks run from cheapest to dearest: the area count limit, then standing in the
        /// destination's sector or in any area centre's sector, and only then a fresh landmark
        /// search from these coordinates. For example, with two areas and the player in a sector
        /// that holds neither a centre nor the destination, the result depends only on whether
        /// FindClosestLandmark finds a candidate from here.
        /// </summary>
        public bool CanTrack(TypedCoordinates<TileCoordinates> coordinates)
        {
            Sector currentSector = worldMap.GetSector(coordinates);

            //no more tracking allowed if we already have 3 tracking areas
            if (trackingAreas.Count >= 3)
            {
                return false;
            }

            //if we are standing in the sector of the destination, no tracking
            if (trackDestination != null)
            {
                if (worldMap.IsInsideSector(currentSector, trackDestination.Coordinates))
                {
                    return false;
                }
            }

            //no more tracking if we are standing inside of a tracking area
            foreach (TrackingArea trackingArea in trackingAreas)
            {
                if (worldMap.IsInsideSector(currentSector, trackingArea.center))
                {
                    return false;
                }
            }

            //as long as we still have a landmark to find 
            return FindClosestLandmark(coordinates) != null;
        }

        public int TrackingCost => 3;

        /// <summary>
        /// Saves each area centre in list order, plus the destination. Radii are left out because
        /// they follow from those two.
        /// </summary>
        public void WriteToSaveData(SaveData saveData)
        {
            saveData.trackingOrigins.Clear();
            foreach (TrackingArea trackingArea in trackingAreas)
            {
                saveData.trackingOrigins.Add(trackingArea.center);
            }
            saveData.trackDestination = trackDestination;
        }

        public void InitializeFromSaveData(SaveData saveData)
        {
            // The destination must be restored before the loop, because each radius is rebuilt as
            // the centre's distance to it.
            trackDestination = saveData.trackDestination?.Deserialize(worldMap);
            trackingAreas.Clear();
            foreach (TypedCoordinates<TileCoordinates> origin in saveData.trackingOrigins)
            {
                //We need to compute the radius of the tracking area
                float radius = Vector2.Distance(origin, trackDestination.Coordinates);

                trackingAreas.Add(new TrackingArea
                {
                    center = origin,
                    radius = radius,
                });
            }
            // Only the stored list is rebuilt here; intels are not touched, because IntelsManager
            // restores its own from its save data.
            trackingAreaIntersections = ComputeTrackingAreaIntersections();
        }

        /// <summary>
        /// References and the discovery listener are set up here so they exist before Start loads
        /// the save, which needs worldMap.
        /// </summary>
        private void Awake()
        {
            //Obtaining references
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            intelsManager = GameManagers.GetManager<IntelsManager>();
            worldMap.onSectorDiscovered.AddListener(OnSectorDiscovered);
        }

        private void Start()
        {
            //Loading save data
            if (RunSaveData.ActiveSave != null)
            {
                InitializeFromSaveData(RunSaveData.ActiveSave.heroTrackingManagerData);
            }
        }

        /// <summary>
        /// When the discovered sector holds the destination, all areas, their intels and the
        /// intersection list are dropped, so the loop below then finds nothing. Otherwise, if the
        /// sector holds a stored intersection, the intels are recomputed, because
        /// ComputeTrackingAreaIntersections skips points in charted sectors. One match is enough,
        /// hence the return.
        /// </summary>
        private void OnSectorDiscovered(Sector sector)
        {
            //Clear the tracking areas once the destination has been discovered
            if (trackDestination != null)
            {
                if (worldMap.IsInsideSector(sector, trackDestination.Coordinates))
                {
                    trackingAreas.Clear();
                    //Remove associated intel
                    foreach (TypedCoordinates<TileCoordinates> intersection in trackingAreaIntersections)
                    {
                        intelsManager.RemoveIntel(intersection);
                    }
                    trackingAreaIntersections.Clear();
                }
            }

            //Update the intels if the discovered sector holds one of the intersections
            foreach (TypedCoordinates<TileCoordinates> intersection in trackingAreaIntersections)
            {
                if (worldMap.IsInsideSector(sector, intersection))
                {
                    UpdateIntelsOnIntersections();
                    return;
                }
            }
        }

        /// <summary>
        /// The predicate rejects candidates that lie outside any sector or already carry an intel
        /// at their coordinates. Only the first returned candidate is then checked: if the active
        /// save has its sector charted, the result is null, with no fallback to a later candidate.
        /// </summary>
        private PoiContentReference FindClosestLandmark(TypedCoordinates<TileCoordinates> coordinates)
        {
            //Verify that there are more Landmarks to find
            List<PoiContentReference> landmarks = Landmark.FindClosestLandmarksOfType(
                worldMap,
                coordinates,
                500,
                trackedLandmarks,
                1,
                (contentRef, landmarksTypeContainer) =>
                {
                    //First, verify that the landmark lies inside a sector
                    Sector sector = worldMap.GetSector(contentRef.Coordinates);

                    if (sector == null)
                    {
                        return false;
                    }

                    //I also verify if the landmark already has an intel on it.
                    if (intelsManager.FindIntel(contentRef) != null)
                    {
                        return false;
                    }

                    return true;
                });

            if (landmarks != null && landmarks.Count > 0)
            {
                PoiContentReference poiContentReference = landmarks[0];
                Sector sector = worldMap.GetSector(poiContentReference.Coordinates);
                if (RunSaveData.ActiveSave != null && RunSaveData.ActiveSave.IsSectorCharted(sector))
                {
                    return null;
                }
                return landmarks[0];
            }

            return null;
        }

        /// <summary>
        /// Returns null and adds nothing when no destination is found for the first area. Because
        /// each radius is the distance to the destination, every circle passes through it. Example:
        /// with the destination at (4,3), areas at (0,0) and (8,0) both get radius 5 and cross at
        /// (4,3) and (4,-3). A third area at (4,10) gets radius 7; (4,-3) lies 13 from that centre,
        /// too far off the circle, so only (4,3) is left.
        /// </summary>
        public TrackingArea AddTrackingArea(TypedCoordinates<TileCoordinates> coordinates)
        {
            //Compute the closest landmark if it's the first one
            if (trackingAreas.Count == 0)
            {
                trackDestination = FindClosestLandmark(coordinates);
            }

            //Verify that a closest landmark was found, a null trackDestination means we cannot track this time
            if (trackDestination == null)
            {
                return null;
            }

            //Calculate the radius of the tracking area we are adding
            float radius = Vector2.Distance(coordinates, trackDestination.Coordinates);

            var trackingArea = new TrackingArea
            {
                center = coordinates,
                radius = radius,
            };

            trackingAreas.Add(trackingArea);

            //Calculate the intersection of tracking areas
            UpdateIntelsOnIntersections();

            return trackingArea;
        }

        /// <summary>
        /// Acts only when the number of crossing points differs from the stored list. Two points
        /// each become an intel marked partial. A single point becomes a full intel, and every
        /// previously stored point other than it has its intel removed. Any other count, including
        /// zero, logs an error and leaves both the intels and the stored list as they are.
        /// </summary>
        private void UpdateIntelsOnIntersections()
        {
            List<TypedCoordinates<TileCoordinates>> current = ComputeTrackingAreaIntersections();

            if (current.Count != trackingAreaIntersections.Count)
            {
                //Only one intersection remains
                if (current.Count == 1)
                {
                    bool addedIntel = false;

                    //We remove the intels of the intersections that no longer apply
                    foreach (TypedCoordinates<TileCoordinates> intersection in trackingAreaIntersections)
                    {
                        // A stored point that matches the survivor has its existing intel upgraded
                        // to full instead of removed.
                        if (intersection == current[0])
                        {
                            AddIntel(current[0], false);
                            addedIntel = true;
                        }
                        else
                        {
                            intelsManager.RemoveIntel(intersection);
                        }
                    }

                    if (!addedIntel)
                    {
                        AddIntel(current[0]);
                    }

                    trackingAreaIntersections = current;
                }
                //We have a propper intersection of tracking areas
                else if (current.Count == 2)
                {
                    //Set partial intels on the intersections
                    foreach (TypedCoordinates<TileCoordinates> intersection in current)
                    {
                        AddIntel(intersection, true);
                    }
                    trackingAreaIntersections = current;
                }
                else
                {
                    Debug.LogError("Not sure how we got here");
                    return;
                }

            }
        }

        /// <summary>
        /// Collects the crossing points of every pair of areas, with duplicates removed by x and z.
        /// It then keeps only points whose distance to each centre is within 1 tile of that area's
        /// radius, which absorbs the rounding to whole tiles, and whose sector exists and is not
        /// charted. Fewer than two areas give an empty list.
        /// </summary>
        private List<TypedCoordinates<TileCoordinates>> ComputeTrackingAreaIntersections()
        {
            var intersections = new List<TypedCoordinates<TileCoordinates>>();

            if (trackingAreas == null || trackingAreas.Count < 2)
            {
                return intersections;
            }

            for (int i = 0; i < trackingAreas.Count; i++)
            {
                for (int j = i + 1; j < trackingAreas.Count; j++)
                {
                    List<TypedCoordinates<TileCoordinates>> areaIntersection = GetAreaIntersection(trackingAreas[i], trackingAreas[j]);
                    foreach (TypedCoordinates<TileCoordinates> coord in areaIntersection)
                    {
                        if (!ContainsCoordinates(intersections, coord))
                        {
                            intersections.Add(coord);
                        }
                    }
                }
            }

            // Filter based on proximity to radius of all tracking areas
            var filteredIntersections = new List<TypedCoordinates<TileCoordinates>>();
            foreach (TypedCoordinates<TileCoordinates> point in intersections)
            {
                bool isValid = true;

                foreach (TrackingArea area in trackingAreas)
                {
                    // Example: point (4,3) against centre (0,0) with radius 5 gives |5 - 5| = 0
                    // and passes; against centre (4,10) with radius 7 it gives |7 - 7| = 0 and
                    // passes too.
                    float distance = Mathf.Abs(Mathf.Sqrt(
                        (point.x - area.center.x) * (point.x - area.center.x)
                        + (point.z - area.center.z) * (point.z - area.center.z)) - area.radius);

                    if (distance > 1f)
                    {
                        isValid = false;
                        break;
                    }
                }

                if (isValid)
                {
                    Sector sector = worldMap.GetSector(point);
                    if (sector && !sector.IsCharted())
                    {
                        filteredIntersections.Add(point);
                    }
                }
            }

            return filteredIntersections;
        }

        /// <summary>
        /// Circle-circle intersection on x and z. There is no result when the circles are too far
        /// apart, when one lies inside the other, or when they coincide. Here a is the distance
        /// from area1's centre to the chord midpoint (x3, z3), h is half the chord length, and the
        /// two points lie h away on either side along (-dz, dx)/d, rounded to whole tiles.
        /// </summary>
        private static List<TypedCoordinates<TileCoordinates>> GetAreaIntersection(TrackingArea area1, TrackingArea area2)
        {
            var intersections = new List<TypedCoordinates<TileCoordinates>>();

            float dx = area2.center.x - area1.center.x;
            float dz = area2.center.z - area1.center.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);

            if (d > area1.radius + area2.radius || d < Math.Abs(area1.radius - area2.radius) ||
                (d < Mathf.Epsilon && Math.Abs(area1.radius - area2.radius) < Mathf.Epsilon))
            {
                return intersections; // No intersection or identical circles
            }

            float a = (area1.radius * area1.radius - area2.radius * area2.radius + d * d) / (2 * d);
            float h = Mathf.Sqrt(Math.Max(0, area1.radius * area1.radius - a * a));
            float x3 = area1.center.x + a * dx / d;
            float z3 = area1.center.z + a * dz / d;

            // A zero half-chord means the circles touch at one point, so only the midpoint is
            // added.
            if (Math.Abs(h) < Mathf.Epsilon)
            {
                // Tangential intersection
                intersections.Add(new TypedCoordinates<TileCoordinates>(Mathf.RoundToInt(x3), Mathf.RoundToInt(z3)));
            }
            else
            {
                // Worked example: centres (0,0) and (8,0), both with radius 5, give d = 8, a = 4
                // and h = 3, so the midpoint is (4,0) and the offsets are (0,3). The points are
                // then (4,3) and (4,-3).
                float offsetX = -dz * (h / d);
                float offsetZ = dx * (h / d);

                intersections.Add(new TypedCoordinates<TileCoordinates>(Mathf.RoundToInt(x3 + offsetX), Mathf.RoundToInt(z3 + offsetZ)));
                intersections.Add(new TypedCoordinates<TileCoordinates>(Mathf.RoundToInt(x3 - offsetX), Mathf.RoundToInt(z3 - offsetZ)));
            }

            return intersections;
        }

        /// <summary>
        /// Compares x and z directly rather than relying on the coordinate type's equality.
        /// </summary>
        private static bool ContainsCoordinates(List<TypedCoordinates<TileCoordinates>> container, TypedCoordinates<TileCoordinates> coordinates)
        {
            foreach (TypedCoordinates<TileCoordinates> coord in container)
            {
                if (coord.x == coordinates.x && coord.z == coordinates.z)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Points other than the destination become coordinate-only intels, which IntelsManager
        /// always stores as partial. The isPartial flag only affects the intel placed on the
        /// destination's own content.
        /// </summary>
        private void AddIntel(TypedCoordinates<TileCoordinates> intersection, bool isPartial = false)
        {
            if (intersection != trackDestination.Coordinates)
            {
                intelsManager.AddIntel(intersection);
            }
            else
            {
                intelsManager.AddIntel(trackDestination, isPartial);
            }
        }
    }
}

/*
 * Owns the screen markers for the player's marked tiles, plus one proximity marker. It mirrors the
 * markers manager's marked and unmarked events by taking markers from the pool or destroying them.
 * While the camera moves, it removes a marker through the manager once the camera is within
 * autoUnmarkDist tiles of it, or once an empty non-custom target's sector is charted. Each frame
 * the proximity marker is set up for the marker the manager computes from the camera tile, or
 * hidden when there is none.
 */
using System.Collections.Generic;
using GameUI;
using EVROLIN.Camera;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Localization;

namespace EVROLIN.GameUI
{
    public class PlayerMarkers : MonoBehaviour
    {
        [SerializeField]
        [PrefabWithComponentPicker]
        private PlayerMarker                     playerMarkerPrefab;
        /// <summary>
        /// Tile distance from the camera below which a marker is removed; with 10, a marker 9.5
        /// tiles away is removed.
        /// </summary>
        [SerializeField]
        private int                              autoUnmarkDist = 10;
        [SerializeField]
        private LocalizedString                  reachEmptyDestinationTitle;
        [SerializeField]
        private LocalizedString                  reachEmptyDestinationMessage;

        private PlayerMarkersManager             playersMarkersManager;
        private PlayerMarker                     proximityMarker;
        private WorldMapComponent                worldMap;
        private PrefabPools                      prefabPools;
        private CameraManager                    cameraManager;
        private readonly List<PlayerMarker>      activeMarkers = new List<PlayerMarker>();

        private void Awake()
        {
            prefabPools = GameManagers.GetManager<PrefabPools>();
            playersMarkersManager = GameManagers.GetManager<PlayerMarkersManager>();
            cameraManager = GameManagers.GetManager<CameraManager>();
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();

            playersMarkersManager.onMarked.AddListener(OnMarked);
            playersMarkersManager.onUnMarked.AddListener(OnUnMarked);

            // Taken once and reused, and never added to activeMarkers; Update shows or hides it
            // each frame.
            proximityMarker = prefabPools.GetFromPool<PlayerMarker>(playerMarkerPrefab);
            proximityMarker.transform.SetParent(transform, false);
        }

        private void OnMarked(MarkerData markerData)
        {
            // Markers are matched by coordinates, so a second mark on the same tile is rejected
            // with an error.
            var existingMarker = activeMarkers.Exists(marker => marker.MarkedCoordinates == markerData.coordinates);
            if (existingMarker)
            {
                Debug.LogError("Trying to add a marker that is already active");
                return;
            }

            var playerMarker = prefabPools.GetFromPool<PlayerMarker>(playerMarkerPrefab);
            playerMarker.transform.SetParent(transform, false);
            // If the pooled object is still inactive, Setup only stores the data and OnEnable
            // builds the icon when it is activated below.
            playerMarker.Setup(markerData);
            activeMarkers.Add(playerMarker);
            playerMarker.gameObject.SetActive(true);
        }

        private void OnUnMarked(MarkerData markerData)
        {
            // Only the first marker with matching coordinates is removed, and the break ends the
            // loop right after the list changes.
            foreach (var activeMarker in activeMarkers)
            {
                if (activeMarker.MarkedCoordinates == markerData.coordinates)
                {
                    activeMarkers.Remove(activeMarker);
                    GaoHelpers.DestroyGao(activeMarker);
                    break;
                }
            }
        }

        private void Update()
        {
            // The camera position in tile coordinates is used both for the distance test and for
            // the proximity lookup.
            var camTile = worldMap.ConvertToTileCoordinates(cameraManager.CameraController.transform.position);

            // Don't bother checking if we're not moving
            if (cameraManager.CameraController.IsMoving() && activeMarkers.Count > 0)
            {
                foreach (var marker in activeMarkers)
                {

                    // Euclidean distance in tile units between the camera tile and the marked
                    // tile.
                    var dist = Vector2.Distance((Vector2)camTile, (Vector2)marker.MarkedCoordinates);

                    var sectorGridCoordinates =
                        worldMap.GetSector(marker.MarkedCoordinates);

                    // A non-custom destination with no content is dropped once its sector is
                    // charted or the camera comes close, and the player is told it was empty.
                    if (dist < autoUnmarkDist ||
                        (marker.MarkerData.contentRef == null && !marker.MarkerData.isCustomMarker && SaveDataSingleton<RunSaveData>.ActiveSave.IsSectorCharted(sectorGridCoordinates)))
                    {
                        if (marker.MarkerData.contentRef == null && !marker.MarkerData.isCustomMarker)
                        {
                            var notificationManager = GameManagers.TryGetManager<NotificationManager>();
                            if (notificationManager)
                            {
                                notificationManager.EnqueueNotification(NotificationType.Information,
                                    reachEmptyDestinationTitle, reachEmptyDestinationMessage);
                            }
                        }

                        // This call changes activeMarkers, so at most one marker is removed per
                        // frame.
                        playersMarkersManager.RemoveMarker(marker.MarkerData);

                        break; // The above call will mutate the markerslist and invalidate the iterator. We must break it.
                    }
                }
            }

            var proximity = playersMarkersManager.ComputeProximityMarker(camTile);
            if (proximity == null)
            {
                proximityMarker.gameObject.SetActive(false);
            }
            else
            {
                // Setting up the same content each frame does not rebuild the icon, and false
                // hides the icon while its tile is on screen.
                proximityMarker.Setup(proximity, false);
                proximityMarker.gameObject.SetActive(true);
            }
        }
    }
}

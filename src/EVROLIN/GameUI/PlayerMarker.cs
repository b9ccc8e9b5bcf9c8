/*
 * Keeps one screen-space marker pointing at a marked world map tile. When the tile is on screen
 * the marker sits over it; otherwise it is pinned to the edge of its parent rectangle in the
 * tile's direction. The marker owns a pooled icon, built from the marker's content and intel, that
 * is recreated on enable and in RefreshIcon and released on disable. Clicking the icon requests a
 * long-distance move to the tile, or cancels one already heading there. Each Update eases the
 * direction angle, but eases the position only after the marker crosses the rectangle's border.
 */
using EVROLIN.Camera;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class PlayerMarker : MonoBehaviour
    {
        [SerializeField]
        private GameObject                       scaler;
        /// <summary>
        /// Lerp factor per second for the arrow angle; higher values turn faster.
        /// </summary>
        [SerializeField]
        private float angularLerpSpeed  = 1.0f;
        [SerializeField]
        private float positionLerpSpeed = 10.0f;

        private CameraManager         cameraManager;
        private IntelsManager         intelsManager;
        private CharactersManager     charactersManager;
        private WorldMapComponent     worldMap;
        private InventoryMapPoi       poiIcon;
        private PrefabPools           prefabPools;
        private float                 currentMarkerAngle;
        private float                 targetMarkerAngle;
        private MarkerData            markerData;
        private RectTransform         rectTransform;
        private RectTransform         parentTransform;
        private bool                  lerping;
        /// <summary>
        /// When false, the icon is hidden while its tile is visible, so it only appears as an edge
        /// pointer.
        /// </summary>
        private bool                  showWhenTargetIsOnScreen = true;
        /// <summary>
        /// Set again by Setup so the next Update snaps angle and position instead of easing them.
        /// </summary>
        private bool                  firstUpdate              = true;

        /// <summary>
        /// Scale passed to SetMarked for this marker's icon, which halves its outline stroke width.
        /// </summary>
        private float                 scaleOverride            = 2f;

        public MarkerData MarkerData => markerData;

        public TypedCoordinates<TileCoordinates> MarkedCoordinates => markerData.coordinates;

        private void Awake()
        {
            rectTransform   = transform as RectTransform;
            cameraManager   = GameManagers.TryGetManager<CameraManager>();
            worldMap        = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            intelsManager   = GameManagers.GetManager<IntelsManager>();
            prefabPools     = GameManagers.GetManager<PrefabPools>();
            charactersManager = GameManagers.GetManager<CharactersManager>();
            // Stays subscribed for the marker's lifetime and is removed in OnDestroy.
            charactersManager.onLongDistanceMoveStopped.AddListener(OnLongDistanceMoveStopped);
        }

        private void OnDestroy()
        {
            charactersManager.onLongDistanceMoveStopped.RemoveListener(OnLongDistanceMoveStopped);
        }

        /// <summary>
        /// Clears the icon's marked outline once the long-distance move stops.
        /// </summary>
        private void OnLongDistanceMoveStopped()
        {
            if (poiIcon != null)
            {
                poiIcon.SetMarked(false);
            }
        }

        /// <summary>
        /// The icon and angle are rebuilt only when the content differs and the object is active;
        /// an inactive marker gets them in OnEnable instead. With the same content, only
        /// showWhenTargetIsOnScreen and the snap flag change, so PlayerMarkers can call this every
        /// frame for its proximity marker without rebuilding the icon.
        /// </summary>
        public void Setup(MarkerData markedContent, bool showWhenTargetIsOnScreen = true)
        {
            this.showWhenTargetIsOnScreen = showWhenTargetIsOnScreen;
            // The parent rectangle is the area the marker is kept inside.
            parentTransform = transform.parent as RectTransform;
            firstUpdate = true;
            if (markedContent != markerData)
            {
                markerData = markedContent;
                
                if (isActiveAndEnabled)
                {
                    targetMarkerAngle = ComputeMarkerAngle();
                    InstantiateMarkerIcon(markerData);
                }
            }
        }

        private void OnEnable()
        {
            // Both angles start equal so the arrow does not swing in from an old direction when it
            // is enabled.
            currentMarkerAngle = targetMarkerAngle = ComputeMarkerAngle();
            InstantiateMarkerIcon(markerData);
        }

        /// <summary>
        /// Releases the icon so a re-enabled marker builds a fresh one.
        /// </summary>
        private void OnDisable()
        {
            if (poiIcon != null)
            {
                GaoHelpers.DestroyGao(poiIcon);
                poiIcon = null;
            }
        }

        /// <summary>
        /// Rebuild the icon (in case a new intel was discovered)
        /// </summary>
        public void RefreshIcon()
        {
            InstantiateMarkerIcon(markerData);
            // A custom marker that is the current long-distance destination gets its outline back
            // after the rebuild, because CreatePoiIcon sets the icon up without its marked status.
            if (markerData.isCustomMarker && charactersManager.IsLongDistanceDestination(markerData))
            {
                poiIcon.SetMarked(true, scaleOverride);
            }
        }
        
        /// <summary>
        /// Clicks toggle the move: while this tile is the destination, a click cancels the move and
        /// regroups on the leader; otherwise a click requests the move and outlines the icon.
        /// </summary>
        private void OnMarkerClicked(InventoryMapPoi poi, Vector2 clickPosition)
        {
            // If this destination was marked and represontative of a long distance destination; cancel it
            if (charactersManager.IsLongDistanceDestination(markerData))
            {
                charactersManager.CancelLongDistanceMove(regroupOnLeader: true);
            }
            else
            {
                charactersManager.RequestLongDistanceMove(markerData);
                poi.SetMarked(true, scaleOverride);
            }
        }

        /// <summary>
        /// Partial intel or missing content gives a generic icon, the custom-marker prefab for
        /// custom markers and the partial-intel prefab otherwise. Full content uses the landmark
        /// container whose rebuilt content reference equals the marker's; if none matches, no icon
        /// is created.
        /// </summary>
        private void InstantiateMarkerIcon(MarkerData markerData)
        {
            if (poiIcon != null)
            {
                GaoHelpers.DestroyGao(poiIcon);
                poiIcon = null;
            }

            var intel = intelsManager.FindIntel(markerData.coordinates);
            if ((intel != null && intel.isPartial) || markerData.contentRef == null)
            {
                CreatePoiIcon(markerData.isCustomMarker ? GlobalSettings.UISettings.customMarkerPrefab : GlobalSettings.UISettings.partialIntelPrefab);
                return;
            }

            if (markerData.contentRef.PoiPrefab.TryGetComponent<Landmark>(out var landmark))
            {
                foreach (var intelPoi in landmark.InventoryMapPoiContainers)
                {
                    var check = worldMap.BuildPoiContentReference(markerData.contentRef.PoiCell, intelPoi);
                    if (check == markerData.contentRef)
                    {
                        CreatePoiIcon(intelPoi.poiPrefab);
                        return;
                    }
                }
            }
            else
            {
                Debug.LogError($"Landmark {markerData.contentRef.PoiPrefab.name} does not have a Landmark component");
            }
        }

        /// <summary>
        /// Returns the signed angle in degrees around the camera's forward axis, from the
        /// camera-to-tile direction to the camera's up, with both projected onto the screen plane.
        /// Heights are zeroed first, so only the horizontal offset counts. A tile straight ahead
        /// gives about 0.
        /// </summary>
        private float ComputeMarkerAngle()
        {
            var cameraTransform = cameraManager.CameraController.Camera.transform;
            var markedPositionOnWorldMap = worldMap.ConvertToWorldSpacePosition(markerData.coordinates);
            markedPositionOnWorldMap.y = 0;
            var cameraPos = cameraManager.CameraController.transform.position;
            cameraPos.y = 0;
            var cameraToMarked = (markedPositionOnWorldMap - cameraPos).normalized;
            var cameraUp = Vector3.ProjectOnPlane(cameraTransform.up, cameraTransform.forward).normalized;
            var angle = Vector3.SignedAngle(Vector3.ProjectOnPlane(cameraToMarked, cameraTransform.forward).normalized, cameraUp,cameraTransform.forward);
            return angle;
        }

        private void Update()
        {
            if (cameraManager == null)
            {
                return;
            }

            targetMarkerAngle = ComputeMarkerAngle();
            if (firstUpdate)
            {
                currentMarkerAngle = targetMarkerAngle;
            }
            else
            {
                currentMarkerAngle = Mathf.LerpAngle(currentMarkerAngle, targetMarkerAngle, Time.deltaTime * angularLerpSpeed);
            }

            var targetWorldpos = worldMap.ConvertToWorldSpacePosition(markerData.coordinates);
            var screenPos = (Vector2)cameraManager.CameraController.Camera.WorldToScreenPoint(targetWorldpos);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentTransform, screenPos, null, out var localPoint);
            var isLocalPointInRectangle = parentTransform.rect.Contains(localPoint);
            // Compares where the tile is with where the marker currently sits; if they differ, the
            // marker is crossing the border and should ease rather than jump.
            var isCurrentPositionInRectangle = parentTransform.rect.Contains(rectTransform.anchoredPosition);

            if (firstUpdate)
            {
                lerping = false;
            }
            else if (isLocalPointInRectangle != isCurrentPositionInRectangle)
            {
                // Entering or leaving display rectangle, we need to lerp
                lerping = true;
            }

            if (poiIcon)
            {
                poiIcon.gameObject.SetActive(!isLocalPointInRectangle || showWhenTargetIsOnScreen);
            }


            Vector2 targetPosition;

            if (isLocalPointInRectangle)
            {
                // On screen target use target pos
                targetPosition = localPoint;
            }
            else
            {
                // Off screen target use arrow position
                float arrowAngle = currentMarkerAngle * Mathf.Deg2Rad;
                // An angle of 0 gives (0,1), straight up; 90 gives (1,0), to the right.
                var arrowDirection = new Vector2(Mathf.Sin(arrowAngle), Mathf.Cos(arrowAngle));
                var halfWidth = parentTransform.rect.width / 2.0f;
                var halfHeight = parentTransform.rect.height / 2.0f;

                // Calculate distance from center to edge of rect based on direction
                var distToEdgeX = arrowDirection.x != 0 ? halfWidth / Mathf.Abs(arrowDirection.x) : float.MaxValue;
                var distToEdgeY = arrowDirection.y != 0 ? halfHeight / Mathf.Abs(arrowDirection.y) : float.MaxValue;

                // We need to use the smaller distance range to ensure we always encompass target
                var dist = Mathf.Min(distToEdgeX, distToEdgeY);
                targetPosition = arrowDirection * dist;
            }

            if (lerping)
            {
                rectTransform.anchoredPosition = Vector2.Lerp(rectTransform.anchoredPosition, targetPosition, Time.deltaTime * positionLerpSpeed);
                // A threshold of 0.1 on the squared distance is about 0.32 units.
                if ((rectTransform.anchoredPosition - targetPosition).sqrMagnitude < 0.1f)
                {
                    // When we have reached or go past the target position, we are done lerping
                    lerping = false;
                }
            }
            else
            {
                rectTransform.anchoredPosition = targetPosition;
            }
            
            firstUpdate = false;
        }

        private void CreatePoiIcon(InventoryMapPoi poiPrefab)
        {
            poiIcon = prefabPools.GetFromPool<InventoryMapPoi>(poiPrefab, true);
            if (scaler != null)
            {
                // Parenting without keeping the world position places the icon in the scaler's
                // local space, and the lines below centre it there.
                poiIcon.transform.SetParent(scaler.transform, false);
            }
            else
            {
                poiIcon.transform.SetParent(transform, false);
            }

            var rect = poiIcon.transform as RectTransform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // displayMarkedStatus is false because the outline is set here, in OnMarkerClicked and
            // RefreshIcon, rather than by the manager's events.
            poiIcon.Setup(markerData, false, OnMarkerClicked);
            poiIcon.gameObject.SetActive(true);
        }
    }
}

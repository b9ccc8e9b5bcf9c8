/*
 * Displays the world minimap as a scrollable, zoomable UI. It layers icons for charted landmarks,
 * intels, tracking areas, the hero and one custom player marker over textures taken from the
 * minimap generator. Content setup is retried every Update until the generator exists and the
 * viewport has a non-negative width. After that, the bounding rect of discovered content drives
 * the content scale, the centering and the scroll clamping. A POI click gathers the overlapping
 * interactable icons, sorts them nearest-first and cycles through them on repeated clicks, then
 * either opens a tooltip or toggles a marker. Every tween started here is kept in one list and
 * killed on destroy.
 */
using System;
using System.Collections.Generic;
using EVROLIN.Navigation;
using EVROLIN.Progression;
using EVROLIN.Save;
using DG.Tweening;
using MPUIKIT;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class MapDisplay : MonoBehaviour
    {
        private const string unclearedFogGroupName = "Uncleared Fog";
        private const string unchartedFogGroupName = "Uncharted Fog";
        private const string poiGroupName = "POI";
        private const string trackingAreaGroupName = "Tracking Area";

        /// <summary>
        /// Upper bound for the content scale. Both the zoom calculation and the zoom application
        /// clamp to [1, maxZoomLevel], so a value of 1 or less keeps the map unzoomed.
        /// </summary>
        [SerializeField] private float maxZoomLevel = 1.0f;
        [SerializeField] private float minUnclearedFogAlpha = 0.4f;
        [SerializeField] private float maxUnclearedFogAlpha = 0.8f;
        /// <summary>
        /// Together with the next field, this is the charted-sector count range that is mapped onto
        /// the uncleared fog alpha range; counts outside the range clamp to its ends.
        /// </summary>
        [SerializeField] private int sectorChartedForMinAlpha = 50;
        [SerializeField] private int sectorChartedForMaxAlpha = 500;

        /// <summary>
        /// Prefab assets whose instances can be marked and can take part in overlap cycling. They
        /// are matched against each icon's sourcePrefab, and an empty list lets every icon pass.
        /// </summary>
        [SerializeField] private List<InventoryMapPoi> markersFilter = new();
        /// <summary>
        /// Prefabs whose spawned icons pulse forever. Unlike markersFilter, an empty list matches
        /// nothing, because PassFilter is called with false for this list.
        /// </summary>
        [SerializeField] private List<InventoryMapPoi> blinkingPoiFilter = new();
        [SerializeField] private bool allowCustomMarker = true;

        [SerializeField] private RawImage overlayTargetImage;
        [SerializeField] private RectTransform poisRoot;
        [SerializeField] private GameObject heroPoi;
        [SerializeField] private GameObject trackedAreaPrefab;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RawImage unchartedFogTargetImage;
        [SerializeField] private RawImage unclearedFogTargetImage;
        [SerializeField] private bool animateCurrentCampFireTrackingArea;
        [SerializeField] private bool drawAllTrackingArea;

        private RawImage mapImage;
        private MiniMapGenerator miniMapGenerator;
        private WorldMapComponent worldMap;
        private CharactersManager charactersManager;
        private IntelsManager intelsManager;
        private HeroTrackingManager heroTrackingManager;
        private PlayerMarkersManager playersMarkersManager;
        /// <summary>
        /// Set once TryInitializeContent completes. Start, Update and dimension changes all call
        /// it, so this flag keeps icons from being built twice.
        /// </summary>
        private bool contentInitialized;
        /// <summary>
        /// Computed by TryCenterMap and written to the ScrollRect later by the deferred
        /// ApplyDesiredVerticalNormalizedPosition.
        /// </summary>
        private float desiredVerticalNormalizedPosition;
        private bool mapCentered;
        /// <summary>
        /// Rectangle in tile units around charted sectors, active POIs, the custom marker, the hero
        /// and the displayed tracking areas. It is computed once during initialization and read by
        /// zoom, centering and scroll clamping.
        /// </summary>
        private Rect boundingRect;
        private InventoryMapPoi customMarkerPoi;

        /// <summary>
        /// Tracking areas actually drawn; they also widen the bounding rect.
        /// </summary>
        private readonly List<HeroTrackingManager.TrackingArea> trackingAreaDisplayed = new();
        /// <summary>
        /// Tile coordinates of each spawned landmark and partial intel icon. Each one widens the
        /// bounding rect by 15 tiles on every side.
        /// </summary>
        private readonly List<TypedCoordinates<TileCoordinates>> activePoisCoordinates = new();
        /// <summary>
        /// Includes infinite yoyo loops, so OnDestroy must kill every entry.
        /// </summary>
        private readonly List<Tweener> tweeners = new();

        // MONO BEHAVIOR METHODS

        private void Awake()
        {
            // Store the ref
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            // The generator is read from the same GameObject as the world map component.
            miniMapGenerator = worldMap.GetComponent<MiniMapGenerator>();

            // Get persistent managers
            intelsManager = GameManagers.TryGetManager<IntelsManager>();
            // CharactersManager is fetched with GetManager while the other three use
            // TryGetManager. Only heroTrackingManager is null-checked before use here.
            charactersManager = GameManagers.GetManager<CharactersManager>();
            heroTrackingManager = GameManagers.TryGetManager<HeroTrackingManager>();
            playersMarkersManager = GameManagers.TryGetManager<PlayerMarkersManager>();
            
            activePoisCoordinates.Clear();
        }

        private void Start()
        {
            // Initialization can fail on the first frame. Update keeps retrying it and centers the
            // map while mapCentered is still false.
            if (TryInitializeContent())
            {
                AdjustZoomLevelToDiscoveredSectors();
                mapCentered = TryCenterMap();
            }

            // Removed again in OnDestroy.
            scrollRect.onValueChanged.AddListener(OnScroll);
        }

        /// <summary>
        /// Builds every icon and texture binding once and returns true when content is ready. It
        /// returns false without side effects while the generator is missing or the viewport width
        /// is negative.
        /// </summary>
        private bool TryInitializeContent()
        {
            if (contentInitialized)
            {
                return true;
            }
            
            if (!miniMapGenerator)
            {
                return false;
            }

            var viewPortWidth = scrollRect.viewport.rect.width;
            // A negative width means layout has not produced a rect yet; returning false lets
            // Update retry next frame. A width of zero passes.
            if (viewPortWidth < 0)
            {
                return false;
            }

            // The content is made square with its side equal to the viewport width. From here on,
            // zoom is applied through localScale rather than through size.
            scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, viewPortWidth);
            scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewPortWidth);

            // Setup Textures
            mapImage = scrollRect.content.GetComponent<RawImage>();
            // The click listener is added only when absent and is linked to this display through
            // Setup.
            if (!mapImage.TryGetComponent<MapClickListener>(out _))
            {
                mapImage.gameObject.AddComponent<MapClickListener>().Setup(this);
            }

            mapImage.texture = miniMapGenerator.MiniMap;
            unchartedFogTargetImage.texture = miniMapGenerator.UnchartedFogTexture;
            if (unclearedFogTargetImage)
            {
                unclearedFogTargetImage.texture = miniMapGenerator.UnclearedFogTexture;
                // With the show-all-map cheat, uncharted fog is hidden and uncleared fog stays at
                // the minimum alpha whatever the progress.
                if (GameSettings.ActiveSave.cheats.showAllMap)
                {
                    unchartedFogTargetImage.enabled = false;
                    unclearedFogTargetImage.color = new Color(0, 0, 0, minUnclearedFogAlpha);
                }
                else
                {
                    // More charted sectors give a darker uncleared fog. With defaults 50 to 500
                    // mapped onto 0.4 to 0.8, 275 charted sectors gives InverseLerp 0.5 and alpha
                    // 0.6.
                    var alpha = Mathf.Lerp(
                        minUnclearedFogAlpha,
                        maxUnclearedFogAlpha,
                        Mathf.InverseLerp(sectorChartedForMinAlpha, sectorChartedForMaxAlpha,
                            RunSaveData.ActiveSave.numberOfChartedSector));
                    unclearedFogTargetImage.color = new Color(0, 0, 0, alpha);
                }
            }

            if (overlayTargetImage)
            {
                overlayTargetImage.texture = miniMapGenerator.MiniMapOverlay;
            }

            // Display charted landmarks
            foreach (var cell in worldMap.HeightMap.Landmarks())
            {
                // Only landmarks in charted sectors get icons here; DrawIntels can add icons for
                // other cells.
                if (cell.sector.IsCharted())
                {
                    CreateMapIconIfNeeded(cell);
                }
            }

            if (heroTrackingManager)
            {
                var newIntelsAnimated = false;
                trackingAreaDisplayed.Clear();
                // When the hero tracking manager reports exactly one intersection, tracking areas
                // are drawn only if drawAllTrackingArea is set. Otherwise every tracking area is
                // drawn.
                var isCurrentTrackedAreaIsTheCampFire =
                    heroTrackingManager.TrackingAreaIntersections.Count == 1;
                if (!isCurrentTrackedAreaIsTheCampFire || drawAllTrackingArea)
                {
                    foreach (var area in heroTrackingManager.TrackingAreas)
                    {
                        var trackedPoiTransform =
                            UnityEngine.Object.Instantiate(trackedAreaPrefab, poisRoot);
                        var sizeDeltaSquare = trackedPoiTransform.GetComponent<RectTransform>();
                        // The diameter goes straight into the pixel-to-image conversion. The
                        // center, in contrast, is first converted from tiles to pixels by
                        // ComputePixelCoordinates.
                        sizeDeltaSquare.sizeDelta =
                            ConvertMapPixelCoordinateToImageCoordinate(new Vector2(area.radius * 2, area.radius * 2));
                        SetTrsToMapPixelCoordinate(sizeDeltaSquare, ComputePixelCoordinates(area.center));
                        trackingAreaDisplayed.Add(area);

                        if (animateCurrentCampFireTrackingArea &&
                            trackedPoiTransform.TryGetComponent<MPImageBasic>(out var mpImage))
                        {
                            // Only an area whose center lies in the hero's current sector gets the
                            // fill animation.
                            var heroActualSector = charactersManager.GetMainHero().GetComponent<Locus>().GetActualSector();
                            var trackingSector = worldMap.GetSector(area.center);
                            if (heroActualSector == trackingSector)
                            {
                                mpImage.fillAmount = 0;
                                // The fill runs from 0 to 1 over 3 seconds, and new intels are
                                // drawn on completion so they appear after the reveal. If several
                                // areas animate, only the first completion finds new intels,
                                // because DrawIntels clears isNew.
                                tweeners.Add(DOTween.To(x => { mpImage.fillAmount = x; }, 0, 1, 3)
                                    .OnComplete(() => { DrawIntels(false, true); }));
                                newIntelsAnimated = true;
                            }
                        }
                    }
                }

                // Draw existing intels
                DrawIntels(true, false);

                // Draw new intels now when they are not drawn after the animation
                if (!newIntelsAnimated)
                {
                    DrawIntels(false, true);
                }
            }

            // Placed before the bounding rect is computed so that the custom marker contributes to
            // it.
            UpdateCustomMarkerIcon();


            // This must run after icons, tracking areas and the custom marker exist. It reads
            // activePoisCoordinates, trackingAreaDisplayed and customMarkerPoi.
            boundingRect = CalculateBoundingRectOfDiscoveredSectors();

            if (heroPoi != null)
            {
                UpdateMainHeroIconPosition();
            }

            contentInitialized = true;
            return true;
        }

        /// <summary>
        /// Keeps at most one custom marker icon in step with the markers manager. It creates the
        /// icon on first need, repositions it on every call and destroys it when no custom marker
        /// remains. It does nothing when allowCustomMarker is false.
        /// </summary>
        private void UpdateCustomMarkerIcon()
        {
            if (allowCustomMarker)
            {
                // Find marker
                MarkerData customMarkerData = playersMarkersManager.Markers.Find(m => m.contentRef == null && m.isCustomMarker);
                
                // If there is a custom marker
                if (customMarkerData != null)
                {
                    if (customMarkerPoi == null)
                    {
                        // Create custom marker
                        customMarkerPoi = Instantiate(GlobalSettings.UISettings.customMarkerPrefab, poisRoot);
                        // Set up with false where landmark icons pass true; clicks on it route to
                        // OnCustomMarkerClick.
                        customMarkerPoi.Setup(customMarkerData, false, OnCustomMarkerClick, scrollRect.content);
                    }

                    // Set position
                    SetTrsToMapPixelCoordinate(customMarkerPoi.gameObject.GetComponent<RectTransform>(), ComputePixelCoordinates(customMarkerData.coordinates));
                }
                else if (customMarkerPoi != null)
                {
                    Destroy(customMarkerPoi.gameObject);
                    customMarkerPoi = null;
                }
            }
        }

        /// <summary>
        /// Clicking the custom marker removes it. UpdateCustomMarkerIcon then destroys the icon,
        /// because the Find no longer matches.
        /// </summary>
        private void OnCustomMarkerClick(InventoryMapPoi poi, Vector2 clickPosition)
        {
            playersMarkersManager.ClearCustomMarker();
            UpdateCustomMarkerIcon();
        }

        /// <summary>
        /// Spawns one icon per InventoryMapPoi container of the cell's landmark prefab and returns
        /// the first one spawned. It returns null when the prefab has no Landmark component or no
        /// containers. Every call instantiates new icons for the cell.
        /// </summary>
        private InventoryMapPoi CreateMapIconIfNeeded(HeightMap.Cell cell)
        {
            InventoryMapPoi ret = null;
            var landmark = cell.landmark.prefab.GetComponent<Landmark>();
            if (landmark)
            {
                foreach (var container in landmark.InventoryMapPoiContainers)
                {
                    // First, spawn the prefab INACTIVE
                    var spawnItem = container.poiPrefab.InstantiateDisabled<InventoryMapPoi>(poisRoot);
                    // PassFilter compares filter entries with sourcePrefab, so both filters depend
                    // on this assignment.
                    spawnItem.sourcePrefab = container.poiPrefab.gameObject;
                    
                    // Create the content reference
                    var contentReference = worldMap.BuildPoiContentReference(cell, container);
                    
                    // Set up BEFORE activating
                    spawnItem.Setup(new MarkerData(contentReference), true, OnPoiClick, scrollRect.content);
                    
                    // Then activate it
                    spawnItem.gameObject.SetActive(true);

                    // Store position
                    activePoisCoordinates.Add(contentReference.Coordinates);

                    // Position it
                    SetTrsToMapPixelCoordinate(spawnItem.GetComponent<RectTransform>(), ComputePixelCoordinates(contentReference.Coordinates));
                    // Only the first container's icon is returned; DrawIntels applies the
                    // new-intel punch to it.
                    if (!ret)
                    {
                        ret = spawnItem;
                    }

                    if (PassFilter(spawnItem, blinkingPoiFilter, false))
                    {
                        // Scales to 1.5 over 0.5 seconds and yoyos back forever until OnDestroy
                        // kills it.
                        tweeners.Add(spawnItem.transform.DOScale(1.5f, 0.5f).SetLoops(-1, LoopType.Yoyo));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Compared against tooltipClosedFrame. The initial -1 never equals Time.frameCount, so
        /// this is false until a tooltip has closed.
        /// </summary>
        public bool WasTooltipClosedThisFrame => tooltipClosedFrame == Time.frameCount;
        private int tooltipClosedFrame = -1;

        /// <summary>
        /// Chooses which overlapping POI a click acts on. Example: clicking A where the overlap
        /// list sorted by click distance is [B, A, C] selects A at index 1. Clicking A again at the
        /// same spot yields the same list, so selection moves to C, then wraps to B. A different
        /// list, or a clicked POI missing from the stored list, restarts the cycle.
        /// </summary>
        private void OnPoiClick(InventoryMapPoi clickedPoi, Vector2 clickPosition)
        {
            // Get overlapping POIs (including the current one)
            List<InventoryMapPoi> overlappingPois = GetOverlappingPois(clickedPoi, clickPosition);

            string result = string.Join(", ", overlappingPois.ConvertAll(poi => poi.name));
            Debug.Log("Overlapping POIs: [" + result + "]");
            
            // If no overlaps found, return early
            if (overlappingPois.Count == 0)
                return;
    
            // Check if we're starting a new cycle or continuing an existing one
            if (lastPoiList.Count == 0 || !lastPoiList.Contains(clickedPoi) || !AreListEquals(overlappingPois, lastPoiList))
            {
                // New cycle - start from the clicked POI
                lastPoiList = overlappingPois;
                // This is -1 when the clicked POI was filtered out of the list; resetting to 0
                // then picks the nearest overlapping POI.
                lastPoiIndex = overlappingPois.IndexOf(clickedPoi);
                
                // Handle case where clicked POI might not be in the list
                if (lastPoiIndex < 0)
                    lastPoiIndex = 0;
            }
            else
            {
                // Continue the cycle - move to next POI
                lastPoiIndex = (lastPoiIndex + 1) % lastPoiList.Count;
            }
    
            // After the branches above, the index is already in range; the clamp keeps it there if
            // the list shrinks between clicks.
            InventoryMapPoi selectedPoi = lastPoiList[Math.Clamp(lastPoiIndex, 0, lastPoiList.Count -1)];

            // Compares by element identity and position, so the same POIs in a different distance
            // order count as a new cycle.
            bool AreListEquals(List<InventoryMapPoi> list1, List<InventoryMapPoi> list2)
            {
                if (list1.Count != list2.Count)
                    return false;
		
                for (int i = 0; i < list1.Count; i++)
                {
                    if (list1[i] != list2[i])
                        return false;
                }
		
                return true;
            }
    
            HandlePoiClick(selectedPoi);
        }

        /// <summary>
        /// Scans the direct children of poisRoot for active, enabled, interactable icons that pass
        /// markersFilter and overlap the reference rect. Each must overlap by more than 15% of the
        /// smaller area. The matches are returned nearest-first by the distance from their
        /// world-space center to the click. The reference icon is included when it meets the same
        /// conditions.
        /// </summary>
        private List<InventoryMapPoi> GetOverlappingPois(InventoryMapPoi referencePoi, Vector2 clickPosition)
        {
            // Store the POIs we find
        List<(InventoryMapPoi poi, float distance)> overlappingPois = new List<(InventoryMapPoi, float)>();
    
    // Check if poisRoot exists
    if (poisRoot == null || referencePoi == null)
        return new List<InventoryMapPoi>();
    
    RectTransform referenceRect = referencePoi.GetComponent<RectTransform>();
    if (referenceRect == null)
        return new List<InventoryMapPoi>();
    
    // Loop through all children in poisRoot
    foreach (Transform child in poisRoot)
    {
        // Get the InventoryMapPoi component
        InventoryMapPoi childPoi = child.GetComponent<InventoryMapPoi>();
        
        // Skip if no component or it's disabled or inactive
        if (childPoi == null || !childPoi.enabled || !childPoi.gameObject.activeInHierarchy)
            continue;
        
        // Check if the button component is enabled and interactable
        Button childButton = childPoi.GetComponent<Button>();
        // Icons without a Button, or with a non-interactable one, never take part in cycling.
        if (childButton == null || !childButton.interactable)
            continue;
        
        // Get the RectTransform
        RectTransform childRect = childPoi.GetComponent<RectTransform>();
        if (childRect == null)
            continue;
        
        // First check if they overlap with minimum area requirement
        if (RectTransformOverlaps(referenceRect, childRect) &&
            PassFilter(childPoi, markersFilter))
        {
            // Get world corners of the child POI to calculate center
            Vector3[] childCorners = new Vector3[4];
            childRect.GetWorldCorners(childCorners);
            // World corners 0 and 2 are bottom-left and top-right, so their midpoint is the
            // center.
            Vector2 childCenter = (childCorners[0] + childCorners[2]) * 0.5f;
            
            // Calculate distance to click point
            float distance = Vector2.Distance(childCenter, clickPosition);
            
            // Add to list with distance
            overlappingPois.Add((childPoi, distance));
        }
    }
    
    // Sort by distance (closest first)
    overlappingPois.Sort((a, b) => a.distance.CompareTo(b.distance));
    
    // Convert to regular list
    List<InventoryMapPoi> result = new List<InventoryMapPoi>();
    foreach (var item in overlappingPois)
    {
        result.Add(item.poi);
    }
    
    return result;
        }
        
        /// <summary>
        /// Overlap test with a minimum shared area. Example: two 10 by 10 rects offset by 8 in x
        /// share 2 by 10, an area of 20. The smaller area is 100, so the threshold is 15 and 20
        /// passes. An offset of 9 shares 10 and fails.
        /// </summary>
        private bool RectTransformOverlaps(RectTransform a, RectTransform b, float minAreaRatio = 0.15f)
        {
            if (a == null || b == null)
                return false;
    
            // Get world corners
            Vector3[] aCorners = new Vector3[4];
            Vector3[] bCorners = new Vector3[4];
            a.GetWorldCorners(aCorners);
            b.GetWorldCorners(bCorners);
    
            // Create rectangles
            Rect aRect = new Rect(aCorners[0], aCorners[2] - aCorners[0]);
            Rect bRect = new Rect(bCorners[0], bCorners[2] - bCorners[0]);
    
            // Check if they overlap at all
            if (!aRect.Overlaps(bRect))
                return false;
    
            // Calculate overlap area
            float overlapXMin = Mathf.Max(aRect.xMin, bRect.xMin);
            float overlapXMax = Mathf.Min(aRect.xMax, bRect.xMax);
            float overlapYMin = Mathf.Max(aRect.yMin, bRect.yMin);
            float overlapYMax = Mathf.Min(aRect.yMax, bRect.yMax);
    
            // Calculate width and height of overlap
            float overlapWidth = Mathf.Max(0, overlapXMax - overlapXMin);
            float overlapHeight = Mathf.Max(0, overlapYMax - overlapYMin);
    
            // Calculate overlap area
            float overlapArea = overlapWidth * overlapHeight;
    
            // Calculate minimum area based on smaller rectangle
            float totalArea = Mathf.Min(aRect.width * aRect.height, bRect.width * bRect.height);
            float minArea = totalArea * minAreaRatio;
    
            // Return true only if overlap area is at least minAreaRatio of the smaller area
            return overlapArea > minArea;
        }

        /// <summary>
        /// Cycling state for OnPoiClick: the last ordered overlap list and the position selected in
        /// it.
        /// </summary>
        private int lastPoiIndex;
        private List<InventoryMapPoi> lastPoiList = new();
        /// <summary>
        /// At most one tooltip is open; the reference is cleared when it closes or when the map
        /// scrolls.
        /// </summary>
        InventoryMapPoiToolTip toolTipInstance;
        
        /// <summary>
        /// Does nothing while a tooltip is open. Otherwise it tries to open the POI's tooltip. If
        /// none opens and the POI passes markersFilter, it toggles the POI's marker; adding first
        /// clears all existing markers.
        /// </summary>
        private void HandlePoiClick(InventoryMapPoi poi)
        {
            if (toolTipInstance == null)
            {
                if (poi.ToolTipPrefab != null)
                {
                    toolTipInstance = poi.ToolTipPrefab.TryOpenToolTip(poi);
                    if (toolTipInstance != null)
                    {
                        // POIs that cannot be marked still show a tooltip, but without the mark
                        // button.
                        if (!PassFilter(poi, markersFilter))
                        {
                            toolTipInstance.RemoveMarkButton();
                        }

                        var ratio = scrollRect.content.transform.localScale.x;
                        // Divides by the content's zoom; at zoom 2 the tooltip's local scale is
                        // halved.
                        toolTipInstance.transform.localScale /= ratio;
                        // Clears the reference and records the frame so that
                        // WasTooltipClosedThisFrame reports it.
                        toolTipInstance.onClosed.AddListener(() =>
                        {
                            toolTipInstance = null;
                            tooltipClosedFrame = Time.frameCount;
                        });
                    }
                }

                if (toolTipInstance == null && PassFilter(poi, markersFilter))
                {
                    if(playersMarkersManager.IsMarked(poi.MarkerData))
                    {
                        playersMarkersManager.RemoveMarker(poi.MarkerData);
                    }
                    else
                    {
                        playersMarkersManager.ClearAllMarkers();
                        playersMarkersManager.AddMarker(poi.MarkerData);
                    }
                }
            }
        }

        /// <summary>
        /// Matches by prefab identity. An icon passes only if some filter entry's GameObject is its
        /// sourcePrefab, or if the filter is empty and the default is true.
        /// </summary>
        bool PassFilter(InventoryMapPoi poi, List<InventoryMapPoi> filter, bool valueToReturnWhenFilterIsEmpty = true)
        {
            if (filter.Count == 0)
            {
                // No filter, all POI should pass
                return valueToReturnWhenFilterIsEmpty;
            }

            foreach (var filtered in filter)
            {
                if (filtered.gameObject == poi.sourcePrefab)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Kills every tracked tween, asks the PlayerMarker components under the parent canvas to
        /// refresh their icons, and detaches the scroll listener.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var tweener in tweeners)
            {
                tweener.Kill();
            }

            var theCanvas = GetComponentInParent<Canvas>();
            if (theCanvas)
            {
                // Called without includeInactive, so only active PlayerMarker components are
                // refreshed.
                var playerMarkers = theCanvas.GetComponentsInChildren<PlayerMarker>();
                foreach (var marker in playerMarkers)
                {
                    marker.RefreshIcon();
                }
            }

            scrollRect.onValueChanged.RemoveListener(OnScroll);
        }

        /// <summary>
        /// The two flags select intels whose isNew is true or false respectively. Partial intels
        /// get a partialIntelPrefab icon at their own coordinates, and full intels get landmark
        /// icons for their cell. A new intel is punched and then marked not new, so each intel is
        /// animated once.
        /// </summary>
        private void DrawIntels(bool drawExistingIntel, bool drawNewIntel)
        {
            foreach (var intel in intelsManager.Intels)
            {
                if ((intel.isNew && drawNewIntel) || (!intel.isNew && drawExistingIntel))
                {
                    InventoryMapPoi newIntelPoi;
                    if (intel.isPartial)
                    {
                        // Partial intels also add their coordinates to activePoisCoordinates, like
                        // landmark icons do.
                        newIntelPoi = Instantiate(GlobalSettings.UISettings.partialIntelPrefab, poisRoot);
                        newIntelPoi.Setup(new MarkerData(intel), true, OnPoiClick, scrollRect.content);

                        // Store position
                        activePoisCoordinates.Add(intel.intelCoordinates);

                        // Position it
                        SetTrsToMapPixelCoordinate(newIntelPoi.GetComponent<RectTransform>(), ComputePixelCoordinates(intel.intelCoordinates));
                    }
                    else
                    {
                        newIntelPoi = CreateMapIconIfNeeded(intel.contentRef.PoiCell);
                    }

                    if (intel.isNew)
                    {
                        // Blink if new
                        tweeners.Add(newIntelPoi.transform.DOPunchScale(
                            Vector3.one * 0.4f, // Scale amplitude
                            5f, // Duration 
                            2, // Vibrato (number of oscillations)
                            0.2f // Elasticity (0-1)
                        ));

                        // Once cleared, later calls, including the tracking-area tween completion,
                        // treat this intel as existing.
                        intel.isNew = false;
                    }
                }
            }
        }

        /// <summary>
        /// Retries initialization each frame, keeps attempting to center until TryCenterMap
        /// succeeds, and moves the hero icon every frame once content exists.
        /// </summary>
        private void Update()
        {
            if (TryInitializeContent())
            {
                if (!mapCentered)
                {
                    AdjustZoomLevelToDiscoveredSectors();
                    mapCentered = TryCenterMap();
                }

                if (heroPoi)
                {
                    UpdateMainHeroIconPosition();
                }
            }
        }

        /// <summary>
        /// Unity calls this when the RectTransform size changes. Zoom and centering are recomputed,
        /// but the bounding rect is kept from initialization.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            // Needs to center the content again
            if (contentInitialized)
            {
                AdjustZoomLevelToDiscoveredSectors();
                mapCentered = TryCenterMap();
            }
        }

        /// <summary>
        /// Turns a fraction of the content height, measured from the bottom, into a ScrollRect
        /// verticalNormalizedPosition. That point lands at viewPortRatio of the viewport height.
        /// Example: content height 1000 at scale 2 gives 2000, and with a viewport of 500 the
        /// scrollable depth is 1500. yRatio 0.5 with ratio 0.5 gives 1000 - 250 = 750, which is
        /// 0.5. yRatio 0.1 gives -50, clamped to 0.
        /// </summary>
        private float ConvertContentYRatioIntoScrollNormalizedPosition(float yRatio, float viewPortRatio)
        {
            var viewport = scrollRect.viewport;
            var content = scrollRect.content;
            var contentHeight = content.rect.height * content.localScale.y;
            var viewportHeight = viewport.rect.height;

            var scrollableDepth = contentHeight - viewportHeight;
            var scrollPosition = Mathf.Clamp(contentHeight * yRatio - viewportHeight * viewPortRatio, 0f, scrollableDepth);

            // When the content is not taller than the viewport, there is nothing to scroll and 0
            // is returned.
            return scrollableDepth > 0f ? scrollPosition / scrollableDepth : 0f;
        }

        /// <summary>
        /// Limits vertical scrolling to the bounding rect. The minimum puts its bottom edge at the
        /// viewport bottom, and the maximum puts its top edge at the viewport top.
        /// </summary>
        private void ClampScrolling()
        {
            if (scrollRect != null)
            {
                // Sometimes the vertical position can go further than the content height
                var currentNormalisedPosition = scrollRect.verticalNormalizedPosition;
                // Don't allow scroll to display blank space at the bottom
                var minNormalizedPosition =
                    ConvertContentYRatioIntoScrollNormalizedPosition(boundingRect.yMin /
                                                                     (worldMap.MapSizeZ * worldMap.SectorSize), 0f);
                // Don't allow top blank space
                // A bit bigger if needed, because at top blank is so ugly
                var maxNormalizedPosition =
                    ConvertContentYRatioIntoScrollNormalizedPosition(boundingRect.yMax /
                                                                     (worldMap.MapSizeZ * worldMap.SectorSize), 1.0f);
                // Guarantees a window of at least 0.05, so the maximum never falls below the
                // minimum.
                maxNormalizedPosition = Mathf.Max(maxNormalizedPosition, minNormalizedPosition + 0.05f);
                var clampedNormalisedPosition =
                    Mathf.Clamp(currentNormalisedPosition, minNormalizedPosition, maxNormalizedPosition);
                clampedNormalisedPosition = Mathf.Clamp01(clampedNormalisedPosition);
                // Only set if they're really different (when not, it's considered as DragScrollView by the IL2CPP)
                if (currentNormalisedPosition != clampedNormalisedPosition)
                {
                    scrollRect.verticalNormalizedPosition = clampedNormalisedPosition;
                }
            }
        }

        /// <summary>
        /// Scales a texture pixel into image rect units on each axis. With a 512-pixel texture on a
        /// 1024-unit rect, pixel (100, 50) becomes (200, 100).
        /// </summary>
        private Vector2 ConvertMapPixelCoordinateToImageCoordinate(Vector2 vector)
        {
            var mapTextureSize = new Vector2(mapImage.texture.width, mapImage.texture.height);
            var imageRect = new Vector2(mapImage.rectTransform.rect.size.x, mapImage.rectTransform.rect.size.y);
            var imageRect1 = new Vector2(vector.x / mapTextureSize.x, vector.y / mapTextureSize.y);
            return new Vector2(imageRect1.x * imageRect.x, imageRect1.y * imageRect.y);
        }

        private void SetTrsToMapPixelCoordinate(RectTransform transform, Vector2 pixelCoordinates)
        {
            var screenPosition = ConvertMapPixelCoordinateToImageCoordinate(pixelCoordinates);
            // Subtracting half the image size moves the origin from the bottom-left corner to the
            // image center. With a 1024-unit rect, image x 200 becomes -312.
            transform.anchoredPosition = new Vector2(screenPosition.x - mapImage.rectTransform.rect.size.x / 2,
                screenPosition.y - mapImage.rectTransform.rect.size.y / 2);
        }

        private void UpdateMainHeroIconPosition()
        {
            var hero = charactersManager.GetMainHero();
            // Without a main hero or a navigation anchor, the hero icon keeps its last position.
            if (hero && hero.TryGetComponent<NavigationAnchorComponentBase>(out var navigationAnchor))
            {
                var pixelPosition = ComputePixelCoordinates(navigationAnchor);
                SetTrsToMapPixelCoordinate(heroPoi.GetComponent<RectTransform>(), pixelPosition);
            }
        }

        private Vector2Int ComputePixelCoordinates(NavigationAnchorComponentBase navigationAnchor)
        {
            var heroWorldPos = navigationAnchor.transform.position;
            var currentCellNavigation = navigationAnchor.CurrentCell;
            // With a valid navigation cell, its position replaces the transform position before
            // the height map lookup.
            if (currentCellNavigation != NavigationNode.invalid)
            {
                // Fix navigation case (where positions are generally the one of the edge centers)
                heroWorldPos = currentCellNavigation.GetPosition();
            }

            var cell = worldMap.GetHeightMapCell(heroWorldPos);
            var tileCoordinates = worldMap.ConvertToTileCoordinates(cell);
            var pixelPosition = ComputePixelCoordinates(tileCoordinates);
            return pixelPosition;
        }

        /// <summary>
        /// The integer division runs before the multiply. With PixelPerSector 64, each tile is 6
        /// pixels, so tile x 25 maps to pixel 150.
        /// </summary>
        private Vector2Int ComputePixelCoordinates(TypedCoordinates<TileCoordinates> tileCoordinates)
        {
            var pixelPosition = new Vector2Int(
                tileCoordinates.x * (miniMapGenerator.PixelPerSector / 10),
                tileCoordinates.z * (miniMapGenerator.PixelPerSector / 10));
            return pixelPosition;
        }

        private void ApplyDesiredVerticalNormalizedPosition()
        {
            scrollRect.verticalNormalizedPosition = desiredVerticalNormalizedPosition;
        }

        /// <summary>
        /// Public; returns false before content exists. At zoom 1 or less, it centers vertically on
        /// the given POI, else on the main hero, else on the map middle. Above zoom 1, it centers
        /// on the bounding rect. The vertical position is applied through a zero-delay Invoke,
        /// while the horizontal position is set immediately.
        /// </summary>
        public bool TryCenterMap(PoiContentReference poiToCenter=null)
        {
            if (!contentInitialized)
            {
                return false;
            }
            
            var ratio = scrollRect.content.transform.localScale.x;

            // Adapt the map depending of the current ratio to center on the hero or map content
            float yRatio;
            if (ratio <= 1.0f)
            {
                yRatio = 0.5f; // center (which is default)
                
                if (poiToCenter != null)
                {
                    // Center on give poi
                    yRatio = (float) poiToCenter.Coordinates.z / (worldMap.MapSizeZ * worldMap.SectorSize);
                }
                else if (charactersManager.GetMainHero())
                {
                    // Center on hero
                    yRatio = (float) worldMap.ConvertToTileCoordinates(charactersManager.GetMainHero().transform.position).z /
                             (worldMap.MapSizeZ * worldMap.SectorSize);
                }
            }
            else
            {
                // Follow content
                yRatio = boundingRect.center.y / (worldMap.MapSizeZ * worldMap.SectorSize);
            }

            var content = scrollRect.content;

            // Compute normalized position with the proper yRatio
            desiredVerticalNormalizedPosition =
                ConvertContentYRatioIntoScrollNormalizedPosition(yRatio, 0.5f);

            // Apply the final vertical normalized position after the frame update
            Invoke(nameof(ApplyDesiredVerticalNormalizedPosition), 0f);
            
            // Manage xPosition because scroll bar only allow vertical scroll so we may need to adapt x position on zoom

            if (ratio > 1.0f)
            {
                // Example: map width 1000 tiles, bounding center x 750, image width 800, zoom 2.
                // This gives (0.75 - 0.5) * -800 * 2 = -400. The limit is 400 * 1 = 400, so the
                // content shifts 400 to the left.
                float newXPosition = (boundingRect.center.x / (worldMap.MapSizeX * worldMap.SectorSize) - 0.5f) *
                                     -mapImage.rectTransform.rect.size.x * ratio;
                // Half of the extra width gained by scaling, which is the furthest the scaled
                // image can shift either way.
                float limit = (mapImage.rectTransform.rect.size.x / 2.0f) * (ratio - 1.0f);
                newXPosition = Mathf.Clamp(newXPosition, -limit, limit);

                content.anchoredPosition = new Vector2(
                    newXPosition,
                    content.anchoredPosition.y
                );
            }
            else
            {
                // At zoom 1 or less, any horizontal offset left from a zoomed state is reset.
                content.anchoredPosition = new Vector2(
                    0,
                    content.anchoredPosition.y
                );
            }
            return true;
        }

        private void AdjustZoomLevelToDiscoveredSectors()
        {
            // Adjust zoom
            var zoomLevel =
                Mathf.Clamp(CalculateZoomLevel(boundingRect), 1.0f,
                    maxZoomLevel); // Allow oversized zoom or we could show blank space sometimes 
            // Only x and y are scaled; z stays 1.
            scrollRect.content.transform.localScale = new Vector3(zoomLevel, zoomLevel, 1.0f);

            // Disable vertical scrolling as it's not needed since we center the map
            scrollRect.vertical = zoomLevel <= 1.0f;
        }

        /// <summary>
        /// Tile-space bounds of what the player should see. It includes non-flooded charted cells,
        /// icons and the custom marker padded by 15 tiles, and the hero padded 12 tiles upward
        /// only. Tracking areas are padded by their radius. Everything then gets half a sector more
        /// and is clamped to the map.
        /// </summary>
        private Rect CalculateBoundingRectOfDiscoveredSectors()
        {
            var chartedCell = new List<HeightMap.Cell>();
            foreach (var landMark in worldMap.HeightMap)
            {
                if (RunSaveData.ActiveSave.IsSectorCharted(landMark.sector, false))
                {
                    chartedCell.Add(landMark);
                }
            }

            // Handle corner case
            if (chartedCell.Count == 0 && trackingAreaDisplayed.Count == 0)
            {
                // With nothing charted and no tracking areas, the rect spans the minimap texture's
                // pixel size.
                return new Rect(0, 0, mapImage.texture.width, mapImage.texture.height);
            }

            var xMin = Single.MaxValue;
            var zMin = Single.MaxValue;
            var xMax = Single.MinValue;
            var zMax = Single.MinValue;
            foreach (var image in chartedCell)
            {
                var tileCoordinates = worldMap.ConvertToTileCoordinates(image);
                if (!image.sector.Flooded)
                {
                    if (tileCoordinates.x < xMin)
                        xMin = tileCoordinates.x;
                    if (tileCoordinates.z < zMin)
                        zMin = tileCoordinates.z;
                    if (tileCoordinates.x > xMax)
                        xMax = tileCoordinates.x;
                    if (tileCoordinates.z > zMax)
                        zMax = tileCoordinates.z;
                }
            }

            // Add active POIs
            foreach (TypedCoordinates<TileCoordinates> activePoiCoordinates in activePoisCoordinates)
            {
                if (activePoiCoordinates.x - 15 < xMin)
                    xMin = activePoiCoordinates.x - 15;
                if (activePoiCoordinates.z - 15 < zMin)
                    zMin = activePoiCoordinates.z - 15;
                if (activePoiCoordinates.x + 15 > xMax)
                    xMax = activePoiCoordinates.x + 15;
                if (activePoiCoordinates.z + 15 > zMax)
                    zMax = activePoiCoordinates.z + 15;
            }
            // Add custom marker
            if(customMarkerPoi != null)
            {
                TypedCoordinates<TileCoordinates> markerCoordinates = customMarkerPoi.MarkerData.coordinates;
                if (markerCoordinates.x - 15 < xMin)
                    xMin = markerCoordinates.x - 15;
                if (markerCoordinates.z - 15 < zMin)
                    zMin = markerCoordinates.z - 15;
                if (markerCoordinates.x + 15 > xMax)
                    xMax = markerCoordinates.x + 15;
                if (markerCoordinates.z + 15 > zMax)
                    zMax = markerCoordinates.z + 15;
            }
            
            // Add hero position
            if (charactersManager.GetMainHero())
            {
                var heroPositionOnMap = worldMap.ConvertToTileCoordinates(charactersManager.GetMainHero().transform.position);
                // Only zMax is extended, because the hero icon's anchor is at its bottom.
                if (heroPositionOnMap.z + 12 > zMax) // Hero marker position is bottom middle of it
                    zMax = heroPositionOnMap.z + 12;
            }

            // Add tracking areas
            foreach (var trackingZone in trackingAreaDisplayed)
            {
                var trackingAreaCenter = trackingZone.center;
                var trackingAreaRadius = trackingZone.radius;
                if (trackingAreaCenter.x - trackingAreaRadius < xMin)
                    xMin = trackingAreaCenter.x - trackingAreaRadius;
                if (trackingAreaCenter.z - trackingAreaRadius < zMin)
                    zMin = trackingAreaCenter.z - trackingAreaRadius;
                if (trackingAreaCenter.x + trackingAreaRadius > xMax)
                    xMax = trackingAreaCenter.x + trackingAreaRadius;
                if (trackingAreaCenter.z + trackingAreaRadius > zMax)
                    zMax = trackingAreaCenter.z + trackingAreaRadius;
            }

            // Manage bordering sectors (hero sector should have half and then the adjacent one)
            xMin = Mathf.Max(0, xMin - (worldMap.SectorSize / 2));
            zMin = Mathf.Max(0, zMin - (worldMap.SectorSize / 2));
            xMax = Mathf.Min(worldMap.MapSizeX * worldMap.SectorSize, xMax + (worldMap.SectorSize / 2));
            zMax = Mathf.Min(worldMap.MapSizeZ * worldMap.SectorSize, zMax + (worldMap.SectorSize / 2));

            return Rect.MinMaxRect(xMin, zMin, xMax, zMax);
        }

        /// <summary>
        /// Largest scale that still fits the region horizontally and within the viewed share of the
        /// height. Example: a 1000 by 1000 world, a 400 by 500 region and a proportion of 1 give
        /// 2.5 and 2, so 2. That is then clamped to maxZoomLevel.
        /// </summary>
        private float CalculateZoomLevel(Rect boundingRect)
        {
            // Calculate world map dimensions
            var worldWidth = worldMap.MapSizeX * worldMap.SectorSize;
            var worldHeight = worldMap.MapSizeZ * worldMap.SectorSize;

            // Calculate bounding box dimensions
            var regionWidth = boundingRect.width;
            var regionHeight = boundingRect.height;

            // Calculate proportions
            var observedHeightProportion = Mathf.Clamp01(scrollRect.viewport.rect.height / scrollRect.content.rect.height);
            var maxWorldHeight = worldHeight * observedHeightProportion;
            var widthProportion = worldWidth / regionWidth;
            var heightProportion = maxWorldHeight / regionHeight;

            // Compute the limiting factor to fit the bounding box in the map view
            return Mathf.Clamp(Mathf.Min(widthProportion, heightProportion), 1.0f, maxZoomLevel);
        }
        
        // ON UPDATE SCROLL CALLBACK
        private void OnScroll(Vector2 position)
        {
            // Any scroll closes an open tooltip before the position is clamped.
            if (toolTipInstance != null)
            {
                toolTipInstance.CloseToolTip();
                toolTipInstance = null;
            }

            ClampScrolling();
        }

        public void OnMapBackgroundClick(PointerEventData eventData)
        {
            // Ignored while a tooltip is open or when custom markers are disallowed.
            if (toolTipInstance != null || !allowCustomMarker) 
                return;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(mapImage.rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                var rectSize = mapImage.rectTransform.rect.size;
                var pivot = mapImage.rectTransform.pivot;
                // Adding pivot times size moves the origin to the bottom-left corner. With pivot
                // 0.5 and width 1000, local x -250 becomes 0.25.
                Vector2 normalizedPoint = new Vector2(
                    (localPoint.x + rectSize.x * pivot.x) / rectSize.x,
                    (localPoint.y + rectSize.y * pivot.y) / rectSize.y
                );

                var textureSize = new Vector2(mapImage.texture.width, mapImage.texture.height);
                
                // Convert the normalized coordinates to texture pixel coordinates
                Vector2 texturePixelCoord = new Vector2(
                    normalizedPoint.x * textureSize.x,
                    normalizedPoint.y * textureSize.y
                );

                // Float division here, so with PixelPerSector 64 a texture pixel of 160 maps to
                // round(160 / 6.4) = tile 25.
                var pixelPerSector = miniMapGenerator.PixelPerSector/10.0f;
                int tempX = Mathf.RoundToInt(texturePixelCoord.x / pixelPerSector);
                int tempZ = Mathf.RoundToInt(texturePixelCoord.y / pixelPerSector);
                var tileCoordinates = new TypedCoordinates<TileCoordinates>( tempX, tempZ );

                // Replaces the custom marker position; the icon is then created or moved to match.
                playersMarkersManager.SetCustomMarker(tileCoordinates);
                UpdateCustomMarkerIcon();
            }
        }
    }
}

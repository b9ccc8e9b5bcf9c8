/*
 * Drives one point-of-interest icon on the inventory map. It stores marker data, forwards button
 * clicks together with the pointer position, and shows a marked outline whose stroke width is
 * divided by the map scale so the outline keeps its look when the map is zoomed. Setup must run
 * before Start; it initializes once, decides whether the images catch raycasts, and shows the
 * current marked state. After that, marked and unmarked events from the markers manager toggle the
 * outline, and the icon listens only to the event that would change its current state.
 */
using EVROLIN;
using EVROLIN.Progression;
using UnityEngine;
using System;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class InventoryMapPoi : MonoBehaviour
    {
        public RectTransform TooltipAnchor => tooltipAnchor;

        public MarkerData MarkerData => markerData;

        public InventoryMapPoiToolTip ToolTipPrefab => toolTipPrefab;
        
        [SerializeField]
        private GameObject                 markedIcon;
        [SerializeField]
        private RectTransform              tooltipAnchor;
        [SerializeField]
        private InventoryMapPoiToolTip     toolTipPrefab;
        
        private MPUIKIT.MPImageBasic      markedIconImage;
        private bool                       isSetup;
        private MarkerData                 markerData;
        private PlayerMarkersManager       playersMarkersManager;
        /// <summary>
        /// Base stroke width read from the prefab; SetMarked and Start divide it by the scale.
        /// </summary>
        private float                      originalStrokeWidth;
        private RectTransform              map;
        /// <summary>
        /// If instantiated from pool, this will the the original prefab that was used (What pool we'll return to once done
        /// </summary>
        public GameObject                  sourcePrefab;
        private bool                       initialized;
        
        /// <summary>
        /// Invoked when this POI gets clicked.
        /// Parameters are: The POI itself and where the click happened (Only during pointer clicks; Zero otherwise)
        /// </summary>
        private Action<InventoryMapPoi, Vector2>              onClickAction;

        /// <summary>
        /// The initialized guard means a pooled icon that is set up again keeps one click listener
        /// and its base stroke width. Reading StrokeWidth a second time could pick up an already
        /// scaled value.
        /// </summary>
        private void InitializeOnce()
        {
            if (initialized)
            {
                return;
            }
            markedIconImage = markedIcon.GetComponent<MPUIKIT.MPImageBasic>();
            playersMarkersManager = GameManagers.TryGetManager<PlayerMarkersManager>();
            originalStrokeWidth = markedIconImage.StrokeWidth;
            markedIcon.SetActive(false);
                
            initialized = true;
            
            if (TryGetComponent<Button>(out var button))
            {
                button.onClick.AddListener(() =>
                {
                    var clickPosition = Vector2.zero;
                    // When no pointer device is current, the click reports Vector2.zero.
                    if (Pointer.current != null)
                    {
                        clickPosition = Pointer.current.position.ReadValue();
                    }
                    onClickAction?.Invoke(this, clickPosition);
                });
            }
        }

        /// <summary>
        /// Hides the outline on disable; a later Setup with displayMarkedStatus shows it again if
        /// the marker is still marked.
        /// </summary>
        private void OnDisable()
        {
            markedIcon.SetActive(false);
        }
        
        public void Setup(MarkerData markerData, bool displayMarkedStatus = true, Action<InventoryMapPoi, Vector2> onClick = null, RectTransform map = null)
        {
            InitializeOnce();

            this.markerData = markerData;
            this.map = map;

            var blockRaycast = false;
            // Images catch raycasts only when a click callback is given; without one, clicks pass
            // through the icon.
            if (onClick != null)
            {
                onClickAction = onClick;
                blockRaycast = true;
            }

            if (displayMarkedStatus)
            {
                // Calling the handler directly both shows the state and subscribes to the opposite
                // event.
                if (playersMarkersManager.IsMarked(this.markerData))
                {
                    OnMarked(this.markerData);
                }
                else
                {
                    OnUnMarked(this.markerData);
                }
            }

            // Disable raycast blocking from sub->icons
            var allImages = GetComponentsInChildren<Image>(includeInactive: true);
            foreach (var image in allImages)
            {
                image.raycastTarget = blockRaycast;
            }

            isSetup = true;
        }

        public void Start()
        {
            if (!isSetup)
            {
                Debug.LogError("Please call setup first!");
            }

            // With a map scale of 2, a base stroke of 4 becomes 2, so the outline keeps its
            // on-screen width.
            var mapScale = map != null ? map.transform.localScale.x : 1.0f;
            if (markedIconImage != null)
            {
                markedIconImage.StrokeWidth = originalStrokeWidth / mapScale;
            }
         }

        private void OnMarked(MarkerData markerData)
        {
            if (markerData == this.markerData)
            {
                SetMarked();
                playersMarkersManager.onMarked.RemoveListener(OnMarked);
                playersMarkersManager.onUnMarked.AddListener(OnUnMarked);
            }
        }

        private void OnUnMarked(MarkerData markerData)
        {
            if (markerData == this.markerData)
            {
                SetMarked(false);
                playersMarkersManager.onMarked.AddListener(OnMarked);
                playersMarkersManager.onUnMarked.RemoveListener(OnUnMarked);
            }
        }

        /// <summary>
        /// A positive overrideScale takes priority; otherwise the map's x scale is used, or 1 when
        /// there is no map. For example, an override of 2 halves the stroke width.
        /// </summary>
        public void SetMarked(bool marked = true, float overrideScale = -1.0f)
        {
            if (marked)
            {
                float scale = 1.0f;
                if (overrideScale > 0)
                {
                    scale = overrideScale;
                }
                else if (map != null)
                {
                    scale = map.transform.localScale.x;
                }

                markedIconImage.StrokeWidth = originalStrokeWidth / scale;
                markedIcon.SetActive(true);
            }
            else
            {
                markedIcon.SetActive(false);
            }
        }
    }

}

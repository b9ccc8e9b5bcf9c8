/*
 * Forwards clicks on the map background to the MapDisplay given to Setup. A click whose press
 * happened in the frame a tooltip closed is skipped, so closing a tooltip doesn't also count as a
 * map click.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace EVROLIN.GameUI
{
    /// <summary>
    /// Handles click on map other than on points of interest.
    /// </summary>
    public class MapClickListener : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        private MapDisplay mapDisplay;
        private bool suppressNextClick;

        public void Setup(MapDisplay mapDisplay)
        {
            this.mapDisplay = mapDisplay;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            suppressNextClick = mapDisplay.WasTooltipClosedThisFrame;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (suppressNextClick)
            {
                suppressNextClick = false;
                return;
            }
            
            mapDisplay.OnMapBackgroundClick(eventData);
        }
    }
}

// Stand-in for Unity's UI module (UnityEngine.EventSystems): EventSystem, the current selection and the UI ray cast against the graphics of the canvases.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        internal void Select(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        private void OnDisable() => systems.Remove(this);

        /// <summary>
        /// Every active graphic that is a raycast target under an enabled canvas, not under a CanvasGroup that stops ray casts,
        /// and whose rectangle contains the pointer; topmost first (the canvas drawn last, then the graphic drawn last).
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(RaycastResult result, int order)>();
            var graphics = FindObjectsOfType<Graphic>();
            foreach (var graphic in graphics)
            {
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || graphic.rectTransform == null) continue;
                var canvas = graphic.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled || BlockedByCanvasGroup(graphic.transform)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, canvas.worldCamera)) continue;
                hits.Add((new RaycastResult { gameObject = graphic.gameObject, screenPosition = eventData.position, depth = Depth(graphic.transform) }, DrawOrder(graphic.transform)));
            }
            raycastResults.AddRange(hits.OrderByDescending(h => h.order).Select(h => h.result));
        }

        private static bool BlockedByCanvasGroup(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts) return true;
            }
            return false;
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (; t.parent != null; t = t.parent) depth++;
            return depth;
        }

        // Position in a depth-first walk of its root's hierarchy: later is drawn on top.
        private static int DrawOrder(Transform t)
        {
            int order = 0;
            Count(t.root, t, ref order);
            return order;
        }

        private static bool Count(Transform node, Transform target, ref int order)
        {
            if (node == target) return true;
            order++;
            foreach (Transform child in node)
                if (Count(child, target, ref order)) return true;
            return false;
        }
    }
}

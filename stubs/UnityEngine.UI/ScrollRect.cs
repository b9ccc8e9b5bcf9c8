// Stand-in for Unity's UI module (UnityEngine.UI): ScrollRect, a content rectangle moved inside a viewport; normalized positions computed from their rectangles.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's ScrollRect, this stub has no dragging, scroll-wheel input, inertia or
    /// elasticity and never updates its scrollbars; the content moves only when
    /// verticalNormalizedPosition is set.
    /// </summary>
    public class ScrollRect : MonoBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        /// <summary>The viewport, or the scroll rect's own rectangle when none is set (as Unity does).</summary>
        public RectTransform viewport { get => m_Viewport != null ? m_Viewport : transform as RectTransform; set => m_Viewport = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set => m_HorizontalScrollbar = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        // 0 = content's bottom at the viewport's bottom, 1 = content's top at the viewport's top.
        public float verticalNormalizedPosition
        {
            get
            {
                if (m_Content == null) return 0f;
                ContentBounds(out var contentMin, out var contentMax);
                var view = viewport.rect;
                float hidden = (contentMax.y - contentMin.y) - view.height;
                if (hidden <= 0f) return view.yMin > contentMin.y ? 1f : 0f;
                return (view.yMin - contentMin.y) / hidden;
            }
            set
            {
                if (m_Content == null) return;
                ContentBounds(out var contentMin, out var contentMax);
                var view = viewport.rect;
                float hidden = (contentMax.y - contentMin.y) - view.height;
                float newMin = view.yMin - value * hidden;
                float shift = newMin - contentMin.y;
                if (Mathf.Abs(shift) < 0.01f) return;
                var p = m_Content.localPosition;
                m_Content.localPosition = new Vector3(p.x, p.y + shift, p.z);
                // Unity raises onValueChanged later, in LateUpdate, once the content has moved;
                // this stub raises it at once inside the setter.
                m_OnValueChanged.Invoke(new Vector2(HorizontalNormalizedPosition(), verticalNormalizedPosition));
            }
        }

        private float HorizontalNormalizedPosition()
        {
            ContentBounds(out var contentMin, out var contentMax);
            var view = viewport.rect;
            float hidden = (contentMax.x - contentMin.x) - view.width;
            if (hidden <= 0f) return view.xMin > contentMin.x ? 1f : 0f;
            return (view.xMin - contentMin.x) / hidden;
        }

        // The content's rectangle in the viewport's local space.
        private void ContentBounds(out Vector2 min, out Vector2 max)
        {
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var view = viewport;
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                Vector2 p = view.InverseTransformPoint(corner);
                min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
            }
        }
    }
}

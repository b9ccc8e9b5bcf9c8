// Stand-in for Unity's UI module (UnityEngine): RectTransform, a Transform with a rectangle laid out from anchors, size delta and pivot in its parent's rectangle.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => KeepAnchoredPosition(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => KeepAnchoredPosition(() => m_AnchorMax = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        /// <summary>Changing the pivot keeps the rectangle in place, as in Unity's inspector and scripts.</summary>
        public Vector2 pivot
        {
            get => m_Pivot;
            set
            {
                var size = rect.size;
                var shift = new Vector2((value.x - m_Pivot.x) * size.x, (value.y - m_Pivot.y) * size.y);
                m_Pivot = value;
                localPosition += Vector3.Scale(shift, localScale);
            }
        }

        // The rectangle of the parent in the parent's local space (a root uses its own size only).
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                float ax = Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), ay = Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y);
                return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
            }
        }

        private void KeepAnchoredPosition(System.Action change)
        {
            var anchored = anchoredPosition;
            change();
            anchoredPosition = anchored;
        }

        /// <summary>Position of the pivot relative to the anchor reference point.</summary>
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { var r = AnchorReference; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        private void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect;
            var d = m_SizeDelta;
            if (axis == Axis.Horizontal) d.x = size - pr.width * (m_AnchorMax.x - m_AnchorMin.x);
            else d.y = size - pr.height * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = d;
        }
    }
}

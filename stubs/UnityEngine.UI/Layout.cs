// Stand-in for Unity's UI module (UnityEngine.UI): layout components and LayoutRebuilder, which places the children of horizontal layout groups one after the other.
namespace UnityEngine.UI
{
    public class LayoutElement : MonoBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        [SerializeField] private float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out the children of <paramref name="layoutRoot"/>'s layout groups, innermost first.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (Transform child in layoutRoot)
                if (child is RectTransform rectChild && child.gameObject.activeSelf) ForceRebuildLayoutImmediate(rectChild);

            var group = layoutRoot.GetComponent<HorizontalLayoutGroup>();
            if (group == null || !group.enabled) return;
            float cursor = 0f;
            foreach (Transform child in layoutRoot)
            {
                if (!(child is RectTransform item) || !child.gameObject.activeSelf) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;

                var size = item.rect.size;
                if (element != null && element.preferredHeight >= 0f) size.y = element.preferredHeight;
                // Children are driven from the top-left corner of the group, left to right.
                item.anchorMin = item.anchorMax = new Vector2(0f, 1f);
                item.sizeDelta = size;
                var pivotOffset = new Vector2(size.x * item.pivot.x, -size.y * (1f - item.pivot.y));
                item.anchoredPosition = new Vector2(cursor, 0f) + pivotOffset;
                cursor += size.x + group.spacing;
            }
        }

        /// <summary>Unity rebuilds at the end of the frame; the stand-in rebuilds at once.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);
    }
}

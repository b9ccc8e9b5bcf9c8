// Stand-in for Unity's UI module (UnityEngine): Canvas, CanvasGroup and CanvasRenderer components holding their state.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        [SerializeField] private Camera m_Camera;
        [SerializeField] private float m_ScaleFactor = 1f;

        /// <summary>Null: screen-space overlay (the canvas' world space is the screen in pixels).</summary>
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = value; }

        // A root canvas without camera (screen-space overlay) covers the screen: its rectangle is the screen in pixels, as Unity drives it.
        private void OnEnable()
        {
            // Here any camera stops the canvas from covering the screen. Unity decides by
            // renderMode instead, and an overlay canvas ignores its camera.
            if (m_Camera != null || transform.parent != null || !(transform is RectTransform rect)) return;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
        }

        /// <summary>Layouts are applied when they are rebuilt (LayoutRebuilder); nothing is pending here.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

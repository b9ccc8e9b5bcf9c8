/*
 * Shrinks a TextMeshPro label's font size, and optionally its line spacing, until the text's
 * preferred height fits, then grows them back one step at a time while the text still fits. Awake
 * sets the start size, fits once and subscribes to TextMeshPro's global text-changed event.
 * OnTextChanged narrows that event to real text changes on this label and schedules AdjustFontSize
 * through Invoke. IsTextOverflowing is the fit test both passes share.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace GameUI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class AutoFontSizeAdjuster : MonoBehaviour
    {
        /// <summary>
        /// Size every fit starts from, and the ceiling the grow pass never goes past.
        /// </summary>
        [SerializeField]
        private float initialFontSize = 50f;
        /// <summary>
        /// Shrinking stops once the size is no longer above this, so the last step can land below
        /// it: start 50, step 5, min 12 still overflowing at 15 goes to 10 and stops.
        /// </summary>
        [SerializeField]
        private float minFontSize = 12f;
        [SerializeField]
        private float fontSizeStep = 1f;

        [SerializeField]
        private bool adjustLineSpacing;
        /// <summary>
        /// Font size boundary for line spacing: below it the shrink pass cuts spacing before font
        /// size, at or above it the grow pass raises spacing before font size.
        /// </summary>
        [SerializeField]
        private float fontSizeThreeshold;
        /// <summary>
        /// When adjustLineSpacing is set, line spacing is clamped to minLineSpacing..maxLineSpacing
        /// and moved in steps of 1.
        /// </summary>
        [SerializeField]
        private float minLineSpacing;
        [SerializeField]
        private float maxLineSpacing;
        
        private TextMeshProUGUI textMeshPro;
        private RectTransform rectTransform;
        private LayoutElement layoutElement;
        /// <summary>
        /// Last text seen, so change events that leave the text the same do not refit; font and
        /// spacing changes made by the fit leave it equal.
        /// </summary>
        private string previousText = "";

        private void Awake()
        {
            InitializeComponents();
            previousText = textMeshPro.text;
            AdjustFontSize();
            // The event fires for every TextMeshPro object, so the handler filters by sender;
            // OnDestroy removes the subscription.
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        }
        
        private void OnDestroy()
        {
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        }

        private void InitializeComponents()
        {
            rectTransform = GetComponent<RectTransform>();
            textMeshPro = GetComponent<TextMeshProUGUI>();
            layoutElement = GetComponent<LayoutElement>();
            textMeshPro.fontSize = initialFontSize;
        }


        private void OnTextChanged(Object obj)
        {
            if (obj == textMeshPro && textMeshPro.text != previousText)
            {
                previousText = textMeshPro.text;
                Invoke(nameof(AdjustFontSize), 0);
            }
        }

        private void AdjustFontSize()
        {

            // Outside play mode the cached references may not be set yet, so they are fetched
            // again before use.
            if (!Application.isPlaying)
            {
                InitializeComponents();
            }

            // Auto sizing is switched off so only these loops decide the size.
            textMeshPro.enableAutoSizing = false;
            float currentFontSize = initialFontSize;
            float startLineSpacing = textMeshPro.lineSpacing;
            textMeshPro.fontSize = currentFontSize;
            if (adjustLineSpacing)
            {
                textMeshPro.lineSpacing = Mathf.Clamp(startLineSpacing, minLineSpacing, maxLineSpacing);
            }
            // ForceMeshUpdate after each change makes preferredHeight reflect it before the next
            // overflow test.
            textMeshPro.ForceMeshUpdate();

            // Example with step 1 and no spacing adjustment: from 50, if 44 is the first size that
            // fits, the loop tries 49, 48 and so on and stops at 44.
            while (IsTextOverflowing() && currentFontSize > minFontSize)
            {
                if (adjustLineSpacing && textMeshPro.lineSpacing > minLineSpacing && currentFontSize < fontSizeThreeshold)
                {
                    textMeshPro.lineSpacing = Mathf.Max(textMeshPro.lineSpacing - 1f, minLineSpacing);
                }
                else
                {
                    currentFontSize -= fontSizeStep;
                    textMeshPro.fontSize = currentFontSize;
                }
                textMeshPro.ForceMeshUpdate();
            }

            // We then try to return to the initial size

            float finalFontSize = initialFontSize;
            // Last known fitting size and spacing; a failed grow step restores these.
            float finalFontSizeReading = currentFontSize;
            float finalLineSpacing = textMeshPro.lineSpacing;
            bool stillReadable = true;


            // Runs while sizes below initialFontSize remain, or while spacing can still rise at a
            // size at or above the threshold.
            while (stillReadable && (currentFontSize < finalFontSize || (adjustLineSpacing && textMeshPro.lineSpacing < maxLineSpacing && currentFontSize >= fontSizeThreeshold)))
            {
                float testFontSize = currentFontSize + fontSizeStep;
                float currentStepLineSpacing = textMeshPro.lineSpacing;
                bool hadChange = false;

                // At or above the threshold, spacing grows first, so font size rises only after
                // spacing reaches maxLineSpacing.
                if (adjustLineSpacing && textMeshPro.lineSpacing < maxLineSpacing && currentFontSize >= fontSizeThreeshold)
                {
                    textMeshPro.lineSpacing = Mathf.Min(textMeshPro.lineSpacing + 1f, maxLineSpacing);
                    hadChange = true;
                }
                else if (testFontSize <= finalFontSize)
                {
                    textMeshPro.fontSize = testFontSize;
                    hadChange = true;
                }

                textMeshPro.ForceMeshUpdate();

                // A step that overflows, or a round where nothing could change, restores the last
                // fitting values and ends the pass; after shrinking to 44, a try at 45 that
                // overflows puts 44 back.
                if (!IsTextOverflowing() && hadChange)
                {
                    // fontSize equals testFontSize only when this round raised the font rather
                    // than the spacing.
                    if (testFontSize <= finalFontSize
                        && textMeshPro.fontSize == testFontSize)
                    {
                        // Even if the last line of text is cramped, the boss preferred to have bigger text rather than
                        // bigger line space apperently
                        currentFontSize = testFontSize;
                        finalFontSizeReading = currentFontSize;
                        finalLineSpacing = textMeshPro.lineSpacing;
                    }
                    else if (adjustLineSpacing && textMeshPro.lineSpacing > currentStepLineSpacing)
                    {
                        finalFontSizeReading = currentFontSize;
                        finalLineSpacing = textMeshPro.lineSpacing;
                    }

                }
                else
                {
                    textMeshPro.fontSize = finalFontSizeReading;
                    textMeshPro.lineSpacing = finalLineSpacing;
                    stillReadable = false;
                }
            }
        }

        private bool IsTextOverflowing()
        {
            float availableHeight = layoutElement != null 
                ? layoutElement.minHeight 
                : rectTransform.rect.height;

            return textMeshPro.preferredHeight > availableHeight;
        }
    }
}

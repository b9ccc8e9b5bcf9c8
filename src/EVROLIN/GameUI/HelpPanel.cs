/*
 * Fills a scrollable list with one item per help entry, and keeps its layout in step with
 * localized text and, optionally, with another rectangle's height. Setup instantiates the items
 * and subscribes to each item's string changes. A change only raises a flag, which Update turns
 * into a layout rebuild, while LateUpdate copies the tracked height whenever it changes. The
 * subscriptions are removed again in OnDestroy.
 */
using System.Collections.Generic;
using EVROLIN;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    public class HelpPanel : MonoBehaviour
    {
        [SerializeField]
        private RectTransform        synchroniseHeightWith;
        [SerializeField]
        private GameObject           helpPanelContent;
        [SerializeField]
        private GameObject           helpItemTemplate;
        
        /// <summary>
        /// Keeps each subscribed LocalizedString so OnDestroy can unsubscribe from those same
        /// objects.
        /// </summary>
        private readonly List<LocalizedString> localizedStrings = new List<LocalizedString>();
        private ScrollRect           scrollRect;
        private RectTransform        rectTransform;
        /// <summary>
        /// Starts at -1 so the first LateUpdate copies any real height.
        /// </summary>
        private float                lastTrackedHeight = -1;
        private bool                 recomputeLayout;

        private void Awake()
        {
            scrollRect = GetComponentInChildren<ScrollRect>();
            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// New items are added after any that already exist; an item without a LocalizeStringEvent
        /// is created but its text is left as it is.
        /// </summary>
        public void Setup(HelpDataCollection helpDatas)
        {
            foreach (var helpData in helpDatas)
            {
                var target = Object.Instantiate(helpItemTemplate, helpPanelContent.transform);
                var localizedStringTarget = target.GetComponentInChildren<LocalizeStringEvent>();
                if (localizedStringTarget != null)
                {
                    localizedStringTarget.StringReference = helpData.description;
                    localizedStrings.Add(localizedStringTarget.StringReference);
                    localizedStringTarget.StringReference.StringChanged += OnLocalizedStringChanged;
                }
            }
        }
        
        private void OnLocalizedStringChanged(string newLocalizedString)
        {
            // Only sets a flag, so several text changes in one frame lead to a single rebuild in
            // Update.
            recomputeLayout = true;
        }

        private void Update()
        {
            if (recomputeLayout)
            {
                // We need to disable the scrollrect, otherwise it will constraint the resize
                scrollRect.enabled = false;
                LayoutRebuilder.MarkLayoutForRebuild(helpPanelContent.transform as RectTransform);
                scrollRect.enabled = true;
                recomputeLayout = false;
            }
        }

        private void LateUpdate()
        {
            if (synchroniseHeightWith != null)
            {
                var thisHeight = synchroniseHeightWith.rect.height;
                // Approximately ignores tiny float differences, so the resize and rebuild only
                // happen when the height really changes.
                if (!Mathf.Approximately(lastTrackedHeight, thisHeight))
                {
                    lastTrackedHeight = thisHeight;
                    // Borrow the height of another object
                    var size         = rectTransform.sizeDelta;
                    size.y           = thisHeight;
                    rectTransform.sizeDelta = size;
                    LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
                    // Forcing a canvas update applies the new size in this frame instead of the
                    // next.
                    Canvas.ForceUpdateCanvases();
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var localizedString in localizedStrings)
            {
                localizedString.StringChanged -= OnLocalizedStringChanged;
            }
        }
    }
}

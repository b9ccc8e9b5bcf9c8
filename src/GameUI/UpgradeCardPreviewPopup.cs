/*
 * Popup that previews a card at every upgrade level from 0 to MaxUpgradeLevel, side by side, with
 * an upgrade icon between neighbouring cards. Each level is a temporary card instance. When a
 * DecksManager exists, it supplies the instance and OnDestroy later removes it. Otherwise the
 * instance is built under a private root object parented to this popup. After filling the row,
 * Open estimates the content width, enables scrolling only when the estimate exceeds maxWidth, and
 * sizes the popup to at most maxWidth.
 */
using CardEngine;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    public class UpgradeCardPreviewPopup : PopupWithParameters<UpgradeCardPreviewPopup.Parameters>
    {
        [System.Serializable]
        public class Parameters : PopupParameters
        {
            public CardDescriptor cardDescriptor;
        }

        [SerializeField] private GameObject cardTemplate;
        [SerializeField] private GameObject upgradeIconTemplate;
        [SerializeField] private RectTransform horizontalLayout;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private float maxWidth = 1700;

        /// <summary>
        /// Holds the instances created through DecksManager; OnDestroy removes each one so the
        /// previews don't remain in the managed decks.
        /// </summary>
        private readonly List<CardInstanceId> previewInstanceIds = new List<CardInstanceId>();
        private DecksManager decksManager;
        private GameObject cardInstanceRoot;

        public override void Open(GameObject parent, Parameters popupParameters)
        {
            decksManager = GameManagers.TryGetManager<DecksManager>();
            // The bound is inclusive: MaxUpgradeLevel 2 gives three cards (levels 0, 1 and 2) and
            // two icons, because no icon follows the last card.
            for (int i = 0; i <= popupParameters.cardDescriptor.MaxUpgradeLevel; ++i)
            {
                CardInstance instance = CreatePreviewInstance(popupParameters.cardDescriptor, i);
                var cardDisplay = Instantiate(cardTemplate, horizontalLayout).GetComponentInChildren<CardDisplay>();
                cardDisplay.Setup(instance);

                if (i < popupParameters.cardDescriptor.MaxUpgradeLevel)
                {
                    Instantiate(upgradeIconTemplate, horizontalLayout);
                }
            }

            var maxUpgradeLevel = popupParameters.cardDescriptor.MaxUpgradeLevel;
            // For MaxUpgradeLevel 2 the estimate adds 3 card widths, 2 icon widths and 4 spacings
            // (one on each side of every icon). It then adds the absolute sizeDelta width of the
            // scroll rect and 10.
            float contentWidth = (maxUpgradeLevel + 1) *  cardTemplate.GetComponent<RectTransform>().sizeDelta.x + 
                maxUpgradeLevel * horizontalLayout.GetComponent<HorizontalLayoutGroup>().spacing +
                maxUpgradeLevel * upgradeIconTemplate.GetComponent<RectTransform>().sizeDelta.x +
                maxUpgradeLevel * horizontalLayout.GetComponent<HorizontalLayoutGroup>().spacing + 
            Mathf.Abs(scrollRect.GetComponent<RectTransform>().sizeDelta.x) + 
            10;

            // Below maxWidth the scroll rect and its scrollbar are off and the popup shrinks to
            // the estimate; above it the width is capped and the row scrolls.
            bool needsScroll = contentWidth > maxWidth;
            scrollRect.enabled = needsScroll;
            scrollRect.horizontalScrollbar.gameObject.SetActive(needsScroll);
            contentWidth = Mathf.Min(contentWidth, maxWidth);
            
            if (transform is RectTransform upgradeRect)
            {
                upgradeRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, contentWidth);
            }
        }

        private CardInstance CreatePreviewInstance(CardDescriptor cardDescriptor, int upgradeLevel)
        {
            CardInstance cardInstance;
            if (decksManager == null)
            {
                if (cardInstanceRoot == null)
                {
                    cardInstanceRoot = new GameObject("CardInstances");
                    // Parenting the root under this popup means the fallback instances are
                    // destroyed along with it.
                    cardInstanceRoot.transform.SetParent(transform);
                }

                cardInstance = DecksManager.CreateCardInstance(cardInstanceRoot.transform);
                cardInstance.gameObject.name = cardDescriptor.name;
                // The fallback instance is set up as a temporary card with a freshly generated id,
                // and its descriptor properties are applied before the upgrade below.
                cardInstance.Setup(default, CardInstanceId.Generate(), cardDescriptor, CardInstanceType.TemporaryCard);
                cardInstance.gameObject.SetActive(true);
                cardInstance.ApplyPropertiesFromDescriptor();
            }
            else
            {
                cardInstance = decksManager.AddTemporaryCard(cardDescriptor);
                previewInstanceIds.Add(cardInstance.CardInstanceId);
            }

            // The upgrade runs after creation in both branches, so each preview shows the values
            // for its own level.
            cardInstance.UpgradeCard(upgradeLevel);
            return cardInstance;
        }

        private void OnDestroy()
        {
            foreach (CardInstanceId previewInstanceId in previewInstanceIds)
            {
                decksManager.RemoveCard(previewInstanceId);
            }
            previewInstanceIds.Clear();
        }
    }
}

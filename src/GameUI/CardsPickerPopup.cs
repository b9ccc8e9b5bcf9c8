/*
 * Open spawns one display per proposed card. A click on a display that has a Button opens its
 * details in add-to-deck mode, with the upgrade preview hidden. Choosing a deck closes the
 * details, reports the card and the deck through onPickCard, then closes the picker. Only one card
 * can be picked per opening.
 */
using System;
using System.Collections.Generic;
using CardEngine;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    // Shows the proposed cards; clicking one opens its details with a button per hero deck to pick it into.
    public class CardsPickerPopup : PopupWithParameters<CardsPickerPopup.Parameters>
    {
        [Serializable]
        public class Parameters : PopupParameters
        {
            public List<CardInstance> proposedCards;
            public Action<CardInstance, DeckID> onPickCard;
        }

        [SerializeField] private CardDisplay cardTemplate;
        [SerializeField] private Transform cardsLayout;
        [SerializeField, PrefabWithComponentPicker] private CardDetailsPopup cardDetailsPopup;

        private Parameters parameters;

        public override void Open(GameObject parent, Parameters popupParameters)
        {
            parameters = popupParameters;
            foreach (CardInstance card in popupParameters.proposedCards)
            {
                CardDisplay cardDisplay = Instantiate(cardTemplate, cardsLayout);
                cardDisplay.gameObject.SetActive(true);
                cardDisplay.Setup(card);
                if (cardDisplay.TryGetComponent(out Button button))
                {
                    // cardDisplay is declared inside the loop body, so each button captures its
                    // own display.
                    button.onClick.AddListener(() => OpenCardDetails(cardDisplay));
                }
            }
        }

        private void OpenCardDetails(CardDisplay cardDisplay)
        {
            CreateAndOpen(cardDetailsPopup, new CardDetailsPopupParameters
            {
                cardDisplay = cardDisplay,
                moveButtonsStyle = CardDetailsPopupParameters.MoveButtonsStyle.AddToDeck,
                showCardUpgradePreviewButton = false,
                onMoveCard = (detailsPopup, deckID) =>
                {
                    // The order matters: details close first, then the pick is reported, then the
                    // picker closes. When onPickCard is null, nothing is reported.
                    detailsPopup.Close();
                    parameters.onPickCard?.Invoke(cardDisplay.CardInstance, deckID);
                    Close();
                },
            }, cardDisplay.gameObject);
        }
    }
}

/*
 * Open sets the optional description, makes validation close the popup and lets the hide button
 * toggle the cards. Update enables validation only while the selected count lies in [min, max].
 * With min 1 and max 2, for example, 0 or 3 cards disable it, while 1 or 2 enable it. SetHidden
 * shows or hides the content and reports each state to onHideCardSelection.
 */
using System;
using CardEngine;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
    // Asks to select between min and max cards of the selection stack; the cards can be hidden to look at the board.
    public class CardsSelectionStackPopup : PopupWithParameters<CardsSelectionStackPopup.Parameters>
    {
        public class Parameters : PopupParameters
        {
            public CardsSelectionStack cardsSelectionStack;
            public int minSelectableCards;
            public int maxSelectableCards;
            public LocalizedString description;
            public Action<bool> onHideCardSelection;
        }

        [SerializeField] private LocalizeStringEvent descriptionText;
        [SerializeField] private Button validateButton;
        [SerializeField] private Button hideButton;
        [SerializeField] private GameObject content;

        private Parameters parameters;
        private bool hidden;

        public override void Open(GameObject parent, Parameters popupParameters)
        {
            parameters = popupParameters;
            if (descriptionText && popupParameters.description != null)
            {
                descriptionText.StringReference = popupParameters.description;
            }
            validateButton.onClick.AddListener(Close);
            if (hideButton)
            {
                hideButton.onClick.AddListener(() => SetHidden(!hidden));
            }
            // On close or cancel the listener is told the selection is hidden, so it does not stay
            // in the shown state.
            onCloseOrCancel.AddListener(_ => SetHidden(true));
            // Reports the shown state to the listener as soon as the popup opens.
            SetHidden(false);
        }

        private void SetHidden(bool hide)
        {
            hidden = hide;
            if (content)
            {
                content.SetActive(!hide);
            }
            parameters.onHideCardSelection?.Invoke(hide);
        }

        private void Update()
        {
            // Update can run before Open, while parameters is still null.
            if (parameters != null)
            {
                int selectedCount = parameters.cardsSelectionStack.SelectedCards.Count;
                validateButton.interactable = selectedCount >= parameters.minSelectableCards && selectedCount <= parameters.maxSelectableCards;
            }
        }
    }
}

/*
 * Popup that titles itself with the first card's name and hands both cards, the upgrade item and
 * the two button texts to CardUpgradeDisplay. Its callback forwards whether the item was used,
 * together with this popup, to the caller's onUpgrade, so the caller decides what the upgrade does
 * and when to close.
 */
using System;
using CardEngine;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using EVROLIN.Inventory;

namespace GameUI
{
    public class UpgradeCardPopup : PopupWithParameters<UpgradeCardPopup.Parameters>
    {
        [SerializeField] private CardUpgradeDisplay cardUpgradeDisplay;
        [SerializeField] private LocalizeStringEvent titleText;
        
        [System.Serializable]
        public class Parameters : PopupParameters
        {
            public CardInstance card1;
            public CardInstance card2;
            public ItemDescriptor upgradeItem;
            public Action<UpgradeCardPopup, bool> onUpgrade;
            public LocalizedString upgradeButtonText;
            public LocalizedString useItemForUpgradeButtonText;
        }
        
        public override void Open(GameObject parent, Parameters popupParameters)
        {
            // cardName fills the title's localized string argument, and RefreshString re-formats
            // the title with it.
            titleText.StringReference.Add("cardName", popupParameters.card1.CardDescriptor.CardName);
            titleText.StringReference.RefreshString();
            cardUpgradeDisplay.Setup(popupParameters.card1, popupParameters.card2, popupParameters.upgradeItem, (usedItem) => {
                popupParameters?.onUpgrade.Invoke(this, usedItem);
            }, popupParameters.upgradeButtonText, popupParameters.useItemForUpgradeButtonText);
        }
    }
}

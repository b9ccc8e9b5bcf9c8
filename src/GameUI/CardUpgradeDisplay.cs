/*
 * Previews a card upgrade. It shows the first card, an optional second card, and a temporary card
 * that DecksManager creates from the first card's descriptor and upgrades one level higher. The
 * temporary card's id is kept so the card can be removed on the next Setup or on destroy, which
 * leaves at most one preview card per display. The two buttons call the onUpgrade callback with
 * false for a plain upgrade and true for an item upgrade. Optional localized strings replace the
 * button labels.
 */
using CardEngine;
using EVROLIN.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace GameUI
{
    public class CardUpgradeDisplay : MonoBehaviour
    {
        [SerializeField] private CardDisplay card1;
        [SerializeField] private CardDisplay card2;
        [SerializeField] private CardDisplay upgradeResult;
        [SerializeField] private GameObject plusSign;
        [SerializeField] private Button upgradeButton;
        [SerializeField] private Button useItemForUpgradeButton;
        [SerializeField] private Image upgradeItemIcon;
        [SerializeField] private TextMeshProUGUI upgradeItemCount;

        /// <summary>
        /// Id of the temporary preview card; the default value means no card exists.
        /// </summary>
        private CardInstanceId upgradeResultId;
        private DecksManager decksManager;

        private void Awake()
        {
            decksManager = GameManagers.GetManager<DecksManager>();
        }

        public void Setup(CardInstance cardInstance1, CardInstance cardInstance2, ItemDescriptor upgradeItem, System.Action<bool> onUpgrade, LocalizedString upgradeButtonText = null, LocalizedString useItemForUpgradeButtonText = null)
        {
            // The previous preview card is removed first so that repeated Setup calls do not leave
            // temporary cards behind.
            RemoveUpgradedCard();
            
            var dummyCardInstance = decksManager.AddTemporaryCard(cardInstance1.CardDescriptor);
            upgradeResultId = dummyCardInstance.CardInstanceId;
            // For example, a first card at upgrade level 2 gives a preview at level 3 with a
            // permanent lifespan.
            dummyCardInstance.UpgradeCard(cardInstance1.GetUpgradeLevel() + 1, GameplayAttributes.LifeSpan.Permanent, 1);
            
            card1.Setup(cardInstance1);
            // A second card turns on the plus sign and the plain upgrade button. Without one, only
            // the item button can appear.
            if (cardInstance2 != null)
            {
                card2.Setup(cardInstance2);
                card2.transform.parent.gameObject.SetActive(true);
                plusSign.SetActive(true);
                upgradeButton.gameObject.SetActive(true);
            }
            else
            {
                card2.transform.parent.gameObject.SetActive(false);
                plusSign.SetActive(false);
                upgradeButton.gameObject.SetActive(false);
            }
            if(upgradeItem != null)
            {
                useItemForUpgradeButton.gameObject.SetActive(true);
                upgradeItemIcon.sprite = upgradeItem.itemPicture;
                // Shows how many of the upgrade item the inventory currently holds.
                upgradeItemCount.text = GameManagers.GetManager<InventoryManager>().GetItemQuantity(upgradeItem).ToString();
            }
            else
            {
                useItemForUpgradeButton.gameObject.SetActive(false);
            }
            
            upgradeResult.Setup(dummyCardInstance);
            // Listeners are replaced only when a callback is given. With a null callback,
            // listeners from an earlier Setup stay attached.
            if (onUpgrade != null)
            {
                upgradeButton.onClick.RemoveAllListeners();
                useItemForUpgradeButton.onClick.RemoveAllListeners();
                upgradeButton.onClick.AddListener(() => { onUpgrade(false); });
                useItemForUpgradeButton.onClick.AddListener(() => { onUpgrade(true); });
            }

            if (upgradeButtonText != null)
            {
                upgradeButton.GetComponentInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>().StringReference = upgradeButtonText;
            }
            if (useItemForUpgradeButtonText != null)
            {
                useItemForUpgradeButton.GetComponentInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>()
                    .StringReference = useItemForUpgradeButtonText;
            }
        }

        private void RemoveUpgradedCard()
        {
            if(upgradeResultId.IsSet())
            {
                decksManager.RemoveCard(upgradeResultId);
                // Resetting the id stops the same card from being removed twice.
                upgradeResultId = default;
            }
        }
        
        public void OnDestroy()
        {
            // Cleanup is skipped when no manager was obtained in Awake.
            if(decksManager != null)
            {
                RemoveUpgradedCard();
            }
        }
    }
}

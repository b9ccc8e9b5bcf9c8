/*
 * Fills one inventory row with an item's icon, localized name and short description, an optional
 * action button and a quantity badge. Setup stores the item and the callback, then calls
 * SetQuantity, which decides from the count and the item's stacking flags whether the badge shows.
 * SetDisabled greys the row out and stops its button.
 */
using Item = EVROLIN.Inventory.ItemDescriptor;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using TMPro;

namespace GameUI
{
    public class InventoryItemDisplay : MonoBehaviour
    {
        [SerializeField] private Image itemIcon;
        [SerializeField] private GameObject quantityGao;
        [SerializeField] private LocalizeStringEvent itemName;
        [SerializeField] private LocalizeStringEvent itemShortDescription;
        [SerializeField] private Button actionButton;

        [SerializeField] private LocalizeStringEvent actionButtonText;
        [SerializeField] private bool alwaysShowQuantityForStackableItems;

        private Item item;
        private int quantity;
        private System.Action onActionClick;
        public Item Item => this.item;
        public int Quantity => this.quantity;
        public System.Action OnActionClick => this.onActionClick;

        public LocalizeStringEvent ActionButtonText => actionButtonText;

        public void Setup(Item item, int quantity, System.Action onActionClick = null)
        {
            this.item = item;
            itemIcon.sprite = item.itemPicture;

            // The name and short description fields are optional; Unity's bool check skips them
            // when unassigned.
            if (this.itemName)
            {
                this.itemName.StringReference = item.ItemName;
            }

            if (this.itemShortDescription)
            {
                this.itemShortDescription.gameObject.SetActive(item.HaveShortDescription);
                if (item.HaveShortDescription)
                {
                    // Items flagged to reuse their long description show it in place of a short
                    // one.
                    if (item.UseDescriptionAsShortDescription)
                    {
                        this.itemShortDescription.StringReference = item.GenerateDescription();
                    }
                    else
                    {
                        this.itemShortDescription.StringReference = item.GenerateShortDescription();
                    }
                }
            }

            this.onActionClick = onActionClick;

            if (onActionClick != null && this.actionButton != null)
            {
                this.actionButton.onClick.AddListener(() => { onActionClick(); });
            }

            this.SetQuantity(quantity);
        }

        public void SetDisabled()
        {
            if (this.actionButton)
            {
                // Disabling the Button component stops clicks but leaves the button visible.
                this.actionButton.enabled = false;
            }

            if (this.TryGetComponent(out CanvasGroup canvasGroup))
            {
                // Only rows carrying a CanvasGroup are faded; other rows keep full opacity.
                canvasGroup.alpha = 0.1f;
            }
        }

        public void SetQuantity(int quantity)
        {
            this.quantity = quantity;
            // Any count above 1 shows the badge. With the flag on, a stackable non-unique item at
            // quantity 1 shows "1", while a unique item at 1 shows nothing.
            if (quantity > 1 || (this.alwaysShowQuantityForStackableItems && item.Stackable && !item.Unique))
            {
                this.quantityGao.SetActive(true);
                // The text component is looked up under the badge on every call.
                this.quantityGao.GetComponentInChildren<TextMeshProUGUI>().text = quantity.ToString();
            }
            else
            {
                this.quantityGao.SetActive(false);
            }
        }
    }
}

/*
 * Shows the inventory's items and weapons as child objects made from templates, and rebuilds each
 * panel from scratch by destroying its old children first. While the component is enabled,
 * inventory change events only set a flag. Update then rebuilds both panels at most once per
 * frame, however many changes came in. Removing an item or equipping a weapon rebuilds the
 * affected panel at once. A drag-and-drop manager can be supplied at any time and is passed to
 * every weapon display on the next weapon rebuild.
 */
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    public class BackPackDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject itemsContent;
        [SerializeField] private GameObject weaponsContent;
        [SerializeField] private GameObject itemTemplate;
        [SerializeField] private GameObject weaponTemplate;
        [SerializeField] private bool showItems = true;
        [SerializeField] private bool showWeapons = true;
        [SerializeField] private bool showWeaponsEmptySlot = false;
        private InventoryManager inventoryManager;
        private WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager; 
        /// <summary>
        /// Set by the inventory event and cleared in Update, so several changes in one frame cause
        /// a single rebuild.
        /// </summary>
        private bool inventoryChanged;

        private void Awake()
        {
            inventoryManager = GameManagers.GetManager<InventoryManager>();
        }

        private void OnEnable()
        {
            // Awake has already fetched the manager by this point. Changes made while disabled
            // were not heard, so both panels are rebuilt here.
            inventoryManager.onInventoryChanged.AddListener(OnInventoryChanged);
            RefreshItemLayout();
            RefreshWeaponLayout();
        }
        
        private void OnDisable()
        {
            inventoryManager.onInventoryChanged.RemoveListener(OnInventoryChanged);
        }

        private void OnInventoryChanged()
        {
            // Only a flag is set here, which defers the costly rebuild to Update.
            inventoryChanged = true;
        }

        public void EnableWeaponDragAndDrop(WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager)
        {
            this.dragAndDropManager = dragAndDropManager;
            // Before Awake or while disabled, no rebuild is done here; the manager is just stored,
            // and OnEnable's rebuild will pass it on.
            if (didAwake && enabled)
            {
                RefreshWeaponLayout();
            }
        }
        
        private void OnRemoveItemClick(InventoryItemDisplay itemDisplay)
        {
            // Removes the whole stack that the display shows, not a single unit.
            inventoryManager.RemoveItem(itemDisplay.Item, itemDisplay.Quantity);
            RefreshItemLayout();
        }

        private void RefreshItemLayout()
        {
            foreach (Transform child in itemsContent.transform)
            {
                // Destroy takes effect at the end of the frame, so the old children are still
                // present while the new ones are created.
                Destroy(child.gameObject);
            }
            if (showItems)
            {
                foreach (ItemWithQuantity itemWithQuantity in inventoryManager.Items)
                {
                    var itemGameObject = Instantiate(itemTemplate, itemsContent.transform);
                    var itemDisplay = itemGameObject.GetComponent<InventoryItemDisplay>();
                    // Only removable items get a remove callback; the others get null.
                    itemDisplay.Setup(itemWithQuantity.item, itemWithQuantity.quantity, 
                        itemWithQuantity.item.CanBeRemovedFromInventory ? () => { OnRemoveItemClick(itemDisplay); } : null);
                }
            }

        }

        private void RefreshWeaponLayout()
        {
            foreach (Transform child in weaponsContent.transform)
            {
                Destroy(child.gameObject);
            }
            if (showWeapons)
            {
                // The weapons container is hidden when there are no weapons and no empty slot is
                // wanted. When showWeapons is false, its active state is left as it is.
                weaponsContent.SetActive(inventoryManager.Weapons.Count > 0 || showWeaponsEmptySlot);
                foreach (var heroWeapon in inventoryManager.Weapons)
                {
                    var heroWeaponGameObject = Instantiate(weaponTemplate, weaponsContent.transform);
                    var heroWeaponDisplay = heroWeaponGameObject.GetComponent<WeaponDisplay>();
                    HeroWeapon weaponHolder = heroWeapon;
                    heroWeaponDisplay.Setup(weaponHolder, null, dragAndDropManager, null, true,
                        OnEquipWeaponToHero);
                }

                if (showWeaponsEmptySlot)
                {
                    // An extra display with a null weapon is added after the real weapons.
                    var heroWeaponGameObject = Instantiate(weaponTemplate, weaponsContent.transform);
                    var heroWeaponDisplay = heroWeaponGameObject.GetComponent<WeaponDisplay>();
                    heroWeaponDisplay.Setup(null, null, dragAndDropManager, null, true,
                        OnEquipWeaponToHero);
                }
            }
        }

        private void OnEquipWeaponToHero(Hero hero, HeroWeapon heroWeapon)
        {
            // The weapon leaves the inventory before it is equipped. The ReturnToInventory policy
            // is passed so that whatever the hero had in that hand is handled by that policy.
            inventoryManager.RemoveWeapon(heroWeapon, false);
            hero.EquipWeapon(heroWeapon.hand, heroWeapon, Hero.UnequipPolicy.ReturnToInventory, false);
            RefreshWeaponLayout();
        }
        
        // Update is called once per frame
        private void Update()
        {
            if (inventoryChanged)
            {
                // The flag is cleared before the rebuild.
                inventoryChanged = false;
                RefreshItemLayout();
                RefreshWeaponLayout();
            }
        }
    }
}

/*
 * A popup for a weapon found in a chest, offering to take it into the inventory or equip it on a
 * hero. Open instantiates a display for the weapon and wires the buttons. Equip makes the weapon
 * draggable and shows one hero display per hero, and all of them share one drag-and-drop manager
 * whose events unequip and equip weapons. Close returns to the button row while the chest still
 * holds a weapon, and closes the popup once the chest display is empty. Take adds any remaining
 * weapon to the inventory and closes.
 */
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WeaponDisplay = EVROLIN.GameUI.WeaponDisplay;

namespace GameUI
{
    public class WeaponChestPopup : PopupWithParameters<WeaponChestPopup.Parameters>
    {
        [Serializable]
        public class Parameters : PopupParameters
        {
            public HeroWeapon instantiatedWeapon;
        }

        private readonly List<HeroDisplay> heroDisplays = new List<HeroDisplay>();

        [SerializeField] private Button equipButton;
        [SerializeField] private Button takeButton;
        private EVROLIN.GameUI.WeaponDisplay weaponDisplay;

        [SerializeField] private GameObject chestContent;
        [SerializeField] private GameObject buttonsRow;
        [SerializeField] private GameObject closeButton;
        [SerializeField] private GameObject verticalLayout;


        [SerializeField, PrefabWithComponentPicker]
        private HeroDisplay heroWithWeaponPrefab;

        [SerializeField, PrefabWithComponentPicker]
        private EVROLIN.GameUI.WeaponDisplay weaponDisplayPrefab;

        private CharactersManager charactersManager;
        private InventoryManager inventoryManager;


        void Awake()
        {
            this.charactersManager = GameManagers.GetManager<CharactersManager>();
            this.inventoryManager = GameManagers.GetManager<InventoryManager>();
        }

        public override void Open(GameObject parent, Parameters popupParameters)
        {
            // The chest display gets no owner and no drag manager, so it starts as a plain view.
            this.weaponDisplay = Instantiate(this.weaponDisplayPrefab, this.chestContent.transform);
            this.weaponDisplay.Setup(popupParameters.instantiatedWeapon, null, null, null, false);

            this.buttonsRow.SetActive(true);
            this.closeButton.SetActive(false);

            this.equipButton.onClick.AddListener(this.OnEquipButtonClick);
            this.takeButton.onClick.AddListener(this.OnTakeButtonClick);

            // If the close object has no Button, no close handler is wired.
            if (this.closeButton.TryGetComponent(out Button closeButton))
            {
                closeButton.onClick.AddListener(this.OnCloseButtonClick);
            }
        }


        private void OnEquipButtonClick()
        {
            EVROLIN.GameUI.WeaponDisplayDragHandler.DragAndDropManager dragAndDropManagerEquipment = new EVROLIN.GameUI.WeaponDisplayDragHandler.DragAndDropManager();
            dragAndDropManagerEquipment.onWeaponReplaced.AddListener(this.OnWeaponReplaced);
            dragAndDropManagerEquipment.onWeaponChangeDisplay.AddListener(this.OnWeaponChangeDisplay);
            this.weaponDisplay.EnableDragAndDrop(dragAndDropManagerEquipment);

            this.buttonsRow.SetActive(false);
            this.closeButton.SetActive(true);

            // Hero displays are created on the first Equip click and only re-shown on later ones;
            // each later click still gives the chest weapon a new drag manager, while the hero
            // displays keep the first one.
            if (this.heroDisplays.Count == 0)
            {
                // When this is set, meaning exactly three heroes, each instance's height is
                // reduced by 10 units.
                bool canDisplayFullSizeHeroDisplay = this.charactersManager.Heroes.Count == 3;
                foreach (var hero in this.charactersManager.Heroes)
                {
                    HeroDisplay instance = Instantiate(this.heroWithWeaponPrefab, this.verticalLayout.transform);
                    instance.Setup(hero, false, dragAndDropManager: dragAndDropManagerEquipment);
                    this.heroDisplays.Add(instance);
                    if (canDisplayFullSizeHeroDisplay)
                    {
                        RectTransform rectTransform = instance.GetComponent<RectTransform>();
                        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, rectTransform.sizeDelta.y - 10);
                    }
                }
            }
            else
            {
                foreach (var hero in this.heroDisplays)
                {
                    hero.gameObject.SetActive(true);
                }
            }
        }

        private void OnWeaponReplaced(HeroWeapon weapon)
        {
            if (weapon.IsEquipped())
            {
                weapon.HeroOwner.UnEquipWeapon(weapon, Hero.UnequipPolicy.ReturnToInventory);
            }
        }

        private void OnWeaponChangeDisplay(HeroWeapon weapon, EVROLIN.GameUI.WeaponDisplay previousDisplay, EVROLIN.GameUI.WeaponDisplay newDisplay)
        {
            // The unequip policy depends on the target: ReturnToInventory when the target display
            // belongs to a hero, KeepAlive when it has no owner, such as the chest display.
            if (weapon.Owner != null)
                weapon.HeroOwner.UnEquipWeapon(weapon, newDisplay.Owner ? Hero.UnequipPolicy.ReturnToInventory : Hero.UnequipPolicy.KeepAlive);

            if (newDisplay.Owner != null)
            {
                // Equipped with KeepAlive and without removing the weapon from the inventory,
                // unlike HeroDisplay's handler.
                newDisplay.Owner.EquipWeapon(weapon.hand, weapon, Hero.UnequipPolicy.KeepAlive, false);
            }
        }

        private void OnTakeButtonClick()
        {
            // If the weapon was already dragged onto a hero, the chest display is empty and
            // nothing is added.
            if (weaponDisplay.HeroWeapon != null)
            {
                this.inventoryManager.AddWeapon(weaponDisplay.HeroWeapon);
            }

            this.Close();
        }

        private void OnCloseButtonClick()
        {
            // An empty chest display closes the popup; otherwise drag is switched off, the choice
            // buttons come back and the hero displays are hidden.
            if (this.weaponDisplay.HeroWeapon == null)
            {
                this.Close();
                return;
            }

            this.weaponDisplay.EnableDragAndDrop(null);

            this.buttonsRow.SetActive(true);
            this.closeButton.SetActive(false);

            foreach (var hero in this.heroDisplays)
            {
                hero.gameObject.SetActive(false);
            }
        }
    }
}

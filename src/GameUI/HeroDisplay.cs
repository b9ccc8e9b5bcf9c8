/*
 * Shows one hero's character panel and two weapon slots, and lets weapons move by drag and drop
 * between the hands, other hero displays and the backpack. Setup must be called before Start,
 * which reads the hero to fill the panel, build both weapon displays and subscribe to the hero's
 * weapon-changed event, so the slots rebuild whenever equipment changes. ShowWeaponInventory
 * creates a fresh drag-and-drop manager whose events unequip or re-equip weapons through the
 * inventory. HideWeaponInventory drops that manager and rebuilds the slots without one. The
 * dismiss button releases the hero and destroys this display.
 */
using EVROLIN.Camera;
using EVROLIN.Progression;
using UnityEngine;
using UnityEngine.UI;
using WeaponContraints = EVROLIN.GameUI.WeaponContraints;

namespace GameUI
{
    // Display a hero with his weapons on the right and left hand
    public class HeroDisplay : MonoBehaviour, GameplayAttributes.IAttributesProvider
    {
        [SerializeField] private CharacterInformation characterInformation;
        [SerializeField] private EVROLIN.GameUI.WeaponDisplay leftHandWeaponDisplay;
        [SerializeField] private EVROLIN.GameUI.WeaponDisplay rightHandWeaponDisplay;
        [SerializeField] private BackPackDisplay backPackDisplay;
        [SerializeField] private Button dismissButton;

        private Hero hero;

        /// <summary>
        /// Returns null until Setup gives a hero; Unity's bool check on the hero object also treats
        /// a destroyed hero as missing.
        /// </summary>
        public GameplayAttributes.IAttributesComponent AttributesComponent
        {
            get
            {
                if (!this.hero)
                {
                    return null;
                }
                return this.hero.AttributesComponent;
            }
        }

        private EVROLIN.Progression.ProgressionManager progressionManager;
        private Battle.BattleManager battleManager;
        private bool showDismissButton;

        private EVROLIN.GameUI.WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager;
        private EVROLIN.Inventory.InventoryManager inventoryManager;

        private void Awake()
        {
            this.progressionManager = GameManagers.GetManager<ProgressionManager>();
            this.battleManager = GameManagers.GetManager<Battle.BattleManager>();
            inventoryManager = GameManagers.GetManager<EVROLIN.Inventory.InventoryManager>();
        }
        
        /// <summary>
        /// Only stores its arguments; the panel and slots are built from them in Start and
        /// SetupWeaponDisplay.
        /// </summary>
        public void Setup(Hero hero, bool showDismissButton = false , EVROLIN.GameUI.WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager = null)
        {
            this.hero = hero;
            this.dragAndDropManager = dragAndDropManager;
            this.showDismissButton = showDismissButton;
        }


        /// <summary>
        /// Raised when a dragged weapon displaces another; the displaced weapon, if equipped, is
        /// unequipped back to the inventory.
        /// </summary>
        private void OnWeaponReplaced(HeroWeapon weapon)
        {
            if (weapon.IsEquipped())
            {
                weapon.HeroOwner.UnEquipWeapon(weapon, Hero.UnequipPolicy.ReturnToInventory);
            }
        }

        /// <summary>
        /// Raised when a weapon moves between displays: if the weapon has an owner, the previous
        /// display's owner unequips it, and if the target slot belongs to a hero, the weapon is
        /// removed from the inventory and equipped in that hero's hand.
        /// </summary>
        private void OnWeaponChangeDisplay(HeroWeapon weapon, EVROLIN.GameUI.WeaponDisplay previousDisplay, EVROLIN.GameUI.WeaponDisplay newDisplay)
        {
            if (weapon.Owner != null)
                previousDisplay.Owner.UnEquipWeapon(weapon, Hero.UnequipPolicy.ReturnToInventory);

            if (newDisplay.Owner != null)
            {
                this.inventoryManager.RemoveWeapon(weapon, false);
                newDisplay.Owner.EquipWeapon(weapon.hand, weapon, Hero.UnequipPolicy.ReturnToInventory, false);
            }
        }

        public void ShowWeaponInventory()
        {
            this.backPackDisplay.gameObject.SetActive(true);

            // A new manager is made on each call; the backpack and both slots share it, so drags
            // between them reach the handlers above.
            this.dragAndDropManager = new EVROLIN.GameUI.WeaponDisplayDragHandler.DragAndDropManager();
            this.dragAndDropManager.onWeaponReplaced.AddListener(this.OnWeaponReplaced);
            this.dragAndDropManager.onWeaponChangeDisplay.AddListener(this.OnWeaponChangeDisplay);

            // Rebuilt so both slots pick up the new drag-and-drop manager.
            this.SetupWeaponDisplay();

            this.backPackDisplay.EnableWeaponDragAndDrop(this.dragAndDropManager);
        }

        public void HideWeaponInventory()
        {
            // Backpack drag is cleared before the backpack is hidden, and the slots are rebuilt
            // with a null manager, which turns drag off there too.
            this.backPackDisplay.EnableWeaponDragAndDrop(null);
            this.backPackDisplay.gameObject.SetActive(false);
            this.dragAndDropManager = null;
            
            this.SetupWeaponDisplay();
        }


        private void Start()
        {
            this.characterInformation.DisplayCharacterInformation(this.hero, true);

            SetupWeaponDisplay();
            this.hero.onWeaponChanged.AddListener(this.OnWeaponChanged);
            this.dismissButton.onClick.AddListener(this.OnDismiss);
            this.UpdateButtons();
        }

        void SetupWeaponDisplay()
        {
            // Each hand display gets the other as its partner, and its constraints limit it to its
            // own hand and the hero's allowed weapon categories.
            this.rightHandWeaponDisplay.Setup(this.hero.RightHandWeapon as HeroWeapon, this.hero,
                this.dragAndDropManager, this.leftHandWeaponDisplay, true);
            this.rightHandWeaponDisplay.SetWeaponContraints(new WeaponContraints
            {
                hand = HeroWeapon.Hand.Right,
                category = this.hero.AllowedWeapons,
                otherHandDisplay = this.leftHandWeaponDisplay
            });

            this.leftHandWeaponDisplay.Setup(this.hero.LeftHandWeapon as HeroWeapon, this.hero,
                this.dragAndDropManager, this.rightHandWeaponDisplay, true);
            this.leftHandWeaponDisplay.SetWeaponContraints(new WeaponContraints
            {
                hand = HeroWeapon.Hand.Left,
                category = this.hero.AllowedWeapons,
                otherHandDisplay = this.rightHandWeaponDisplay
            });

            // Both slots are unblocked on every rebuild.
            this.rightHandWeaponDisplay.SetBlocked(false);
            this.leftHandWeaponDisplay.SetBlocked(false);
        }

        private void OnWeaponChanged()
        {
            SetupWeaponDisplay();
        }

        private void OnDismiss()
        {
            this.progressionManager.DismissHero(this.hero, Hero.HeroType.CastAway);
            Destroy(this.gameObject);
        }

        private void OnDestroy()
        {
            // Removing the listener stops a hero that outlives this display from calling back into
            // it.
            this.hero.onWeaponChanged.RemoveListener(this.OnWeaponChanged);
        }


        private void UpdateButtons()
        {
            if (this.showDismissButton)
            {
                // Dismiss is offered only when Setup requested it, the hero is a teammate and no
                // battle is running; this is checked once, from Start.
                this.dismissButton.gameObject.SetActive(this.hero.GetHeroType() == Hero.HeroType.Teammate &&
                                                        !this.battleManager.IsInBattle());
            }
            else
            {
                dismissButton.gameObject.SetActive(false);
            }
        }

      
    }
}

/*
 * Open takes the camp fire from the parameters and caches the progression and inventory managers.
 * It then wires the rest and leave buttons, and gates the deck display's card upgrades and
 * removals on the fire's hours. Finally it builds one display per camp fire item in the inventory.
 * Update rewrites the hours text every frame while a fire is set. Every way of closing reaches
 * campFire.Leave through onCloseOrCancel. Resting heals the party and uses the fire, while items
 * spend hours, apply their effects and may be consumed.
 */
using System;
using System.Collections.Generic;
using Battle;
using CardEngine;
using DG.Tweening;
using EVROLIN;
using EVROLIN.GPE;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    [Serializable]
    public class CampFirePopupPopupParameters : PopupParameters
    {
        public List<Hero> heroesWaitingAtCampFire;
        public CampFire campFire;
    }

    // The camp fire: rest (heal the party, end the day), spend the fire's hours on cards and camp fire items, leave.
    public class CampFirePopup : PopupWithParameters<CampFirePopupPopupParameters>
    {
        [SerializeField] private TextMeshProUGUI hoursLeftText;
        [SerializeField] private Transform clock;
        [SerializeField] private Button restButton;
        [SerializeField] private Button leaveButton;
        [SerializeField] private DeckDisplay deckDisplay;
        [SerializeField] private Transform campFireItemsLayout;
        [SerializeField] private InventoryItemDisplay campFireItemTemplate;

        private CampFire campFire;
        private ProgressionManager progressionManager;
        private InventoryManager inventoryManager;
        private readonly List<InventoryItemDisplay> campFireItems = new List<InventoryItemDisplay>();

        public override void Open(GameObject parent, CampFirePopupPopupParameters popupParameters)
        {
            campFire = popupParameters.campFire;
            progressionManager = GameManagers.GetManager<ProgressionManager>();
            inventoryManager = GameManagers.GetManager<InventoryManager>();
            // The listener runs for both close and cancel, so resting, the leave button and the
            // cancel button all make the party leave the fire.
            onCloseOrCancel.AddListener(_ => campFire.Leave());

            if (restButton)
            {
                // Rest needs a lit fire; this is checked once at open and not refreshed later.
                restButton.interactable = campFire.IsLight();
                restButton.onClick.AddListener(Rest);
            }
            if (leaveButton)
            {
                leaveButton.onClick.AddListener(Close);
            }
            if (deckDisplay)
            {
                // Costs are read on each query, so changes to the attribute's current value since
                // opening apply. The display asks before acting, and the hours are spent after it
                // reports the upgrade or removal.
                deckDisplay.canUpgradeCardCallback = _ => campFire.HasHoursLeft(GetCost(GlobalSettings.GameplayAttributes.cardUpgradeCost));
                deckDisplay.onCardUpgraded.AddListener(_ => campFire.TryUseHours(GetCost(GlobalSettings.GameplayAttributes.cardUpgradeCost)));
                deckDisplay.canRemoveCardCallback = _ => campFire.HasHoursLeft(GetCost(GlobalSettings.GameplayAttributes.cardRemoveCost));
                deckDisplay.onCardRemoved.AddListener(_ => campFire.TryUseHours(GetCost(GlobalSettings.GameplayAttributes.cardRemoveCost)));
            }
            RefreshCampFireItems();
            RefreshHours();
        }

        private int GetCost(GameplayAttributes.IntAttribute attribute)
        {
            // The current value includes the attribute's modifiers, not only its base value.
            return progressionManager.ExplorationAttributes.GetCurrentValue<int>(attribute);
        }

        private void Update()
        {
            if (campFire)
            {
                // Redrawn every frame because hours also change through the deck display and the
                // items.
                RefreshHours();
            }
        }

        private void RefreshHours()
        {
            if (hoursLeftText)
            {
                hoursLeftText.text = campFire.HoursLeft.ToString();
            }
        }

        public void PunchClock()
        {
            if (clock)
            {
                clock.DOPunchScale(Vector3.one * 0.2f, 0.3f);
            }
        }

        private void Rest()
        {
            // Recovery is a fraction of max life. For example, 0.3 with MaxLife 45 gives 13.5,
            // which RoundToInt turns into 14.
            float recovery = progressionManager.ExplorationAttributes.GetCurrentValue<float>(GlobalSettings.GameplayAttributes.campBaseRecovery);
            foreach (Hero hero in GameManagers.GetManager<CharactersManager>().Heroes)
            {
                hero.LifeComponent.Heal(Mathf.RoundToInt(hero.LifeComponent.MaxLife * recovery));
            }
            // The fire is used before Close, so Leave (run by onCloseOrCancel) comes after Use.
            campFire.Use();
            Close();
        }

        private void RefreshCampFireItems()
        {
            // Without a template or a layout no item is shown, and items cannot be used from this
            // popup.
            if (!campFireItemTemplate || !campFireItemsLayout)
            {
                return;
            }
            // Old displays are destroyed first, so a rebuild after a use does not duplicate them.
            foreach (InventoryItemDisplay itemDisplay in campFireItems)
            {
                Destroy(itemDisplay.gameObject);
            }
            campFireItems.Clear();
            foreach (ItemWithQuantity itemWithQuantity in inventoryManager.Items)
            {
                if (itemWithQuantity.item is CampFireItemDescriptor campFireItem)
                {
                    InventoryItemDisplay itemDisplay = Instantiate(campFireItemTemplate, campFireItemsLayout);
                    // A clone keeps the template's active state, so it is switched on here.
                    itemDisplay.gameObject.SetActive(true);
                    itemDisplay.Setup(campFireItem, itemWithQuantity.quantity, () => UseCampFireItem(campFireItem));
                    campFireItems.Add(itemDisplay);
                }
            }
        }

        private void UseCampFireItem(CampFireItemDescriptor campFireItem)
        {
            // Hours are paid first; when the fire has too few, nothing else happens and the item
            // is kept.
            if (!campFire.TryUseHours(campFireItem.HoursCost))
            {
                return;
            }
            var targets = new List<ICharacter>();
            foreach (Hero hero in GameManagers.GetManager<CharactersManager>().Heroes)
            {
                // A TargetsCount of zero or less targets every hero. Otherwise the first heroes in
                // list order are targeted, for example 2 of 4 heroes.
                if (campFireItem.TargetsCount <= 0 || targets.Count < campFireItem.TargetsCount)
                {
                    targets.Add(hero);
                }
            }
            // The coroutine runs on this popup, so destroying the popup on close stops any effect
            // still running.
            StartCoroutine(campFireItem.ApplyCampFireEffects(targets, GameManagers.GetManager<BattleManager>(),
                progressionManager, GameManagers.GetManager<DecksManager>()));
            if (campFireItem.ItemUsagePolicy == CampFireItemDescriptor.UsagePolicy.ConsumeItem)
            {
                // Under any other policy the item stays, and only the hours are spent.
                inventoryManager.RemoveItem(campFireItem);
            }
            RefreshCampFireItems();
        }
    }
}

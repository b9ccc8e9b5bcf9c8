/*
 * Builds a card collection screen split into command, mantra and hero sections, creating one
 * template copy per card over several frames and then showing or hiding those copies through
 * filter toggles. Start loads the global save data when present, caches the header localization
 * components, starts the asynchronous population and wires every toggle to a filter pass; the hero
 * toggle and its five weapon sub-toggles also drive each other. Population and filtering keep the
 * same per-section counters: total counts cards that pass the toggles, and displayed counts those
 * that are also discovered. These counters feed the header strings as "displayed" and "total", and
 * a header is hidden whenever its section displays no card.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using CardEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace GameUI
{
    public class CardsCollectionDisplay : MonoBehaviour
    {
        /// <summary>
        /// Source of every card shown; its GenerateCardList result is sorted and split by category
        /// in PopulateCollection.
        /// </summary>
        [SerializeField] private DeckDescriptor collection;
        [SerializeField] private RectTransform commandCardsHeader;
        [SerializeField] private RectTransform commandCardsContent;
        [SerializeField] private RectTransform mantraCardsHeader;
        [SerializeField] private RectTransform mantraCardsContent;
        [SerializeField] private RectTransform heroCardsHeader;
        [SerializeField] private RectTransform heroCardsContent;
        /// <summary>
        /// Rebuilt at the end of each filter pass so hidden cards and headers stop taking space in
        /// the same frame.
        /// </summary>
        [SerializeField] private RectTransform mainLayout;
        /// <summary>
        /// Instantiated once per card under the matching content; a CardDisplay must sit among its
        /// children, and a Button on that object makes the card clickable.
        /// </summary>
        [SerializeField] private GameObject cardTemplate;
        /// <summary>
        /// Optional: when null, cards get no click handler and no details popup.
        /// </summary>
        [SerializeField] private EVROLIN.GameUI.CardDetailsPopup cardDetailsPrefab;
        [SerializeField] private Toggle commandCardsFilterToggle;
        [SerializeField] private Toggle mantraCardsFilterToggle;
        [SerializeField] private Toggle heroCardsFilterToggle;
        [SerializeField] private Toggle swordCardsFilterToggle;
        [SerializeField] private Toggle bowCardsFilterToggle;
        [SerializeField] private Toggle magicWandCardsFilterToggle;
        [SerializeField] private Toggle shieldCardsFilterToggle;
        /// <summary>
        /// Only has an effect while cheats are active; it is hidden and reset to off in Start
        /// otherwise.
        /// </summary>
        [SerializeField] private Toggle undiscoveredCardsFilterToggle;
        [SerializeField] private Toggle hammerCardsFilterToggle;

        /// <summary>
        /// Created on first use as a child of this object and shared as the parent of every card
        /// instance.
        /// </summary>
        private GameObject cardInstanceRoot;
        /// <summary>
        /// Stays null when no "GlobalSaveData" key exists.
        /// </summary>
        private EVROLIN.Save.GlobalSaveData globalSaveData;
        private LocalizeStringEvent commandCardsHeaderText;
        private LocalizeStringEvent mantraCardsHeaderText;
        private LocalizeStringEvent heroCardsHeaderText;
        /// <summary>
        /// For each section, total counts cards passing the toggles and displayed counts those also
        /// discovered; both are reset and recounted by PopulateCollection and ApplyFilters.
        /// </summary>
        private int commandCardsDisplayedCount;
        private int commandCardsTotalCount;
        private int mantraCardsDisplayedCount;
        private int mantraCardsTotalCount;
        private int heroCardsDisplayedCount;
        private int heroCardsTotalCount;
        /// <summary>
        /// Set only while OnHeroCardsSubFilterChanged turns the hero toggle on, so
        /// OnHeroCardsFilterChanged does not then force all five sub-toggles on.
        /// </summary>
        private bool isChangingHeroSubFilters = false;
        /// <summary>
        /// Filled in PopulateCollection; ApplyFilters walks the content children rather than these
        /// lists.
        /// </summary>
        private List<CardDescriptor> commandCards = new List<CardDescriptor>();
        private List<CardDescriptor> mantraCards = new List<CardDescriptor>();
        private List<CardDescriptor> heroCards = new List<CardDescriptor>();

        /// <summary>
        /// Both conditions must hold, so switching cheats off also stops undiscovered cards from
        /// showing even if the toggle stayed on.
        /// </summary>
        private bool ShowUndiscoveredCards => undiscoveredCardsFilterToggle.isOn &&
                                              EVROLIN.Save.SaveDataSingleton<EVROLIN.Save.GameSettings>.ActiveSave.cheats
                                                  .cheatsActive;

        void Start()
        {
            if (ES3.KeyExists("GlobalSaveData"))
                globalSaveData = ES3.Load<EVROLIN.Save.GlobalSaveData>("GlobalSaveData");
            // Set before any listener is attached, so this reset does not start a filter pass.
            undiscoveredCardsFilterToggle.isOn = false;
            undiscoveredCardsFilterToggle.gameObject.SetActive(EVROLIN.Save.SaveDataSingleton<EVROLIN.Save.GameSettings>
                .ActiveSave.cheats.cheatsActive);
            var cardsList = collection.GenerateCardList();
            commandCardsHeaderText = commandCardsHeader.GetComponentInChildren<LocalizeStringEvent>();
            mantraCardsHeaderText = mantraCardsHeader.GetComponentInChildren<LocalizeStringEvent>();
            heroCardsHeaderText = heroCardsHeader.GetComponentInChildren<LocalizeStringEvent>();
            // Runs up to the first yield before the listeners below are added, and stops once this
            // component's destroy token is cancelled.
            PopulateCollection(cardsList, destroyCancellationToken).Forget();
            undiscoveredCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            commandCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            mantraCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            heroCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            // The hero toggle has two listeners: a filter pass, then the cascade that copies its
            // value to the weapon sub-toggles, each of which can start another filter pass.
            heroCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsFilterChanged);
            swordCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            // Each weapon sub-toggle also runs OnHeroCardsSubFilterChanged, which turns the hero
            // toggle back on when a sub-toggle is switched on.
            swordCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsSubFilterChanged);
            bowCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            bowCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsSubFilterChanged);
            magicWandCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            magicWandCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsSubFilterChanged);
            shieldCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            shieldCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsSubFilterChanged);
            hammerCardsFilterToggle.onValueChanged.AddListener((bool isOn) => { OnFilterChanged(); });
            hammerCardsFilterToggle.onValueChanged.AddListener(OnHeroCardsSubFilterChanged);
        }

        private void OnFilterChanged()
        {
            ApplyFilters();
        }

        /// <summary>
        /// Copies the hero toggle's value to all five sub-toggles, unless the change came from a
        /// sub-toggle, where turning on only sword must not turn on the other four.
        /// </summary>
        private void OnHeroCardsFilterChanged(bool isOn)
        {
            if (isChangingHeroSubFilters)
                return;
            swordCardsFilterToggle.isOn = isOn;
            bowCardsFilterToggle.isOn = isOn;
            magicWandCardsFilterToggle.isOn = isOn;
            shieldCardsFilterToggle.isOn = isOn;
            hammerCardsFilterToggle.isOn = isOn;
        }

        /// <summary>
        /// Only a sub-toggle switched on while the hero toggle is off matters; switching
        /// sub-toggles off never turns the hero toggle off, so hero on with every sub-toggle off
        /// shows only cards whose weapon filter equals AllWeapons.
        /// </summary>
        private void OnHeroCardsSubFilterChanged(bool isOn)
        {
            if (!isOn || heroCardsFilterToggle.isOn)
                return;
            // Toggle's isOn setter calls its listeners synchronously, so the flag is up exactly
            // while OnHeroCardsFilterChanged runs.
            isChangingHeroSubFilters = true;
            heroCardsFilterToggle.isOn = true;
            isChangingHeroSubFilters = false;
        }

        /// <summary>
        /// Recounts every section from zero over the card objects already created: a filtered-out
        /// card is hidden and not counted; a passing card adds to total and is shown and counted as
        /// displayed only if discovered. For example, 12 passing command cards with 5 discovered
        /// give total 12 and displayed 5.
        /// </summary>
        private void ApplyFilters()
        {
            commandCardsDisplayedCount = commandCardsTotalCount = 0;
            mantraCardsDisplayedCount = mantraCardsTotalCount = 0;
            heroCardsDisplayedCount = heroCardsTotalCount = 0;
            
            // Enumerating a RectTransform yields its direct children, one per created card.
            foreach (RectTransform cardInstance in commandCardsContent)
            {
                CardDisplay cardDisplay = cardInstance.GetComponentInChildren<CardDisplay>();
                if (IsCardFilteredOut(cardDisplay.CardDescriptor))
                {
                    cardInstance.gameObject.SetActive(false);
                    continue;
                }
                commandCardsTotalCount++;
                if (IsCardDiscovered(cardDisplay.CardDescriptor))
                {
                    cardInstance.gameObject.SetActive(true);
                    commandCardsDisplayedCount++;
                }
                else
                {
                    cardInstance.gameObject.SetActive(false);
                }
            }
            // A section whose passing cards are all undiscovered still has its header hidden,
            // since only displayed is checked.
            commandCardsHeader.gameObject.SetActive(commandCardsDisplayedCount > 0);
            
            foreach (RectTransform cardInstance in mantraCardsContent)
            {
                CardDisplay cardDisplay = cardInstance.GetComponentInChildren<CardDisplay>();
                if (IsCardFilteredOut(cardDisplay.CardDescriptor))
                {
                    cardInstance.gameObject.SetActive(false);
                    continue;
                }
                mantraCardsTotalCount++;
                if (IsCardDiscovered(cardDisplay.CardDescriptor))
                {
                    mantraCardsDisplayedCount++;
                    cardInstance.gameObject.SetActive(true);
                }
                else
                {
                    cardInstance.gameObject.SetActive(false);
                }
            }
            mantraCardsHeader.gameObject.SetActive(mantraCardsDisplayedCount > 0);
            
            foreach (RectTransform cardInstance in heroCardsContent)
            {
                CardDisplay cardDisplay = cardInstance.GetComponentInChildren<CardDisplay>();
                if (IsCardFilteredOut(cardDisplay.CardDescriptor))
                {
                    cardInstance.gameObject.SetActive(false);
                    continue;
                }
                heroCardsTotalCount++;
                if (IsCardDiscovered(cardDisplay.CardDescriptor))
                {
                    heroCardsDisplayedCount++;
                    cardInstance.gameObject.SetActive(true);
                }
                else
                {
                    cardInstance.gameObject.SetActive(false);
                }
            }
            heroCardsHeader.gameObject.SetActive(heroCardsDisplayedCount > 0);
            
            // Header text is refreshed before the layout rebuild.
            UpdateHeadersSmartStringArgs();
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainLayout);
        }

        /// <summary>
        /// Hands the six counters to the three header strings as "displayed" and "total" variables,
        /// then refreshes each so its text is formatted again with the current numbers.
        /// </summary>
        private void UpdateHeadersSmartStringArgs()
        {
            commandCardsHeaderText.StringReference.Add("displayed",
                new IntVariable { Value = commandCardsDisplayedCount });
            commandCardsHeaderText.StringReference.Add("total", new IntVariable { Value = commandCardsTotalCount });
            commandCardsHeaderText.RefreshString();
            
            mantraCardsHeaderText.StringReference.Add("displayed",
                new IntVariable { Value = mantraCardsDisplayedCount });
            mantraCardsHeaderText.StringReference.Add("total", new IntVariable { Value = mantraCardsTotalCount });
            mantraCardsHeaderText.RefreshString();
            
            heroCardsHeaderText.StringReference.Add("displayed",
                new IntVariable { Value = heroCardsDisplayedCount });
            heroCardsHeaderText.StringReference.Add("total", new IntVariable { Value = heroCardsTotalCount });
            heroCardsHeaderText.RefreshString();
        }
        
        /// <summary>
        /// Sorts cards by rarity, then by localized name, and splits them by category; cards of any
        /// other category are never created. The first 10 cards are made in the first frame, then
        /// the method yields after every 2, with the budget carried across sections: with 25 cards
        /// it yields after cards 10, 12, and so on up to 24.
        /// </summary>
        private async UniTask PopulateCollection(List<CardDescriptor> cardsList, CancellationToken cancellationToken = default)
        {
            int  cardsBudgetThisFrame = 10;
            commandCardsDisplayedCount = commandCardsTotalCount = 0;
            mantraCardsDisplayedCount = mantraCardsTotalCount = 0;
            heroCardsDisplayedCount = heroCardsTotalCount = 0;
            // Cards with no name reference sort with an empty string, ahead of named cards of the
            // same rarity.
            cardsList = cardsList.OrderBy(card => card.Rarity).ThenBy(card => card.CardName != null && card.CardName.TableEntryReference.ReferenceType != UnityEngine.Localization.Tables.TableEntryReference.Type.Empty ? card.CardName.GetLocalizedString() : "").ToList();
            commandCards = cardsList.Where(card => card.CardCategory == CardCategory.CommandCard).ToList();
            mantraCards = cardsList.Where(card => card.CardCategory == CardCategory.MantraCard).ToList();
            heroCards = cardsList.Where(card => card.CardCategory == CardCategory.HeroCard).ToList();
            
            bool isCommandCardsHeaderActive = false;
            // Kept hidden until the first card of this section is actually shown.
            commandCardsHeader.gameObject.SetActive(false);
            foreach (CardDescriptor cardDescriptor in commandCards)
            {
                // Stops adding cards once this component's destroy token is cancelled.
                if (cancellationToken.IsCancellationRequested)
                    break;
                if (AddCardInstanceToContent(commandCardsContent, cardDescriptor, ref commandCardsTotalCount,
                        ref commandCardsDisplayedCount) && !isCommandCardsHeaderActive)
                {
                    commandCardsHeader.gameObject.SetActive(true);
                    isCommandCardsHeaderActive = true;
                }
                cardsBudgetThisFrame--;
                if (cardsBudgetThisFrame <= 0)
                {
                    // Header counts are updated at each yield so they grow while cards load.
                    UpdateHeadersSmartStringArgs();
                    cardsBudgetThisFrame = 2;
                    await UniTask.Yield(cancellationToken);
                }
            }
            
            bool isMantraCardsHeaderActive = false;
            mantraCardsHeader.gameObject.SetActive(false);
            foreach (CardDescriptor cardDescriptor in mantraCards)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                if (AddCardInstanceToContent(mantraCardsContent, cardDescriptor, ref mantraCardsTotalCount,
                        ref mantraCardsDisplayedCount) && !isMantraCardsHeaderActive)
                {
                    mantraCardsHeader.gameObject.SetActive(true);
                    isMantraCardsHeaderActive = true;
                }
                cardsBudgetThisFrame--;
                if (cardsBudgetThisFrame <= 0)
                {
                    UpdateHeadersSmartStringArgs();
                    cardsBudgetThisFrame = 2;
                    await UniTask.Yield(cancellationToken);
                }
            }
            
            bool isHeroCardsHeaderActive = false;
            heroCardsHeader.gameObject.SetActive(false);
            foreach (CardDescriptor cardDescriptor in heroCards)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                if (AddCardInstanceToContent(heroCardsContent, cardDescriptor, ref heroCardsTotalCount,
                        ref heroCardsDisplayedCount) && !isHeroCardsHeaderActive)
                {
                    heroCardsHeader.gameObject.SetActive(true);
                    isHeroCardsHeaderActive = true;
                }
                cardsBudgetThisFrame--;
                if (cardsBudgetThisFrame <= 0)
                {
                    UpdateHeadersSmartStringArgs();
                    cardsBudgetThisFrame = 2;
                    await UniTask.Yield(cancellationToken);
                }
            }
            // Covers cards added since the last yield, or every card when none was reached.
            UpdateHeadersSmartStringArgs();
        }
        
        /// <summary>
        /// Opens the details popup for the clicked card, passing the card's own object to
        /// CreateAndOpen.
        /// </summary>
        private void OpenCardDetails(CardDisplay cardDisplay)
        {
            EVROLIN.GameUI.CardDetailsPopupParameters cardFullDescriptionParameters = new EVROLIN.GameUI.CardDetailsPopupParameters()
            {
                cardDisplay = cardDisplay
            };
           cardDetailsPrefab.CreateAndOpen(cardFullDescriptionParameters, cardDisplay.gameObject);
        }

        /// <summary>
        /// Creates a backing CardInstance and a template copy under content, links them through
        /// CardDisplay.Setup and a DeckDisplayCardInfo with a new DeckID, and applies the same
        /// count and visibility rule as ApplyFilters; returns true only when the card is shown,
        /// which PopulateCollection uses to reveal the section header.
        /// </summary>
        private bool AddCardInstanceToContent(RectTransform content, CardDescriptor cardDescriptor,
            ref int totalCount, ref int displayedCount)
        {
            CardInstance cardInstance = CreateCardInstance(cardDescriptor);
            GameObject newCard = Instantiate(cardTemplate, content);
            CardDisplay cardDisplay = newCard.GetComponentInChildren<CardDisplay>();
            cardDisplay.Setup(cardInstance);
            // Reuses the component when the template already carries one.
            if (!cardDisplay.gameObject.TryGetComponent(out DeckDisplayCardInfo cardInfo))
                cardInfo = cardDisplay.gameObject.AddComponent<DeckDisplayCardInfo>();
            cardInfo.cardInstanceId = cardInstance.CardInstanceId;
            cardInfo.deckID = new DeckID();
            if (cardDetailsPrefab != null && cardDisplay.gameObject.TryGetComponent(out Button displayButton))
            {
                // Runtime listeners left on the template's button are cleared so a click only
                // opens the details; listeners set in the inspector are not affected by
                // RemoveAllListeners.
                displayButton.onClick.RemoveAllListeners();
                displayButton.onClick.AddListener(()=> OpenCardDetails(cardDisplay));
            }
            bool shown = !IsCardFilteredOut(cardDescriptor);
            if (shown)
            {
                totalCount++;
                if (IsCardDiscovered(cardDescriptor))
                    displayedCount++;
                else
                    shown = false;
            }
            newCard.SetActive(shown);
            return shown;
        }
        
        /// <summary>
        /// The cheat path short-circuits, so the save data is not consulted while undiscovered
        /// cards are shown.
        /// </summary>
        private bool IsCardDiscovered(CardDescriptor cardDescriptor)
        {
            return ShowUndiscoveredCards || globalSaveData.IsDiscovered(cardDescriptor);
        }
        
        /// <summary>
        /// Command and mantra cards follow only their own toggle; any other category is treated as
        /// a hero card, hidden while the hero toggle is off. A hero card whose weapon filter equals
        /// AllWeapons then always passes; otherwise it passes if any switched-on sub-toggle's flag
        /// is set in its filter, so a Sword|Bow card passes with only the bow toggle on.
        /// </summary>
        private bool IsCardFilteredOut(CardDescriptor cardDescriptor)
        {
            if (cardDescriptor.CardCategory == CardCategory.CommandCard)
            {
                return !commandCardsFilterToggle.isOn;
            }
            if (cardDescriptor.CardCategory == CardCategory.MantraCard)
            {
                return !mantraCardsFilterToggle.isOn;
            }
            if (!heroCardsFilterToggle.isOn)
            {
                return true;
            }
            if (cardDescriptor.CardUser.GetWeaponFilter() == HeroWeapon.CategoryFlags.AllWeapons)
            {
                return false;
            }
            if (swordCardsFilterToggle.isOn && (cardDescriptor.CardUser.GetWeaponFilter() &
                                                HeroWeapon.CategoryFlags.Sword) != 0)
            {
                return false;
            }
            if (bowCardsFilterToggle.isOn && (cardDescriptor.CardUser.GetWeaponFilter() &
                                              HeroWeapon.CategoryFlags.Bow) != 0)
            {
                return false;
            }
            if (magicWandCardsFilterToggle.isOn && (cardDescriptor.CardUser.GetWeaponFilter() &
                                                    HeroWeapon.CategoryFlags.MagicWand) != 0)
            {
                return false;
            }
            if (shieldCardsFilterToggle.isOn && (cardDescriptor.CardUser.GetWeaponFilter() &
                                                 HeroWeapon.CategoryFlags.Shield) != 0)
            {
                return false;
            }
            if (hammerCardsFilterToggle.isOn && (cardDescriptor.CardUser.GetWeaponFilter() &
                                                 HeroWeapon.CategoryFlags.Hammer) != 0)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Each card gets its own TemporaryCard instance with a fresh id and a new DeckID under the
        /// shared root; it is activated and then has its descriptor's properties applied.
        /// </summary>
        private CardInstance CreateCardInstance(CardDescriptor cardDescriptor)
        {
            if (cardInstanceRoot == null)
            {
                cardInstanceRoot = new GameObject("CardInstances");
                cardInstanceRoot.transform.SetParent(transform);
            }
            CardInstance cardInstance = DecksManager.CreateCardInstance(cardInstanceRoot.transform);
            cardInstance.name = cardDescriptor.name;
            cardInstance.Setup(new DeckID(), CardInstanceId.Generate(), cardDescriptor, CardInstanceType.TemporaryCard);
            cardInstance.gameObject.SetActive(true);
            cardInstance.ApplyPropertiesFromDescriptor();
            return cardInstance;
        }
    }
}

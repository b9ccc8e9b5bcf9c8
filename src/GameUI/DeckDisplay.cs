/*
 * Shows the run's hero decks as pairs of children under viewPortContent, a header followed by a
 * content object, one pair for each hero deck that passes the optional deck filter. Start reuses,
 * destroys or instantiates pairs so their count matches, then fills each content object with card
 * objects through PopulateDeckContent and tags objects with the DeckDisplayDeckInfo and
 * DeckDisplayCardInfo markers. Clicking a card opens a details popup whose move, upgrade and
 * remove buttons first change DecksManager or the inventory. They then mirror the change in the
 * hierarchy by finding cards through their markers. SetDeckFilter and SetIsCardGrayscalePredicate
 * only take effect if called before Start, because Start is the only place that reads them.
 */
using System;
using System.Collections.Generic;
using CardEngine;
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.UI;

namespace GameUI
{
    public class DeckDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject viewPortContent;
        [SerializeField] private GameObject deckHeaderTemplate;
        [SerializeField] private GameObject deckContentTemplate;
        [SerializeField] private GameObject cardTemplate;
        [SerializeField] private CardDetailsPopup cardDetailsPrefab;

        /// <summary>
        /// These flags choose which buttons OpenCardDetails adds. Move, upgrade and remove are also
        /// withheld while a battle is in progress.
        /// </summary>
        [SerializeField] private bool showMoveAction = true;
        [SerializeField] private bool showRemoveAction;
        [SerializeField] private bool showUpgradeAction;
        public LocalizedString removeButtonString;
        public LocalizedString upgradeButtonString;
        public LocalizedString useItemForUpgradeButtonString;
        [SerializeField] private UpgradeCardPopup upgradeCardPopupPrefab = default;

        /// <summary>
        /// Raised after the deck data and the view have both been updated. Listeners added here are
        /// not serialized, so they must be attached from code.
        /// </summary>
        [NonSerialized] public UnityEvent<CardInstance> onCardRemoved = new();
        [NonSerialized] public UnityEvent<CardInstance> onCardUpgraded = new();
        /// <summary>
        /// When set, decides whether the remove or upgrade button is interactable. When null, the
        /// button is interactable.
        /// </summary>
        [NonSerialized] public Predicate<CardInstance> canRemoveCardCallback;
        [NonSerialized] public Predicate<CardInstance> canUpgradeCardCallback;

        DecksManager decksManager;
        Battle.BattleManager battleManager;
        InventoryManager inventoryManager;
        /// <summary>
        /// Null means every hero deck is shown. A non-null list shows only heroes whose deckID it
        /// contains, and an empty list shows none.
        /// </summary>
        List<DeckID> deckFilter;
        Predicate<CardInstance> isCardGrayscalePredicate;

        private void Awake()
        {
            decksManager = GameManagers.GetManager<DecksManager>();
            battleManager = GameManagers.GetManager<Battle.BattleManager>();
            inventoryManager = GameManagers.GetManager<InventoryManager>();
        }

        public void SetDeckFilter(List<DeckID> deckIDs)
        {
            deckFilter = deckIDs;
        }

        public void SetIsCardGrayscalePredicate(Predicate<CardInstance> predicate)
        {
            isCardGrayscalePredicate = predicate;
        }

        // Start is called before the first frame update
        void Start()
        {
            var progressionManager = GameManagers.GetManager<EVROLIN.Progression.ProgressionManager>();
            // Integer division, so an odd child count ignores the last child. For example, 5
            // children count as 2 pairs.
            var nbDeckPicturePresent = viewPortContent.transform.childCount / 2; // Nb child need to be even. 1 gameobject with deck header plus 1 gameobject with elements in the deck

            // count the number of heroes (Header) to display
            var nbHeroHeaderNeeded = 0;
            if (deckFilter != null)
            {
                foreach (var heroData in progressionManager.RunSaveData.EnumerateHeroData())
                {
                    if (deckFilter.Contains(heroData.deckID))
                        nbHeroHeaderNeeded++;
                }
            }
            else
            {
                nbHeroHeaderNeeded = progressionManager.RunSaveData.HeroDataCount;
            }

            // For example, 3 pairs present and 1 needed loops 3 times and destroys pairs 1 and 2.
            // With 1 present and 3 needed, it appends 2 new pairs at the end.
            var nbDisplayNeeded = Math.Max(nbDeckPicturePresent, nbHeroHeaderNeeded);

            // instantiate if needed or delete extra display
            for (var i = 0; i < nbDisplayNeeded; ++i)
            {
                if (i < nbDeckPicturePresent)
                {
                    // Delete deck display if too much
                    if (i >= nbHeroHeaderNeeded)
                    {
                        // Destroy is deferred to the end of the frame, so child indices stay
                        // stable for the rest of this loop and for the filling below. Destroyed
                        // pairs always sit at or above nbHeroHeaderNeeded, which is past the pairs
                        // that get filled.
                        Destroy(viewPortContent.transform.GetChild(i * 2).gameObject);
                        Destroy(viewPortContent.transform.GetChild(i * 2 + 1).gameObject);
                    }
                }
                else
                {
                    Instantiate(deckHeaderTemplate, viewPortContent.transform);
                    Instantiate(deckContentTemplate, viewPortContent.transform);
                }
            }

            // load back appropriate data in display
            var characterManager = GameManagers.GetManager<CharactersManager>();
            // Steps by 2 because each hero uses a header at this index and its content at index +
            // 1.
            int currentDisplayIndex = 0;
            foreach (var heroData in progressionManager.RunSaveData.EnumerateHeroData())
            {
                // This applies the same filter as the count above, so exactly nbHeroHeaderNeeded
                // pairs get filled.
                if (deckFilter != null && deckFilter.Contains(heroData.deckID) == false)
                {
                    continue;
                }

                var hero = characterManager.FindCharacterFromOriginalPrefab(heroData.heroPrefabGuid);

                var currentDeckHeaderGao = viewPortContent.transform.GetChild(currentDisplayIndex).gameObject;
                currentDeckHeaderGao.name = "Header - " + hero.name;
                // The header text is only filled when more than one deck is shown. A single deck
                // has its header hidden instead.
                if (nbHeroHeaderNeeded > 1)
                {
                    if (currentDeckHeaderGao.GetComponentInChildren<TMPro.TextMeshProUGUI>()
                        .TryGetComponent<LocalizeStringEvent>(out var stringEvent))
                    {
                        // Supplies the heroName argument to the header's localized string, then
                        // refreshes it so the new value shows.
                        stringEvent.StringReference.Add("heroName", hero.GetCharacterName());
                        stringEvent.StringReference.RefreshString();
                    }
                }
                else
                {
                    currentDeckHeaderGao.SetActive(false);
                }

                var currentDeckContentGao = viewPortContent.transform.GetChild(currentDisplayIndex + 1).gameObject;
                currentDeckContentGao.name = "Content - " + hero.name;
                // A reused content object keeps its marker and a freshly instantiated one gets a
                // new one. MoveCardToDeck relies on this marker to find a target deck.
                if (!currentDeckContentGao.TryGetComponent<DeckDisplayDeckInfo>(out var deckInfo))
                {
                    deckInfo = currentDeckContentGao.AddComponent<DeckDisplayDeckInfo>();
                }

                deckInfo.deckID = heroData.deckID;

                PopulateDeckContent(currentDeckContentGao, heroData.deckID);

                // Next hero
                currentDisplayIndex += 2;
            }
        }

        void OpenCardDetails(CardDisplay cardDisplay)
        {
            // Every handler below reads its card through the cardDisplay captured here.
            var cardInstance = cardDisplay.CardInstance;
            var parameters = new CardDetailsPopupParameters
            {
                cardDisplay = cardDisplay,
                customButtons = new List<CardDetailsPopupParameters.ButtonConfig>()
            };

            if (showMoveAction && !battleManager.IsInBattle())
            {
                parameters.moveButtonsStyle = CardDetailsPopupParameters.MoveButtonsStyle.MoveToDeck;
                // The move handler updates DecksManager first, then moves the card object in the
                // view, then closes the popup.
                parameters.onMoveCard = (popup, targetDeckID) =>
                {
                    decksManager.MoveCardToDeck(cardDisplay.CardInstance.CardInstanceId, targetDeckID);
                    MoveCardToDeck(cardDisplay.CardInstance, targetDeckID);

                    popup.Close();
                };
            }

            if (showUpgradeAction
                && !cardInstance.HasReachMaxUpgradeLevel()
                && !battleManager.IsInBattle()
                && upgradeCardPopupPrefab != null)
            {
                // Both upgrade partners are looked up when the details popup opens, not when the
                // button is clicked. The button is offered only if a matching card or item exists.
                var cardInstance2 = decksManager.FindMatchingCardForUpgrade(cardInstance);
                var upgradeItem = inventoryManager.FindMatchingItemCardForUpgrade(cardInstance);
                if (cardInstance2 != null || upgradeItem != null)
                    parameters.customButtons.Add(new CardDetailsPopupParameters.ButtonConfig
                    {
                        buttonText = upgradeButtonString,
                        onClick = cardDetailsPopup =>
                        {
                            var popupParameters = new UpgradeCardPopup.Parameters
                            {
                                card1 = cardInstance,
                                card2 = cardInstance2,
                                upgradeItem = upgradeItem,
                                onUpgrade = (upgradeCardPopup, usedItem) =>
                                {
                                    // After the upgrade, the display is set up again so it shows
                                    // the new level. If the popup reports that the item was used,
                                    // one unit leaves the inventory; otherwise the matching card
                                    // is consumed, first from the view and then from DecksManager.
                                    cardInstance.UpgradeCard();
                                    cardDisplay.Setup(cardInstance, null);

                                    if (usedItem)
                                    {
                                        inventoryManager.RemoveItem(upgradeItem, 1);
                                    }
                                    else
                                    {
                                        RemoveCardFromViewPortContent(cardInstance2);
                                        decksManager.RemoveCard(cardInstance2.CardInstanceId);
                                    }

                                    onCardUpgraded?.Invoke(cardInstance);
                                    upgradeCardPopup.Close();
                                },
                                upgradeButtonText = upgradeButtonString,
                                useItemForUpgradeButtonText = useItemForUpgradeButtonString
                            };

                            // Cancelling the upgrade popup reopens the details popup for the same
                            // card, because the details popup is closed right after this line.
                            Popup.CreateAndOpen(upgradeCardPopupPrefab, popupParameters)
                                .onCancel.AddListener(() => OpenCardDetails(cardDisplay));

                            cardDetailsPopup.Close();
                        },
                        buttonType = CardDetailsPopupParameters.ButtonConfig.ButtonType.Green,
                        interactable = canUpgradeCardCallback?.Invoke(cardDisplay.CardInstance) ?? true,
                    });
            }

            if (showRemoveAction && !battleManager.IsInBattle())
            {
                parameters.customButtons.Add(new CardDetailsPopupParameters.ButtonConfig
                {
                    buttonText = removeButtonString,
                    onClick = popup =>
                    {
                        // Removes the card object from the view before removing the card from
                        // DecksManager. The popup is closed before listeners hear of the removal.
                        RemoveCardFromViewPortContent(cardDisplay.CardInstance);
                        decksManager.RemoveCard(cardDisplay.CardInstance.CardInstanceId);
                        popup.Close();
                        onCardRemoved.Invoke(cardDisplay.CardInstance);
                    },
                    buttonType = CardDetailsPopupParameters.ButtonConfig.ButtonType.Red,
                    interactable = canRemoveCardCallback?.Invoke(cardDisplay.CardInstance) ?? true
                });
            }

            Popup.CreateAndOpen(cardDetailsPrefab, parameters, cardDisplay.gameObject);
        }

        /// <summary>
        /// Reconciles the content object's children with the deck's permanent cards in order.
        /// Existing children are reused, surplus children are destroyed and missing ones are
        /// instantiated from cardTemplate. For example, 4 children and 2 cards sets up children 0
        /// and 1 and destroys 2 and 3. One child and 3 cards reuses child 0 and adds 2 new ones.
        /// </summary>
        void PopulateDeckContent(GameObject targetDeckContent, DeckID deckID)
        {
            var cardInstanceList = GameManagers.GetManager<DecksManager>()
                .CollectCardInstance(deckID, CardInstanceType.PermanentCard);

            var nbContentPresent = targetDeckContent.transform.childCount;
            int nbDisplayNeeded = Math.Max(nbContentPresent, cardInstanceList.Count);
            for (int i = 0; i < nbDisplayNeeded; ++i)
            {
                if (i < nbContentPresent)
                {
                    // reuse or delete card
                    var currentGao = targetDeckContent.transform.GetChild(i).gameObject;
                    if (i < cardInstanceList.Count)
                    {
                        SetupCardGao(currentGao, cardInstanceList[i]);
                    }
                    else
                    {
                        Destroy(currentGao);
                    }
                }
                else
                {
                    // instantiate
                    var cardGao = Instantiate(cardTemplate, targetDeckContent.transform);
                    SetupCardGao(cardGao, cardInstanceList[i]);
                }
            }

            // A local function that captures deckID, so every card it sets up is tagged with the
            // deck being populated.
            void SetupCardGao(GameObject cardGao, CardInstance cardInstance)
            {
                var cardDisplay = cardGao.GetComponentInChildren<CardDisplay>();
                cardDisplay.Setup(cardInstance, null);
                var upgradeBadge = cardDisplay.GetComponentInChildren<UpgradeBadge>();
                if (upgradeBadge)
                {
                    // The upgrade badge only shows on screens where upgrading is offered.
                    upgradeBadge.gameObject.SetActive(showUpgradeAction);
                }

                if (!cardDisplay.gameObject.TryGetComponent<DeckDisplayCardInfo>(out var cardInfo))
                {
                    cardInfo = cardDisplay.gameObject.AddComponent<DeckDisplayCardInfo>();
                }

                // The marker sits on the CardDisplay's object, which may be nested below the
                // content's direct child. That is why the search methods use
                // GetComponentInChildren.
                cardInfo.cardInstanceId = cardInstance.CardInstanceId;
                cardInfo.deckID = deckID;

                if (cardDetailsPrefab != null)
                {
                    if (cardDisplay.gameObject.TryGetComponent<Button>(out var button))
                    {
                        // Clearing listeners first keeps reused card objects from stacking several
                        // click handlers.
                        button.onClick.RemoveAllListeners();
                        button.onClick.AddListener(() => OpenCardDetails(cardDisplay));
                    }
                }

                // This only ever turns grayscale on. When the predicate is false or not set, the
                // CardDisplay is left as it is.
                if (isCardGrayscalePredicate != null && isCardGrayscalePredicate.Invoke(cardInstance))
                {
                    cardDisplay.SetGrayscale(true);
                }
            }
        }

        /// <summary>
        /// Finds the card's direct child of a content object by instance id and reparents it under
        /// the content object marked with targetDeckID. Nothing moves if the card isn't displayed,
        /// is already in that deck, or the target deck isn't displayed, for example because the
        /// filter excludes it.
        /// </summary>
        public void MoveCardToDeck(CardInstance cardInstance, DeckID targetDeckID)
        {
            DeckDisplayCardInfo currentCardInfo = null;
            GameObject currentCardGao = null;
            // finding carGao
            foreach (Transform contentTrans in viewPortContent.transform)
            {
                foreach (Transform cardTrans in contentTrans)
                {
                    var cardInfo = cardTrans.gameObject.GetComponentInChildren<DeckDisplayCardInfo>();
                    if (cardInfo != null && cardInfo.cardInstanceId == cardInstance.CardInstanceId)
                    {
                        currentCardGao = cardTrans.gameObject;
                        currentCardInfo = cardInfo;
                        break;
                    }
                }

                if (currentCardGao != null)
                    break;
            }

            // move it
            if (currentCardGao != null && currentCardInfo.deckID != targetDeckID)
            {
                GameObject targetDeckContentGao = null;
                foreach (Transform contentTrans in viewPortContent.transform)
                {
                    if (contentTrans.TryGetComponent<DeckDisplayDeckInfo>(out var deckInfo))
                    {
                        if (deckInfo.deckID == targetDeckID)
                        {
                            targetDeckContentGao = contentTrans.gameObject;
                            break;
                        }
                    }
                }

                if (targetDeckContentGao != null)
                {
                    // The card is appended as the last child of the target deck, and its marker is
                    // updated so later searches see the new deck.
                    currentCardGao.transform.SetParent(targetDeckContentGao.transform);
                    currentCardInfo.deckID = targetDeckID;
                }
            }

            // Rebuilds the layout immediately so the layout groups reflect the moved card this
            // frame. This runs even when nothing moved.
            LayoutRebuilder.ForceRebuildLayoutImmediate(viewPortContent.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Destroys the first card object whose marker matches the instance id, then stops
        /// searching. If no card matches, nothing happens.
        /// </summary>
        private void RemoveCardFromViewPortContent(CardInstance cardInstance)
        {
            foreach (Transform contentTrans in viewPortContent.transform)
            {
                foreach (Transform cardTrans in contentTrans)
                {
                    var cardInfo = cardTrans.gameObject.GetComponentInChildren<DeckDisplayCardInfo>();
                    if (cardInfo != null && cardInfo.cardInstanceId == cardInstance.CardInstanceId)
                    {
                        Destroy(cardTrans.gameObject);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks a content object with the deck it shows.
    /// </summary>
    public class DeckDisplayDeckInfo : MonoBehaviour
    {
        public DeckID deckID;
    }

    /// <summary>
    /// Marks a card object with its card instance and the deck it is currently displayed under.
    /// </summary>
    public class DeckDisplayCardInfo : MonoBehaviour
    {
        public DeckID deckID;
        public CardInstanceId cardInstanceId;
    }
}

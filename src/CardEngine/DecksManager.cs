/*
 * Keeps every card instance in a registry by id and in a list per deck, and updates both together
 * when cards are added, moved or removed. On Awake it reloads permanent cards from the active run
 * save and subscribes to battle end, which purges battle-only cards. Cards are pooled GameObjects
 * parented under this manager and set up either from a descriptor or from save data. Saving writes
 * only permanent cards. The file also draws a debug GUI of hand, draw pile, discard and each deck,
 * and builds randomized reward lists as temporary cards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using EVROLIN.Save;
using EVROLIN;
using EVROLIN.DebugGUI;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;

namespace CardEngine {
public class DecksManager : MonoBehaviour, IDrawDebugGUI, ISaveInterface<DecksManager.SaveData> {
    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so every registered instance needs a unique id,
    /// which is why each add path generates a new one.
    /// </summary>
    private readonly Dictionary<CardInstanceId, CardInstance> allCards = new();
    /// <summary>
    /// A deck's list is created when its first card arrives. RemoveCard drops a list once it is
    /// empty, but MoveCardToDeck does not.
    /// </summary>
    private readonly Dictionary<DeckID, List<CardInstance>> decks = new();

    private Battle.BattleManager battleManager;
    /// <summary>
    /// Static, so one generator is shared by every DecksManager for upgrade rolls in
    /// GenerateCardList.
    /// </summary>
    private static readonly System.Random upgradeRng = new();

    private void Awake() {
        // Without an active run save the manager starts empty.
        if (SaveDataSingleton<RunSaveData>.ActiveSave != null) {
            InitializeFromSaveData(SaveDataSingleton<RunSaveData>.ActiveSave.decksManagerData);
        }
        // If no BattleManager exists there is no battle-end subscription, and battle cards are
        // never purged automatically.
        battleManager = GameManagers.TryGetManager<Battle.BattleManager>();
        if (battleManager != null) {
            battleManager.onBattleEnd.AddListener(OnBattleEnd);
        }
    }

    #region Save
    
    public class SaveData {
        public List<CardInstance.SaveData> cardsList = new();
    }

    public void WriteToSaveData(SaveData saveData) {
        // Clearing first lets a reused SaveData be written again without piling up entries.
        saveData.cardsList.Clear();
        foreach (var entry in allCards) {
            // Exact comparison, so battle and temporary cards are left out of the save.
            if (entry.Value.Type == CardInstanceType.PermanentCard) {
                var cardData = new CardInstance.SaveData();
                entry.Value.WriteToSaveData(cardData, false);
                saveData.cardsList.Add(cardData);
            }
        }
    }

    public void InitializeFromSaveData(SaveData saveData) {
        // Ids are copied out first because RemoveCard changes allCards, and changing a Dictionary
        // while enumerating it throws.
        var cardsToRemove = new List<CardInstanceId>();
        foreach(var entry in allCards) {
            cardsToRemove.Add(entry.Key);
        }
        
        foreach (var cardId in cardsToRemove) {
            RemoveCard(cardId);
        }
        
        foreach (var cardData in saveData.cardsList) {
            // Every restored card becomes a permanent card, whatever it was before.
            LoadCardFromSaveData(cardData, CardInstanceType.PermanentCard);
        }
    }
    
    #endregion Save

    /// <summary>
    /// Also removes cards that RemoveDeck turned into battle cards during the battle.
    /// </summary>
    private void OnBattleEnd() {
        var cardsToRemove = new List<CardInstanceId>();
        foreach(var entry in allCards) {
            if (entry.Value.Type == CardInstanceType.BattleCard) {
                cardsToRemove.Add(entry.Key);
            }
        }
        
        foreach (var cardId in cardsToRemove) {
            RemoveCard(cardId);
        }
    }

    #region Cards management
    
    /// <summary>
    /// Unknown ids are logged and return null, so callers must check the result.
    /// </summary>
    public CardInstance GetCardInstance(CardInstanceId cardInstanceId) {
        if (allCards.ContainsKey(cardInstanceId)) {
            return allCards[cardInstanceId];
        }
        Debug.LogError($"Error while getting card {cardInstanceId}");
        return null;
    }

    /// <summary>
    /// Returns the first other instance with the same descriptor and upgrade level, of any instance
    /// type, or null when the card is already at max level. Dictionary order is unspecified, so
    /// when several match, which one comes back is not defined.
    /// </summary>
    public CardInstance FindMatchingCardForUpgrade(CardInstance cardInstance) {
        if (cardInstance.HasReachMaxUpgradeLevel())
            return null;
        
        foreach (var entry in allCards) {
            if (entry.Value.CardDescriptor == cardInstance.CardDescriptor && entry.Value.GetUpgradeLevel() == cardInstance.GetUpgradeLevel() && cardInstance.CardInstanceId != entry.Value.CardInstanceId)
                return entry.Value;
        }
        return null;
    }
    

    /// <summary>
    /// Lazy iterator: adding or removing cards while a caller is still enumerating it throws. A
    /// default deckID means any deck. The type test passes when the card's type contains every bit
    /// of cardTypes.
    /// </summary>
    public IEnumerable<CardInstance> AllCards(CardInstanceType cardTypes = CardInstanceType.PermanentCard, DeckID deckID = default) {
        foreach (var entry in allCards) {
            if (entry.Value.Type.HasFlag(cardTypes)) {
                if (deckID == default || entry.Value.DeckId == deckID)
                    yield return entry.Value;
            }
        }
    }

    public void AddCardsToDeck(DeckID deckID, List<CardDescriptor> cards) {
        foreach (var card in cards)
            AddCardToDeck(deckID, card, CardInstanceType.PermanentCard);
    }

    public CardInstance AddCardToDeck(DeckID deckID, CardDescriptor card, CardInstanceType cardType = CardInstanceType.PermanentCard) {
        var cardInstanceId = CardInstanceId.Generate();
        var result = AddCardToDeck(deckID, card, cardType, cardInstanceId);
        // Analytics only records permanent cards that were created successfully.
        if (result != null && cardType == CardInstanceType.PermanentCard)
            GameManagers.TryGetManager<EVROLIN.Analytics.AnalyticsManager>()?.RecordCardAdded(result);
        return result;
    }
    
    /// <summary>
    /// Copies by writing the source to save data and loading it back. The id and deck are
    /// overwritten before loading so the copy does not clash with the original's key.
    /// </summary>
    public CardInstance AddCardCopyToDeck(DeckID deckID, CardInstance cardInstance, CardInstanceType cardType) {
        var saveData = new CardInstance.SaveData();
        cardInstance.WriteToSaveData(saveData, true);
        saveData.cardInstanceId = CardInstanceId.Generate();
        saveData.deckId = deckID;
        return LoadCardFromSaveData(saveData, cardType);
    }
    
    public CardInstance AddTemporaryCard(CardDescriptor card) {
        var cardInstanceId = CardInstanceId.Generate();
        // Temporary cards go to the default deck.
        return AddCardToDeck(default, card, CardInstanceType.TemporaryCard, cardInstanceId);
    }
    
    private CardInstance CreateCardInstance() {
        return CreateCardInstance(transform);
    }

    /// <summary>
    /// Static so other code can take a pooled card instance under any parent. If the prefab lacks
    /// the component, the object is destroyed and null is returned.
    /// </summary>
    public static CardInstance CreateCardInstance(Transform parent) {
        var gao = GameManagers.GetManager<PrefabPools>().GetFromPool(GlobalSettings.CardEngine.cardInstancePrefab, true);
        gao.transform.SetParent(parent);
        if (gao.TryGetComponent<CardInstance>(out var cardPersistentData)) {
            return cardPersistentData;
        } else {
            Debug.LogError("CardPersistentData prefab does not have a CardPersistentData component");
            GaoHelpers.DestroyGao(gao);
            return null;
        }
    }

    private void AddCardInstanceToDeck(CardInstance cardInstance) {
        cardInstance.gameObject.name = cardInstance.CardDescriptor.name;

        // Added to both maps before activation, so the object becomes active only once it is
        // registered.
        allCards.Add(cardInstance.CardInstanceId, cardInstance);
    
        if (!decks.ContainsKey(cardInstance.DeckId))
            decks.Add(cardInstance.DeckId, new List<CardInstance>());
        decks[cardInstance.DeckId].Add(cardInstance);
        
        cardInstance.gameObject.SetActive(true);
    }
    
    /// <summary>
    /// Setup must run before registration because AddCardInstanceToDeck reads the instance id and
    /// deck id that Setup assigns.
    /// </summary>
    private CardInstance AddCardToDeck(DeckID deckID, CardDescriptor card, CardInstanceType cardType, CardInstanceId cardInstanceId) {
        var cardInstance = CreateCardInstance();
        cardInstance.gameObject.name = card.name;
        if (cardInstance) {
            cardInstance.Setup(deckID, cardInstanceId, card, cardType);
            
            AddCardInstanceToDeck(cardInstance);

            // Fix for the localisation of the card description
            cardInstance.ApplyPropertiesFromDescriptor();
            return cardInstance;
        }
        return null;
    }
    
    /// <summary>
    /// Unlike the descriptor path, this one does not call ApplyPropertiesFromDescriptor after
    /// registering.
    /// </summary>
    private CardInstance LoadCardFromSaveData(CardInstance.SaveData saveData, CardInstanceType cardType) {
        var cardInstance = CreateCardInstance();
        if (cardInstance) {
            cardInstance.InitializeFromSaveData(saveData, cardType);
            
            AddCardInstanceToDeck(cardInstance);
            return cardInstance;
        }
        return null;
    }
    
    public void RemoveDeck(DeckID deckID) {
        // During a battle, cards are not destroyed. They are retyped as battle cards so
        // OnBattleEnd removes them once the battle is over.
        var isInBattle = battleManager.IsInBattle();
        var cardsToRemove = new List<CardInstanceId>();
        foreach(var entry in allCards) {
            if (entry.Value.DeckId == deckID) {
                cardsToRemove.Add(entry.Key);
            }
        }
        
        foreach (var cardId in cardsToRemove) {
            if (isInBattle)
                allCards[cardId].ChangeInstanceType(CardInstanceType.BattleCard);
            else
                RemoveCard(cardId);
        }
    }

    public void RemoveCard(CardInstanceId cardInstanceId) {
        if (allCards.ContainsKey(cardInstanceId)) {
            var card = allCards[cardInstanceId];
            // The card's type is checked before it is removed, so analytics sees the permanent
            // card that is going away.
            if (card.Type == CardInstanceType.PermanentCard)
                GameManagers.TryGetManager<EVROLIN.Analytics.AnalyticsManager>()?.RecordCardRemoved(card);
            // Removed from the deck list first, then from the registry, and destroyed last, while
            // the instance is still reachable.
            decks[card.DeckId].Remove(allCards[cardInstanceId]);
            if (decks[card.DeckId].Count == 0)
                decks.Remove(card.DeckId);
            
            allCards.Remove(cardInstanceId);
            GaoHelpers.DestroyGao(card);
        } else {
            Debug.LogError($"Error while removing card {cardInstanceId}");
        }
    }

    public void TransfertCardsBetweenDecks(DeckID sourceDeckID, DeckID destDeckID, CardInstanceType cardType = CardInstanceType.PermanentCard, System.Predicate<CardInstance> cardFilter = null) {
        if (decks.ContainsKey(sourceDeckID)) {
            // Works on a copy because MoveCardToDeck removes cards from the source list during the
            // loop.
            var copiedList = new List<CardInstance>(decks[sourceDeckID]);
            foreach (var card in copiedList) {
                if (card.Type.HasFlag(cardType)) {
                    if (cardFilter == null || cardFilter(card))
                        MoveCardToDeck(card.CardInstanceId, destDeckID);
                }
            }
        } else {
            Debug.LogError($"Error while transferring cards from deck {sourceDeckID} to deck {destDeckID}, source deck doesn't exist");
        }
    }

    /// <summary>
    /// Moving a card to the deck it is already in only logs a warning.
    /// </summary>
    public void MoveCardToDeck(CardInstanceId cardInstanceId, DeckID deckID) {
        var card = GetCardInstance(cardInstanceId);
        if (card != null) {
            if (card.DeckId != deckID) {
                decks[card.DeckId].Remove(card);
                // The deck id is changed before the lookup, so the lines below target the
                // destination list.
                card.ChangeDeckId(deckID);
                if (!decks.ContainsKey(card.DeckId))
                    decks.Add(card.DeckId, new List<CardInstance>());
                decks[card.DeckId].Add(card);
            } else {
                Debug.LogWarning($"Card {cardInstanceId} is already in deck {deckID}");
            }
        } else {
            Debug.LogError($"Error while moving card {cardInstanceId}, the card doesn't exist");
        }
    }

    public List<CardInstance> CollectCardInstance(DeckID deckID = default, CardInstanceType cardType = CardInstanceType.PermanentCard) {
        var collector = new List<CardInstance>();
        foreach (var entry in allCards) {
            // Uses IsEmpty to mean any deck, where AllCards compares with default.
            if (deckID.IsEmpty() || entry.Value.DeckId == deckID) {
                if (entry.Value.Type.HasFlag(cardType))
                    collector.Add(entry.Value);
            }
        }
        return collector;
    }

    /// <summary>
    /// Same filtering as CollectCardInstance, but counts instead of building a list.
    /// </summary>
    public int CountCardInstance(DeckID deckID = default, CardInstanceType cardType = CardInstanceType.PermanentCard) {
        var count = 0;
        foreach (var entry in allCards) {
            if (deckID.IsEmpty() || entry.Value.DeckId == deckID) {
                if (entry.Value.Type.HasFlag(cardType))
                    count += 1;
            }
        }
        return count;
    }
    
    #endregion
    #region Debug
    /// <summary>
    /// Carries the id of the hand card currently being inspected, so its entry can be highlighted.
    /// </summary>
    private struct DebugDrawContext {
        public CardInstanceId inspectedCardId;
    }

    /// <summary>
    /// detailedCard holds a single id, so at most one card is expanded at a time. Unticking the
    /// expanded card resets it to default.
    /// </summary>
    private void DrawCards(CardInstance card, ref DebugDrawContext context) {
        var isDetailed = detailedCard == card.CardInstanceId;
        var cardName = card.CardDescriptor.name;
        if (card.CardInstanceId == context.inspectedCardId)
            cardName = "** " + cardName + " **";
        if (GUILayout.Toggle(isDetailed, cardName)) {
            detailedCard = card.CardInstanceId;
            card.DebugDrawCard();
        } else {
            if (detailedCard == card.CardInstanceId)
                detailedCard = default;
        }
    }
    
    private int selectedDeck;
    private Vector2 scrollPosition;
    private CardInstanceId detailedCard = default;

    public string GetDebugGUIName() {
        return "DecksManager";
    }

    /// <summary>
    /// The first three tabs are fixed (hand, draw pile, discard) and are filled from the battle's
    /// cards manager. Later tabs follow the decks enumeration order, so tab index minus 3 indexes
    /// deckIDList. For example, tab 4 shows deckIDList[1].
    /// </summary>
    public void DrawDebugGUI() {
        var context = new DebugDrawContext();
        var cardsManager = battleManager.CardsManager;
        if (cardsManager) {
            var cardInspector = cardsManager.GetCardsInHand();
            CardLogic inspectedCard = null;
            foreach (var card in cardInspector) {
                if (card.IsInspected()) {
                    inspectedCard = card;
                    break;
                }
            }
            if (inspectedCard != null)
                context.inspectedCardId = inspectedCard.CardInstance.CardInstanceId;
        }

        List<string> deckList = new() { "Hand", "Deck", "Discard" };
        var deckIDList = new List<DeckID>();
        foreach (var entry in decks) {
            var hero = GameManagers.GetManager<CharactersManager>().FindHeroFromDeckId(entry.Key);
            var deckName = entry.Key.IsSet() ? $"{entry.Key}" : "No Deck";
            if (hero != null) {
                deckName = hero.name;
                // Unity appends "(Clone)" to instantiated objects, so it is stripped for a
                // readable tab name.
                if (deckName.EndsWith("(Clone)"))
                    deckName = deckName.Replace("(Clone)", "");
            }
            deckIDList.Add(entry.Key);
            deckList.Add(deckName);
        }
        selectedDeck = UnityEngine.GUILayout.Toolbar(selectedDeck, deckList.ToArray());
        scrollPosition = UnityEngine.GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(400), GUILayout.Width(800));
        if (selectedDeck < 3) {
            if (battleManager.IsInBattle()) {
                if (cardsManager) {
                    if (UnityEngine.GUILayout.Button("Draw Card")) {
                        cardsManager.DrawCards(1).Forget();
                    }
                    List<CardLogic> cards = null;
                    switch (selectedDeck) {
                        case 0: cards = cardsManager.GetCardsInHand(); break;
                        case 1: cards = cardsManager.GetCardsInDeck(); break;
                        case 2: cards = cardsManager.GetCardsInDiscardPile(); break;
                    }
                    foreach (var card in cards)
                        DrawCards(card.CardInstance, ref context);
                }
            } else {
                UnityEngine.GUILayout.Label($"{deckList[selectedDeck]} is only available during battle");
            }
        } else {
            var deckID = deckIDList[selectedDeck - 3];
            foreach (var card in decks[deckID])
                DrawCards(card, ref context);
        }
        UnityEngine.GUILayout.EndScrollView();
    }
    #endregion Debug
    /// <summary>
    /// Each pass asks the loot table for one random card that passes the filter, so fewer than
    /// numberOfCards may come back when none fits. Accepted cards are registered as temporary
    /// cards. These are neither saved nor purged at battle end, so they stay until a caller removes
    /// them.
    /// </summary>
    public List<CardInstance> GenerateCardList(DeckDescriptor cardsLootTable, int numberOfCards, bool limitToCardUsableByHeroes = true, float chancesOfUpgradedCards = 0,
        bool limitToOneNoneCommonCard = true, bool lootCommonCards = true, bool lootRareCards = true, bool lootLegendaryCard = true) {
        var proposedCards = new List<CardInstance>();
        var hasAlreadyProposedCommandCard = false;
        var hasAlreadyProposedMantraCard = false;
        var hasAlreadyProposedNoneCommonCard = false;
        for (int i = 0; i < numberOfCards; i++) {
            // The lambda captures the flags and proposedCards, so each draw sees the picks made on
            // earlier passes.
            var card = cardsLootTable.GetRandomCard((card) => {
                if (card.CardCategory == CardCategory.CommandCard && hasAlreadyProposedCommandCard)
                    return false;
                if (card.CardCategory == CardCategory.MantraCard && hasAlreadyProposedMantraCard)
                    return false;
                // When limitToOneNoneCommonCard is set, only one rare or legendary card can appear
                // per list.
                if (limitToOneNoneCommonCard && card.Rarity != CardRarity.Common && hasAlreadyProposedNoneCommonCard)
                    return false;
                switch (card.Rarity) {
                    case CardRarity.Common: if (lootCommonCards == false) return false; break;
                    case CardRarity.Rare: if (lootRareCards == false) return false; break;
                    case CardRarity.Legendary: if (lootLegendaryCard == false) return false; break;
                }
                var weaponFilter = card.CardUser.GetWeaponFilter();
                // A card with no weapon filter, or any card when the limit is off, passes without
                // checking heroes.
                var filterCheck = !limitToCardUsableByHeroes || weaponFilter == HeroWeapon.CategoryFlags.None;
                if (filterCheck == false) {
                    foreach (var hero in battleManager.CharactersManager.Heroes) {
                        // Otherwise at least one hero in the group must have a weapon in the
                        // card's filter.
                        if (hero.IsPartOfTheGroup() && hero.HasAnyWeaponOf(weaponFilter)) {
                            filterCheck = true;
                            break;
                        }
                    }
                }
                if (!filterCheck)
                    return false;
                // Stops the same descriptor from being proposed twice.
                return !proposedCards.Exists((ci) => ci.CardDescriptor == card);
            }, true);
            if (card != null) {
                if (card.CardCategory == CardCategory.MantraCard)
                    hasAlreadyProposedMantraCard = true;
                if (card.CardCategory == CardCategory.CommandCard)
                    hasAlreadyProposedCommandCard = true;
                if (card.Rarity != CardRarity.Common)
                    hasAlreadyProposedNoneCommonCard = true;
                var newCard = AddTemporaryCard(card);
                // The roll repeats after each success, so one card can gain several levels until a
                // roll fails or it reaches max level.
                while(!newCard.HasReachMaxUpgradeLevel() && Helpers.Random.Chances(upgradeRng, chancesOfUpgradedCards))
                    newCard.UpgradeCard(1, GameplayAttributes.LifeSpan.Permanent);
                proposedCards.Add(newCard);
            }
        }
        return proposedCards;
    }
}
}

/*
 * Simulates card moves for previews without touching the real piles. It reads the real hand, deck
 * and discard from the battle's CardsManager and layers an override map on top. A card with an
 * entry in cardsChange is hidden from its original pile and appears only in the pile its entry
 * names. Cards created here are made as PreviewCard instances in DecksManager and remembered, so
 * Sync can delete them and clear every override. Exhausting a card marks it Invalid, which removes
 * it from all piles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CardEngine;
using CardEngine.CardEffect;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine
{
    public class PreviewCardsManager : CardsManagerBase
    {
        public override CardInstance CardInstanceBeingPlayed => null;

        private CardsManager originalCardsManager;
        private DecksManager decksManager;

        /// <summary>
        /// Ids of the cards this manager created, which Sync deletes from DecksManager.
        /// </summary>
        private HashSet<CardInstanceId> previewCards = new HashSet<CardInstanceId>();
        /// <summary>
        /// Per-card destination overrides; the value Invalid marks an exhausted card.
        /// </summary>
        private Dictionary<CardInstanceId, CardDestination> cardsChange = new Dictionary<CardInstanceId, CardDestination>();

        private void Awake()
        {
            // Both managers are looked up once here, so they must already be registered when this
            // component awakes.
            originalCardsManager = GameManagers.GetManager<Battle.BattleManager>().CardsManager;

            decksManager = GameManagers.GetManager<DecksManager>();
        }

        /// <summary>
        /// Deletes every created preview card and drops all overrides, so enumeration shows only
        /// the real piles again.
        /// </summary>
        public void Sync(GameplayAttributes.PreviewConfig previewConfig)
        {
            foreach (var cardInstanceId in previewCards)
            {
                decksManager.RemoveCard(cardInstanceId);
            }

            previewCards.Clear();
            cardsChange.Clear();
        }


        public override CardInstance AddCard(DeckID deckID, CardDescriptor cardDescriptor, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false)
        {
            // Whatever cardType is passed, the instance is created as PreviewCard, and the effect
            // and animation flags do nothing here.
            var cardInstance = decksManager.AddCardToDeck(deckID, cardDescriptor, CardInstanceType.PreviewCard);

            // Recording the id lets Sync delete the card later, and the destination entry makes it
            // appear in that pile's enumeration.
            previewCards.Add(cardInstance.CardInstanceId);
            cardsChange.Add(cardInstance.CardInstanceId, destination);

            return cardInstance;
        }

        public override CardInstance AddCardCopy(DeckID deckID, CardInstance originalCardInstance, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false)
        {
            var cardInstance = decksManager.AddCardCopyToDeck(deckID, originalCardInstance, CardInstanceType.PreviewCard);

            previewCards.Add(cardInstance.CardInstanceId);
            cardsChange.Add(cardInstance.CardInstanceId, destination);

            return cardInstance;
        }

        /// <inheritdoc />
        public override UniTask DiscardCard(CardInstance cardInstance, DiscardType discardType, CancellationToken cancellationToken = default)
        {
            // Only the override map changes, so the move is instant and the returned task is
            // already complete.
            MoveCard(cardInstance.CardInstanceId, CardDestination.Discard);

            return UniTask.CompletedTask;
        }

        /// <inheritdoc />
        public override UniTask DrawCards(int cardToDraw = 1, DeckID deckID = default, CardDescriptor drawSpecificCard = null, bool drawOnlyFromDrawStack = false, Action<CardInstance> onCardDrawn = null, CancellationToken cancellationToken = default, Predicate<CardInstance> filter = null)
        {
            if (onCardDrawn != null)
            {
                throw new NotImplementedException("onCardDrawn is not supported in preview mode.");
            }

            // Only draws of a named card are simulated; a generic draw throws below.
            if (drawSpecificCard != null)
            {
                if (cardToDraw > 0)
                {
                    // The enumeration is copied into a list first because MoveCard edits
                    // cardsChange while EnumerateCard is iterating it, and changing a Dictionary
                    // mid-iteration throws.
                    foreach (var card in new List<CardInstance>(EnumerateCardInDeck()))
                    {
                        if (card.CardDescriptor == drawSpecificCard)
                        {
                            // A full hand sends the card to discard instead. Example: with
                            // cardToDraw 2, one match in the deck and one in discard, this moves
                            // the deck copy and leaves 1, and then the discard loop takes the
                            // other.
                            MoveCard(card.CardInstanceId, IsHandFull() ? CardDestination.Discard : CardDestination.Hand);

                            --cardToDraw;
                            if (cardToDraw <= 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // Discard is searched only when the deck supplied too few matches and the caller
                // allows it.
                if (!drawOnlyFromDrawStack && cardToDraw > 0)
                {
                    foreach (var card in new List<CardInstance>(EnumerateCardInDiscard()))
                    {
                        if (card.CardDescriptor == drawSpecificCard)
                        {
                            MoveCard(card.CardInstanceId, IsHandFull() ? CardDestination.Discard : CardDestination.Hand);

                            --cardToDraw;
                            if (cardToDraw <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                throw new NotImplementedException();
            }

            return UniTask.CompletedTask;
        }

        public override UniTask ExhaustCard(CardInstance cardInstance, bool showcaseExhaust = false, CancellationToken cancellationToken = default)
        {
            // Invalid is the exhausted marker: EnumerateCard never yields it for hand, deck or
            // discard, and MoveCard refuses to move it again.
            MoveCard(cardInstance.CardInstanceId, CardDestination.Invalid);

            return UniTask.CompletedTask;
        }

        private void MoveCard(CardInstanceId cardInstanceId, CardDestination newDestination)
        {
            // A card that already has an override keeps its single entry, updated in place; a real
            // card with no entry gets its first one.
            if (cardsChange.TryGetValue(cardInstanceId, out var oldDestination))
            {
                if (oldDestination == CardDestination.Invalid)
                {
                    Debug.LogError($"You are trying to manipulated an exhausted Card {cardInstanceId}.");
                    return;
                }

                cardsChange[cardInstanceId] = newDestination;
            }
            else
            {
                cardsChange.Add(cardInstanceId, newDestination);
            }
        }

        /// <summary>
        /// Yields the real pile's untouched cards first, then every overridden card whose
        /// destination equals sourceType, so cards change piles without altering the source
        /// collection.
        /// </summary>
        private IEnumerable<CardInstance> EnumerateCard(IEnumerable<CardInstance> source, CardDestination sourceType)
        {
            foreach (var cardInstance in source)
            {
                // An overridden card is skipped here even if its override names this same pile,
                // because the second loop yields it.
                if (cardsChange.ContainsKey(cardInstance.CardInstanceId))
                {
                    continue;
                }

                yield return cardInstance;
            }

            foreach (var kvp in cardsChange)
            {
                if (kvp.Value == sourceType)
                {
                    yield return decksManager.GetCardInstance(kvp.Key);
                }
            }
        }

        public override IEnumerable<CardInstance> EnumerateCardInHands()
        {
            return EnumerateCard(originalCardsManager.EnumerateCardInHands(), CardDestination.Hand);
        }

        public override IEnumerable<CardInstance> EnumerateCardInDeck()
        {
            return EnumerateCard(originalCardsManager.EnumerateCardInDeck(), CardDestination.Deck);
        }

        public override IEnumerable<CardInstance> EnumerateCardInDiscard()
        {
            return EnumerateCard(originalCardsManager.EnumerateCardInDiscard(), CardDestination.Discard);
        }

        public override void RequestCardsSelection(List<CardInstance> cards, int minCount, int maxCount, LocalizedString description, Action<List<CardInstance>, List<CardInstance>> onSelectionDone = null, bool restoreSelectedCardsStack = true, bool restoreUnselectedCardsStack = true)
        {
            throw new NotImplementedException();
        }

        public override bool ShuffleDiscardPile()
        {
            throw new NotImplementedException();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Pool;
using Battle;

namespace CardEngine
{
    /**
     * A manager for card objects. This manager is responsible for:
     * - Deck management
     * - Card allocation
     * - In-deck sorting
     * - Card disposal, recycling
     */
    public abstract class CardsManagerBase : MonoBehaviour
    {
        /// <summary>
        /// Implementations supply the three piles. The lookup and counting helpers below only read
        /// them.
        /// </summary>
        public abstract IEnumerable<CardInstance> EnumerateCardInHands();

        public abstract IEnumerable<CardInstance> EnumerateCardInDeck();

        public abstract IEnumerable<CardInstance> EnumerateCardInDiscard();

        public abstract bool ShuffleDiscardPile();

        public abstract UniTask ExhaustCard(CardInstance cardInstance, bool showcaseExhaust = false,
            CancellationToken cancellationToken = default);

        public abstract CardInstance AddCard(DeckID deckID, CardDescriptor cardDescriptor, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false);

        public abstract CardInstance AddCardCopy(DeckID deckID, CardInstance originalCardInstance, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false);

        public abstract UniTask DiscardCard(CardInstance cardInstance, DiscardType discardType, CancellationToken cancellationToken = default);

        public abstract UniTask DrawCards(int cardToDraw = 1, DeckID deckID = default, CardDescriptor drawSpecificCard = null,
            bool drawOnlyFromDrawStack = false,
            System.Action<CardInstance> onCardDrawn = null,
            CancellationToken cancellationToken = default,
            System.Predicate<CardInstance> filter = null);

        public virtual void RequestRecenterCard(CardInstance cardInstance) {}
        public virtual void RequestStopRecenterCard(CardInstance cardInstance) {}

        /// <summary>
        /// Returns the first hand card whose descriptor matches, or null when none does. With
        /// duplicates in hand, later copies are never returned.
        /// </summary>
        public CardInstance FindCardInHand(CardDescriptor card)
        {
            foreach (var cardInstance in EnumerateCardInHands())
                if (cardInstance.CardDescriptor == card)
                    return cardInstance;
            return null;
        }

        /// <summary>
        /// Count the cards in the provided stack
        /// </summary>
        /// <param name="cardsStack">The stack to count the cards in</param>
        /// <param name="cardDescriptor">The card descriptor to look for in the stack. If null, all cards are counted.</param>
        /// <param name="deckID">The DeckID of the cards we are looking for in the stack. If empty, the DeckID is not taken into account.</param>
        private int CountCardsInStack(IEnumerable<CardInstance> cardsStack, CardDescriptor cardDescriptor,
            DeckID deckID)
        {
            int count = 0;
            foreach(var cardInstance in cardsStack)
            {
                // Both filters are optional. A null descriptor matches every card and an empty
                // deck id matches every deck, so CountCardsInHand() with no arguments is the hand
                // size.
                if(cardInstance.CardDescriptor == cardDescriptor || cardDescriptor == null)
                    if(deckID.IsEmpty() || cardInstance.DeckId == deckID)
                        count++;
            }

            return count;
        }

        public int CountCardsInHand(CardDescriptor cardDescriptor = null, DeckID deckID = default)
        {
            return CountCardsInStack(EnumerateCardInHands(), cardDescriptor, deckID);
        }

        public int CountCardsInDeck(CardDescriptor cardDescriptor = null, DeckID deckID = default)
        {
            return CountCardsInStack(EnumerateCardInDeck(), cardDescriptor, deckID);
        }

        public int CountCardsInDiscard(CardDescriptor cardDescriptor = null, DeckID deckID = default)
        {
            return CountCardsInStack(EnumerateCardInDiscard(), cardDescriptor, deckID);
        }
        

        /// <summary>
        /// Discard the card passed in parameter if present in hand
        /// </summary>
        /// <param name="card">The card to discard</param>
        /// <param name="discardType">The type that specify which animation... to use based on the discard type</param>
        /// <returns>true if the card has been found and discarded</returns>
        public async UniTask<bool> DiscardCardFromHand(CardDescriptor card, DiscardType discardType, CancellationToken cancellationToken = default)
        {
            // Only the first matching instance is discarded. A false result means nothing was
            // awaited.
            var cardInstance = FindCardInHand(card);
            if (cardInstance != null)
                await DiscardCard(cardInstance, discardType, cancellationToken);
            return cardInstance != null;
        }

        /// <summary>
        /// Exhaust the card passed in parameter if present in hand
        /// </summary>
        /// <param name="card">The card to exhaust</param>
        /// <returns>true if the card has been found and exhausted</returns>
        public async UniTask<bool> ExhaustCardFromHand(CardDescriptor card, CancellationToken cancellationToken = default)
        {
            // Same lookup as DiscardCardFromHand, and the exhaust is not showcased.
            var cardInstance = FindCardInHand(card);
            if(cardInstance != null)
                await ExhaustCard(cardInstance, false, cancellationToken);
            return cardInstance != null;
        }

        /// <summary>
        /// Discard the card in hands
        /// </summary>
        /// <returns>The number of card discarded</returns>
        public async UniTask<int> DiscardHand(List<CardInstance> cardsToKeep = null, bool keepPatientCard = true, CancellationToken cancellationToken = default)
        {
            // Cards are gathered first and discarded afterwards because discarding changes the
            // hand that EnumerateCardInHands walks. The pooled list goes back to the pool when the
            // method exits.
            using var _ = ListPool<CardInstance>.Get(out var cardsToDiscard);
            foreach (var cardInstance in EnumerateCardInHands())
            {
                if (cardsToKeep == null || !cardsToKeep.Contains(cardInstance))
                {
                    // With keepPatientCard set, a card that is Surplus and not Ephemeral stays in
                    // hand. An Ephemeral card is discarded even if it is also Surplus.
                    if (!(cardInstance.Surplus && !cardInstance.Ephemeral && keepPatientCard))
                        cardsToDiscard.Add(cardInstance);
                }
            }
            foreach (var cardInstance in cardsToDiscard)
            {
                // Cancellation is checked between discards. Cards already discarded stay
                // discarded, and the count is not returned.
                cancellationToken.ThrowIfCancellationRequested();
                await DiscardCard(cardInstance, DiscardType.PassiveDiscard, cancellationToken);
            }
            return cardsToDiscard.Count;
        }

        /// <summary>
        /// Discard all Ephemeral cards in hand
        /// </summary>
        /// <returns>The number of ephemeral card discarded</returns>
        public async UniTask<int> DiscardEphemeralCardsInHand(CancellationToken cancellationToken = default)
        {
            // Gathered first for the same reason as in DiscardHand.
            using var _ = ListPool<CardInstance>.Get(out var cardsToDiscard);
            foreach (var cardInstance in EnumerateCardInHands())
            {
                if(cardInstance.Ephemeral)
                    cardsToDiscard.Add(cardInstance);
            }
            foreach (var cardInstance in cardsToDiscard)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DiscardCard(cardInstance, DiscardType.PassiveDiscard);
            }
            return cardsToDiscard.Count;
        }


        public bool IsHandFull()
        {
            var count = 0;
            // The card being played still sits in the hand but does not count toward the limit of
            // 10. Ten cards with one being played count as nine, so the hand is not full.
            foreach (var cardInHands in EnumerateCardInHands())
                if (cardInHands != CardInstanceBeingPlayed)
                    count++;
            return count >= 10;
        }

        public bool IsCardInHand(CardInstance cardInstance)
        {
            foreach (var cCard in EnumerateCardInHands())
                if (cCard == cardInstance)
                    return true;
            return false;
        }

        public abstract CardInstance CardInstanceBeingPlayed { get; }
        
        /// <summary>
        /// Show a selection interface for the player to select cards in the provided stack.
        /// </summary>
        /// <param name="cards">The cards to propose for selection</param>
        /// <param name="minCount">The min number of cards to select</param>
        /// <param name="maxCount">The max number of cards to select</param>
        /// <param name="description">The description of the selection to display</param>
        /// <param name="onSelectionDone">The action to run when the selection is done</param>
        /// <param name="restoreSelectedCardsStack">If true, the selected cards return to their previous stack once the selection is done</param>
        /// <param name="restoreUnselectedCardsStack">If true, the not selected cards return to their previous stack once the selection is done</param>
        public abstract void RequestCardsSelection(List<CardInstance> cards, int minCount, int maxCount,
            LocalizedString description,
            System.Action<List<CardInstance>, List<CardInstance>> onSelectionDone = null,
            bool restoreSelectedCardsStack = true, bool restoreUnselectedCardsStack = true);
    }
}

/*
 * Holds newly shown cards in a row for a delay and then moves each one to the stack it was meant
 * for. Add records a pending entry with the time and destination, and Update checks those entries
 * each frame, moving at most one card per frame. A card bound for the hand goes to the discard
 * stack instead when the hand is full, and a nonzero shuffle seed puts it at a seeded position
 * rather than on top.
 */
using System;
using System.Collections.Generic;
using Helpers;
using UnityEngine;
using Random = System.Random;

namespace CardEngine
{
    /**
     * This class can be used to showcase new cards before moving them to their destination.
     */
    public class CardsShowcaseStack : LineStack
    {
        [SerializeField] private float delay = 3f;
        [SerializeField] private CardsStack handStack;
        [SerializeField] private CardsStack discardStack;

        private class PendingCard
        {
            public CardLogic card;
            public float timeAdded;
            public CardsStack destinationStack;
            public bool moveAnimation;
            public int shuffleSeed;
            public float delay;
        }

        private List<PendingCard> pendingCards = new List<PendingCard>();

        /// <summary>
        /// A negative delay takes the serialized default; a null destination leaves the card here
        /// until other code removes it.
        /// </summary>
        public void Add(CardLogic card, CardsStack destinationStack = null, bool moveAnimation = true, int shuffleSeed = 0, float delay = -1)
        {
            base.Add(card, moveAnimation);
            pendingCards.Add(new PendingCard()
            {
                card = card, timeAdded = Time.time, destinationStack = destinationStack, moveAnimation = moveAnimation, shuffleSeed = shuffleSeed, delay = delay < 0 ? this.delay : delay
            });
        }

        public override void Remove(CardLogic card)
        {
            base.Remove(card);
            // Dropping the pending record here means that a card taken away by any caller is never
            // moved later by Update.
            pendingCards.RemoveAll(pendingCard => pendingCard.card == card);
        }

        private void Update()
        {
            foreach (var pendingCard in pendingCards)
            {
                if (pendingCard.destinationStack != null && Time.time - pendingCard.timeAdded >= pendingCard.delay)
                {
                    // Remove edits pendingCards while the loop is enumerating it, which is why
                    // both branches below return at once.
                    Remove(pendingCard.card);
                    
                    if (pendingCard.destinationStack == handStack &&
                        cardsManager.IsHandFull())
                    {
                        pendingCard.destinationStack = discardStack;
                    }

                    if (pendingCard.shuffleSeed != 0)
                    {
                        var randomGenerator = new Random(pendingCard.shuffleSeed);
                        pendingCard.destinationStack.Add(pendingCard.card, Helpers.Random.RandomRange(randomGenerator, 0, pendingCard.destinationStack.Cards.Count), pendingCard.moveAnimation);
                        return;
                    }

                    pendingCard.destinationStack.Add(pendingCard.card, pendingCard.moveAnimation);
                    return;
                }
                
            }
        }
    }
}

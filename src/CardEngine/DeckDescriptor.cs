/*
 * Asset that lists a deck's cards as entries of a descriptor and a count, and expands them into a
 * flat card list on demand. GenerateCardList repeats each descriptor by its count, optionally
 * scaled by rarity, and GetRandomCard draws from that list, so entries with more copies are picked
 * more often.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine
{

    /**
     * Scriptable object for describing a deck
     * (The base deck of the player)
     */
    [CreateAssetMenu(fileName = "Deck", menuName = "Shining Legacy/Deck")]
    public class DeckDescriptor : ScriptableObject
    {
        [Serializable]
        public class CardWithQuantity
        {
            public CardDescriptor card;
            public int quantity = 1;
        }

        [SerializeField] private List<CardWithQuantity> cards = new();

        /**
         * Add a card with the given quantity in the deck
         */
        public void AddCard(CardDescriptor card, int quantity = 1)
        {
            // Adding a card that is already present makes a second entry rather than raising the
            // first entry's quantity.
            cards.Add(new CardWithQuantity()
            {
                card = card,
                quantity = quantity
            });
        }

        /**
         * Remove a card from the deck
         */
        public void RemoveCard(CardDescriptor card)
        {
            // Removes every entry for the card, whatever its quantity.
            cards.RemoveAll(x => x.card == card);
        }
        
        /**
         * Check if the deck contains a card
         */
        public bool Contains(CardDescriptor cardDescriptor)
        {
            return cards.Exists(x => x.card == cardDescriptor);
        }
        
        /**
         * Check if the deck contains a card
         */
        public bool Contains(CardDescriptorId cardDescriptorId)
        {
            return cards.Exists(x => x.card != null && x.card.UniqueID == cardDescriptorId);
        }

        /// <summary>
        /// Generate list with card ids based on the descriptors in this deck descriptor.
        /// </summary>
        public List<CardDescriptor> GenerateCardList(bool useRarity = false)
        {
            var cardList = new List<CardDescriptor>();
        
            foreach (var cardWithQuantity in cards)
            {
                int quantity = cardWithQuantity.quantity;
                if (useRarity && cardWithQuantity.card != null)
                {
                    // Rarity weighting scales the count: an entry of quantity 2 gives 6 copies if
                    // Common, 4 if Rare and 2 if Legendary; any other rarity keeps its quantity.
                    switch (cardWithQuantity.card.Rarity)
                    {
                        case CardRarity.Common:
                            quantity = cardWithQuantity.quantity * 3;
                            break;
                        case CardRarity.Rare:
                            quantity = cardWithQuantity.quantity * 2;
                            break;
                        case CardRarity.Legendary:
                            quantity = cardWithQuantity.quantity;
                            break;
                    }
                }

                if (cardWithQuantity.card != null)
                {
                    for (int i = 0; i < quantity; i++)
                    {
                        cardList.Add(cardWithQuantity.card);
                    }
                }
                else
                {
                    // Null entries are logged and skipped, so they add nothing to the list.
                    Debug.LogError($"Deck '{name}' contains a null card descriptor.");
                }
            }

            return cardList;
        }

        public delegate bool CardFilter(CardDescriptor card);

        /// <summary>
        /// Get a random card from this deck descriptor.
        /// </summary>
        public CardDescriptor GetRandomCard(CardFilter filter = null, bool useRarity = false)
        {
            var cardList = GenerateCardList(useRarity);

            // Without a filter the pick is uniform over the expanded list, so each copy counts
            // once.
            if (filter == null)
                return cardList[UnityEngine.Random.Range(0, cardList.Count)];
            
            // With a filter, shuffling and then taking the first match gives a random choice among
            // the matching copies, or null when none match.
            Helpers.Collection.Shuffle(cardList);

            foreach (var card in cardList)
            {
                if (filter(card))
                    return card;
            }
            
            return null;
        }

        /// <summary>
        /// Counts entries, not copies, so a deck with one entry of quantity 3 reports 1.
        /// </summary>
        public int UniqueCardCount => cards.Count;
    }

}

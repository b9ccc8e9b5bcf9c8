/*
 * Counts cards in the draw pile, the discard pile or both, and passes when the sum reaches
 * numberOfCopies. Counting uses a default DeckID, or the card user's hero deck when
 * checkOnlyCardUserDeck is set. In that mode a user that is not a hero logs an error and fails.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class HasEnoughCardsInDeck : BaseCondition, IUserCondition, IEffectCondition
    {
        [SerializeField] private int numberOfCopies = 1;
        [SerializeField] private bool countCardInDeck = true;
        [SerializeField] private bool countCardInDiscard = true;
        [SerializeField] private bool checkOnlyCardUserDeck;

        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return IsFullfillForCardUser(effectContext.CardUser, effectContext.BattleManager);
        }

        public bool IsFullfillForCardUser(ICharacter cardUser, Battle.BattleManagerBase battleManager)
        {
            // Stays at its default value unless the check is restricted to the user's hero deck.
            var deckId = new DeckID();
            
            if (checkOnlyCardUserDeck)
            {
                if (cardUser?.OriginalCharacter is Hero hero)
                {
                    deckId = hero.DeckID;
                }
                else
                {
                    Debug.LogError("HasEnoughCardsInDeck works only if card user is a Hero when checkOnlyCardUserDeck is true. Are you using checkOnlyCardUserDeck on a CommandCard?");
                    return false;
                }
            }

            int cardCount = 0;
            if(countCardInDeck)
            {
                cardCount += battleManager.CardsManagerBase.CountCardsInDeck(deckID: deckId);
            }

            if (countCardInDiscard)
            {
                cardCount += battleManager.CardsManagerBase.CountCardsInDiscard(deckID: deckId);
            }

            // Example: 2 cards in the deck plus 1 in the discard gives 3, which passes for
            // numberOfCopies 3. With both count flags off the sum is 0.
            return cardCount >= numberOfCopies;
        }
    }
}

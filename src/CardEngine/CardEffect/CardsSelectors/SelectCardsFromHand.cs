/*
 * Player-choice selector whose candidates are the cards currently in hand. Prompting, counts and
 * result handling come from CardsSelectorWithUserSelection.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using EVROLIN;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class SelectCardsFromHand : CardsSelectorWithUserSelection
    {
        protected override IEnumerable<CardInstance> EnumerateCards(CardEffectContext effectContext)
        {
            return effectContext.CardsManager.EnumerateCardInHands();
        }
    }
}

/*
 * Selects every card in hand that passes the filter, or every card when the filter is null. It
 * appends them to selectedCards without clearing that list first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using EVROLIN;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class AllHand : CardsSelector
    {
        public override UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter,
            List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null,
            CancellationToken cancellationToken = default)
        {
            foreach (var card in effectContext.CardsManager.EnumerateCardInHands())
            {
                if (filter is null || filter(card))
                {
                    selectedCards?.Add(card);
                }
            }
            
            // Completes synchronously. unselectedCards is never filled, and a null selectedCards
            // discards the result.
            return UniTask.CompletedTask;
        }
    }
}

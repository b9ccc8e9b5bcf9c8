/*
 * Selects the single card instance produced by a serialized expression evaluated in the effect
 * context. The card is added only if it is non-null and passes the filter, and nothing is ever put
 * in unselectedCards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class FromExpression : CardsSelector
    {
        [Serializable]
        public class CardInstanceExpression<TContext> : ValueExpression<TContext, CardInstance>
            where TContext : ExpressionContextBase
        {
        }
        [SerializeField] private CardInstanceExpression<CardEffectExpressionContext> cardInstance = new();

        public override UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter,
            List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null,
            CancellationToken cancellationToken = default)
        {
            // The expression context is supplied through a factory lambda over effectContext.
            // selectedCards is appended to, not cleared.
            var card = cardInstance.Evaluate(
                new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

            if (card != null)
            {
                if (filter is null || filter(card))
                {
                    selectedCards?.Add(card);
                }
            }
            
            return UniTask.CompletedTask;
        }
    }
}

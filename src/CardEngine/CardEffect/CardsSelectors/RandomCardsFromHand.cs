/*
 * Picks up to cardCount cards at random from the filtered hand without repeats, putting them in
 * selectedCards and the leftover candidates in unselectedCards. The count comes from an expression
 * evaluated against the effect context. PrepareSmartStringArgs exposes that same value to preview
 * text under cardCountToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class RandomCardsFromHand : CardsSelector
    {
        [SerializeField] private IntExpression<CardEffectExpressionContext> cardCount = new(1);
        [SerializeField] private string cardCountToken;

        public override UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter,
            List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null,
            CancellationToken cancellationToken = default)
        {
            using (CollectionPool<List<CardInstance>, CardInstance>.Get(out List<CardInstance> sourceCards))
            {
                foreach (var card in effectContext.CardsManager.EnumerateCardInHands())
                {
                    if (filter is null || filter(card))
                    {
                        sourceCards.Add(card);
                    }
                }
                
                // A local list is created when the caller passes none, so the draw loop can track
                // how many cards were picked; the caller then never sees the result.
                selectedCards ??= new List<CardInstance>();
                selectedCards.Clear();
                    
                // With an empty filtered hand neither list gets cards, and the count expression is
                // not evaluated.
                if (sourceCards.Count > 0)
                {
                    int cardCount = this.cardCount.Evaluate(
                        new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

                    // Example: with 5 cards in hand, cardCount 3 gives three picks and two
                    // leftovers, and cardCount 7 takes all five. A count of zero or less picks
                    // none and sends all five to unselectedCards.
                    while (selectedCards.Count < cardCount && sourceCards.Count > 0)
                    {
                        int cardIndex = UnityEngine.Random.Range(0, sourceCards.Count);
            
                        selectedCards?.Add(sourceCards[cardIndex]);
                        // Removing the picked card keeps it from being chosen twice. Random.Range
                        // with int bounds excludes the upper bound.
                        sourceCards.RemoveAt(cardIndex);
                    }
                    
                    if(unselectedCards is not null)
                    {
                        unselectedCards.AddRange(sourceCards);
                    }
                }
            }
            
            return UniTask.CompletedTask;
        }

        public override void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext)
        {
            if (previewContext is not null && previewContext.PrepareSmartStringArgs)
            {
                if (cardCountToken is not null && cardCountToken.Length > 0)
                {
                    int cardCount = this.cardCount.Evaluate(
                        new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

                    previewContext.SetSmartStringArg(cardCountToken, cardCount);
                }
            }
        }
    }
}

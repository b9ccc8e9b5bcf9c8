/*
 * Player-choice selector whose candidates are the top drawCardCount cards of the deck or the
 * discard pile, read in stack order or reversed. When drawing from the deck and it holds fewer
 * cards than requested, the discard pile can be shuffled in first. The draw count comes from an
 * expression and is also exposed to preview text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class SelectCardsFromStack : CardsSelectorWithUserSelection
    {
        enum SourceStack
        {
            Deck,
            Discard
        }
        [SerializeField] private SourceStack sourceStack;
        [SerializeField] private bool shuffleDiscardIfNeeded = true;
        [SerializeField] private bool reverse;
        [SerializeField] private IntExpression<CardEffectExpressionContext> drawCardCount = new(1);
        [SerializeField] private string drawCardCountToken;

        protected override IEnumerable<CardInstance> EnumerateCards(CardEffectContext effectContext)
        {
            // This is an iterator method, so this runs only when the base class starts
            // enumerating. A count of zero or less yields no cards.
            int drawCount = this.drawCardCount.Evaluate(
                new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

            if (drawCount > 0)
            {
                int cardDrawn = 0;

                if (sourceStack == SourceStack.Deck)
                {
                    if (shuffleDiscardIfNeeded)
                    {
                        // Example: drawing 3 with 2 cards in the deck calls ShuffleDiscardPile
                        // before enumerating; the cards manager decides what that call moves.
                        if (effectContext.CardsManager.CountCardsInDeck() < drawCount)
                        {
                            effectContext.CardsManager.ShuffleDiscardPile();
                        }
                    }
                }
                
                var stack = sourceStack == SourceStack.Deck ? 
                    effectContext.CardsManager.EnumerateCardInDeck() : 
                    effectContext.CardsManager.EnumerateCardInDiscard();

                if (reverse)
                {
                    // LINQ Reverse buffers the whole stack before yielding, so the cards come from
                    // the opposite end.
                    stack = stack.Reverse();
                }
                
                foreach (var card in stack)
                {
                    yield return card;
                    
                    // The counter is checked after each yield, so exactly drawCount cards are
                    // produced when the stack holds that many, for example 3 from a 10-card deck.
                    // A shorter stack yields all its cards.
                    if (++cardDrawn >= drawCount)
                        break;
                }
            }
        }

        public override void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext)
        {
            base.PrepareSmartStringArgs(effectContext, previewContext);
            
            if (previewContext is not null && previewContext.PrepareSmartStringArgs)
            {
                if (drawCardCountToken is not null && drawCardCountToken.Length > 0)
                {
                    int cardCount = drawCardCount.Evaluate(
                        new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

                    previewContext.SetSmartStringArg(drawCardCountToken, cardCount);
                }
            }
        }
    }
}

/*
 * Draws a configured card a number of times given by an expression and passes the negated
 * drawFromDiscard setting to the cards manager. It can limit the draw to the user's hero deck.
 * When previewing, it also publishes the count as a text argument.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class DrawSpecificCard : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
    {
        [SerializeField] private IntExpression<CardEffectExpressionContext> numberOfCardsToDraw = new IntExpression<CardEffectExpressionContext>();
        [SerializeField] private CardDescriptor cardToDraw;
        [SerializeField] private bool drawFromDiscard = true;
        [SerializeField] private string drawCountToken;

        [SerializeField] private bool drawOnlyFromCardUserDeck;

        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            try
            {
                // The allocator builds the expression context only if the expression needs it.
                var numberOfCards = numberOfCardsToDraw.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
                previewContext?.SetSmartStringArg<int>(drawCountToken, numberOfCards);

                // The default DeckID stays in place unless the user's original character is a
                // Hero. A non-hero user only logs a warning.
                DeckID deckID = default;
                if (drawOnlyFromCardUserDeck)
                {
                    Hero hero = effectContext.CardUser.OriginalCharacter as Hero;
                    if (hero is not null)
                        deckID = hero.DeckID;
                    else
                        Debug.LogWarning("drawOnlyFromCardUserDeck work only if played from a Hero");
                }

                await effectContext.CardsManager.DrawCards(numberOfCards, deckID, cardToDraw, !drawFromDiscard, null, cancellationToken);
            }
            catch (CardEffectContext.BlackBoardValueNotFoundException e)
            {
            }
        }

        protected override void OnCollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
            if (drawOnlyFromCardUserDeck)
                helpDatas.Add(GlobalSettings.HelpSettings.heroesDeck);
        }
    }
}

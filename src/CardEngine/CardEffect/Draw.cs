/*
 * Draws a number of cards given by an expression. In a preview it only publishes that number as a
 * text argument. In a real, non-immediate play it asks the cards manager to draw, passing a
 * callback run on each drawn card that can mark it ephemeral. It also passes a filter that can
 * limit eligible cards to the user's deck or to the user's weapons.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class Draw : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
    {
        [SerializeField] private IntExpression<CardEffectExpressionContext> cardsToDraw = new(1);
        [SerializeField] private string drawCountToken = "card";
        [SerializeField] private bool addEpehemeral;
        [SerializeField] private bool drawOnlyFromCardUserDeck;
        [SerializeField] private bool drawOnlyHeroCardSpecificToCardUserWeapon;

        public override bool SupportPreview => true;
        
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext,
            CancellationToken cancellationToken)
        {
            try
            {
                // The allocator builds the expression context only if the expression asks for it.
                int numberOfCards = cardsToDraw.Evaluate(
                    new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
                if (previewContext != null)
                    previewContext.SetSmartStringArg<int>(drawCountToken, numberOfCards);
                else if(!effectContext.immediate)
                {
                    if (drawOnlyFromCardUserDeck)
                    {
                        // Used only for the warning. The filter below looks up the hero again for
                        // each candidate card.
                        Hero hero = effectContext.CardUser?.OriginalCharacter as Hero;
                        if (hero is null)
                            Debug.LogWarning("drawOnlyFromCardUserDeck work only if played from a Hero");
                    }

                    await effectContext.CardsManager.DrawCards(numberOfCards, default(DeckID), null, false,
                        card =>
                        {
                            if (addEpehemeral)
                            {
                                // Sets the ephemeral attribute to true for one battle on each
                                // drawn card.
                                BoolModifier modifier = new BoolModifier(GlobalSettings.GameplayAttributes.ephemeral, true,
                                    Modifier.Target.CurrentValue, LifeSpan.NumberOfBattles, 1, Modifier.Category.Neutral);
                                card.AttributesComponent.AddModifier(modifier, true, null, ChangeReason.Invalid);
                            }
                        },
                        cancellationToken,
                        cardInstance =>
                        {
                            // Both restrictions apply only when the user's original character is a
                            // Hero; otherwise every card passes. With the weapon restriction, a
                            // card qualifies only if it is a hero card whose user has a nonzero
                            // weapon filter and the hero has some weapon in that filter.
                            bool canDraw = true;
                            Hero hero = effectContext.CardUser?.OriginalCharacter as Hero;
                            if (drawOnlyHeroCardSpecificToCardUserWeapon && hero != null)
                            {
                                if (cardInstance.CardCategory != CardCategory.HeroCard)
                                    canDraw = false;
                                else if (cardInstance.CardDescriptor.CardUser.GetWeaponFilter() == 0)
                                    canDraw = false;
                                else if (!hero.HasAnyWeaponOf(cardInstance.CardDescriptor.CardUser.GetWeaponFilter()))
                                    canDraw = false;
                            }

                            if (drawOnlyFromCardUserDeck && hero != null && cardInstance.DeckId != hero.DeckID)
                                canDraw = false;

                            return canDraw;
                        });
                }
            }
            catch (CardEffectContext.BlackBoardValueNotFoundException e)
            {
                /*
                Do nothing
                */
            }
        }

        protected override void OnCollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
            if(addEpehemeral)
            {
                // The ephemeral help entry is added only when it is configured.
                if (GlobalSettings.HelpSettings.ephemeral != null)
                    helpDatas.Add(GlobalSettings.HelpSettings.ephemeral);
            }
                
            if (drawOnlyFromCardUserDeck)
                helpDatas.Add(GlobalSettings.HelpSettings.heroesDeck);
        }
    }
}

/*
 * Discards cards from the hand in one of two modes. With the card selector on, and only outside a
 * preview, the selector picks cards other than the one being played, and each is discarded in
 * turn. Otherwise it discards either the played card itself or a set number of copies of one
 * configured card from the hand. OnPrepareSmartString fills the text arguments that match the
 * chosen mode.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CardEngine.CardEffect.CardsSelectors;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class DiscardCard : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
    {
        [SerializeField] private bool useCardSelector;
        [SerializeField] private DiscardType discardType = DiscardType.Discard;
        [SerializeField] private bool discardSelf;
        [SerializeField] private int numberOfCopies = 1;
        [SerializeField] private string cardNameToken = "cardName";
        [SerializeReference] private CardsSelector cardsSelector = new SelectCardsFromHand();
        [SerializeField] private CardDescriptor card;


        private IEnumerable<Type> GetCardsSelectorClasses()
        {
            List<Type> types = new List<Type>();
            types.Add(typeof(SelectCardsFromHand));
            types.Add(typeof(RandomCardsFromHand));

             
            return types;
        }

        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext,
            CancellationToken cancellationToken = default)
        {
            if (useCardSelector)
            {
                if (previewContext == null)
                {
                    List<CardInstance> selectedCards = new List<CardInstance>();

                    // The predicate leaves the card being played out of the choice, so it cannot
                    // discard itself.
                    await cardsSelector.SelectCards(effectContext, card => card != effectContext.CardInstance, selectedCards);

                    foreach (var cardInstance in selectedCards)
                    {
                        await effectContext.CardsManager.DiscardCard(cardInstance, discardType);
                        // The pause follows every discard, including the last, and runs on scaled
                        // game time.
                        await UniTask.Delay(TimeSpan.FromSeconds(0.5), ignoreTimeScale: false);
                    }
                }
            }
            else
            {
                if (effectContext.CardsManager != null)
                {
                    if (discardSelf)
                    {
                        if (effectContext.CardInstance != null)
                        {
                            await effectContext.CardsManager.DiscardCard(effectContext.CardInstance, discardType);
                        }
                    }
                    else
                    {
                        // A count of 0 or below discards nothing. Example: 3 copies give three
                        // discards and two pauses, because no pause follows the last one.
                        for (int i = 0; i < numberOfCopies; i++)
                        {
                            await effectContext.CardsManager.DiscardCardFromHand(card, discardType);
                            if (i < numberOfCopies - 1)
                            {
                                await UniTask.Delay(TimeSpan.FromSeconds(0.5), false);
                            }
                        }
                    }
                }
            }
        }

        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext,
            bool effectApplied)
        {
            if (useCardSelector)
            {
                cardsSelector.PrepareSmartStringArgs(effectContext, previewContext);
            }
            else
            {
                // Self-discard needs no card name, so only the configured-card mode fills the
                // token.
                if (!discardSelf)
                {
                    previewContext.SetSmartStringArg<LocalizedString>(cardNameToken, card.CardName);
                }
            }
        }
    }
}

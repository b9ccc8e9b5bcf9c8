/*
 * Exhausts cards in one of three ways: the card being played, every other card in hand, or a given
 * number of copies of a named card taken from the hand. Nothing happens unless the context has
 * both a cards manager and card logic. Each exhaust call is awaited before the next one starts.
 * For card text, only the FromHand mode supplies the name of the target card.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using EVROLIN.GameUI;
using UnityEngine.Serialization;
using UnityEngine.Localization;
using System.Threading;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ExhaustCard : CardEffectBase, IActiveDiscardEffect
    {
        enum ExhaustType
        {
            Self,
            AllHand,
            FromHand
        }
        
        /// <summary>
        /// Picks the mode. card and numberOfCopies are read only in FromHand mode.
        /// </summary>
        [UnityEngine.SerializeField] ExhaustType exhaustType = ExhaustType.FromHand;
        [UnityEngine.SerializeField] CardDescriptor card;
        [UnityEngine.SerializeField] int numberOfCopies = 1;
        [UnityEngine.SerializeField] private string cardNameToken = "cardName";
        
        
        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext = null, 
            CancellationToken cancellationToken = default)
        {
            if (effectContext.CardsManager != null && effectContext.cardLogic != null)
            {
                if (exhaustType == ExhaustType.Self)
                {
                    await effectContext.CardsManager.ExhaustCard(effectContext.cardLogic.CardInstance);
                }
                else if(exhaustType == ExhaustType.AllHand)
                {
                    // The cards are gathered into a separate list first, so the hand is not
                    // changed while it is being enumerated. The card being played is left out.
                    var cardsToRemove = new List<CardInstance>();
                    foreach (var handCard in effectContext.CardsManager.EnumerateCardInHands())
                    {
                        if (handCard != effectContext.cardLogic.CardInstance)
                        {
                            cardsToRemove.Add(handCard);
                        }
                    }

                    foreach (var cardToRemove in cardsToRemove)
                    {
                        await effectContext.CardsManager.ExhaustCard(cardToRemove);    
                    }
                }
                else
                {
                    // Makes numberOfCopies separate calls, each of which asks the manager to
                    // exhaust one copy of card from the hand. A value of zero or less exhausts
                    // nothing.
                    for (int i = 0; i < numberOfCopies; i++)
                    {
                        await effectContext.CardsManager.ExhaustCardFromHand(card);
                   }
                }
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
        {
            if (exhaustType == ExhaustType.FromHand)
            {
                // Reads card.CardName, so FromHand mode needs card to be assigned.
                previewContext.SetSmartStringArg(cardNameToken, card.CardName);
            }
        }
    }
}

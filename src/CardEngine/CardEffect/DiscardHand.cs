/*
 * Discards the whole hand and can record how many cards it held on the blackboard for later
 * effects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class DiscardHand : CardEffectBase, IActiveDiscardEffect
    {
        [SerializeField] private string blackBoardValueNumberOfCardDiscarded;

        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext = null, CancellationToken cancellationToken = default)
        {
            if (effectContext.CardsManager != null)
            {
                // Counted before discarding, so with five cards in hand the recorded value is 5.
                // In a preview the count is still taken and recorded, although nothing is
                // discarded.
                int cardDiscarded = effectContext.CardsManager.CountCardsInHand();

                if (previewContext == null)
                {
                    await effectContext.CardsManager.DiscardHand(new List<CardInstance>()
                    {
                        effectContext.cardLogic.CardInstance,
                    });
                }

                // An empty or null name skips the blackboard write.
                if (blackBoardValueNumberOfCardDiscarded != null && blackBoardValueNumberOfCardDiscarded != "")
                {
                    effectContext.AddValueToBlackBoard( blackBoardValueNumberOfCardDiscarded,cardDiscarded);
                }
            }
        }
    }
}

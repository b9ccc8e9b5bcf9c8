/*
 * Asks the cards manager to recenter the played card and, unless the effect runs immediately or
 * waiting is disabled, waits until the manager stops tweening.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°27
	/// </summary>
    [Serializable]
    public class RecenterCard : CardEffectBase
    {
        [SerializeField] private bool waitForCardTweening = true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
            effectContext.CardsManager.RequestRecenterCard(effectContext.CardInstance);
            if (!effectContext.immediate && waitForCardTweening)
            {
                // The wait needs the concrete CardsManager because it exposes IsTweening; any
                // other manager type makes the effect return straight away.
                if (effectContext.CardsManager is CardsManager cardsManager)
                    await UniTask.WaitUntil(() => cardsManager.IsTweening() == false);
            }
        }
    }
}

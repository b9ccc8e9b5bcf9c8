/*
 * Card effect that holds the effect sequence until the context's cards manager is a CardsManager
 * that has stopped tweening; an immediate context skips the wait entirely.
 */
using Cysharp.Threading.Tasks;
using EVROLIN;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class WaitForCardTweening : CardEffectBase, IMonsterEffect
    {
        protected override IEnumerator OnApplyEffectCoroutine(CardEffectContext effectContext)
        {
            if (!effectContext.immediate)
            {
                yield return new WaitUntil(() => effectContext.CardsManager is CardsManager cm && !cm.IsTweening());
            }
        }
    }
}

/*
 * Card effect that pauses the effect sequence for delay seconds through a coroutine, unless the
 * context is marked immediate, in which case it finishes at once.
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
    public class Wait : CardEffectBase, IMonsterEffect
    {
        [SerializeField]
        private float delay = 1f;
        
        protected override IEnumerator OnApplyEffectCoroutine(CardEffectContext effectContext)
        {
            if (!effectContext.immediate)
            {
                yield return new WaitForSeconds(delay);
            }
        }
    }
}

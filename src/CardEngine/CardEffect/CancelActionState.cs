/*
 * Card effect that cancels the card user's current action through its FSM controller, but only
 * when the effect context is not immediate; immediate applications do nothing.
 */
using System;
using Battle;
using CardEngine.CardTarget;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class CancelActionState : CardEffectBase, IMonsterEffect
    {
        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            if (!effectContext.immediate)
            {
                effectContext.CardUser.FsmController.CancelAction();
            }
        }
    }
}

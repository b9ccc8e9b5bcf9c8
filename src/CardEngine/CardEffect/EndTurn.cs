/*
 * Asks the battle manager to end the heroes' turn as soon as this effect is applied.
 */
using System;
using Cysharp.Threading.Tasks;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class EndTurn : CardEffectBase
    {
        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            effectContext.BattleManager.RequestEndHeroesTurn();
        }
    }
}

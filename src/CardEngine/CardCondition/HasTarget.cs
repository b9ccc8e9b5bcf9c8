/*
 * Effect condition that passes when the effect context reports at least one target.
 */
using System;
using EVROLIN;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class HasTarget : BaseCondition, IEffectCondition
    {
        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return effectContext.HasTargets();
        }
    }
}

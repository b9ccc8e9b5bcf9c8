/*
 * Effect condition that passes only when the effect context reports no targets; it is the inverse
 * of HasTarget.
 */
using System;
using EVROLIN;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class HasNoTarget : BaseCondition, IEffectCondition
    {
        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return !effectContext.HasTargets();
        }
    }
}

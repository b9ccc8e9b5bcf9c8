/*
 * Passes when the context's card instance has an upgrade level above zero. Effect and target
 * checks share one static test, which CardNotUpgraded also calls and negates.
 */
using System;
using EVROLIN;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class CardUpgraded : BaseCondition, ITargetCondition, IEffectCondition
    {
        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return IsFullfillCommon(effectContext);
        }

        public bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target)
        {
            return IsFullfillCommon(targetContext);
        }

        public static bool IsFullfillCommon(CardEffect.CardEffectContextBase context)
        {
            return context.CardInstance.GetUpgradeLevel() > 0;
        }
    }
}

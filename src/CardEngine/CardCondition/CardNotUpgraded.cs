/*
 * Negates CardUpgraded's shared check, so for both effects and targets it passes only while the
 * card instance's upgrade level is zero or below.
 */
using System;
using EVROLIN;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class CardNotUpgraded : BaseCondition, ITargetCondition, IEffectCondition
    {
        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return !CardUpgraded.IsFullfillCommon(effectContext);
        }

        public bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target)
        {
            return !CardUpgraded.IsFullfillCommon(targetContext);
        }
    }
}

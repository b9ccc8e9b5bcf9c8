/*
 * Target condition that passes only when the context's weapon has a loaded arrow whose
 * allowEmptyCellTargeting flag is set. A missing weapon, or a weapon with no loaded arrow, makes
 * it fail.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class ArrowEffectAllowEmptyCellTargeting : BaseCondition, ITargetCondition
    {
        public bool IsFullfillForTarget(CardTarget.CardTargetContext targetContext, Target target)
        {
            if (targetContext.Weapon is not null)
            {
                var loadedArrow = targetContext.Weapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.loadedArrow);

                if (loadedArrow)
                {
                    return loadedArrow.allowEmptyCellTargeting;
                }
            }
            return false;
        }
    }
}

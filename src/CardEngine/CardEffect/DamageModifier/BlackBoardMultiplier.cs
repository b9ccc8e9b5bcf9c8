/*
 * Multiplies damage by a number read from the effect blackboard under valueName, used either as a
 * raw factor or as a percent.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class BlackBoardMultiplier : DamageModifierBase, ITargetDamageModifier, IBaseDamageModifier
    {
        enum MultiplierType
        {
            Percent,
            Value
        }
        
        [SerializeField] private string valueName = "damagePercent";
        [SerializeField] private MultiplierType type;
        
        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            float multiplier = effectContext.GetValueFromBlackBoard(valueName);

            if (type == MultiplierType.Percent)
            {
                // Example: a blackboard value of 150 in Percent mode gives 1.5, turning 10 damage
                // into 15.
                multiplier /= 100f;
            }

            return damage * multiplier;
        }
    }
}

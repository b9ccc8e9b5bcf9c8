/*
 * Multiplies damage by a fixed serialized factor and exposes that factor to preview text as a
 * rounded percent.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class ConstantMultiplier : DamageModifierBase, ITargetDamageModifier, IBaseDamageModifier
    {
        [SerializeField] private float multiplier = 1;
        [SerializeField] private string multiplierPercentToken = "multiplierPercent";
        
        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            return damage * multiplier;
        }

        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext)
        {
            // Example: multiplier 1.25 sets the token to 125. The default of 1 gives 100 and
            // leaves damage unchanged.
            previewContext?.SetSmartStringArg(multiplierPercentToken, Math.Round(multiplier * 100));
        }
    }
}

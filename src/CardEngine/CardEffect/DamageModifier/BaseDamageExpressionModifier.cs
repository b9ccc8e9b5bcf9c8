/*
 * Replaces the incoming damage with the value of a serialized float expression evaluated in the
 * effect context. The incoming damage and the target are ignored, so the result does not build on
 * earlier modifiers.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class BaseDamageExpressionModifier : DamageModifierBase
    {
        [SerializeField] private FloatExpression<CardEffectExpressionContext> damage = new();

        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            return this.damage.Evaluate(
                new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
        }
    }
}

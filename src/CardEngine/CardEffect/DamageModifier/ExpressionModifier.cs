/*
 * Computes new damage from a serialized float expression. Its context is the effect context plus
 * the incoming damage as Value, so formulas can scale or offset the result of earlier modifiers.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class ExpressionModifier : DamageModifierBase, IBaseDamageModifier
    {
        private class MyExpressionContext : CardEffectExpressionContext
        {
            /// <summary>
            /// Carries the damage entering this modifier into the expression.
            /// </summary>
            public float Value { get; set; }

            public MyExpressionContext(CardEffectContext context) : base(context)
            {
                
            }
        }
        [SerializeField] private FloatExpression<MyExpressionContext> damage = new();

        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            return this.damage.Evaluate(
                new ContextAllocator<MyExpressionContext>(() => new MyExpressionContext(effectContext) {Value = damage}));
        }
    }
}

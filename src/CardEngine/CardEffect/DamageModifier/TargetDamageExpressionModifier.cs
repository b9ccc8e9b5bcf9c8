/*
 * Like ExpressionModifier, but the expression context also holds the target, so per-target
 * formulas can use it alongside the incoming damage exposed as Value. The result replaces the
 * damage.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class TargetDamageExpressionModifier : DamageModifierBase, ITargetDamageModifier
    {
        private class MyExpressionContext : CardTargetExpressionContext
        {
            /// <summary>
            /// Set from the damage entering this modifier when the context is created.
            /// </summary>
            public float Value { get; set; }

            public MyExpressionContext(CardEffectContextBase context, Target target) : base(context, target)
            {
                
            }
        }
        [SerializeField] private FloatExpression<MyExpressionContext> damage = new();

        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            return this.damage.Evaluate(
                new ContextAllocator<MyExpressionContext>(() => new MyExpressionContext(effectContext, target) {Value = damage}));
        }
    }
}

/*
 * Modifier that forces a boolean attribute to a fixed value, whether that value is serialized or
 * produced by an expression. It does not combine with earlier values.
 */
using ExpressionEngine;
using System;

using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class BoolModifier : Modifier
    {
        [SerializeField]
        private bool value;

        public BoolModifier(AttributeDescriptor attribute, bool value = false, Target target = Target.CurrentValue, LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral) 
            : base(attribute, target, lifeSpanType, lifeSpan, category)
        {
            this.value = value;
        }


        public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
        {
            // The base value is ignored, and the current value is overwritten with the stored
            // bool, so a modifier set to false turns a true result into false.
            currentValue.SetValue<bool>(value);
            return currentValue;
        }

        protected override void ApplyExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
        {
            // Evaluating the expression replaces the stored value, which later calls to
            // ApplyModifier and GetGenericValue then return.
            value = BaseExpression.EvaluateExpression<bool, TExpressionContext>(expression, contextAllocator);
        }

        public override GenericValue GetGenericValueFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
        {
            return GenericValue.Create(BaseExpression.EvaluateExpression<bool, TExpressionContext>(expression, contextAllocator));
        }

        public override GenericValue GetGenericValue()
        {
            return GenericValue.Create(value);
        }

        public override void DebugDrawGUI()
        {
            GUILayout.Label($"Set to {value}");
        }
    }

}

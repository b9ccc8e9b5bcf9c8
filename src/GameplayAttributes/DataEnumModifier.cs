/*
 * Modifier that sets a data-enum attribute to a fixed index, discarding whatever value came
 * before. Expressions are declared unsupported, but the expression hooks still evaluate to an int.
 */
using ExpressionEngine;
using System;

using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class DataEnumModifier : Modifier
    {
        [SerializeField]
        [GameplayAttributeValuePropertyDrawer("attribute")]
        private int value;

        public DataEnumModifier(AttributeDescriptor attribute, int value = 0, Target target = Target.CurrentValue, LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral) 
            : base(attribute, target, lifeSpanType, lifeSpan, category)
        {
            this.value = value;
        }


        public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
        {
            // The base value is ignored, and the index is written over the current value, so the
            // last applied modifier wins.
            currentValue.SetValue<int>(value);
            return currentValue;
        }

        protected override void ApplyExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
        {
            value = BaseExpression.EvaluateExpression<int, TExpressionContext>(expression, contextAllocator);
        }

        public override GenericValue GetGenericValueFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
        {
            return GenericValue.Create(BaseExpression.EvaluateExpression<int, TExpressionContext>(expression, contextAllocator));
        }

        public override GenericValue GetGenericValue()
        {
            return GenericValue.Create(value);
        }

        public override void DebugDrawGUI()
        {
            // Casts the attribute to DataEnumAttribute to show the name for the stored index. The
            // value must be a valid index into validValues for the lookup to succeed.
            GUILayout.Label("Set to " + (attribute as DataEnumAttribute).GetValueAsString(value));
        }

        /// <summary>
        /// Tells callers not to drive this modifier from an expression. This matches
        /// DataEnumAttribute returning no expression.
        /// </summary>
        public override bool SupportExpression => false;
    }

}

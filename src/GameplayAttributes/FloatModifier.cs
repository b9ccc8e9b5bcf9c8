/*
 * Float modifier whose default operation is Add on the current value, lasting permanently.
 */
using ExpressionEngine;
using System;

namespace GameplayAttributes
{
    [System.Serializable]
    public class FloatModifier : ValueModifier<float>
    {
        public FloatModifier(AttributeDescriptor attribute, float value = 0, ValueOperation operation = ValueOperation.Add, Target target = Target.CurrentValue, LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral) 
            : base(attribute, value, operation, target, lifeSpanType, lifeSpan, category)
        {
        }
    }

}

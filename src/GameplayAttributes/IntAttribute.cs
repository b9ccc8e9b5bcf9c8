/*
 * Defines the integer attribute asset and the runtime, modifier and condition types it produces.
 * IntAttribute works as a factory: CreateRuntimeAttribute unwraps the stored GenericValue as an
 * int and pairs it with the owning AttributesComponent, CreateModifier and CreateCondition hand
 * out default int modifiers and conditions, and CreateExpression returns an IntExpression for any
 * context type.
 */
using System;
using ExpressionEngine;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "Shining Legacy/Gameplay Attributes/Int Attribute")]
    public class IntAttribute : ValueAttribute<int>
    {
        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent,
            GenericValue baseValue)
        {
            // The GenericValue is read as int here, so the stored base value has to hold an int.
            return new IntRuntimeAttribute(attributesComponent, this, baseValue.GetValue<int>());
        }

        public override Modifier CreateModifier()
        {
            return new IntModifier(this);
        }

        public override Condition CreateCondition()
        {
            return new IntCondition(this);
        }

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            return new IntExpression<TExpressionContext>();
        }
    }

    public class IntRuntimeAttribute : ValueRuntimeAttribute<int>
    {
        public IntRuntimeAttribute(AttributesComponent attributesComponent, IntAttribute attribute, int baseValue) :
            base(attributesComponent, attribute, baseValue)
        {
        }
    }

    [Serializable]
    public class IntModifier : ValueModifier<int>
    {
        /// <summary>
        /// With the defaults, CreateModifier yields a permanent add of 0 to the current value,
        /// lifespan 1, neutral category, until its fields are edited.
        /// </summary>
        public IntModifier(AttributeDescriptor attribute, int value = 0, ValueOperation operation = ValueOperation.Add,
            Target target = Target.CurrentValue,
            LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral) : base(
            attribute, value, operation, target, lifeSpanType, lifeSpan, category)
        {
        }
    }

    [Serializable]
    public class IntCondition : ValueCondition<int>
    {
        /// <summary>
        /// Takes only IntAttribute, not any descriptor, and compares against 0 unless told
        /// otherwise.
        /// </summary>
        public IntCondition(IntAttribute attribute, int value = 0) : base(attribute, value)
        {
        }
    }
}

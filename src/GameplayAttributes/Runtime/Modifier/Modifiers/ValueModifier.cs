/*
 * Base for numeric modifiers that combine a serialized value with an attribute through an
 * arithmetic operation. All arithmetic is done in float via GenericValue. The result is then
 * clamped using the runtime attribute's ClampAfterEachModifier bounds and written back, so
 * SetRuntimeAttribute must be called before ApplyModifier. ApplyExpression replaces the stored
 * value with an expression result, while GetGenericValueFromExpression only evaluates the
 * expression without storing it.
 */
using System;
using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public abstract class ValueModifier<T> : Modifier where T : IEquatable<T>
    {
        /// <summary>
        /// Not a serialized field; this supplies the clamp bounds used by ApplyModifier and is set
        /// through SetRuntimeAttribute.
        /// </summary>
        private ValueRuntimeAttribute<T> runtimeAttribute;
        [SerializeField]
        private ValueOperation operation;
        [SerializeField]
        private T value;

        public ValueModifier(AttributeDescriptor attribute, T value, ValueOperation operation, Target target, LifeSpan lifeSpanType, int lifeSpan, Category category)
            : base(attribute, target, lifeSpanType, lifeSpan, category)
        {
            this.operation = operation;
            this.value = value;
        }

        public override void SetRuntimeAttribute(IRuntimeAttribute runtimeAttribute)
        {
            // The cast throws if the runtime attribute is not a ValueRuntimeAttribute of the same
            // T.
            this.runtimeAttribute = (ValueRuntimeAttribute<T>)runtimeAttribute;
        }

        protected override void ApplyExpression<TExpressionContext>(ExpressionEngine.BaseExpression expression, ExpressionEngine.ContextAllocator<TExpressionContext> contextAllocator)
        {
            // Overwrites the stored value with the evaluated result, so later ApplyModifier calls
            // use it.
            value = ExpressionEngine.BaseExpression.EvaluateExpression<T, TExpressionContext>(expression, contextAllocator);
        }

        public override GenericValue GetGenericValueFromExpression<TExpressionContext>(ExpressionEngine.BaseExpression expression, ExpressionEngine.ContextAllocator<TExpressionContext> contextAllocator)
        {
            return GenericValue.Create(ExpressionEngine.BaseExpression.EvaluateExpression<T, TExpressionContext>(expression, contextAllocator));
        }

        public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
        {
            // Both operands are converted to float first, so int and bool attributes go through
            // float arithmetic as well.
            float currentFloatValue = currentValue.GetValueAsFloat();
            float modifierFloatValue = GenericValue.Create<T>(value).GetValueAsFloat();

            // Any operation not listed leaves the value unchanged apart from the clamp below.
            switch (operation)
            {
                case ValueOperation.Add:
                    currentFloatValue += modifierFloatValue;
                    break;
                case ValueOperation.Substract:
                    currentFloatValue -= modifierFloatValue;
                    break;
                case ValueOperation.Set:
                    currentFloatValue = modifierFloatValue;
                    break;
                // Adds the modifier value to the base value and discards the current value; for
                // example, a base of 8 and a value of 2 give 10.
                case ValueOperation.SetToBaseValue:
                    {
                        float baseFloatValue = baseValue.GetValueAsFloat();
                        currentFloatValue = baseFloatValue + modifierFloatValue;
                    }
                    break;
                case ValueOperation.AddPercentageOfBaseValue:
                    {
                        float baseFloatValue = baseValue.GetValueAsFloat();
                        // Value is a percentage of the base; for example, a current value of 12, a
                        // base of 40 and a value of 25 give 12 + 40 * 25 / 100 = 22.
                        currentFloatValue += baseFloatValue * modifierFloatValue / 100.0f;
                    }
                    break;
            };

            // Applies only the bounds whose policy is ClampAfterEachModifier, from the config
            // picked by target; the end-of-chain clamp happens in
            // ValueRuntimeAttribute.ComputeGenericValue.
            currentValue.SetFloatValue(runtimeAttribute.ClampAsFloat(ClampPolicy.ClampAfterEachModifier, target, currentFloatValue));

            return currentValue;
        }

        public override GenericValue GetGenericValue()
        {
            return GenericValue.Create(value);
        }

        public override void DebugDrawGUI()
        {
            GUILayout.Label($"{operation} {value}");
        }
    }
}

/*
 * A modifier for object-reference attributes that replaces the current value with a serialized
 * asset and ignores the base value. It does not support expressions: SupportExpression is false
 * and both expression methods throw. Callers that check SupportExpression first, as
 * SerializedModifierWithExpression does, therefore never reach those methods.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class SOModifier<T> : Modifier where T : ScriptableObject
    {
        [SerializeField]
        private T value;

        public SOModifier(AttributeDescriptor attribute, T value = default, Target target = Target.CurrentValue, LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1,
            Category category = Category.Neutral) : base(attribute, target, lifeSpanType, lifeSpan, category)
        {
            this.value = value;
        }

        public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
        {
            // Overwrites currentValue in place and returns it, so the result of any earlier
            // modifiers in the chain is replaced.
            currentValue.SetValue(value);
            return currentValue;
        }

        public override bool SupportExpression => false;

        protected override void ApplyExpression<TExpressionContext>(ExpressionEngine.BaseExpression expression, ExpressionEngine.ContextAllocator<TExpressionContext> contextAllocator) => throw new System.NotImplementedException();

        public override GenericValue GetGenericValueFromExpression<TExpressionContext>(ExpressionEngine.BaseExpression expression, ExpressionEngine.ContextAllocator<TExpressionContext> contextAllocator) => throw new System.NotImplementedException();

        public override GenericValue GetGenericValue()
        {
            return GenericValue.Create(value);
        }

        public override void DebugDrawGUI()
        {
            // Label text for the IMGUI debug view, showing the asset in its string form.
            GUILayout.Label($"Set to {value}");
        }
    }
}

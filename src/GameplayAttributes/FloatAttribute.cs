/*
 * Asset for a numeric float attribute that builds its float runtime attribute, modifier, condition
 * and expression. The base value passed in must hold a float.
 */
using ExpressionEngine;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "QuaneNo/Gameplay Attributes/Float Attribute")]
    public class FloatAttribute : ValueAttribute<float>
    {
        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
        {
            return new FloatRuntimeAttribute(attributesComponent, this, baseValue.GetValue<float>());
        }

        public override Modifier CreateModifier()
        {
            return new FloatModifier(this, 0);
        }

        public override Condition CreateCondition()
        {
            return new FloatCondition(this, 0);
        }

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            // Unlike the data enum, float attributes can be driven by expressions.
            return new FloatExpression<TExpressionContext>();
        }
    }
}

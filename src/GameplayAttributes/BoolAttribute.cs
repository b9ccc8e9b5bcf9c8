/*
 * Asset describing a boolean gameplay attribute. It supplies the attribute's default value and
 * type, and builds the runtime attribute, modifier, condition and expression that match a bool.
 * BoolRuntimeAttribute reads its modifiers list and applies those modifiers to the owning
 * component while the attribute's current value is true.
 */
using ExpressionEngine;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "QuaneNo/Gameplay Attributes/Bool Attribute")]
    public class BoolAttribute : AttributeDescriptor
    {
        public bool defaultValue;

        /// <summary>
        /// Modifiers that BoolRuntimeAttribute adds to the owner while the current value is true
        /// and removes when it becomes false.
        /// </summary>
        public List<SerializedModifier> modifiers;

        public override System.Type GetAttributeType()
        {
            return typeof(bool);
        }

        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
        {
            // The base value must hold a bool, because it is read back with GetValue<bool>.
            return new BoolRuntimeAttribute(attributesComponent, this, baseValue.GetValue<bool>());
        }

        public override Modifier CreateModifier()
        {
            return new BoolModifier(this, false);
        }

        public override Condition CreateCondition()
        {
            return new BoolCondition(this, false);
        }

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            return new BoolExpression<TExpressionContext>();
        }

        public override GenericValue GetDefaultValue()
        {
            return GenericValue.Create<bool>(defaultValue);
        }
    }
}

using System;
using UnityEngine;

namespace GameplayAttributes
{
    /// <summary>
    /// Class allowing the creation of attributes based on a ScriptableObject. Is a generic class, and thus ScriptableObject types <see cref="T"/> needs to be a unique subclass...
    /// of <see cref="SOAttribute"/> for each different type of ScriptableObjects you want to make attributes out of.
    /// </summary>
    /// <typeparam name="T">The ScriptableObject type that defines your attribute's base value (thus the name of the attribute).</typeparam>
    public class SOAttribute<T> : AttributeDescriptor where T : ScriptableObject
    {
        /// <summary>
        /// Source of GetDefaultValue; if it is left unassigned, the default value wraps null.
        /// </summary>
        public T defaultValue;
        
        /// <summary>
        /// Return the type of the attribute (ScriptableObject type).
        /// </summary>
        public override Type GetAttributeType()
        {
            return typeof(T);
        }

        /// <summary>
        /// Creates a runtime attribute. Do not instantiate SORuntimeAttribute directly.
        /// </summary>
        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
        {
            // The base value is read back as T, so it must hold a ScriptableObject of this
            // attribute's type.
            return new SORuntimeAttribute<T>(attributesComponent, this, baseValue.GetValue<T>());
        }

        /// <summary>
        /// Create a modifier. Do not instantiate SOModifier directly.
        /// </summary>
        public override Modifier CreateModifier()
        {
            // default(T) is null for any ScriptableObject type, so a new modifier carries no value
            // until one is assigned. It targets the current value and is permanent.
            return new SOModifier<T>(this, default(T), Modifier.Target.CurrentValue, LifeSpan.Permanent, 1, Modifier.Category.Neutral);
        }

        /// <summary>
        /// Create a condition. Do not instantiate SOCondition directly.
        /// </summary>
        public override Condition CreateCondition()
        {
            // A new condition compares against null, since default(T) is null for ScriptableObject
            // types.
            return new SOCondition<T>(this, default(T));
        }

        /// <summary>
        /// Does nothing - returns null, since there are no expression attributes with ScriptableObjects possible.
        /// </summary>
        public override ExpressionEngine.BaseExpression CreateExpression<TExpressionContext>()
        {
            // Callers must handle a null expression for this attribute type.
            return null;
        }

        /// <summary>
        /// Returns the generic value of the default value ScriptableObject.
        /// </summary>
        public override GenericValue GetDefaultValue()
        {
            return GenericValue.Create(defaultValue);
        }
    }
}

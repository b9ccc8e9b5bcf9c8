/*
 * Reads gameplay attributes named in expressions. For a holder it finds the attributes component,
 * then finds the attribute descriptor by name, first in the expression's references, then among
 * the global settings' fields. The current value is read through a GetCurrentValue method found by
 * reflection and cached per descriptor type. ContextWithBattleAttributes supplies the component
 * used when there is no holder.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using GameplayAttributes;
using UnityEngine;

namespace ExpressionEngine
{
    // A context whose expressions read gameplay attributes by name: `Holder.attributeName`, where the holder is an
    // attributes component, an IAttributesProvider or an object with an AttributesComponent property.
    public class ContextWithAttributes : ExpressionContextBase
    {
        /// <summary>
        /// One method per descriptor type. A null result is stored too, so a type with no reader is
        /// not searched for again.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, MethodInfo> readers = new();
        /// <summary>
        /// Filled on first use with the settings' public fields of attribute descriptor types.
        /// </summary>
        private static FieldInfo[] settingsFields;

        // Attributes read by a bare name.
        protected virtual IReadOnlyAttributesComponent DefaultAttributes => null;

        internal bool TryGetAttribute(object holder, string name, BaseExpression expression, out object value)
        {
            value = null;
            // With no holder, the default attributes are used. Otherwise the holder is tried in
            // turn as a component, as a provider, then through a member named AttributesComponent.
            var component = holder == null ? DefaultAttributes : holder as IReadOnlyAttributesComponent
                ?? (holder as IAttributesProvider)?.AttributesComponent
                ?? (ExpressionParser.TryGetMember(holder, "AttributesComponent", out var c) ? c as IReadOnlyAttributesComponent : null);
            // The Unity null check also rejects a component whose object was destroyed.
            if (component == null || (component is UnityEngine.Object o && o == null))
                return false;
            // An unknown name gives false, not an error.
            var descriptor = FindDescriptor(name, expression);
            if (descriptor == null)
                return false;
            value = Read(component, descriptor);
            return true;
        }

        // An attribute is named by its asset name or by its field in the gameplay attributes settings.
        internal static AttributeDescriptor FindDescriptor(string name, BaseExpression expression)
        {
            if (expression != null)
            {
                // References come first and match the asset name, ignoring case.
                foreach (var so in expression.References)
                    if (so is AttributeDescriptor d && string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase))
                        return d;
            }
            var settings = GlobalSettings.GameplayAttributes;
            if (settings == null)
                return null;
            settingsFields ??= typeof(GameplayAttributesSettings).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => typeof(AttributeDescriptor).IsAssignableFrom(f.FieldType)).ToArray();
            foreach (var field in settingsFields)
            {
                // A settings field matches by its field name or by its asset's name, ignoring
                // case.
                if (field.GetValue(settings) is AttributeDescriptor d && d != null &&
                    (string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase)))
                    return d;
            }
            return null;
        }

        private static object Read(IReadOnlyAttributesComponent component, AttributeDescriptor descriptor)
        {
            // Bool attributes are read without reflection.
            if (descriptor is BoolAttribute boolAttribute)
                return component.GetCurrentValue(boolAttribute);
            var reader = readers.GetOrAdd(descriptor.GetType(), FindReader);
            if (reader == null)
                throw new ExpressionException($"attribute {descriptor.name} of type {descriptor.GetType().Name} can't be read");
            // DoNotWrapExceptions lets an exception thrown by GetCurrentValue surface as itself,
            // not inside a TargetInvocationException.
            return reader.Invoke(component, BindingFlags.DoNotWrapExceptions, null, new object[] { descriptor }, null);
        }

        // The generic GetCurrentValue<T>(XAttribute<T>) of IReadOnlyAttributesComponent that takes this descriptor type.
        private static MethodInfo FindReader(Type descriptorType)
        {
            foreach (var method in typeof(IReadOnlyAttributesComponent).GetMethods())
            {
                if (method.Name != "GetCurrentValue" || !method.IsGenericMethodDefinition || method.GetParameters().Length != 1)
                    continue;
                var parameter = method.GetParameters()[0].ParameterType.GetGenericTypeDefinition();
                // Walks up the base types, so a descriptor class derived from a generic attribute
                // type with int as its type argument gets the int version of the reader.
                for (var t = descriptorType; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == parameter)
                        return method.MakeGenericMethod(t.GetGenericArguments());
                }
            }
            return null;
        }
    }

    // A context whose bare names also read the battle's attributes.
    public class ContextWithBattleAttributes : ContextWithAttributes
    {
        public ContextWithBattleAttributes(IAttributesComponent battleAttributes)
        {
            BattleAttributes = battleAttributes;
        }

        public IAttributesComponent BattleAttributes { get; }

        /// <summary>
        /// Gives the battle's attributes to names with no holder.
        /// </summary>
        protected override IReadOnlyAttributesComponent DefaultAttributes => BattleAttributes;
    }
}

/*
 * Gives read access to attributes through one overload per attribute kind: bool, SO, multi-SO,
 * bitfield and value attributes. The Try variants take a fallback value, and base values exist
 * only for value attributes. Listener methods have empty default bodies, so implementers may leave
 * them out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace GameplayAttributes
{
    /// <summary>
    /// Something with attributes that you can read.
    /// </summary>
    public interface IReadOnlyAttributesComponent
    {
        bool GetCurrentValue(BoolAttribute attribute);
        T GetCurrentValue<T>(SOAttribute<T> attribute) where T : ScriptableObject;
        List<T> GetCurrentValue<T>(MultiSOAttribute<T> attribute) where T : ScriptableObject;
        T GetCurrentValue<T>(BitfieldAttribute<T> attribute) where T : Enum;
        T GetCurrentValue<T>(ValueAttribute<T> attribute) where T : IEquatable<T>;

        bool TryGetCurrentValue(BoolAttribute attribute, bool defaultValue);
        T TryGetCurrentValue<T>(ValueAttribute<T> attribute, T defaultValue) where T : IEquatable<T>;

        T GetBaseValue<T>(ValueAttribute<T> attribute) where T : IEquatable<T>;

        string GetCurrentValueAsString(AttributeDescriptor attribute);

        ModifierReference FindModifierReference(ModifierID modifierID);

        // Components whose values never change (previews) raise no change: they keep these empty defaults.
        void AddCurrentValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener) { }
        void RemoveCurrentValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener) { }
    }
}

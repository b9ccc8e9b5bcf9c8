/*
 * Marks a serialized field for custom inspector drawing and carries the interface type that the
 * picked object is meant to implement.
 */
using System;
using UnityEngine;

public class AttributesProviderPickerAttribute : PropertyAttribute
{
    public Type InterfaceType { get; }

    public AttributesProviderPickerAttribute(Type interfaceType)
    {
        InterfaceType = interfaceType;
    }
}

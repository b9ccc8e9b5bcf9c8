/*
 * Data-less PropertyAttribute marker that can be placed on fields and properties.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
public class LocalizedStringOptionalAttribute : PropertyAttribute
{
    public LocalizedStringOptionalAttribute()
    {
    }
}

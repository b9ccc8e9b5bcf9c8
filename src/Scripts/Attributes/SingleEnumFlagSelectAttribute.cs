/*
 * Tags a serialized enum field for custom inspector drawing; excludeFlags holds a string that a
 * drawer can read.
 */
using UnityEngine;

public class SingleEnumFlagSelectAttribute : PropertyAttribute
{
    public string excludeFlags;
}

/*
 * A marker with no data that tags a serialized field for custom inspector drawing.
 */
using UnityEngine;

public class LayerAttribute : PropertyAttribute
{
}

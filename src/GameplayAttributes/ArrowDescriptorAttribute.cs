/*
 * Declares an asset type, creatable from Unity's Create menu, that binds SOAttribute to
 * ArrowDescriptor values and adds no members of its own.
 */
using System;
using CardEngine;
using UnityEngine;
using UnityEngine.Assertions;
using EVROLIN;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "ArrowDescriptor Attribute", menuName = "Shining Legacy/Gameplay Attributes/ArrowDescriptor Attribute")]
    public class ArrowDescriptorAttribute : SOAttribute<ArrowDescriptor>
    {
    }
}

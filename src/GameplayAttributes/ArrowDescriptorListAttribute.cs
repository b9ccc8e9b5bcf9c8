/*
 * Declares a Create-menu asset type that binds MultiSOAttribute to ArrowDescriptor values, the
 * list form of the single ArrowDescriptor attribute, with no added members.
 */
using System;
using CardEngine;
using UnityEngine;
using UnityEngine.Assertions;
using System.Collections.Generic;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "ArrowDescriptor List Attribute", menuName = "Shining Legacy/Gameplay Attributes/ArrowDescriptor List Attribute")]
    public class ArrowDescriptorListAttribute : MultiSOAttribute<ArrowDescriptor>
    {
    }
}

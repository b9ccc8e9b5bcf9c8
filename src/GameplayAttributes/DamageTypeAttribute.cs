/*
 * Declares a Create-menu asset type that binds BitfieldAttribute to DamageType and returns its
 * value localizer from a field assigned in the Inspector.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "DamageType Attribute", menuName = "Shining Legacy/Gameplay Attributes/DamageType Attribute")]
    public class DamageTypeAttribute : BitfieldAttribute<DamageType>
    {
        [SerializeField] private DamageTypeAttributeValueLocalizer valueLocalizer;

        public override ValueLocalizer GetValueLocalizer()
        {
            return  valueLocalizer;
        }
    }

    /// <summary>
    /// Empty subclass that closes the nested generic ValueLocalizer over DamageType, giving the
    /// serialized field above a concrete type.
    /// </summary>
    public class DamageTypeAttributeValueLocalizer : BitfieldAttribute<DamageType>.ValueLocalizer
    {
    }
}

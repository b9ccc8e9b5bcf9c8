/*
 * Extends the DamageType attribute so a value can be read from a GameObject through a serialized
 * ComponentField, and reports whether the preview object should be the source.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "Shining Legacy/Gameplay Attributes/DamageType Reflection Attribute")]
    public class DamageTypeReflectionAttribute : DamageTypeAttribute, IReflectionAttribute<DamageType>
    {
        [SerializeField] private ComponentField<DamageType> componentField;

        /// <summary>
        /// Defaults to true for new assets; callers see it only through the read-only
        /// ReadFromPreviewGameObject property.
        /// </summary>
        [SerializeField]
        private bool readFromPreviewGameObject = true;

        public bool ReadFromPreviewGameObject => this.readFromPreviewGameObject;

        /// <summary>
        /// Result is whatever the component field reads from gao.
        /// </summary>
        public DamageType GetValue(GameObject gao)
        {
            return this.componentField.GetValue(gao);
        }
    }
}

/*
 * Extends IntAttribute so an int can be read from a GameObject through a serialized
 * ComponentField, with clamp configuration turned off and the preview-object flag exposed through
 * IReflectionAttribute.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "Shining Legacy/Gameplay Attributes/Int Reflection Attribute")]
    public class IntReflectionAttribute : IntAttribute, IReflectionAttribute<int>
    {
        [SerializeField] private ComponentField<int> componentField;

        [SerializeField]
        private bool readFromPreviewGameObject = true;

        public bool ReadFromPreviewGameObject => this.readFromPreviewGameObject;

        /// <summary>
        /// Reports no clamp configuration, overriding whatever IntAttribute inherits.
        /// </summary>
        public override bool HasClampConfig => false;

        /// <summary>
        /// Returns a generic ValueCondition&lt;int&gt; with 0 as compared value, not the
        /// IntCondition that IntAttribute builds.
        /// </summary>
        public override Condition CreateCondition()
        {
            return new ValueCondition<int>(this, 0);
        }

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            return new IntExpression<TExpressionContext>();
        }

        /// <summary>
        /// The value comes from gao's components through the serialized field, not from a stored
        /// base value.
        /// </summary>
        public int GetValue(GameObject gao)
        {
            return this.componentField.GetValue(gao);
        }
    }
}

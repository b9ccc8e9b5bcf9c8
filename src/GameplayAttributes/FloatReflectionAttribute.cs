/*
 * Extends FloatAttribute so a float can be read from a GameObject through a serialized
 * ComponentField, turns off clamp configuration, and overrides the condition and expression
 * factories with float-typed defaults.
 */
using System;
using EVROLIN;
using ExpressionEngine;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "Shining Legacy/Gameplay Attributes/Float Reflection Attribute")]
    public class FloatReflectionAttribute : FloatAttribute, IReflectionAttribute<float>
    {
        [SerializeField] private ComponentField<float> componentField;

        [SerializeField]
        private bool readFromPreviewGameObject = true;

        public bool ReadFromPreviewGameObject => this.readFromPreviewGameObject;

        public override bool HasClampConfig => false;

        /// <summary>
        /// New conditions start out comparing against 0f, as a generic ValueCondition&lt;float&gt;
        /// bound to this asset.
        /// </summary>
        public override Condition CreateCondition()
        {
            return new ValueCondition<float>(this, 0f);
        }

        /// <summary>
        /// Gives the same FloatExpression type whatever expression context the caller asks for.
        /// </summary>
        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            return new FloatExpression<TExpressionContext>();
        }

        /// <summary>
        /// Reads through the serialized component field, so the value comes from gao's components
        /// rather than from a stored base value.
        /// </summary>
        public float GetValue(GameObject gao)
        {
            return this.componentField.GetValue(gao);
        }
    }
}

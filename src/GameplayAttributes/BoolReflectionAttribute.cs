/*
 * Boolean attribute whose value can be read straight from a component field on a GameObject
 * instead of from the attribute system. PreviewAttributesComponent uses this path when
 * ReadFromPreviewGameObject is set.
 */
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "QuaneNo/Gameplay Attributes/Bool Reflection Attribute")]
    public class BoolReflectionAttribute : BoolAttribute, IReflectionAttribute<bool>
    {
        [SerializeField]
        private ComponentField<bool> componentField;

        /// <summary>
        /// Defaults to true, so a preview reads the field on the preview GameObject rather than the
        /// computed preview value.
        /// </summary>
        [SerializeField]
        private bool readFromPreviewGameObject = true;

        public bool ReadFromPreviewGameObject => readFromPreviewGameObject;

        public override Condition CreateCondition()
        {
            return new BoolCondition(this, false);
        }

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            return new BoolExpression<TExpressionContext>();
        }

        public bool GetValue(GameObject gao)
        {
            return this.componentField.GetValue(gao);
        }
    }
}

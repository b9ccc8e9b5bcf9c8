using System;
using UnityEngine;

namespace GameplayAttributes
{
    [Serializable]
    public class BoolCondition : Condition
    {
        [SerializeField]
        private BoolAttribute attribute;

        [SerializeField]
        private bool value;

        public BoolCondition(BoolAttribute attribute, bool value = false)
        {
            this.value = value;
            this.attribute = attribute;
        }

        /// <summary>
        /// This is true when the attribute's current value equals the stored value. A new condition
        /// tests for false by default.
        /// </summary>
        public override bool IsTrue(IAttributesComponent attributesComponent)
        {
            var currentValue = attributesComponent.GetCurrentValue(attribute);
            return currentValue == this.value;
        }
    }
}

/*
 * Compares a data-enum attribute's current index with either a fixed index or the attribute's own
 * base value. The comparison mode is a private enum whose type is exposed through
 * GetEnumConditionType.
 */
using System;
using UnityEngine;

namespace GameplayAttributes
{
    [Serializable]
    public class DataEnumCondition : Condition
    {
        private enum ConditionEnum
        {
            Equals,
            NotEquals,
            EqualsToBaseValue
        }

        [SerializeField]
        private DataEnumAttribute attribute;

        [SerializeField]
        private ConditionEnum condition;

        [SerializeField]
        [GameplayAttributeValuePropertyDrawer("attribute")]
        private int value;

        public DataEnumCondition(DataEnumAttribute attribute,  int value = 0)
        {
            this.value = value;
            this.attribute = attribute;
        }


        /// <summary>
        /// The fixed value field is hidden in the editor for EqualsToBaseValue, which compares
        /// against the base value instead.
        /// </summary>
        public override bool ShowValue()
        {
            return condition != ConditionEnum.EqualsToBaseValue;
        }

        public override float ValueWidth => 150;

        public override Type GetEnumConditionType()
        {
            return typeof(ConditionEnum);
        }

        public override bool IsTrue(IAttributesComponent attributesComponent)
        {
            var currentValue = attributesComponent.GetCurrentValue(attribute);

            switch (condition)
            {
                case ConditionEnum.Equals:
                    return currentValue.Equals(this.value);
                case ConditionEnum.NotEquals:
                    return !currentValue.Equals(this.value);
                // True when no modifier has changed the index away from its base. For example, a
                // base of 2 with a current value of 2 passes, and a current value of 3 fails.
                case ConditionEnum.EqualsToBaseValue:
                    var baseValue = attributesComponent.GetBaseValue(attribute);
                    return currentValue.Equals(baseValue);


            }
            // Reached only by an enum value with no case, which then fails.
            return false;
        }
    }
}

/*
 * Compares an attribute's current value either with a fixed serialized value or with the
 * attribute's own base value, using one of eight modes chosen in the inspector. ShowValue and
 * GetEnumConditionType let editor code hide the fixed value when a mode does not use it and find
 * the enum that lists the modes.
 */
using System;
using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class ValueCondition<T> : Condition where T : IEquatable<T>, IComparable<T>
    {
        /// <summary>
        /// GreaterThan and InferiorThan are inclusive (&gt;= and &lt;=), while the Strictly
        /// variants exclude equality.
        /// </summary>
        private enum ConditionEnum
        {
            Equals,
            NotEquals,
            GreaterThan,
            StrictlyGreaterThan,
            InferiorThan,
            StrictlyInferiorThan,
            EqualsToBaseValue,
            StrictlyInferiorThanBaseValue
        }

        [SerializeField]
        private ValueAttribute<T> attribute;

        [SerializeField]
        private ConditionEnum condition;

        [SerializeField]
        private T value;

        public ValueCondition(ValueAttribute<T> attribute, T value)
        {
            this.value = value;
            this.attribute = attribute;
        }

        public override bool ShowValue()
        {
            // The two base-value modes never read the serialized value, so it is hidden for them.
            return condition != ConditionEnum.EqualsToBaseValue && condition != ConditionEnum.StrictlyInferiorThanBaseValue;
        }

        public override Type GetEnumConditionType()
        {
            return typeof(ConditionEnum);
        }

        public override bool IsTrue(IAttributesComponent attributesComponent)
        {
            T currentValue = attributesComponent.GetCurrentValue<T>(attribute);
            switch(condition)
            {
                case ConditionEnum.Equals:
                    return currentValue.Equals(value);
                case ConditionEnum.NotEquals:
                    return !currentValue.Equals(value);
                case ConditionEnum.GreaterThan:
                    // Example: with a current value of 5 and a value of 5, CompareTo returns 0, so
                    // GreaterThan is true and StrictlyGreaterThan is false.
                    return currentValue.CompareTo(value) >= 0;
                case ConditionEnum.StrictlyGreaterThan:
                    return currentValue.CompareTo(value) > 0;
                case ConditionEnum.InferiorThan:
                    return currentValue.CompareTo(value) <= 0;
                case ConditionEnum.StrictlyInferiorThan:
                    return currentValue.CompareTo(value) < 0;
                case ConditionEnum.EqualsToBaseValue:
                    // Compares with the base value of this same attribute on the component; for
                    // example, a current life of 7 against a base of 10 makes
                    // StrictlyInferiorThanBaseValue true and EqualsToBaseValue false.
                    return currentValue.Equals(attributesComponent.GetBaseValue<T>(attribute));
                case ConditionEnum.StrictlyInferiorThanBaseValue:
                    return currentValue.CompareTo(attributesComponent.GetBaseValue<T>(attribute)) < 0;
            }

            // Reached only for enum values outside the listed modes, which count as false.
            return false;
        }
    }
}

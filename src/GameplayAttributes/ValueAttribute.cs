/*
 * Describes an attribute that holds an equatable value, with a default set in the inspector and
 * separate clamp settings for the base value and the current value. CreateRuntimeAttribute builds
 * a ValueRuntimeAttribute from this descriptor. That runtime attribute converts each ClampConfig
 * into its runtime form.
 */
using System;
using UnityEngine;

namespace GameplayAttributes
{
    public abstract class ValueAttribute<T> : AttributeDescriptor where T : IEquatable<T>
    {
        [GameplayAttributeValuePropertyDrawer]
        public T defaultValue;

        /// <summary>
        /// A subclass returning false makes ValueRuntimeAttribute build no clamp configs, so values
        /// pass through unclamped.
        /// </summary>
        public virtual bool HasClampConfig => true;

        /// <summary>
        /// Used when a modifier targets the base value, while currentValueClampConfig is used when
        /// it targets the current value.
        /// </summary>
        public ClampConfig baseValueCampConfig;
        public ClampConfig currentValueClampConfig;

        [System.Serializable]
        public class ClampConfig
        {
            /// <summary>
            /// The min bound defaults to ClampAfterEachModifier, while hasMaxValue takes the enum's
            /// default value.
            /// </summary>
            public ClampPolicy hasMinValue = ClampPolicy.ClampAfterEachModifier;
            /// <summary>
            /// Chooses where the bound comes from: the fixed minValue, this attribute's base value,
            /// or the base or current value of useAttributeAsMin.
            /// </summary>
            public ClampInfoValueProvider minValueProvider;
            public ValueAttribute<T> useAttributeAsMin;
            public T minValue;
            public ClampPolicy hasMaxValue;
            public ClampInfoValueProvider maxValueProvider;
            public ValueAttribute<T> useAttributeAsMax;
            public T maxValue;

            private bool UseAttributeAsMax()
            {
                // True only when max clamping is enabled and the bound is read from another
                // attribute.
                return hasMaxValue != ClampPolicy.None && (maxValueProvider == ClampInfoValueProvider.OtherAttributeBaseValue || maxValueProvider == ClampInfoValueProvider.OtherAttributeCurrentValue);
            }

            private bool UseAttributeAsMin()
            {
                return hasMinValue != ClampPolicy.None && (minValueProvider == ClampInfoValueProvider.OtherAttributeBaseValue || minValueProvider == ClampInfoValueProvider.OtherAttributeCurrentValue);
            }

            private bool UseValueAsMax()
            {
                return hasMaxValue != ClampPolicy.None && maxValueProvider == ClampInfoValueProvider.Value;
            }

            private bool UseValueAsMin()
            {
                return hasMinValue != ClampPolicy.None && minValueProvider == ClampInfoValueProvider.Value;
            }
        }

        public override Type GetAttributeType()
        {
            return typeof(T);
        }

        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
        {
            // The base value is read back as T, so the GenericValue passed in must hold that type.
            return new ValueRuntimeAttribute<T>(attributesComponent, this, baseValue.GetValue<T>());
        }

        public override GenericValue GetDefaultValue()
        {
            return GenericValue.Create(defaultValue);
        }
    }
}

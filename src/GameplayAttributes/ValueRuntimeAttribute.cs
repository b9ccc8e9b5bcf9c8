/*
 * Runtime state of a value attribute that adds min and max clamping on top of RuntimeAttribute<T>.
 * The constructor turns the descriptor's base and current clamp configs into runtime form. It also
 * subscribes to changes of every attribute used as a bound, so this attribute is recomputed when a
 * bound moves. Clamping happens at two points: ValueModifier calls ClampAsFloat with
 * ClampAfterEachModifier after every modifier, and ComputeGenericValue applies ClampEndValue once
 * after the whole chain. All bounds and comparisons are handled as float.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;

namespace GameplayAttributes
{
    [Serializable]
    public class ValueRuntimeAttribute<T> : RuntimeAttribute<T> where T : IEquatable<T>
    {
        /// <summary>
        /// Runtime copy of one descriptor ClampConfig; a bound whose policy is None stays null, and
        /// ClampAsFloat skips null bounds.
        /// </summary>
        private class ClampConfig
        {
            public class ClampValueProvider
            {
                public ClampPolicy policy;
                public ClampInfoValueProvider providerType;
                public GenericValue value;
                public ValueAttribute<T> attribute;
            }
            public ClampValueProvider minValue;
            public ClampValueProvider maxValue;

            public ClampConfig(ValueAttribute<T>.ClampConfig clampInfo)
            {
                if(clampInfo.hasMinValue != ClampPolicy.None)
                {
                    minValue = new ClampValueProvider()
                    {
                        policy = clampInfo.hasMinValue,
                        providerType = clampInfo.minValueProvider,
                        attribute = clampInfo.useAttributeAsMin
                    };
                    // The fixed value is stored whatever the provider type, but GetClampValue
                    // reads it only for the Value provider.
                    minValue.value.SetValue(clampInfo.minValue);
                }
                if(clampInfo.hasMaxValue != ClampPolicy.None)
                {
                    maxValue = new ClampValueProvider()
                    {
                        policy = clampInfo.hasMaxValue,
                        providerType = clampInfo.maxValueProvider,
                        attribute = clampInfo.useAttributeAsMax
                    };
                    maxValue.value.SetValue(clampInfo.maxValue);
                }
            }

            /// <summary>
            /// Returns the bound attributes read through the given provider type, so the
            /// constructor can subscribe each one to the matching base-changed or current-changed
            /// event.
            /// </summary>
            public List<AttributeDescriptor> GetAttributeDescriptorsDependencies(ClampInfoValueProvider providerType)
            {
                var attributes = new List<AttributeDescriptor>();
                if (minValue != null && minValue.providerType == providerType && minValue.attribute != null)
                {
                    attributes.Add(minValue.attribute);
                }
                if (maxValue != null && maxValue.providerType == providerType && maxValue.attribute != null)
                {
                    attributes.Add(maxValue.attribute);
                }
                return attributes;
            }
        }

        private readonly ClampConfig currentValueClampInfo;
        private readonly ClampConfig baseValueClampInfo;


        public ValueRuntimeAttribute(AttributesComponent attributesComponent, ValueAttribute<T> attribute, T baseValue)
            : base(attributesComponent, attribute, baseValue)
        {
            // When HasClampConfig is false, both configs stay null and ClampAsFloat returns every
            // value unchanged.
            if (attribute.HasClampConfig)
            {
                baseValueClampInfo = new ClampConfig(attribute.baseValueCampConfig);
                // Bounds on the base value follow other attributes' base values; any change to one
                // of them triggers UpdateBaseValue.
                foreach (var prop in baseValueClampInfo.GetAttributeDescriptorsDependencies(ClampInfoValueProvider.OtherAttributeBaseValue))
                {
                    attributesComponent.AddBaseValueChangedListener<T>(prop, (descriptor, previousValue, newValue, reason) => UpdateBaseValue(reason, true, true));
                }
                foreach (var prop in baseValueClampInfo.GetAttributeDescriptorsDependencies(ClampInfoValueProvider.OtherAttributeCurrentValue))
                {
                    attributesComponent.AddCurrentValueChangedListener<T>(prop, (descriptor, previousValue, newValue, reason) => UpdateBaseValue(reason, true, true));
                }

                currentValueClampInfo = new ClampConfig(attribute.currentValueClampConfig);
                // Bounds on the current value trigger UpdateCurrentValue instead, from either the
                // base or the current value of the bound attribute.
                foreach (var prop in currentValueClampInfo.GetAttributeDescriptorsDependencies(ClampInfoValueProvider.OtherAttributeBaseValue))
                {
                    attributesComponent.AddBaseValueChangedListener<T>(prop, (descriptor, previousValue, newValue, reason) => UpdateCurrentValue(reason, true));
                }
                foreach (var prop in currentValueClampInfo.GetAttributeDescriptorsDependencies(ClampInfoValueProvider.OtherAttributeCurrentValue))
                {
                    attributesComponent.AddCurrentValueChangedListener<T>(prop, (descriptor, previousValue, newValue, reason) => UpdateCurrentValue(reason, true));
                }
            }
        }
           
        protected override void ComputeGenericValue(ref GenericValue currentValue, List<RuntimeModifier> modifiers, PreviewConfig previewConfig)
        {
            // With no modifiers, neither the base computation nor the end clamp runs, and
            // currentValue is left as passed in.
            if (modifiers.Count > 0)
            {
                base.ComputeGenericValue(ref currentValue, modifiers, previewConfig);

                // The first modifier's target picks which clamp config the end clamp uses; for
                // example, a first modifier targeting CurrentValue selects currentValueClampInfo.
                Modifier.Target target = modifiers.First().modifier.target;
                float value = currentValue.GetValueAsFloat();

                value = ClampAsFloat(ClampPolicy.ClampEndValue, target, value);

                currentValue.SetFloatValue(value);
            }
        }

        private float GetBaseValueAsFloat()
        {
            return GetValueAsFloat(GetBaseValue());
        }
            
        private float GetValueAsFloat(T value)
        {
            return GenericValue.Create(value).GetValueAsFloat();
        }

        public float ClampAsFloat(ClampPolicy policy, Modifier.Target target, float value)
        {
            // Example: a current-value config with min 0 under ClampEndValue and max taken from
            // attribute X under ClampAfterEachModifier; called with ClampAfterEachModifier, a
            // value of 15 and X at 12, the min is skipped and the max yields 12.
            ClampConfig clampInfo = (target == Modifier.Target.CurrentValue) ? currentValueClampInfo : baseValueClampInfo;
            if (clampInfo == null) return value;

            float GetClampValue(ClampConfig.ClampValueProvider valueProvider)
            {
                switch(valueProvider.providerType)
                {
                    case ClampInfoValueProvider.BaseValue:
                        // Lets the attribute's own base value act as a bound, for example keeping
                        // the current value from rising above the base.
                        return GetBaseValueAsFloat();
                    case ClampInfoValueProvider.Value:
                        return valueProvider.value.GetValueAsFloat();
                    case ClampInfoValueProvider.OtherAttributeCurrentValue:
                        return GetValueAsFloat(attributesComponent.GetCurrentValue<T>(valueProvider.attribute));
                    case ClampInfoValueProvider.OtherAttributeBaseValue:
                        return GetValueAsFloat(attributesComponent.GetBaseValue<T>(valueProvider.attribute));
                }

                return float.NaN;
            }

            // A bound applies only when its own policy matches the requested one, so each bound
            // acts either after each modifier or at the end, not both.
            if (clampInfo.minValue != null && policy == clampInfo.minValue.policy)
            {
                var minValue = GetClampValue(clampInfo.minValue);
                value = Mathf.Max(value, minValue);
            }
            
            // Max is applied after min, so if the min bound exceeds the max bound the result
            // equals the max.
            if (clampInfo.maxValue != null && policy == clampInfo.maxValue.policy)
            {
                var maxValue = GetClampValue(clampInfo.maxValue);
                value = Mathf.Min(value, maxValue);
            }

            return value;
        }

        
    }
}

/*
 * Runtime value of a data-enum attribute. Because an index cannot be summed, it takes the value of
 * the most recent applicable modifier. It also turns the index into its name for display.
 */
using ExpressionEngine;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    public class DataEnumRuntimeAttribute : ValueRuntimeAttribute<int>
    {
        private readonly DataEnumAttribute dataEnumAttribute;

        public DataEnumRuntimeAttribute(AttributesComponent attributesComponent, DataEnumAttribute attribute, int baseValue) : base(attributesComponent, attribute, baseValue)
        {
            this.dataEnumAttribute = attribute;
        }

        /// <summary>
        /// Scans the modifiers from the newest, and the first one not ignored under previewConfig
        /// sets the index. For example, [set 1, set 4] gives 4. With none applicable, the value is
        /// left unchanged.
        /// </summary>
        protected override void ComputeGenericValue(ref GenericValue currentValue, List<RuntimeModifier> modifiers, PreviewConfig previewConfig)
        {
            GenericValue baseGenericValue = currentValue;


            RuntimeModifier runtimeModifier = null;

            for (int i = modifiers.Count - 1; i >= 0; i--)
            {
                if (modifiers[i].ShouldIgnoreModifier(previewConfig))
                {
                    continue;
                }

                runtimeModifier = modifiers[i];
                break;
            }

            if (runtimeModifier != null)
            {
                currentValue = runtimeModifier.modifier.ApplyModifier(baseGenericValue, currentValue);
            }

        }

        /// <summary>
        /// Shows the name from validValues rather than the raw number.
        /// </summary>
        protected override string ConvertValueToString(int currentValue)
        {
            return dataEnumAttribute.GetValueAsString(currentValue);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    /// <summary>
    /// <see cref="RuntimeAttribute"/> that allows the compatibility between ScriptableObject types and modifications with <see cref="SOModifier"/>.
    /// </summary>
    public class SORuntimeAttribute<T> : RuntimeAttribute<T> where T : ScriptableObject
    {
        public SORuntimeAttribute(AttributesComponent attributesComponent, SOAttribute<T> attribute, T baseValue) : base(attributesComponent, attribute, baseValue)
        {
        }

        protected override void ComputeGenericValue(ref GenericValue currentValue, List<RuntimeModifier> modifiers, PreviewConfig previewConfig)
        {
            // We need a temporary copy for the modifiers since the computation is done on the actual "currentValue" parameter
            var referenceValue = currentValue;

            // The last SOAttribute modifier is kept, all others are ignored.
            RuntimeModifier lastModifier = null;
            // Walking back from the end makes the last usable modifier in the list win. Earlier
            // ones never apply, so ScriptableObject modifiers replace each other rather than
            // stack.
            for (int i = modifiers.Count - 1; i >= 0; i--)
            {
                if (modifiers[i].ShouldIgnoreModifier(previewConfig))
                {
                    continue;
                }

                lastModifier = modifiers[i];
                break;
            }

            // With an empty list, or every modifier ignored for this preview, the incoming value
            // stays unchanged.
            if (lastModifier != null)
            {
                currentValue = lastModifier.modifier.ApplyModifier(referenceValue, currentValue);
            }
        }
    }
}

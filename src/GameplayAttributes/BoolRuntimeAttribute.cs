/*
 * Runtime state of a boolean attribute that ties the descriptor's modifier list to the attribute's
 * value. Real modifiers are added while the current value is true and removed when it turns false.
 * A second set tracks modifiers added only for a preview whose preview value is true. The final
 * value comes from the most recent modifier that is not ignored, not from combining all modifiers.
 */
using System.Collections.Generic;

namespace GameplayAttributes
{
    public class BoolRuntimeAttribute : RuntimeAttribute<bool>
    {
        /// <summary>
        /// References returned by AddModifier for the modifiers added because the real value is
        /// true. They are kept so that the same references can be removed later.
        /// </summary>
        private readonly HashSet<ModifierReference> appliedModifiers = new HashSet<ModifierReference>();
        /// <summary>
        /// References for modifiers added under a PreviewConfig when the preview value is true but
        /// no real ones are applied. They are removed with that same preview config.
        /// </summary>
        private readonly HashSet<ModifierReference> appliedPreviewModifiers = new HashSet<ModifierReference>();

        private readonly BoolAttribute boolAttributeDescriptor;
        private readonly string debugSource;

        public BoolRuntimeAttribute(AttributesComponent attributesComponent, BoolAttribute attribute, bool baseValue) : base(attributesComponent, attribute, baseValue)
        {
            // The listener is registered in the constructor so that every later change of the
            // current value adds or removes the descriptor's modifiers.
            onCurrentValueChangedWithValue.AddListener(OnCurrentValueChanged);
            boolAttributeDescriptor = attribute;
            debugSource = boolAttributeDescriptor.name + " Attribute";
        }

        public override void OnEnable()
        {
            base.OnEnable();

            // Both sets are emptied before any modifiers are re-added, so references held from an
            // earlier enable are dropped rather than reused.
            appliedModifiers.Clear();
            appliedPreviewModifiers.Clear();

            if (currentValue)
            {
                if (appliedModifiers.Count == 0)
                {
                    foreach (var modifier in boolAttributeDescriptor.modifiers)
                    {
                        appliedModifiers.Add(attributesComponent.AddModifier(modifier.Modifier, false, debugSource));
                    }
                }
            }
        }

        void OnCurrentValueChanged(AttributeDescriptor attribute, bool previousValue, bool newValue, ChangeReason reason)
        {
            // On true, the count check keeps a repeated true notification from adding a second
            // copy of every modifier.
            if (newValue == true)
            {
                if (appliedModifiers.Count == 0)
                {
                    foreach (var modifier in boolAttributeDescriptor.modifiers)
                    {
                        appliedModifiers.Add(attributesComponent.AddModifier(modifier.Modifier, false, debugSource));
                    }
                }
            }
            else
            {
                // On false, every added modifier is removed and the set is cleared, so a later
                // true adds a fresh set.
                foreach (var appliedModifier in appliedModifiers)
                {
                    attributesComponent.RemoveModifier(appliedModifier);
                }
                appliedModifiers.Clear();
            }
        }

        protected override void OnPreviewModifierChanged(Modifier.Target target, PreviewConfig previewConfig)
        {   
            // Only changes to current-value previews matter, and a descriptor with no modifiers
            // has nothing to preview.
            if (target == Modifier.Target.CurrentValue && boolAttributeDescriptor.modifiers.Count > 0)
            {
                if (GetPreviewValue(previewConfig))
                {
                    bool previewModifierExists = HasPreviewModifiers();

                    // Preview-only modifiers are added when the real ones are absent and other
                    // preview modifiers exist, and only once per preview, as guarded by the inner
                    // count check.
                    if (appliedModifiers.Count == 0 && previewModifierExists)
                    {
                        if (appliedPreviewModifiers.Count == 0)
                        {
                            foreach (var modifier in boolAttributeDescriptor.modifiers)
                            {
                                appliedPreviewModifiers.Add(attributesComponent.AddModifier(modifier.Modifier, previewConfig, false, debugSource));
                            }
                        }
                    }
                    else
                    {
                        // When real modifiers are already applied, their deletedForPreview flag is
                        // reset so that they count again in a true preview.
                        foreach (var modifierID in appliedModifiers)
                        {
                            modifierID.RtModifier.deletedForPreview = false;
                        }

                        // With no preview modifiers left, the preview-only copies are removed
                        // under the same preview config used to add them.
                        if (!previewModifierExists)
                        {
                            foreach (var modifierID in appliedPreviewModifiers)
                            {
                                if (!attributesComponent.RemoveModifier(modifierID, previewConfig))
                                {
                                    UnityEngine.Debug.LogError($"Failed to removed modifier {boolAttributeDescriptor.name}");
                                }
                            }
                            appliedPreviewModifiers.Clear();

                        }
                    }
                }
                else
                {
                    // A false preview value removes any preview-only modifiers first, then removes
                    // the real modifiers for this preview config.
                    if (appliedPreviewModifiers.Count > 0)
                    {
                        foreach (var modifierID in appliedPreviewModifiers)
                        {
                            if (!attributesComponent.RemoveModifier(modifierID, previewConfig))
                            {
                                UnityEngine.Debug.LogError($"Failed to removed modifier {boolAttributeDescriptor.name}");
                            }
                        }
                        appliedPreviewModifiers.Clear();
                    }

                    // appliedModifiers is not cleared here, so the real modifiers stay tracked and
                    // a later true preview can reset their deletedForPreview flag.
                    if (appliedModifiers.Count > 0)
                    {
                        foreach (var modifierID in appliedModifiers)
                        {
                            if (!attributesComponent.RemoveModifier(modifierID, previewConfig))
                            {
                                UnityEngine.Debug.LogError($"Failed to removed modifier {boolAttributeDescriptor.name}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The list is scanned from the end, and the first modifier not ignored for this preview
        /// config decides the value. For example, with [set true, set false], neither ignored, the
        /// result is false. If the last one is ignored, the result is true.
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

    }

}

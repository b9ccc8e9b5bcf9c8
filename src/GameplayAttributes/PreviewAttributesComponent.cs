/*
 * Stands in for an AttributesComponent while a preview is shown. Reads and modifier calls are
 * forwarded to the original component along with the current PreviewConfig, so preview results
 * stay apart from the real values. Reflection attributes marked to read from the preview
 * GameObject take their value from this object instead. Modifiers added or recycled through it are
 * tracked so that ClearPreviewModifiers can remove them and report any preview modifiers the
 * original component still holds. SetOriginalAttributeComponent must be called before any
 * forwarding method, and SetPreviewConfig before AddModifier.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    public class PreviewAttributesComponent : MonoBehaviour, IAttributesComponent
    {
        /// <summary>
        /// References of modifiers added or recycled through this component, which are the ones
        /// removed and drawn later.
        /// </summary>
        readonly List<ModifierReference> previewModifiers = new List<ModifierReference>();

        /// <summary>
        /// The real component that every call forwards to. It is null until
        /// SetOriginalAttributeComponent is called.
        /// </summary>
        AttributesComponent attributesComponent;
        /// <summary>
        /// The config attached to forwarded calls. AddModifier refuses to run while it is null.
        /// </summary>
        PreviewConfig previewConfig;

        /// <summary>
        /// Returning itself means code that asks this object for its attributes reads preview
        /// values instead of the original ones.
        /// </summary>
        IAttributesComponent IAttributesProvider.AttributesComponent => this;

        public void SetOriginalAttributeComponent(AttributesComponent attributesComponent)
        {
            this.attributesComponent = attributesComponent;
        }

        public bool GetCurrentValue(BoolAttribute attribute)
        {
            // A reflection bool attribute marked to read from the preview GameObject bypasses the
            // modifier system and reads the component field directly.
            if (attribute is IReflectionAttribute<bool> reflectionAttribute && reflectionAttribute.ReadFromPreviewGameObject)
            {
                return reflectionAttribute.GetValue(this.gameObject);
            }
            return attributesComponent.GetCurrentValue(attribute, previewConfig);
        }

        /// <summary>
        /// Scriptable-object attributes have no reflection path and are always forwarded.
        /// </summary>
        public T GetCurrentValue<T>(SOAttribute<T> attribute) where T : ScriptableObject
        {
            return attributesComponent.GetCurrentValue(attribute, previewConfig);
        }

        public List<T> GetCurrentValue<T>(MultiSOAttribute<T> attribute) where T : ScriptableObject
        {
            return attributesComponent.GetCurrentValue(attribute, previewConfig);
        }

        /// <summary>
        /// Bitfield attributes follow the same reflection-first rule as bools.
        /// </summary>
        public T GetCurrentValue<T>(BitfieldAttribute<T> attribute) where T : Enum
        {
            if (attribute is IReflectionAttribute<T> reflectionAttribute && reflectionAttribute.ReadFromPreviewGameObject)
            {
                return reflectionAttribute.GetValue(this.gameObject);
            }
            return attributesComponent.GetCurrentValue(attribute, previewConfig);
        }


        /// <summary>
        /// Value attributes also read the reflected field first, when one is flagged. Otherwise the
        /// preview-computed value comes from the original component.
        /// </summary>
        public T GetCurrentValue<T> (ValueAttribute<T> attribute) where T : IEquatable<T>
        {
            if (attribute is IReflectionAttribute<T> reflectionAttribute && reflectionAttribute.ReadFromPreviewGameObject)
            {

                return reflectionAttribute.GetValue(this.gameObject);
                
            }
            return attributesComponent.GetCurrentValue(attribute, previewConfig);
        }


        /// <summary>
        /// The Try variants skip the reflection path and forward the default value to the original
        /// component.
        /// </summary>
        public bool TryGetCurrentValue(BoolAttribute attribute, bool defaultValue)
        {
            return attributesComponent.TryGetCurrentValue(attribute, defaultValue, previewConfig);
        }

        public T TryGetCurrentValue<T>(ValueAttribute<T> attribute, T defaultValue) where T : IEquatable<T>
        {
            return attributesComponent.TryGetCurrentValue(attribute, defaultValue, previewConfig);
        }



        public bool GetBaseValue(BoolAttribute attribute)
        {
            return attributesComponent.GetBaseValue(attribute, previewConfig);

        }

        public bool TryGetBaseValue(BoolAttribute attribute, bool defaultValue)
        {
            return attributesComponent.TryGetBaseValue(attribute, defaultValue, previewConfig);
        }

        public T GetBaseValue<T>(ValueAttribute<T> attribute) where T : IEquatable<T>
        {
            return attributesComponent.GetBaseValue(attribute, previewConfig);
        }

        public string GetCurrentValueAsString(AttributeDescriptor attribute)
        {
            return attributesComponent.GetCurrentValueAsString(attribute, previewConfig);
        }

        /// <summary>
        /// The modifier is added to the original component under the preview config and tracked
        /// here. Without a config, nothing is added and null is returned after logging an error.
        /// </summary>
        public ModifierReference AddModifier(Modifier modifier, bool storeInSaveData, string debugSource, ChangeReason changeReasonOverride)
        {
            if(previewConfig != null)
            {
                var modifierRef = attributesComponent.AddModifier(modifier, previewConfig, storeInSaveData, debugSource, changeReasonOverride);
                if(modifierRef != null)
                {
                    // A reference already in the list is logged and not added twice, so
                    // ClearPreviewModifiers removes it only once.
                    if(previewModifiers.Contains(modifierRef))
                    {
                        Debug.LogError($"{modifierRef} already exist in previewModifiers");
                    }
                    else
                    {
                        previewModifiers.Add(modifierRef);
                    }
                }
                return modifierRef;
            }
            else
            {
                Debug.LogError("You are trying to add a modifier without a preview config (" + this.gameObject.name + ")");
                return null;
            }
        }

        public ModifierReference RecycleModifier(ModifierReference modifierID, string debugSource = null)
        {
            // The original component recycles the modifier and returns a possibly different
            // reference, which replaces the one passed in before tracking.
            modifierID = attributesComponent.RecycleModifier(modifierID, null, debugSource);

            if(modifierID != null)
            {
                if (previewModifiers.Contains(modifierID))
                {
                    Debug.LogError($"{modifierID} already exist in previewModifiers");
                }
                else
                {
                    previewModifiers.Add(modifierID);
                }
            }
            return modifierID;

        }

        public bool RemoveModifier(ModifierReference modifierId, ChangeReason changeReasonOverride)
        {
            // Only references flagged as preview modifiers are dropped from tracking, but the
            // removal is forwarded in every case.
            if(modifierId.RtModifier.previewModifier)
            {
                previewModifiers.Remove(modifierId);
            }
            return attributesComponent.RemoveModifier(modifierId, previewConfig, changeReasonOverride);
        }

        /// <summary>
        /// Removes every tracked modifier from the original component. It then removes anything the
        /// original still reports as a preview modifier and logs the names as a leak, for example
        /// "(A,B)". Finally it empties the list.
        /// </summary>
        public void ClearPreviewModifiers()
        {
            foreach (var modifierId in previewModifiers)
            {
                if (!attributesComponent.RemoveModifier(modifierId))
                {
                    Debug.LogError($"Failed to remove preview modifier {modifierId.Modifier.attribute.name}");
                }
            }

            // A null result means no preview modifiers remain, and only a non-null result is
            // treated as a leak.
            var modifiersLeft = attributesComponent.GetPreviewModifiers();
            if (modifiersLeft != null)
            {
                string s = "(";
                bool first = true;
                foreach(var m in modifiersLeft)
                {
                    if (first) first = false;
                    else s+=",";
                    s += m.modifier.attribute.name;
                    // Each leaked modifier is removed while its name is collected, so the original
                    // ends with none left in that list.
                    attributesComponent.RemoveModifier(m.ModifierRef);
                }    
                s += ")";
                Debug.LogError($"{name} has leaked preview modifiers. {s}");
            }
            // Cleared after the loop rather than during it, because the list is being iterated
            // above.
            previewModifiers.Clear();
        }

        /// <summary>
        /// Later forwarded calls use this config, and AddModifier needs it to be non-null.
        /// </summary>
        public void SetPreviewConfig(PreviewConfig previewConfig)
        {
            this.previewConfig = previewConfig;
        }

        /// <summary>
        /// Draws one labelled line per tracked preview modifier, keyed by attribute name, showing
        /// the reference and the debug source.
        /// </summary>
        public void DrawDebugGUI()
        {
            if(previewModifiers.Count > 0)
            {


                GUILayout.Label("<b>Preview Modifiers</b>");
                EVROLIN.DebugGUI.Helpers.BeginIndent();
                foreach (var previewModifier in previewModifiers)
                {
                    var key = previewModifier.RtModifier.modifier.attribute.name;
                    var values = new List<string>();
                    values.Add(previewModifier.ToString());
                    values.Add(previewModifier.RtModifier.DebugSource);

                    EVROLIN.DebugGUI.Helpers.LabelField(key, values);
                }

                EVROLIN.DebugGUI.Helpers.EndIndent();
            }
        }

        /// <summary>
        /// Lookup is forwarded unchanged, with no preview config.
        /// </summary>
        public ModifierReference FindModifierReference(ModifierID modifierID)
        {
            return attributesComponent.FindModifierReference(modifierID);
        }
    }

}

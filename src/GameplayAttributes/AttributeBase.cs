using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace GameplayAttributes
{
    /// <summary>
    /// Class that holds a runtime version of an <see cref="AttributeDescriptor"/>.
    /// </summary>
    /// <typeparam name="T">The type of the <see cref="AttributeDescriptor"/> this <see cref="RuntimeAttribute"/> represents.</typeparam>
    public class RuntimeAttribute<T> : IRuntimeAttribute
    {
        /// <summary>
        /// The <see cref="AttributeDescriptor"/> this <see cref="RuntimeAttribute"/> represents.
        /// </summary>
        private readonly AttributeDescriptor attributeDescriptor;

        /// <summary>
        /// Gets the asset this runtime attribute belongs to.
        /// </summary>
        public override AttributeDescriptor AttributeDescriptor => attributeDescriptor;

        /// <summary>
        /// Reference to the <see cref="AttributesComponent"/> that owns this <see cref="RuntimeAttribute"/>.
        /// </summary>
        protected AttributesComponent attributesComponent;

        /// <summary>
        /// The base value the attribute will have when there are no active modifiers.
        /// </summary>
        protected T initialBaseValue;

        /// <summary>
        /// The current base value after computing all active base value modifiers.
        /// </summary>
        protected T currentBaseValue;

        /// <summary>
        /// The current value after computing all active base value modifiers and all active current value modifiers.
        /// </summary>
        protected T currentValue;

        /// <summary>
        /// Contains all the active modifiers that effect the base value of the attribute.
        /// </summary>
        protected List<RuntimeModifier> baseValueModifiers = new List<RuntimeModifier>();

        /// <summary>
        /// Contains all the active modifiers that effect the current value of the attribute.
        /// </summary>
        protected List<RuntimeModifier> currentValueModifiers = new List<RuntimeModifier>();

        /// <summary>
        /// Event that gets called whenever the base value of this runtime attribute changes (both old and new value are provided).
        /// </summary>
        protected readonly UnityEvent<AttributeDescriptor, T, T, ChangeReason> onBaseValueChangedWithValue = new UnityEvent<AttributeDescriptor, T, T, ChangeReason>();

        /// <summary>
        /// Event that gets called whenever the current value of this runtime attribute changes (both old and new value are provided).
        /// </summary>
        protected readonly UnityEvent<AttributeDescriptor, T, T, ChangeReason> onCurrentValueChangedWithValue = new UnityEvent<AttributeDescriptor, T, T, ChangeReason>();

        /// <summary>
        /// Constructor for a generic <see cref="RuntimeAttribute"/>.
        /// </summary>
        /// <param name="attributesComponent">Reference to the <see cref="AttributesComponent"/> that owns this <see cref="RuntimeAttribute"/>.</param>
        /// <param name="attribute">Source <see cref="AttributeDescriptor"/> used to create the runtime attribute.</param>
        /// <param name="baseValue">Base value assigned to the runtime attribute.</param>
        public RuntimeAttribute(AttributesComponent attributesComponent, AttributeDescriptor attribute, T baseValue)
        {
            this.attributesComponent = attributesComponent;
            this.attributeDescriptor = attribute;
            // With no modifiers yet, the initial, base and current values all start equal to
            // baseValue.
            ConfigureBaseValue(baseValue);
        }

        /// <summary>
        /// Adds a callback to the event that gets executed whenever the base value changes.
        /// </summary>
        public void AddBaseValueChangedListener(UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
        {
            // Listeners receive the descriptor, the old value, the new value and the reason, in
            // that order.
            onBaseValueChangedWithValue.AddListener(listener);
        }

        /// <summary>
        /// Adds a callback to the event that gets executed whenever the current value changes.
        /// </summary>
        public void AddCurrentValueChangedListener(UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
        {
            onCurrentValueChangedWithValue.AddListener(listener);
        }

        /// <summary>
        /// Removes a specific listener from being called when the base value is changed.
        /// </summary>
        public void RemoveBaseValueChangedListener(UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
        {
            onBaseValueChangedWithValue.RemoveListener(listener);
        }

        /// <summary>
        /// Removes a specific listener from being called when the current value is changed.
        /// </summary>
        public void RemoveCurrentValueChangedListener(UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
        {
            onCurrentValueChangedWithValue.RemoveListener(listener);
        }

        /// <summary>
        /// Finds a modifier reference of an already applied modifier
        /// </summary>
        public override ModifierReference FindModifierReference(ModifierID modifierID)
        {
            // Base-value modifiers are searched first and the first match wins. Null means no
            // modifier in either list carries this ID.
            foreach (RuntimeModifier rtModifier in baseValueModifiers)
            {
                if (rtModifier.ModifierRef.ModifierID == modifierID)
                {
                    return rtModifier.ModifierRef;
                }
            }
            
            foreach (RuntimeModifier rtModifier in currentValueModifiers)
            {
                if (rtModifier.ModifierRef.ModifierID == modifierID)
                {
                    return rtModifier.ModifierRef;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes each kept modifier under this attribute's UniqueID. forceSaveAllModifiers adds
        /// every non-preview modifier even when ShouldStoreInSaveData declines it. A preview
        /// modifier is still written if ShouldStoreInSaveData accepts it.
        /// </summary>
        public override void WriteToSaveData(AttributesSaveData saveData, bool forceSaveAllModifiers = false)
        {
            foreach (var rtModifier in baseValueModifiers)
            {
                // Preview modifiers don't need to be stored (since if they are not active anymore, they do not have an influence on the savedata directly)
                if ((forceSaveAllModifiers && !rtModifier.previewModifier) || rtModifier.ShouldStoreInSaveData())
                {
                    saveData.AddModifier(attributeDescriptor.UniqueID, rtModifier);
                }
            }

            foreach (var rtModifier in currentValueModifiers)
            {
                // Preview modifiers don't need to be stored (since if they are not active anymore, they do not have an influence on the savedata directly)
                if ((forceSaveAllModifiers && !rtModifier.previewModifier) || rtModifier.ShouldStoreInSaveData())
                {
                    saveData.AddModifier(attributeDescriptor.UniqueID, rtModifier);
                }
            }
        }

        /// <summary>
        /// Called when restoring a runtime attribute from savedata
        /// </summary>
        public override void InitializeFromSaveData(List<RuntimeModifier> modifiers)
        {
            // Restored modifiers are appended to any already present, so calling this twice adds
            // them twice. Each one is bound to this attribute before it is sorted by target.
            foreach (var rtModifier in modifiers)
            {
                rtModifier.RestoreFromSaveData(this);
                if (rtModifier.modifier.target == Modifier.Target.BaseValue)
                {
                    baseValueModifiers.Add(rtModifier);
                }
                else
                {
                    currentValueModifiers.Add(rtModifier);
                }
            }

            // The base value is computed first, without recomputing the current value inside. The
            // current value is then computed once from the new base. No listeners are notified for
            // a load.
            UpdateBaseValue(ChangeReason.LoadFromSaveData, false, false);
            UpdateCurrentValue(ChangeReason.LoadFromSaveData, false);
        }

        /// <summary>
        /// Sets the initial base value.
        /// </summary>
        public void ConfigureBaseValue(T baseValue)
        {
            // Resets all three values without re-applying active modifiers and without raising
            // events. They stay at baseValue until the next UpdateBaseValue or UpdateCurrentValue.
            this.initialBaseValue = baseValue;
            this.currentBaseValue = baseValue;
            this.currentValue = baseValue;
        }

        /// <summary>
        /// Gets the current value of the attribute.
        /// </summary>
        public T GetCurrentValue()
        {
            return currentValue;
        }

        /// <summary>
        /// Gets the current base value of the attribute.
        /// </summary>
        public T GetBaseValue()
        {
            return currentBaseValue;
        }

        /// <summary>
        /// Gets the preview value of the attribute. Preview value means it simulates adding a combination of modifiers to the attribute regardless of what value they do or their changeReason.
        /// The resulting value after adding all these modifiers is returned.
        /// </summary>
        /// <returns>The value that this <see cref="RuntimeAttribute"/> would have if the provided modifiers would be added to it.</returns>
        public T GetPreviewValue(PreviewConfig previewConfig)
        {
            // Get the value after computing all active base value modifiers
            T valueAfterBaseValueModifiers = ComputeValue(initialBaseValue, baseValueModifiers, previewConfig);

            // Compute all active current value modifiers and return them.
            return ComputeValue(valueAfterBaseValueModifiers, currentValueModifiers, previewConfig);
        }

        /// <summary>
        /// Provides a snapshot of what the base value would be given the provided preview config.
        /// </summary>
        /// <returns>The base value that this <see cref="RuntimeAttribute"/> would have if the provided modifiers would be added to it.</returns>
        public T GetPreviewBaseValue(PreviewConfig previewConfig)
        {
            // Get the value after computing all active base value modifiers
            T valueAfterBaseValueModifiers = ComputeValue(initialBaseValue, baseValueModifiers, previewConfig);

            // Computed from initialBaseValue on every call. The stored currentBaseValue is neither
            // read nor changed.
            return valueAfterBaseValueModifiers;
        }

        /// <summary>
        /// Gets the current value of the attribute in a generic form that can assign to different attributes, "casting" the value automatically into the target type.
        /// </summary>
        public override GenericValue GetCurrentGenericValue()
        {
            return GenericValue.Create(GetCurrentValue());
        }

        /// <summary>
        /// Gets the current base value of the attribute in a generic form that can assign to different attributes, "casting" the value automatically into the target type.
        /// </summary>
        public override GenericValue GetBaseGenericValue()
        {
            return GenericValue.Create(GetBaseValue());
        }

        /// <summary>
        /// Gets the current value of the attribute as a string.
        /// </summary>
        public override string GetCurrentValueAsString()
        {
            return GetCurrentValue().ToString();
        }

        /// <summary>
        /// Gets the current base value of the attribute as a string.
        /// </summary>
        public override string GetBaseValueAsString()
        {
            return GetBaseValue().ToString();
        }

        /// <summary>
        /// Gets the preview value as string. Keep in mind this does NOT add any modifiers, and works only by trying to simulate their result without...
        /// Always use this method to get values for description text (especially for battle abilities), so that the values match the...
        /// description, regardless of any other modifiers that are active and would otherwise give a false impression of the actual value your abilities will have.
        /// This function only exists on RuntimeAttribute, because we need to compute preview values without adding any actual modifiers.
        /// </summary>
        /// <returns>The string that this <see cref="RuntimeAttribute"/> would have if the provided modifiers would be added to it.</returns>
        public override string GetPreviewValueAsString(PreviewConfig previewConfig)
        {
            // Goes through the preview computation, so the stored base and current values are left
            // as they are.
            return GetPreviewValue(previewConfig).ToString();
        }

        /// <summary>
        /// Hook run after a preview modifier is added or removed, in place of recomputing the
        /// stored values. It does nothing here.
        /// </summary>
        protected virtual void OnPreviewModifierChanged(Modifier.Target target, PreviewConfig previewConfig)
        {
        }

        /// <summary>
        /// Adds a modifier and updates the values.
        /// </summary>
        public override ModifierReference AddModifier(RuntimeModifier runtimeModifier, ChangeReason changeReason, PreviewConfig previewConfig)
        {
            // Check if the modifier attribute and the runtime attribute matches
            if (runtimeModifier.modifier.attribute == attributeDescriptor)
            {
                // The used flag stops one RuntimeModifier instance from sitting in the lists
                // twice. A reused one also falls through to the incompatible-modifier error below,
                // and null is returned.
                if (runtimeModifier.used)
                {
                    Debug.LogError($"You are trying to use twice the same modifier ({runtimeModifier.modifier.attribute.name})");
                }
                else
                {
                    // In this class the flag is cleared only by the static RemoveModifier, when
                    // the entry actually leaves its list.
                    runtimeModifier.used = true;
                    
                    // Put the runtime modifier in different lists depending on if it's affecting the current value or base value.
                    if (runtimeModifier.modifier.target == Modifier.Target.BaseValue)
                    {
                        baseValueModifiers.Add(runtimeModifier);
                        // If modifier is a "preview modifier", we don't need to compute the value since it shall never be stored within the attribute!
                        if (!runtimeModifier.previewModifier)
                        {
                            // Default is reported to listeners as ModifierAdded; any other reason
                            // is passed through. UpdateBaseValue also recomputes the current
                            // value.
                            UpdateBaseValue(
                                changeReason == ChangeReason.Default ? ChangeReason.ModifierAdded : changeReason);
                        }
                        else
                        {
                            // Preview modifiers stay in the list, where GetPreviewModifiers and
                            // HasPreviewModifiers find them, but the stored values are not
                            // recomputed.
                            OnPreviewModifierChanged(runtimeModifier.modifier.target, previewConfig);
                        }
                        return runtimeModifier.ModifierRef;
                    }

                    currentValueModifiers.Add(runtimeModifier);
                    // If modifier is a "preview modifier", we don't need to compute the value since it shall never be stored within the attribute!
                    if (!runtimeModifier.previewModifier)
                    {
                        UpdateCurrentValue(changeReason == ChangeReason.Default ? ChangeReason.ModifierAdded : changeReason);
                    }
                    else
                    {
                        OnPreviewModifierChanged(runtimeModifier.modifier.target, previewConfig);
                    }
                    return runtimeModifier.ModifierRef;
                }
            }

            Debug.LogError($"Incompatible modifier. Modifier attribue doesn't match runtime attribute ({runtimeModifier.modifier.attribute.name}/{attributeDescriptor.name})");
            return null;
        }

        /// <summary>
        /// Removes all modifiers from the attribute.
        /// Will optionally raise the corresponding update events.
        /// </summary>
        /// <param name="clearBaseValueModifiers">Clear all base value modifiers.</param>
        /// <param name="clearCurrentValueModifiers">Clear all current value modifiers.</param>
        /// <param name="triggerEvent">Trigger the corresponding update events within the attribute.</param>
        public override void ClearModifiers(bool clearBaseValueModifiers = true, bool clearCurrentValueModifiers = true, bool triggerEvent = true)
        {
            // Base clearing runs first. UpdateBaseValue recomputes the current value while the
            // current-value modifiers are still in place, so the recompute below is what applies
            // their removal.
            if (clearBaseValueModifiers)
            {
                baseValueModifiers.Clear();
                UpdateBaseValue(ChangeReason.ModifierCleared, triggerEvent);
            }

            if (clearCurrentValueModifiers)
            {
                currentValueModifiers.Clear();
            }

            // When only base modifiers were cleared, this normally finds no change, because
            // UpdateBaseValue already recomputed the current value.
            if (clearBaseValueModifiers || clearCurrentValueModifiers)
            {
                UpdateCurrentValue(ChangeReason.ModifierCleared, triggerEvent);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when no preview modifier is present. Current-value
        /// modifiers are listed before base-value ones.
        /// </summary>
        public override List<RuntimeModifier> GetPreviewModifiers()
        {
            List<RuntimeModifier> previewModifiers = null;
            foreach (var runtimeModifier in currentValueModifiers)
            {
                if (runtimeModifier.previewModifier)
                {
                    if (previewModifiers == null)
                    {
                        previewModifiers = new List<RuntimeModifier>();
                    }

                    previewModifiers.Add(runtimeModifier);
                }
            }

            foreach (var runtimeModifier in baseValueModifiers)
            {
                if (runtimeModifier.previewModifier)
                {
                    if (previewModifiers == null)
                    {
                        previewModifiers = new List<RuntimeModifier>();
                    }
                    previewModifiers.Add(runtimeModifier);
                }
            }

            return previewModifiers;
        }

        /// <summary>
        /// Allocation-free counterpart of GetPreviewModifiers for a yes/no check.
        /// </summary>
        public override bool HasPreviewModifiers()
        {
            foreach (var runtimeModifier in currentValueModifiers)
            {
                if (runtimeModifier.previewModifier)
                {
                    return true;
                }
            }

            foreach (var runtimeModifier in baseValueModifiers)
            {
                if (runtimeModifier.previewModifier)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the list matching the modifier's target is searched. Returns false when nothing
        /// there matches, and also, after logging, when the modifier belongs to another attribute.
        /// </summary>
        public override bool RemoveModifier(ModifierReference modifierId, ChangeReason changeReasonOverride, PreviewConfig previewConfig)
        {
            if (modifierId.Modifier.attribute == attributeDescriptor)
            {
                // A non-null previewConfig makes this a simulated removal. Non-preview modifiers
                // are only flagged deletedForPreview and stay in place, and the stored values are
                // not recomputed.
                if (previewConfig != null)
                {
                    // Get preview value
                    if (modifierId.Modifier.target == Modifier.Target.BaseValue)
                    {
                        bool removeSuccessful = RemoveModifier(baseValueModifiers, modifierId, true) > 0;

                        if (removeSuccessful)
                        {
                            OnPreviewModifierChanged(modifierId.Modifier.target, previewConfig);
                            return true;
                        }
                    }
                    else
                    {
                        bool removeSuccessful = RemoveModifier(currentValueModifiers, modifierId, true) > 0;
                        if (removeSuccessful)
                        {
                            OnPreviewModifierChanged(modifierId.Modifier.target, previewConfig);
                            return true;
                        }
                    }
                }
                else
                {
                    if (modifierId.Modifier.target == Modifier.Target.BaseValue)
                    {
                        bool removeSuccessful = RemoveModifier(baseValueModifiers, modifierId) > 0;

                        if (removeSuccessful)
                        {
                            // Removing a preview modifier leaves the stored values as they were,
                            // so only the hook runs.
                            if (!modifierId.RtModifier.previewModifier)
                            {
                                // Default is reported to listeners as ModifierRemoved; any other
                                // reason is passed through.
                                UpdateBaseValue(changeReasonOverride == ChangeReason.Default ? ChangeReason.ModifierRemoved : changeReasonOverride);
                            }
                            else
                            {
                                OnPreviewModifierChanged(modifierId.Modifier.target, previewConfig);
                            }
                            return true;
                        }
                    }
                    else
                    {
                        bool removeSuccessful = RemoveModifier(currentValueModifiers, modifierId) > 0;
                        if (removeSuccessful)
                        {
                            if (!modifierId.RtModifier.previewModifier)
                            {
                                UpdateCurrentValue(changeReasonOverride == ChangeReason.Default ? ChangeReason.ModifierRemoved : changeReasonOverride);
                            }
                            else
                            {
                                OnPreviewModifierChanged(modifierId.Modifier.target, previewConfig);
                            }
                            return true;
                        }
                    }
                }
            }
            else
            {
                Debug.LogError($"Incompatible modifier. Modifier attribue doesn't match runtime attribute ({modifierId.Modifier.attribute.name}/{attributeDescriptor.name})");
            }
            return false;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited. Every entry
        /// whose ModifierRef equals modifierId is counted, whether removed or only flagged; two
        /// matching entries give 2.
        /// </summary>
        internal static int RemoveModifier(List<RuntimeModifier> modifiers, ModifierReference modifierId, bool removeForPreview = false)
        {
            int removedCount = 0;
            for (int i = modifiers.Count - 1; i >= 0; i--)
            {
                var rtModifier = modifiers[i];
                if (rtModifier.ModifierRef == modifierId)
                {
                    // For a preview removal, only preview modifiers really leave the list. Others
                    // are flagged deletedForPreview and kept.
                    if (!removeForPreview || rtModifier.previewModifier)
                    {
                        modifiers.RemoveAt(i);
                        // Lets the same instance be added again through AddModifier.
                        rtModifier.used = false;
                    }
                    else
                    {
                        rtModifier.deletedForPreview = true;
                    }
                    removedCount++;
                }
            }

            return removedCount;
        }



        #region PROTECTED

        /// <summary>
        /// Applies all active modifiers to the provided base value to compute a new value.
        /// </summary>
        /// <param name="baseValue">Base value to use for the computation.</param>
        /// <param name="modifiers">List of modifiers to be applied to the value.</param>
        protected virtual T ComputeValue(T baseValue, List<RuntimeModifier> modifiers, PreviewConfig previewConfig = null)
        {
            // Need to create the GenericValue only as local variable, since it will be converted back to T at the end of this function.
            GenericValue currentValue = GenericValue.Create(baseValue);
            // Round-trips through GenericValue, so modifiers work on one representation and the
            // result is converted back to T.
            ComputeGenericValue(ref currentValue, modifiers, previewConfig);
            
            return currentValue.GetValue<T>();
        }

        /// <summary>
        /// Applies all active modifiers to the provided base value to compute a new value.
        /// </summary>
        /// <param name="currentValue">Base value to use for the computation where all the operations are applied. Expected to contain the attribute's baseValue.</param>
        /// <param name="modifiers">List of modifiers to be applied to the value.</param>
        /// <param name="previewConfig">Optional: Provide a preview Config to simulate what the base value and current value would be with/without certain modifiers.</param>

        protected virtual void ComputeGenericValue(ref GenericValue currentValue, List<RuntimeModifier> modifiers, PreviewConfig previewConfig)
        {
            // We need a temporary copy for the modifiers since the computation is done on the actual "currentValue" parameter
            GenericValue referenceValue = currentValue;
            // Iterate active modifiers and apply the values one by one.
            foreach (var runtimeModifier in modifiers)
            {
                // Skip modifiers that should ignored.
                if (runtimeModifier.ShouldIgnoreModifier(previewConfig) == false)
                {
                    // Each modifier receives the untouched starting value as reference plus the
                    // running result. List order is therefore application order, but the reference
                    // never includes earlier modifiers.
                    currentValue = runtimeModifier.modifier.ApplyModifier(referenceValue, currentValue);
                }
            }
        }

        /// <summary>
        /// Updates the base value by re-running the computation.
        /// </summary>
        /// <param name="reason">The change reason to send as output for the update event.</param>
        /// <param name="triggerEvent">Only invoke the update events if the value has actually changed. Useful for chained calculations that shouldn't notify observers unnecessarily.</param>
        protected bool UpdateBaseValue(ChangeReason reason, bool triggerEvent = true, bool computeCurrentValueIfNeeded = true)
        {
            var oldValue = currentBaseValue;
            // Captured before any recomputation, so the current-value event reports the value from
            // before this call.
            var tmpCurrentValue = currentValue;
            
            // Compute the new base value.
            currentBaseValue = ComputeValue(initialBaseValue, baseValueModifiers);

            // No change to the base value resulting from the active modifiers.
            if (oldValue.Equals(currentBaseValue))
            {
                // When the base is unchanged, the current value is not recomputed and no event
                // fires, even when computeCurrentValueIfNeeded is set.
                return false;
            }

            // With computeCurrentValueIfNeeded false, currentValue stays stale until the caller
            // runs UpdateCurrentValue, as InitializeFromSaveData and UpdateLifeSpan do.
            bool updateCurrentValue = false;
            
            // Re-compute the current value if needed (changes to the base value affects the calculation of the current value)
            if (computeCurrentValueIfNeeded)
            {
                // Events are held back here so that the base event is raised before the
                // current-value one.
                updateCurrentValue = UpdateCurrentValue(reason, triggerEvent: false);
            }

            if (triggerEvent)
            {
                // Base value changed without current value changing, so we'll raise the event for the base value changing.
                onBaseValueChanged.Invoke(attributeDescriptor);
                onBaseValueChangedWithValue.Invoke(attributeDescriptor, oldValue, currentBaseValue, reason);

                // In case of base value and current value changes
                if (updateCurrentValue)
                {
                    onCurrentValueChanged.Invoke(attributeDescriptor);
                    onCurrentValueChangedWithValue.Invoke(attributeDescriptor, tmpCurrentValue, currentValue, reason);
                }
            }
            
            // True whenever the base value changed, whether or not events were raised or the
            // current value moved.
            return true;
        }

        /// <summary>
        /// Updates the current value.
        /// </summary>
        /// <param name="reason">The change reason to send as output for the update event.</param>
        /// <param name="triggerEvent">Only invoke the update events if the value has actually changed. Useful for chained calculations that shouldn't notify observers unnecessarily.</param>
        protected bool UpdateCurrentValue(ChangeReason reason, bool triggerEvent = true)
        {
            var oldValue = currentValue;
            // Built on currentBaseValue, so the base value must already be up to date.
            currentValue = ComputeValue(currentBaseValue, currentValueModifiers);

            if (oldValue.Equals(currentValue))
            {
                // No change means no event and a false result, even when triggerEvent is set.
                return false;
            }

            if (triggerEvent)
            {
                onCurrentValueChanged.Invoke(attributeDescriptor);
                onCurrentValueChangedWithValue.Invoke(attributeDescriptor, oldValue, currentValue, reason);
            }

            return true;
        }

        /// <summary>
        /// Decreases or removes modifiers for a given modifiers list.
        /// </summary>
        /// <param name="modifiers">List of modifiers to update</param>
        /// <param name="lifeSpanUpdate">Whether to update turn or battle duration modifiers.</param>
        /// <param name="skipLifeSpanUpdate">Used to determine whether modifier turn duration should be updated or not.</param>
        /// <param name="previousPhase">Needed to determine if modifiers should be removed at the end of battle phase (works regardless of <see cref="lifeSpanUpdate"/>.</param>
        /// <param name="newPhase">Needed to determine if modifiers should be removed at the end of battle phase (works regardless of <see cref="lifeSpanUpdate"/>.</param>
        /// <returns>Returns true only if a modifier has a delay equal to 0, returns false in other's cases (modifier removed or delay still greater than 0)</returns>
        private bool UpdateLifeSpan(List<RuntimeModifier> modifiers, LifeSpan lifeSpanUpdate, bool skipLifeSpanUpdate, Battle.TurnPhase previousPhase = Battle.TurnPhase.Invalid, Battle.TurnPhase newPhase = Battle.TurnPhase.Invalid)
        {
            // Simulate delays on modifiers
            bool delayHasReachZero = false;

            // List of modifiers that will be removed from the attribute.
            List<ModifierReference> modifiersToRemove = new List<ModifierReference>();

            // Permanent modifiers are never ticked or removed. For the rest, delay counts down
            // before lifespan, and the tick that brings delay to 0 does not shorten the lifespan.
            foreach (var rtModifier in modifiers)
            {
                // We don't need to handle permanent modifiers.
                if (rtModifier.modifier.lifeSpanType != LifeSpan.Permanent)
                {
                    // Turn modifiers tick only on the phase equal to their referenceBattlePhase:
                    // on entering it for StartOfBattlePhase hooks, on leaving it for
                    // EndOfBattlePhase hooks. The hook type is a single value, so at most one of
                    // the two blocks below runs per modifier.
                    if (lifeSpanUpdate == LifeSpan.Turn)
                    {
                        // Decrease lifespan for turn duration modifiers.
                        if (rtModifier.modifier.lifeSpanType == LifeSpan.Turn && attributeDescriptor.battlePhaseHookType == AttributeDescriptor.BattlePhaseHookType.StartOfBattlePhase && newPhase == rtModifier.referenceBattlePhase)
                        {
                            // Example: delay 1, lifeSpan 2. The first tick sets delay to 0 and
                            // reports true, the second sets lifeSpan to 1, and the third sets it
                            // to 0 and the modifier is removed. skipLifeSpanUpdate freezes
                            // lifespan while delays still count down.
                            if (rtModifier.delay == 0)
                            {
                                if (!skipLifeSpanUpdate)
                                {
                                    rtModifier.lifeSpan--;
                                }
                            }
                            else
                            {
                                rtModifier.delay--;
                                if (rtModifier.delay == 0)
                                {
                                    delayHasReachZero = true;
                                }
                            }
                        }

                        // Decrease lifespan for turn duration modifiers.
                        if (rtModifier.modifier.lifeSpanType == LifeSpan.Turn && attributeDescriptor.battlePhaseHookType == AttributeDescriptor.BattlePhaseHookType.EndOfBattlePhase && previousPhase == rtModifier.referenceBattlePhase)
                        {
                            if (rtModifier.delay == 0)
                            {
                                if (!skipLifeSpanUpdate)
                                {
                                    rtModifier.lifeSpan--;
                                }
                            }
                            else
                            {
                                rtModifier.delay--;
                                if (rtModifier.delay == 0)
                                {
                                    delayHasReachZero = true;
                                }
                            }
                        }
                    }

                    if (lifeSpanUpdate == LifeSpan.NumberOfBattles)
                    {
                        // Decrease lifespan for battle duration modifiers.
                        if (rtModifier.modifier.lifeSpanType == LifeSpan.NumberOfBattles)
                        {
                            if (rtModifier.delay == 0)
                            {
                                if (!skipLifeSpanUpdate)
                                {
                                    rtModifier.lifeSpan--;
                                }
                            }
                            else
                            {
                                rtModifier.delay--;
                                if (rtModifier.delay == 0)
                                {
                                    delayHasReachZero = true;
                                }
                            }
                        }

                        // Revert remaining lifespan to 0 for any turn duration modifiers.
                        // To be consistent, with the fact that battle duration modifiers get removed when battle ends.
                        if (rtModifier.modifier.lifeSpanType == LifeSpan.Turn)
                        {
                            // Zeroing here means every non-preview turn modifier is removed
                            // whenever a battle-count update runs.
                            rtModifier.lifeSpan = 0;
                        }
                    }

                    // Checked for every non-permanent modifier, ticked or not, so one whose
                    // lifeSpan is already 0 or below goes on the first call. Expired preview
                    // modifiers are never removed here.
                    if (rtModifier.lifeSpan <= 0 && rtModifier.previewModifier == false)
                    {
                        modifiersToRemove.Add(rtModifier.ModifierRef);
                    }
                }
            }

            // Remove all elements
            if (modifiersToRemove.Count > 0)
            {
                // Removed after the loop because the foreach cannot change the list it walks.
                // Matching is by ModifierRef, so every entry sharing a removed reference goes.
                modifiers.RemoveAll((item) => modifiersToRemove.Contains(item.ModifierRef));
                // True when anything was removed or a delay reached 0; otherwise false.
                return true;
            }
            return delayHasReachZero;
        }

        /// <summary>
        /// Updates the life span of modifiers and updates both the base value and the current value.
        /// </summary>
        public override void UpdateLifeSpan(LifeSpan lifespan, Battle.TurnPhase previousPhase = Battle.TurnPhase.Invalid, Battle.TurnPhase newPhase = Battle.TurnPhase.Invalid)
        {
            // Save current values, to generate events only when it is actually different
            var oldBaseValue = currentBaseValue;
            // Both values are captured first, so the events at the end report the values from
            // before this update.
            var oldValue = currentValue;

            // Lifespan kinds other than Turn and NumberOfBattles are reported as Invalid.
            var changeReason = ChangeReason.Invalid;
            if (lifespan == LifeSpan.Turn)
            {
                changeReason = ChangeReason.NewTurn;
            }
            else if (lifespan == LifeSpan.NumberOfBattles)
            {
                changeReason = ChangeReason.NewBattle;
            }


            // Call update life span and recompute base value
            bool baseModifiersUpdated = UpdateLifeSpan(baseValueModifiers, lifespan, false, previousPhase, newPhase);

            // Check if any current modifier (skipLifeSpanUpdate) will be active this new turn.
            bool skipCurrentValueLifeSpanUpdate = attributeDescriptor.skipCurrentValueLifeSpanUpdate != null && attributesComponent.GetCurrentValue(attributeDescriptor.skipCurrentValueLifeSpanUpdate);

            // Base-value modifiers always tick fully. Current-value lifespans freeze while the
            // boolean attribute named by skipCurrentValueLifeSpanUpdate is set, though their
            // delays still count down. The current-value tick must stay left of ||: with
            // baseModifiersUpdated first, a true value would short-circuit and skip it.
            bool updated = UpdateLifeSpan(currentValueModifiers, lifespan, skipCurrentValueLifeSpanUpdate, previousPhase, newPhase) || baseModifiersUpdated;

            // The && runs UpdateBaseValue only when the base list changed. It neither recomputes
            // the current value nor raises events, so both are done once below.
            var baseUpdated = baseModifiersUpdated && UpdateBaseValue(changeReason, false, false);
            var currentValueUpdated = false;

            // In case of base value and current value changes
            if (updated || baseUpdated)
            {
                // Runs whenever either list changed, even if the base value itself did not move.
                currentValueUpdated = UpdateCurrentValue(changeReason, false);
            }

            // Base value changed without current value changing, so we'll raise the event for the base value changing.
            if (baseUpdated)
            {
                // The base event comes before the current-value event, matching UpdateBaseValue.
                onBaseValueChanged.Invoke(attributeDescriptor);
                onBaseValueChangedWithValue.Invoke(attributeDescriptor, oldBaseValue, currentBaseValue, changeReason);
            }

            if (currentValueUpdated)
            {
                onCurrentValueChanged.Invoke(attributeDescriptor);
                onCurrentValueChangedWithValue.Invoke(attributeDescriptor, oldValue, currentValue, changeReason);
            }
        }

        /// <summary>
        /// Used only by the debug display; the AsString getters call ToString directly.
        /// </summary>
        protected virtual string ConvertValueToString(T currentValue)
        {
            return currentValue.ToString();
        }

        /// <summary>
        /// Returns the toggle state, that is, whether the modifier lists were drawn. The counts
        /// leave out preview modifiers unless showPreviewModifiers is set.
        /// </summary>
        public override bool DebugDrawGUI(bool expanded, bool showPreviewModifiers)
        {
            int currentValueModifiersCount = currentValueModifiers.Count(modifier => showPreviewModifiers || !modifier.previewModifier);
            int baseValueModifiersCount = baseValueModifiers.Count(modifier => showPreviewModifiers || !modifier.previewModifier);
            // Shows current/base/initial, each underlined when it differs from the next. For
            // example, initial 10, base 12 and current 15 give "Name: <u>15</u>/<u>12</u>/10".
            // With no modifiers, only the plain value shows.
            string valueText =
                $"{attributeDescriptor.name}: {FormattedValue(currentValue, currentBaseValue)}";
            if (!currentValue.Equals(initialBaseValue))
            {
                valueText = valueText + $"/{FormattedValue(currentBaseValue, initialBaseValue)}";
            }

            if (!currentBaseValue.Equals(initialBaseValue))
            {
                valueText += $"/{initialBaseValue}";
            }

            // No label is shown for zero modifiers; otherwise the text reads "1 modifier" or, for
            // example, "3 modifiers".
            string labelText = baseValueModifiersCount + currentValueModifiersCount == 0 ? null :
                $"{baseValueModifiersCount + currentValueModifiersCount} modifier";
            if (baseValueModifiersCount + currentValueModifiersCount > 1)
            {
                labelText += "s";
            }

            // Every Begin call must be paired with its End on each path, or GUILayout reports a
            // layout mismatch.
            GUILayout.BeginHorizontal();
            bool currentExpanded = GUILayout.Toggle(expanded, valueText);

            if (labelText != null)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Space(18);
                GUILayout.Label(labelText);
            }

            GUILayout.EndHorizontal();

            if (currentExpanded)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(12);
                GUILayout.BeginVertical();

                if (baseValueModifiersCount > 0)
                {
                    GUILayout.Label("<b>Base Value Modifiers:</b>");
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(12);
                    GUILayout.BeginVertical();
                    foreach (var modifier in baseValueModifiers)
                    {
                        if (showPreviewModifiers || !modifier.previewModifier)
                        {
                            modifier.DebugDrawGUI();
                        }
                    }

                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }

                if (currentValueModifiersCount > 0)
                {
                    GUILayout.Label("<b>Current Value Modifiers:</b>");
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(12);
                    GUILayout.BeginVertical();
                    foreach (var modifier in currentValueModifiers)
                    {
                        if (showPreviewModifiers || !modifier.previewModifier)
                        {
                            modifier.DebugDrawGUI();
                        }
                    }

                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }


                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                return true;
            }

            return false;

            string FormattedValue(T previewValue, T baseValue)
            {
                return !previewValue.Equals(baseValue) ? $"<u>{ConvertValueToString(previewValue)}</u>" : $"{ConvertValueToString(previewValue)}";
            }
        }

        #endregion
    }
}

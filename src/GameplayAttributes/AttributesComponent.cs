/*
 * Holds a game object's gameplay attributes. On Awake it builds one runtime attribute per
 * configured descriptor, from its own list and from every AdditionalAttributesComponent on the
 * same object, and keeps each one in both a lookup dictionary and an ordered list. Value getters,
 * modifier add, remove and recycle, and listener registration all resolve the attribute through
 * TryGetRuntimeAttribute, which can create it on demand. Save data passed to
 * InitializeFromSaveData is applied on the next OnEnable and dropped on OnDisable, so it must
 * arrive before the component is enabled. Once Start has run, BattleManager phase changes and
 * battle stops advance modifier lifespans on every attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Battle;
using EVROLIN.DebugGUI;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace GameplayAttributes
{
	public class AttributesComponent : MonoBehaviour, IAttributesComponent, IReadOnlyAttributesComponent, IAttributesProvider, IDrawDebugGUI
	{
		/// <summary>
		/// The dictionary serves lookups by descriptor and the list keeps creation order for
		/// iteration (saving, lifespans, debug drawing); CreateRuntimeAttribute is the one place
		/// that fills both, so they stay in step.
		/// </summary>
		readonly Dictionary<AttributeDescriptor, IRuntimeAttribute> runtimeAttributes = new Dictionary<AttributeDescriptor, IRuntimeAttribute>();
		readonly List<IRuntimeAttribute>                            runtimeAttributesList = new List<IRuntimeAttribute>();

		/// <summary>
		/// Component-wide events, re-raised from each runtime attribute's own change events as
		/// wired in CreateRuntimeAttribute, so one listener hears changes on any attribute.
		/// </summary>
		readonly UnityEvent<AttributeDescriptor> onAttributeCurrentValueChange = new UnityEvent<AttributeDescriptor>();
		readonly UnityEvent<AttributeDescriptor> onAttributeBaseValueChange    = new UnityEvent<AttributeDescriptor>();

		IAttributesComponent IAttributesProvider.AttributesComponent
		{
			get { return this; }
		}

		/// <summary>
		/// Yields this component's own configs first, then each additional component's in
		/// GetComponents order. Before Awake fills additionalAttributesComponents, only the own
		/// list is yielded. The same descriptor may appear more than once; the first occurrence
		/// wins both here and in GetConfigValue.
		/// </summary>
		private IEnumerable<AttributeConfig> AttributeConfigs
		{
			get
			{
				foreach (var attributeConfig in Attributes)
				{
					yield return attributeConfig;
				}

				if (additionalAttributesComponents != null)
				{
					foreach (var additionalAttributesComponent in additionalAttributesComponents)
					{
						foreach (var attributeConfig in additionalAttributesComponent.Attributes)
						{
							yield return attributeConfig;
						}
					}
				}
			}
		}

		[SerializeField] List<AttributeConfig> attributes;
		public List<AttributeConfig> Attributes
		{
			get { return attributes; }
		}
		/// <summary>
		/// Null when TryGetManager finds no BattleManager; every use below checks for that.
		/// </summary>
		BattleManager                battleManager;
		/// <summary>
		/// Pending save data, kept between InitializeFromSaveData and the next OnEnable.
		/// </summary>
		AttributesSaveData           initializationData;
		AdditionalAttributesComponent[] additionalAttributesComponents;

		void Awake()
		{
			battleManager = GameManagers.TryGetManager<BattleManager>();

			// Must run before AttributeConfigs is enumerated; otherwise the additional components'
			// attributes would not be created.
			additionalAttributesComponents = GetComponents<AdditionalAttributesComponent>();

			foreach (var attributeConfig in AttributeConfigs)
			{
				CreateRuntimeAttribute(attributeConfig.attribute, attributeConfig.baseValue.GetGenericValue());
			}
		}

		/// <summary>
		/// Reads the authored base value from the configs, not the runtime attribute, so modifiers
		/// never affect the result; returns default(T) when no config names the descriptor.
		/// </summary>
		public T GetConfigValue<T>(AttributeDescriptor attribute)
		{
			foreach (var attributeConfig in AttributeConfigs)
			{
				if (attributeConfig.attribute == attribute)
				{
					var genericValue = attributeConfig.baseValue.GetGenericValue();
					return genericValue.GetValue<T>();
				}
			}
			return default;
		}

		void OnEnable()
		{
			// Modifiers are cleared before save data is applied below, so a reused object starts
			// clean and the restored modifiers are not wiped out afterwards.
			foreach (var runtimeAttribute in runtimeAttributesList)
			{
				// Clear modifiers for recycled characters
				runtimeAttribute.ClearModifiers(true, true, false);
			}

			foreach (var runtimeAttribute in runtimeAttributesList)
			{
				runtimeAttribute.OnEnable();
			}

			// Saved entries are matched to descriptors through SaveManager by key; an unknown key
			// or an attribute that cannot be resolved is logged and skipped, and the remaining
			// entries still load.
			if (initializationData != null)
			{
				foreach (var serializedAttributePair in initializationData.modifiers)
				{
					var attrDescriptor = SaveManager.Instance.FindAttributeDescriptor(serializedAttributePair.Key);
					if (attrDescriptor)
					{
						if (TryGetRuntimeAttribute(attrDescriptor, out IRuntimeAttribute runtimeAttribute))
						{
							runtimeAttribute.InitializeFromSaveData(serializedAttributePair.Value);
						}
						else
						{
							Debug.LogError($"Can't load attribute {attrDescriptor} from SaveData");
						}
					}
					else
					{
						Debug.LogError($"Uknown Serialized attribute {serializedAttributePair.Key}");
					}
				}
			}
		}
		void OnDisable()
		{
			// Dropping the data here keeps a later re-enable from applying the same saved
			// modifiers a second time.
			initializationData = null;
		}

		public void WriteToSaveData(AttributesSaveData saveData, bool forceSaveAllModifiers = false)
		{
			// The target is cleared first, so it ends up holding only what the attributes write,
			// in list order.
			saveData.Clear();

			foreach (var attrKeyPair in runtimeAttributesList)
			{
				attrKeyPair.WriteToSaveData(saveData, forceSaveAllModifiers);
			}
		}

		public void InitializeFromSaveData(AttributesSaveData saveData)
		{
			// Only stores the reference; nothing is applied until OnEnable, so this must be called
			// while the component is disabled or before it is first enabled.
			initializationData = saveData;
		}

		void Start()
		{
			if (battleManager != null)
			{
				battleManager.onChangeBattlePhase.AddListener(OnBattlePhaseChanged);
				battleManager.onBattleStop.AddListener(UpdateBattleLifeSpan);
			}
		}

		/// <summary>
		/// Searches attributes in creation order and returns the first non-null match, or null if
		/// no attribute knows the ID.
		/// </summary>
		public ModifierReference FindModifierReference(ModifierID modifierID)
		{
			foreach (var attrKeyPair in runtimeAttributesList)
			{
				var reference = attrKeyPair.FindModifierReference(modifierID);
				if (reference != null)
				{
					return reference;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns null rather than an empty list when no attribute has preview modifiers, so
		/// callers must check for null; the list is created lazily, sized from the first non-empty
		/// batch.
		/// </summary>
		public List<RuntimeModifier> GetPreviewModifiers()
		{
			List<RuntimeModifier> result = null;
			
			foreach (var rtAttribute in runtimeAttributesList)
			{
				var modifiers = rtAttribute.GetPreviewModifiers();
				if(modifiers ==  null || modifiers.Count == 0)
					continue;
				
				result ??= new List<RuntimeModifier>(modifiers.Count);
				result.AddRange(modifiers);
			}

			return result;
		}

		/// <summary>
		/// Resolution order: reflection descriptors are refused with an error, then an existing
		/// entry is used, then an autoCreate descriptor is built with its default value, else it is
		/// reported as not found. The cast to T throws InvalidCastException if the stored attribute
		/// is not of the requested runtime type.
		/// </summary>
		bool TryGetRuntimeAttribute<T>(AttributeDescriptor attribute, out T runtimeAttribute) where T : IRuntimeAttribute
		{
			if (attribute.ReflectionAttribute)
			{
				Debug.LogError($"Reflection Attribute not supported in that context ({attribute.name})");
				runtimeAttribute = default;
			}
			else if (runtimeAttributes.TryGetValue(attribute, out IRuntimeAttribute result))
			{
				runtimeAttribute = (T)result;
			}
			else if (attribute.autoCreate)
			{
				runtimeAttribute = (T)CreateRuntimeAttribute(attribute, attribute.GetDefaultValue());
				Debug.Log($"Gameplay Attribute '{attribute.name}' has been created on demand with default value {attribute.GetDefaultValue()}");
			}
			else
			{
				runtimeAttribute = default;
			}

			// The caller's success test is simply a non-null result, whichever branch produced it.
			return runtimeAttribute != null;
		}

		/// <summary>
		/// Registers the new attribute in both collections and relays its change events, then also
		/// creates the descriptor's skipCurrentValueLifeSpanUpdate companion with the companion's
		/// default value. A descriptor that is already present is logged and yields null. So a
		/// companion that also appears later in the configs is reported as a duplicate, and its
		/// configured base value is not used.
		/// </summary>
		IRuntimeAttribute CreateRuntimeAttribute(AttributeDescriptor attribute, GenericValue baseValue)
		{
			if (!runtimeAttributes.ContainsKey(attribute))
			{
				var runtimeAttribute = attribute.CreateRuntimeAttribute(this, baseValue);
				// The lambdas forward the descriptor handed over by the attribute to the
				// component-wide events.
				runtimeAttribute.AddCurrentValueChangedListener(attr => onAttributeCurrentValueChange.Invoke(attr));
				runtimeAttribute.AddBaseValueChangedListener(attr => onAttributeBaseValueChange.Invoke(attr));
				runtimeAttributes[attribute] = runtimeAttribute;
				runtimeAttributesList.Add(runtimeAttribute);

				if (attribute.skipCurrentValueLifeSpanUpdate != null)
				{
					if (attribute.ValidateSkipCurrentValueLifeSpanUpdateAttribute())
					{
						CreateRuntimeAttribute(attribute.skipCurrentValueLifeSpanUpdate, attribute.skipCurrentValueLifeSpanUpdate.GetDefaultValue());
					}
					else
					{
						Debug.LogError($"{attribute.skipCurrentValueLifeSpanUpdate} can't be use as a lifeSpan attribute for {attribute}");
					}
				}

				return runtimeAttribute;
			}
			else
			{
				Debug.LogError($"Can't create runtime attribute for {attribute} because it's already present in the attribute component");
				return null;
			}
		}

		public T GetCurrentValue<T>(SOAttribute<T> attribute)
			where T : ScriptableObject
		{
			return GetCurrentValue<T>(attribute, null);
		}

		/// <summary>
		/// With a previewConfig the preview value is returned, otherwise the live current value; a
		/// missing attribute is logged and yields null.
		/// </summary>
		public T GetCurrentValue<T>(SOAttribute<T> attribute, PreviewConfig previewConfig)
			where T : ScriptableObject
		{
			if (TryGetRuntimeAttribute(attribute, out SORuntimeAttribute<T> runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewValue(previewConfig);
				}
				return runtimeAttribute.GetCurrentValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return null;
			}
		}

		public List<T> GetCurrentValue<T>(MultiSOAttribute<T> attribute)
			where T : ScriptableObject
		{
			return GetCurrentValue<T>(attribute, null);
		}
		
		public List<T> GetCurrentValue<T>(MultiSOAttribute<T> attribute, PreviewConfig previewConfig)
			where T : ScriptableObject
		{
			if (TryGetRuntimeAttribute(attribute, out MultiSORuntimeAttribute<T> runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewValue(previewConfig);
				}
				return runtimeAttribute.GetCurrentValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return null;
			}
		}

		public T GetCurrentValue<T>(BitfieldAttribute<T> attribute) where T : Enum
		{
			return GetCurrentValue<T>(attribute, null);
		}
		
		public T GetCurrentValue<T>(BitfieldAttribute<T> attribute, PreviewConfig previewConfig) where T : Enum
		{
			// Reflection attributes are read straight from the game object, bypassing the runtime
			// store and ignoring previewConfig. This branch is needed because
			// TryGetRuntimeAttribute refuses reflection descriptors.
			if (attribute.ReflectionAttribute)
			{
				return ((IReflectionAttribute<T>)attribute).GetValue(gameObject);
			}
			else
			{
				if (TryGetRuntimeAttribute(attribute, out RuntimeAttribute<T> runtimeAttribute))
				{
					if (previewConfig != null)
					{
						return runtimeAttribute.GetPreviewValue(previewConfig);
					}
					return runtimeAttribute.GetCurrentValue();
				}
				else
				{
					Debug.LogError($"Attribute not found {attribute.name}");
					return default;
				}
			}
		}

		public bool GetCurrentValue(BoolAttribute attribute)
		{
			return GetCurrentValue(attribute, null);
		}

		public bool GetCurrentValue(BoolAttribute attribute, PreviewConfig previewConfig)
		{
			if (attribute.ReflectionAttribute)
			{
				return ((IReflectionAttribute<bool>)attribute).GetValue(gameObject);
			}
			else
			{
				if (TryGetRuntimeAttribute(attribute, out BoolRuntimeAttribute runtimeAttribute))
				{
					if (previewConfig != null)
					{
						return runtimeAttribute.GetPreviewValue(previewConfig);
					}
					return runtimeAttribute.GetCurrentValue();
				}
				else
				{
					Debug.LogError($"Attribute not found {attribute.name}");
					return false;
				}
			}
		}

		public string GetCurrentValueAsString(AttributeDescriptor attribute)
		{
			return GetCurrentValueAsString(attribute, null);
		}

		/// <summary>
		/// Works for any attribute type through IRuntimeAttribute, so no typed overload is needed
		/// for display text.
		/// </summary>
		public string GetCurrentValueAsString(AttributeDescriptor attribute, PreviewConfig previewConfig)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewValueAsString(previewConfig);
				}
				return runtimeAttribute.GetCurrentValueAsString();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return null;
			}
		}

		public string GetBaseValueAsString(AttributeDescriptor attribute)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				return runtimeAttribute.GetBaseValueAsString();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return null;
			}
		}

		/// <summary>
		/// Returns default(GenericValue) when the attribute cannot be resolved, after logging.
		/// </summary>
		public GenericValue GetCurrentValue(AttributeDescriptor attribute)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				return runtimeAttribute.GetCurrentGenericValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return default;
			}
		}
		public GenericValue GetBaseValue(AttributeDescriptor attribute)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				return runtimeAttribute.GetBaseGenericValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return default;
			}
		}

		public T GetCurrentValue<T>(ValueAttribute<T> attribute)
			where T : IEquatable<T>
		{
			return GetCurrentValue<T>(attribute, null);
		}

		public T GetCurrentValue<T>(ValueAttribute<T> attribute, PreviewConfig previewConfig)
			where T : IEquatable<T>
		{
			if (attribute.ReflectionAttribute)
			{
				return ((IReflectionAttribute<T>)attribute).GetValue(gameObject);
			}
			else
			{
				if (TryGetRuntimeAttribute(attribute, out ValueRuntimeAttribute<T> runtimeAttribute))
				{
					if (previewConfig != null)
					{
						return runtimeAttribute.GetPreviewValue(previewConfig);
					}
					return runtimeAttribute.GetCurrentValue();
				}
				else
				{
					Debug.LogError($"Attribute not found {attribute.name}");
					return default;
				}
			}
		}

		public T TryGetCurrentValue<T>(ValueAttribute<T> attribute, T defaultValue)
			where T : IEquatable<T>
		{
			return TryGetCurrentValue<T>(attribute, defaultValue, null);
		}

		/// <summary>
		/// Does not log when the attribute is missing and returns the caller's fallback instead.
		/// Because TryGetRuntimeAttribute auto-creates, the fallback is used only for
		/// non-autoCreate descriptors, and a reflection descriptor still logs an error before
		/// falling back.
		/// </summary>
		public T TryGetCurrentValue<T>(ValueAttribute<T> attribute, T defaultValue, PreviewConfig previewConfig)
			where T : IEquatable<T>
		{
			if (TryGetRuntimeAttribute(attribute, out ValueRuntimeAttribute<T> runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewValue(previewConfig);
				}
				return runtimeAttribute.GetCurrentValue();
			}
			else
			{
				return defaultValue;
			}
		}

		public bool TryGetCurrentValue(BoolAttribute attribute, bool defaultValue)
		{
			return TryGetCurrentValue(attribute, defaultValue, null);
		}

		public bool TryGetCurrentValue(BoolAttribute attribute, bool defaultValue, PreviewConfig previewConfig)
		{
			if (TryGetRuntimeAttribute(attribute, out BoolRuntimeAttribute runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewValue(previewConfig);
				}
				return runtimeAttribute.GetCurrentValue();
			}
			return defaultValue;
		}

		public bool GetBaseValue(BoolAttribute attribute)
		{
			return GetBaseValue(attribute, null);
		}
		/// <summary>
		/// Unlike the current-value getter for BoolAttribute, this has no reflection branch, so a
		/// reflection descriptor is refused and yields false.
		/// </summary>
		public bool GetBaseValue(BoolAttribute attribute, PreviewConfig previewConfig)
		{
			if (TryGetRuntimeAttribute(attribute, out BoolRuntimeAttribute runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewBaseValue(previewConfig);
				}
				return runtimeAttribute.GetBaseValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return false;
			}
		}

		/// <summary>
		/// Checks only the dictionary and never auto-creates, so it can be false for an autoCreate
		/// descriptor that a getter would have created.
		/// </summary>
		public bool HasAttribute(AttributeDescriptor attribute)
		{
			return runtimeAttributes.ContainsKey(attribute);
		}

		public bool TryGetBaseValue(BoolAttribute attribute, bool defaultValue)
		{
			return TryGetBaseValue(attribute, defaultValue, null);
		}

		public bool TryGetBaseValue(BoolAttribute attribute, bool defaultValue, PreviewConfig previewConfig)
		{
			if (TryGetRuntimeAttribute(attribute, out BoolRuntimeAttribute runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewBaseValue(previewConfig);
				}
				return runtimeAttribute.GetBaseValue();
			}
			return defaultValue;
		}

		public T GetBaseValue<T>(ValueAttribute<T> attribute)
			where T : IEquatable<T>
		{
			return GetBaseValue<T>(attribute, null);
		}

		public T GetBaseValue<T>(ValueAttribute<T> attribute, PreviewConfig previewConfig) where T : IEquatable<T>
		{
			if (TryGetRuntimeAttribute(attribute, out ValueRuntimeAttribute<T> runtimeAttribute))
			{
				if (previewConfig != null)
				{
					return runtimeAttribute.GetPreviewBaseValue(previewConfig);
				}
				return runtimeAttribute.GetBaseValue();
			}
			else
			{
				Debug.LogError($"Attribute not found {attribute.name}");
				return default(T);
			}
		}

		public ModifierReference AddModifier(Modifier modifier, bool storeInSaveData = true, string debugSource = null, ChangeReason changeReasonOverride = ChangeReason.Invalid)
		{
			return AddModifier(modifier, null, storeInSaveData, debugSource, changeReasonOverride);
		}
		
		/// <summary>
		/// The modifier's reference phase comes from GetReferenceBattlePhase; previewConfig != null
		/// marks the new RuntimeModifier as a preview. Returns the attribute's reference, or null
		/// after logging if the attribute cannot be resolved.
		/// </summary>
		public ModifierReference AddModifier(Modifier modifier, PreviewConfig previewConfig, bool storeInSaveData = true, string debugSource = null, ChangeReason changeReasonOverride = ChangeReason.Invalid)
		{
			if (TryGetRuntimeAttribute(modifier.attribute, out IRuntimeAttribute runtimeAttribute))
			{
				var battlePhase = GetReferenceBattlePhase(previewConfig, modifier.attribute);
				return runtimeAttribute.AddModifier(new RuntimeModifier(modifier, runtimeAttribute, battlePhase, previewConfig != null, storeInSaveData, debugSource), changeReasonOverride, previewConfig);
			}
			else
			{
				Debug.LogError("Attribute " + modifier.attribute.name + " not found");
				return null;
			}
		}

		public void ClearModifiers(AttributeDescriptor attributeDescriptor, bool clearBaseValueModifiers = true, bool clearCurrentValueModifiers = true)
		{
			if (TryGetRuntimeAttribute(attributeDescriptor, out IRuntimeAttribute runtimeAttribute))
			{
				// Passes true as the third flag, whereas OnEnable passes false. A descriptor that
				// cannot be resolved is ignored without any message.
				runtimeAttribute.ClearModifiers(clearBaseValueModifiers, clearCurrentValueModifiers, true);
			}
		}

		public ModifierReference RecycleModifier(ModifierReference modifierID, string debugSource = null)
		{
			return RecycleModifier(modifierID, null, debugSource);
		}
		
		/// <summary>
		/// Reuses the existing RuntimeModifier object: it is reset against a freshly computed
		/// reference phase and then added again to the attribute named by its own Modifier.
		/// </summary>
		public ModifierReference RecycleModifier(ModifierReference modifierID, PreviewConfig previewConfig, string debugSource = null)
		{
			if (TryGetRuntimeAttribute(modifierID.Modifier.attribute, out IRuntimeAttribute runtimeAttribute))
			{
				var battlePhase = GetReferenceBattlePhase(previewConfig, modifierID.Modifier.attribute);
				modifierID.RtModifier.Recycle(battlePhase, debugSource);
				return runtimeAttribute.AddModifier(modifierID.RtModifier, ChangeReason.Invalid, previewConfig);
			}
			else
			{
				Debug.LogError("Attribute " + modifierID.Modifier.attribute.name + " not found");
				return null;
			}
		}

		/// <summary>
		/// Worked cases: with any previewConfig the result is Invalid. ActiveBattlePhase gives the
		/// manager's current phase. SpecificBattlePhase gives the descriptor's turnPhase, but if
		/// that is Invalid it logs and falls back to the current phase. OwnerBattlePhase asks the
		/// manager for this object's phase. Whenever no BattleManager exists, every case except a
		/// set SpecificBattlePhase ends as Invalid.
		/// </summary>
		TurnPhase GetReferenceBattlePhase(PreviewConfig previewConfig, AttributeDescriptor attributeDescriptor)
		{
			var referencePhase = TurnPhase.Invalid;
			if (previewConfig != null)
			{
				// Force modifier in Invalid phase when used for preview
				return referencePhase;
			}
			switch (attributeDescriptor.battlePhaseHook)
			{
				case AttributeDescriptor.BattlePhaseHook.ActiveBattlePhase:
					if(battleManager != null)
					{
						referencePhase = battleManager.CurrentTurnPhase;
					}
					break;
				case AttributeDescriptor.BattlePhaseHook.SpecificBattlePhase:
					if (attributeDescriptor.turnPhase == TurnPhase.Invalid)
					{
						Debug.LogError($"Battle Phase not set in {attributeDescriptor}");
						if (battleManager != null)
						{
							referencePhase = battleManager.CurrentTurnPhase;
						}
					}
					else
					{
						referencePhase = attributeDescriptor.turnPhase;
					}
					break;
				case AttributeDescriptor.BattlePhaseHook.OwnerBattlePhase:
					if(battleManager != null)
					{
						referencePhase = battleManager.GetOwnerBattlePhase(gameObject);
					}
					break;
				default:
					referencePhase = TurnPhase.Invalid;
					break;
			}
			return referencePhase;
		}

		/// <summary>
		/// Typed listeners need the attribute cast to RuntimeAttribute&lt;T&gt;, so T must match
		/// the attribute's value type or the cast throws.
		/// </summary>
		public void AddCurrentValueChangedListener<T>(AttributeDescriptor attribute, UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out RuntimeAttribute<T> runtimeAttribute))
			{
				runtimeAttribute.AddCurrentValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		public void AddBaseValueChangedListener<T>(AttributeDescriptor attribute, UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out RuntimeAttribute<T> runtimeAttribute))
			{
				runtimeAttribute.AddBaseValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}

		public void RemoveCurrentValueChangedListener<T>(AttributeDescriptor attribute, UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out RuntimeAttribute<T> runtimeAttribute))
			{
				runtimeAttribute.RemoveCurrentValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		public void RemoveBaseValueChangedListener<T>(AttributeDescriptor attribute, UnityAction<AttributeDescriptor, T, T, ChangeReason> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out RuntimeAttribute<T> runtimeAttribute))
			{
				runtimeAttribute.RemoveBaseValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		/// <summary>
		/// Listens to one attribute only, whereas the overloads without a descriptor further down
		/// listen to the component-wide events that cover every attribute.
		/// </summary>
		public void AddCurrentValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				runtimeAttribute.AddCurrentValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		public void AddBaseValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				runtimeAttribute.AddBaseValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}

		public void RemoveCurrentValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				runtimeAttribute.RemoveCurrentValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		public void RemoveBaseValueChangedListener(AttributeDescriptor attribute, UnityAction<AttributeDescriptor> listener)
		{
			if (TryGetRuntimeAttribute(attribute, out IRuntimeAttribute runtimeAttribute))
			{
				runtimeAttribute.RemoveBaseValueChangedListener(listener);
			}
			else
			{
				Debug.LogError($"Could not register listener for {attribute}");
			}
		}
		
		public void AddCurrentValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onAttributeCurrentValueChange.AddListener(listener);
		}
		
		public void AddBaseValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onAttributeBaseValueChange.AddListener(listener);
		}

		public void RemoveCurrentValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onAttributeCurrentValueChange.RemoveListener(listener);
		}
		
		public void RemoveBaseValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onAttributeBaseValueChange.RemoveListener(listener);
		}

		public void AddModifiers(List<SerializedModifier> modifiers)
		{
			// Modifiers are added one at a time in list order through the IAttributesComponent
			// interface.
			foreach (var modifier in modifiers)
			{
				((IAttributesComponent)this).AddModifier(modifier, true, null);
			}
		}

		public bool RemoveModifier(ModifierReference modifierId, ChangeReason changeReasonOverride = ChangeReason.Invalid)
		{
			return RemoveModifier(modifierId, null, changeReasonOverride);
		}
		
		/// <summary>
		/// Returns false without logging when the modifier's attribute cannot be resolved;
		/// otherwise it returns whatever the runtime attribute reports.
		/// </summary>
		public bool RemoveModifier(ModifierReference modifierId, PreviewConfig previewConfig, ChangeReason changeReasonOverride = ChangeReason.Invalid)
		{
			if (TryGetRuntimeAttribute(modifierId.Modifier.attribute, out IRuntimeAttribute runtimeAttribute))
			{
				return runtimeAttribute.RemoveModifier(modifierId, changeReasonOverride, previewConfig);
			}
			else
			{
				return false;
			}
		}

		[Serializable]
		public class AttributeConfig
		{
			public AttributeDescriptor attribute;
			
			public BaseValue baseValue;

			public AttributeConfig()
			{
				baseValue = new BaseValue(this);
			}

			/// <summary>
			/// Rejects null and reflection descriptors, the latter because TryGetRuntimeAttribute
			/// cannot serve them from this component.
			/// </summary>
			bool ValidateDescriptor(AttributeDescriptor attribute, ref string errorMessage)
			{
				if (attribute == null)
				{
					errorMessage = "Attribute can't be null";
					return false;
				}
				if (attribute.ReflectionAttribute)
				{
					errorMessage = "Reflection attribute can't be used in the attribute component";
					return false;
				}
				return true;
			}

			[Serializable]
			public class BaseValue
			{
				/// <summary>
				/// Marked NonSerialized so the back-reference to the owning entry is not written
				/// out with the value.
				/// </summary>
				[NonSerialized]
				readonly AttributeConfig parent;

#pragma warning disable 0649
				public bool baseValueBool;
				[GameplayAttributeValuePropertyDrawer("parent.attribute")]
				public int baseValueInt;
				public float baseValueFloat;
#pragma warning restore 0649

				public BaseValue(AttributeConfig parent)
				{
					this.parent = parent;
				}

				/// <summary>
				/// An exact type match, so enum-typed attributes fail the bool, int and float
				/// checks and reach IsEnumAttribute.
				/// </summary>
				bool IsAttributeOfType(Type type)
				{
					return parent.attribute != null && parent.attribute.GetAttributeType() == type;
				}
				bool IsEnumAttribute()
				{
					return parent.attribute != null && parent.attribute.GetAttributeType().IsEnum;
				}
				bool IsAttributeOfBasicType()
				{
					return IsAttributeOfType(typeof(bool))
						|| IsAttributeOfType(typeof(int))
						|| IsAttributeOfType(typeof(float));
				}

				/// <summary>
				/// Picks the field by descriptor type: bool uses baseValueBool, int uses
				/// baseValueInt, float uses baseValueFloat, and an enum converts baseValueInt to
				/// that enum type (for example 3 becomes the enum value with underlying value 3).
				/// Any other type is logged and yields float NaN.
				/// </summary>
				public GenericValue GetGenericValue()
				{
					GenericValue result = new GenericValue();
					if (IsAttributeOfType(typeof(bool)))
					{
						result.SetValue(baseValueBool);
					}
					else if (IsAttributeOfType(typeof(int)))
					{
						result.SetValue(baseValueInt);
					}
					else if (IsAttributeOfType(typeof(float)))
					{
						result.SetValue(baseValueFloat);
					}
					else if (IsEnumAttribute())
					{
						result.SetEnumValue(parent.attribute.GetAttributeType(), baseValueInt);
					}
					else
					{
						Debug.LogError($"Unsupported attribute type {parent.attribute.GetAttributeType()} in {parent.attribute.name}");
						result.SetValue(float.NaN);
					}
					return result;
				}
			}
		}

		/// <summary>
		/// Called on battle stop: every attribute counts down NumberOfBattles lifespans, with
		/// Invalid phases because this count does not depend on turn phases.
		/// </summary>
		void UpdateBattleLifeSpan()
		{
			foreach (var runtimeAttribute in runtimeAttributesList)
			{
				runtimeAttribute.UpdateLifeSpan(LifeSpan.NumberOfBattles, TurnPhase.Invalid, TurnPhase.Invalid);
			}
		}

		/// <summary>
		/// Called on each phase change, passing both phases so NumberOfTurns lifespans can decide
		/// whether a turn boundary was crossed.
		/// </summary>
		void OnBattlePhaseChanged(TurnPhase previousPhase, TurnPhase newPhase)
		{
			foreach (var runtimeAttribute in runtimeAttributesList)
			{
				runtimeAttribute.UpdateLifeSpan(LifeSpan.NumberOfTurns, previousPhase, newPhase);
			}
		}

		public string GetDebugGUIName() => "GameplayAttributes";
		/// <summary>
		/// Debug GUI state that persists between frames: scroll offset, the single expanded
		/// attribute, and whether preview modifiers are shown.
		/// </summary>
		Vector2 scrollPosition = new Vector2();
		AttributeDescriptor currentlyExpandedDescriptor;
		bool debugDrawPreviewModifiers = false;
		public void DrawDebugGUI()
		{
			scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(650), GUILayout.Height(500));
			foreach (var runtimeAttribute in runtimeAttributesList)
			{
				var attribute = runtimeAttribute.AttributeDescriptor;
				// DebugDrawGUI reports whether the row is expanded; an attribute that reports
				// expanded becomes the single expanded one, and the current one collapses when it
				// reports false.
				if (runtimeAttribute.DebugDrawGUI(currentlyExpandedDescriptor == attribute, debugDrawPreviewModifiers))
				{
					currentlyExpandedDescriptor = attribute;
				}
				else if(currentlyExpandedDescriptor == attribute)
				{
					currentlyExpandedDescriptor = null;
				}
			}
			debugDrawPreviewModifiers = GUILayout.Toggle(debugDrawPreviewModifiers, "Show Preview Modifiers");
			
			// Preview attributes come from the character's mental representation when this object
			// has a Character with one; otherwise, including a Character without one, they come
			// from the battle manager's preview object.
			if (TryGetComponent(out EVROLIN.Character character) && character.MentalRepresentation != null)
			{
				if (character.MentalRepresentation.TryGetComponent(out PreviewAttributesComponent previewAttributesComponent))
				{
					previewAttributesComponent.DrawDebugGUI();
				}
			}
			else
			{
				if(battleManager != null && battleManager.BattlePreview != null && battleManager.BattlePreview.TryGetComponent(out PreviewAttributesComponent previewAttributesComponent))
					previewAttributesComponent.DrawDebugGUI();
			}
			GUILayout.EndScrollView();
		}
	}
}

/*
 * Defines the data model for gameplay attributes: ScriptableObject descriptors that configure an
 * attribute and act as factories for its runtime instance, modifiers, conditions and expressions,
 * plus the GenericValue struct that carries attribute values between them. A descriptor's
 * GetDefaultValue yields a GenericValue that CreateRuntimeAttribute unpacks into a typed runtime
 * attribute. Modifiers take a base and a current GenericValue and return a new current value, and
 * BitfieldCondition tests a component's current value. Bitfield attributes treat enum values as
 * int bit masks, while multi-ScriptableObject attributes hold a List that modifiers copy before
 * changing it. IRuntimeAttribute is the abstract runtime contract and owns the base-value and
 * current-value change events that listeners subscribe to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Dino.LocalizationKeyGenerator;
using ExpressionEngine;
using Helpers.Localization;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using static GameplayAttributes.AttributeDescriptor;
using Object = UnityEngine.Object;

namespace GameplayAttributes
{
	// Stable ID for the attribute
	[Serializable]
	public struct AttributeId : ICustomUniqueId
	{
		/// <summary>
		/// Serialized so the 128-bit identifier survives asset saves; the struct only wraps it so
		/// it can be exposed through ICustomUniqueId.
		/// </summary>
		[SerializeField] private UniqueId128 id;

		/// <summary>
		/// The setter lets code working through ICustomUniqueId assign a new identifier to the
		/// struct.
		/// </summary>
		public UniqueId128 Id
		{
			get => id;
			set => id = value;
		}
	}
	
	// Base class for all types of gameplay attributes
	public abstract class AttributeDescriptor : ScriptableObject
	{
		[LocalizedStringOptional]
		[AutoKey("{rootName}", true)]
		public LocalizedString attributeName;

		public enum BattlePhaseHook
		{
			ActiveBattlePhase,
			OwnerBattlePhase,
			SpecificBattlePhase,
		}

		public enum BattlePhaseHookType
		{
			StartOfBattlePhase,
			EndOfBattlePhase,
		}
	
		/// <summary>
		/// Chooses which battle phase drives this attribute's life-span updates; turnPhase is only
		/// compared when this is SpecificBattlePhase.
		/// </summary>
		public BattlePhaseHook battlePhaseHook;
		public BattlePhaseHookType battlePhaseHookType;
		/// <summary>
		/// Starts as Invalid, so a descriptor that never picks a phase has no specific phase to
		/// match.
		/// </summary>
		public Battle.TurnPhase turnPhase = Battle.TurnPhase.Invalid;
		/// <summary>
		/// Optional companion attribute; both validation methods below require its hook settings to
		/// agree with this descriptor's, and a null value passes both checks.
		/// </summary>
		public BoolAttribute skipCurrentValueLifeSpanUpdate;
		public bool isReadonly;

		// Used to automatically create an attribute at runtime
		public bool autoCreate;

		/// <summary>
		/// Kept private and serialized so the identifier is fixed per asset; code reads it only
		/// through UniqueID.
		/// </summary>
		[SerializeField] private AttributeId uniqueID;

		/// <summary>
		/// True when the concrete descriptor subclass also implements IReflectionAttributeBase.
		/// </summary>
		public bool ReflectionAttribute => this is IReflectionAttributeBase;

		public AttributeId UniqueID => uniqueID;

		public abstract Type GetAttributeType();
		public abstract IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue);
		public abstract Modifier CreateModifier();
		public abstract BaseExpression CreateExpression<TExpressionContext>() where TExpressionContext : ExpressionContextBase;
		public abstract Condition CreateCondition();
		public abstract GenericValue GetDefaultValue();

		/// <summary>
		/// Returns true for a null attribute; otherwise fails with a message on the first mismatch,
		/// checking hook, then hook type, then turn phase, and the turn phase is checked only when
		/// the hook is SpecificBattlePhase.
		/// </summary>
		private bool ValidateSkipCurrentValueLifeSpanUpdate(BoolAttribute attribute, ref string errorMessage)
		{
			if (attribute != null)
			{
				if (attribute.battlePhaseHook != this.battlePhaseHook)
				{
					errorMessage = $"Both attributes mush have the same BattlePhaseHook";
					return false;
				}

				if (attribute.battlePhaseHookType != this.battlePhaseHookType)
				{
					errorMessage = $"Both attributes mush have the same BattlePhaseHookType";
					return false;
				}

				if (battlePhaseHook == BattlePhaseHook.SpecificBattlePhase && attribute.turnPhase != this.turnPhase)
				{
					errorMessage = $"Both attributes mush have the same BattlePhase";
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Default text is GenericValue.ToString, e.g. "3" for an int or the enum member name for
		/// an enum; subclasses can replace it with localized text.
		/// </summary>
		public virtual string GetLocalizedValue(GenericValue genericValue)
		{
			return genericValue.ToString();
		}

		/// <summary>
		/// Scans every help entry in the global help settings and adds the help data of each entry
		/// whose gameplayAttributes field references this descriptor, so several matching entries
		/// all contribute.
		/// </summary>
		public void CollectHelpData(HelpDataCollection helpDatas)
		{
			foreach (HelpSettings.GameplayAttributesHelpData help in GlobalSettings.HelpSettings.gameplayAttributes)
			{
				if (help.gameplayAttributes == this)
					helpDatas.Add(help.helpDatas);
			}
		}
		
		/// <summary>
		/// Compares the companion's hook, and its turn phase only for SpecificBattlePhase; unlike
		/// the private check above it does not compare battlePhaseHookType and gives no message.
		/// </summary>
		public bool ValidateSkipCurrentValueLifeSpanUpdateAttribute()
		{
			if (skipCurrentValueLifeSpanUpdate == null)
				return true;

			if (battlePhaseHook != skipCurrentValueLifeSpanUpdate.battlePhaseHook)
				return false;
			
			return battlePhaseHook != BattlePhaseHook.SpecificBattlePhase || skipCurrentValueLifeSpanUpdate.turnPhase == turnPhase;
		}
	}

	// Inherit from this class to create an attribute that works with normal enums
	public abstract class BitfieldAttributeBase : AttributeDescriptor
	{
		public abstract string[] GetFlagsName();
	}

	public abstract class BitfieldAttribute<T> : BitfieldAttributeBase where T : Enum
	{
		public override Type GetAttributeType()
		{
			return typeof(T);
		}

		public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
		{
			// Unpacks the base value as T; if the GenericValue holds another type, GetValue logs
			// an error and the runtime attribute starts from default(T).
			return new RuntimeAttribute<T>(attributesComponent, this, baseValue.GetValue<T>());
		}

		public override Modifier CreateModifier()
		{
			return new BitfieldModifier<T>(this);
		}

		public override Condition CreateCondition()
		{
			return new BitfieldCondition<T>(this);
		}

		/// <summary>
		/// Bitfield attributes provide no expression, so callers receive null here.
		/// </summary>
		public override BaseExpression CreateExpression<TExpressionContext>()
		{
			return null;
		}

		public T defaultValue;
		
		/// <summary>
		/// Enum values are stored in GenericValue's int slot, so the default round-trips through
		/// GetValue&lt;T&gt;.
		/// </summary>
		public override GenericValue GetDefaultValue()
		{
			return GenericValue.Create(defaultValue);
		}

		/// <summary>
		/// Uses the subclass-provided localizer when there is one and otherwise falls back to the
		/// plain enum text.
		/// </summary>
		public override string GetLocalizedValue(GenericValue genericValue)
		{
			ValueLocalizer localizer = GetValueLocalizer();
			return localizer == null ? base.GetLocalizedValue(genericValue) : localizer.GetLocalizedValue(genericValue);
		}
		
		/// <summary>
		/// Collects only members whose value is a single bit: 4 gives 4 &amp; 3 = 0 and is kept, 6
		/// gives 6 &amp; 5 = 4 and is skipped as a combined mask, and 0 is skipped explicitly.
		/// </summary>
		public override string[] GetFlagsName()
		{
			List<string> names = new List<string>();
			foreach (object value in Enum.GetValues(typeof(T)))
			{
				int intValue = (int)value;
				// Check if the value is a power of 2
				if (intValue != 0 && (intValue & (intValue - 1)) == 0)
					names.Add(value.ToString());
			}

			return names.ToArray();
		}

		/// <summary>
		/// Reinterprets the bits of T as an int with no conversion; FromInt32 does the reverse,
		/// letting modifiers use integer bit operators on the enum.
		/// </summary>
		public static int ToInt32(T value)
		{
			return Unsafe.As<T, int>(ref value);
		}

		public static T FromInt32(int value)
		{
			return Unsafe.As<int, T>(ref value);
		}

		public virtual ValueLocalizer GetValueLocalizer() => null;

		/// <summary>
		/// Asset that maps single flag values to localized strings and joins the ones present in a
		/// value; its string caches are not serialized and are built in OnEnable.
		/// </summary>
		public class ValueLocalizer : ScriptableObject
		{
			[Serializable]
			private class ValueLocalization
			{
				[SingleEnumFlagSelect] public T value;
				public LocalizedString localizedString;

				[NonSerialized]
				public LocalizedStringCache localizedStringCache;

				/// <summary>
				/// Unregisters the previous cache's content-change callback before replacing it so
				/// a rebuilt cache does not leave the old registration behind; an empty or missing
				/// string leaves no cache, and the entry is then skipped when text is built.
				/// </summary>
				public void CreateLocalizedStringCache()
				{
					localizedStringCache?.UnregisterOnContentChangeCallback();
					if (localizedString == null || localizedString.IsEmpty)
					{
						localizedStringCache = null;
						return;
					}

					localizedStringCache = new LocalizedStringCache(localizedString);
				}
			}
			
			public LocalizedString emptyLocalizedString;
			
			[NonSerialized] public LocalizedStringCache emptyLocalizedStringCache;

			[SerializeField] private List<ValueLocalization> localizedValues = new List<ValueLocalization>();

			public string GetLocalizedValue(T value, bool returnNullIfEmpty = false)
			{
				GenericValue genericValue = GenericValue.Create(value);
				return GetLocalizedValue(genericValue, returnNullIfEmpty);
			}
			
			/// <summary>
			/// Builds text such as "A, B" for a value containing flags A and B, in list order,
			/// skipping entries that have no cache.
			/// </summary>
			public string GetLocalizedValue(GenericValue genericValue, bool returnNullIfEmpty = false)
			{
				StringBuilder localizedStringBuilder = new StringBuilder();
				T value = genericValue.GetValue<T>();
				// A zero value skips the loop and goes straight to the empty-value handling.
				if (!value.Equals(default(T)))
				{
					foreach (ValueLocalization localization in localizedValues)
					{
						// HasFlag requires every bit of the entry's value to be present, so an
						// entry for a combined mask only matches when all its bits are set.
						if (value.HasFlag(localization.value) && localization.localizedStringCache != null)
						{
							if (localizedStringBuilder.Length > 0)
								localizedStringBuilder.Append(", ");
							localizedStringBuilder.Append((string)localization.localizedStringCache);
						}
					}
				}

				// Nothing matched: callers can ask for null, otherwise they get the empty-value
				// text.
				if (localizedStringBuilder.Length == 0)
					return returnNullIfEmpty ? null : emptyLocalizedStringCache;

				return localizedStringBuilder.ToString();
			}

			/// <summary>
			/// Rebuilds every cache when the asset is enabled, since the NonSerialized caches are
			/// empty after loading; until then all entries are skipped and the empty-value cache is
			/// null.
			/// </summary>
			void OnEnable()
			{
				emptyLocalizedStringCache?.UnregisterOnContentChangeCallback();
				if(emptyLocalizedString == null || emptyLocalizedString.IsEmpty)
					emptyLocalizedStringCache = null;
				else
					emptyLocalizedStringCache = new LocalizedStringCache(emptyLocalizedString);
				foreach (ValueLocalization localization in localizedValues)
				{
					localization.CreateLocalizedStringCache();
				}
			}
		}
	}

	// Modifier for a bitfield attribute
	[Serializable]
	public class BitfieldModifier<T> : Modifier where T : Enum
	{
		[SerializeField] [GameplayAttributeValuePropertyDrawer("attribute")]
		private T value;

		[SerializeField] private BitfieldOperation operation = BitfieldOperation.Add;

		public BitfieldModifier(AttributeDescriptor attribute, T value = default, Target target = Target.CurrentValue,
			LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral)
			: base(attribute, target, lifeSpanType, lifeSpan, category)
		{
			this.value = value;
		}

		/// <summary>
		/// baseValue is not used; with current 0101 and modifier 0011, Add gives 0111, Remove gives
		/// 0100 and Set gives 0011.
		/// </summary>
		public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
		{
			int tCurrentValue = BitfieldAttribute<T>.ToInt32(currentValue.GetValue<T>());
			int tModifierValue = BitfieldAttribute<T>.ToInt32(value);
			switch (operation)
			{
				case BitfieldOperation.Add:
					tCurrentValue |= tModifierValue;
					break;
				case BitfieldOperation.Set:
					tCurrentValue = tModifierValue;
					break;
				case BitfieldOperation.Remove:
					tCurrentValue &= ~tModifierValue;
					break;
			}

			// currentValue is a struct passed by value, so this changes a local copy that is
			// returned as the new current value.
			currentValue.SetValue(BitfieldAttribute<T>.FromInt32(tCurrentValue));
			return currentValue;
		}

		/// <summary>
		/// Reports no expression support; ApplyExpression and GetGenericValueFromExpression throw,
		/// so CloneFromExpression on this modifier throws too.
		/// </summary>
		public override bool SupportExpression => false;

		protected override void ApplyExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
		{
			throw new NotImplementedException();
		}

		public override GenericValue GetGenericValueFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
		{
			throw new NotImplementedException();
		}

		public override GenericValue GetGenericValue()
		{
			return GenericValue.Create(value);
		}

		public override void DebugDrawGUI()
		{
			GUILayout.Label($"{operation} {value}");
		}
	}

	[Serializable]
	public class BitfieldCondition<T> : Condition where T : Enum
	{
		private enum ConditionEnum
		{
			Equals,
			NotEquals,
			HasFlag,
			NotHasFlag,
		}
		
		[SerializeField] private BitfieldAttribute<T> attribute;

		[SerializeField] [GameplayAttributeValuePropertyDrawer("attribute")]
		private T value;

		[SerializeField] private ConditionEnum condition = ConditionEnum.HasFlag;

		public BitfieldCondition(BitfieldAttribute<T> attribute, T value = default)
		{
			this.value = value;
			this.attribute = attribute;
		}

		public override float ValueWidth => 150;

		public override Type GetEnumConditionType() => typeof(ConditionEnum);

		/// <summary>
		/// Reads the component's current value for this attribute and applies the selected test;
		/// with current A|B and value A, HasFlag is true and Equals is false.
		/// </summary>
		public override bool IsTrue(IAttributesComponent attributesComponent)
		{
			T top = attributesComponent.GetCurrentValue<T>(attribute);
			switch (condition)
			{
				case ConditionEnum.Equals: return top.Equals(value);
				case ConditionEnum.NotEquals: return !top.Equals(value);
				case ConditionEnum.HasFlag: return top.HasFlag(value);
				case ConditionEnum.NotHasFlag:return !top.HasFlag(value);
			}

			// Reached only for a condition value outside the four named cases.
			return false;
		}
	}
	
	[Serializable]
	public abstract class Condition
	{
		public abstract bool IsTrue(IAttributesComponent attributesComponent);

		/// <summary>
		/// Null means the condition exposes no choice enum; BitfieldCondition returns its private
		/// ConditionEnum.
		/// </summary>
		public virtual Type GetEnumConditionType()
		{
			return null;
		}

		public virtual bool ShowValue() => true;

		public virtual float ValueWidth => 100;
	}
	
	/// <summary>
	/// Marks a value field to be drawn according to the attribute found at attributeFieldPath; the
	/// parameterless form leaves the path null.
	/// </summary>
	public class GameplayAttributeValuePropertyDrawerAttribute : PropertyAttribute
	{
		public string attributeFieldPath;

		public GameplayAttributeValuePropertyDrawerAttribute()
		{
			attributeFieldPath = null;
		}

		public GameplayAttributeValuePropertyDrawerAttribute(string attributeFieldPath)
		{
			this.attributeFieldPath = attributeFieldPath;
		}
	}
	
	/// <summary>
	/// Tagged value holder: type records what was stored, int, float, bool and enum values share
	/// the Data union, and any other type is kept as an object reference in objectValue.
	/// </summary>
	public struct GenericValue : IComparable<GenericValue>
	{
		private Type type;
		private Data data;
		private object objectValue;

		public static GenericValue Create<T>(T value)
		{
			GenericValue genericValue = new GenericValue();
			genericValue.SetValue(value);
			return genericValue;
		}


		/// <summary>
		/// All three fields start at offset 0, so only the one matching type is meaningful and
		/// writing one overwrites the others.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct Data
		{
			[FieldOffset(0)] public float floatValue;
			[FieldOffset(0)] public int intValue;
			[FieldOffset(0)] public bool boolValue;
		}

		/// <summary>
		/// A null type marks the value as invalid, which IsValid reports and CompareTo treats as
		/// equal only to another invalid value.
		/// </summary>
		public static GenericValue invalid = new GenericValue { type = null };
		
		public readonly bool IsValid() => type != null;

		/// <summary>
		/// type is the static T, so storing through a base or interface type records that type
		/// rather than the runtime type; lists and other references are stored by reference, not
		/// copied.
		/// </summary>
		public void SetValue<T>(T value)
		{
			type = typeof(T);
			if (typeof(T) == typeof(int))
				data.intValue = (int)(object)value;
			else if (typeof(T) == typeof(float))
				data.floatValue = (float)(object)value;
			else if (typeof(T) == typeof(bool))
				data.boolValue = (bool)(object)value;
			else if (typeof(T).IsEnum)
				data.intValue = (int)(object)value;
			else
				objectValue = value;
		}

		/// <summary>
		/// Used when the enum type is only known as a Type, storing the value in the same int slot
		/// SetValue uses for enums.
		/// </summary>
		public void SetEnumValue(Type enumtype, int value)
		{
			type = enumtype;
			data.intValue = value;
		}

		/// <summary>
		/// Only an exact match between T and the stored type succeeds; for example, reading an
		/// int-typed value as float does not convert but logs an error and returns default.
		/// </summary>
		public readonly T GetValue<T>()
		{
			if (typeof(T) == type)
			{
				if (typeof(T) == typeof(int))
					return (T)(object)data.intValue;
				if (typeof(T) == typeof(float))
					return (T)(object)data.floatValue;
				if (typeof(T) == typeof(bool))
					return (T)(object)data.boolValue;
				if (typeof(T).IsEnum)
					return (T)(object)data.intValue;
				
				return (T)objectValue;
			}

			Debug.LogError($"Your are trying to get a {typeof(T)} from a {type} GenericValue");
			return default;
		}

		/// <summary>
		/// Ints and enums widen to float, so an enum member with value 4 reads as 4.0; a bool or
		/// object-backed value logs an error and gives NaN.
		/// </summary>
		public readonly float GetValueAsFloat()
		{
			if (type == typeof(int) || type.IsEnum)
				return data.intValue;
			if (type == typeof(float))
				return data.floatValue;
			Debug.LogError($"Getting a float value from a {type} is not supported");
			return float.NaN;
		}

		public Type GetUnderlyingType() => type;

		/// <summary>
		/// The float is truncated toward zero for int values, so 2.7 stores 2 and -2.7 stores -2;
		/// enums and bools are not handled.
		/// </summary>
		public void SetFloatValue(float value)
		{
			if (type == typeof(int))
				data.intValue = (int)value;
			else if (type == typeof(float))
				data.floatValue = value;
			else
				Debug.LogError($"Setting a float value into a {type} is not supported");
		}

		/// <summary>
		/// Enum values print through Enum.ToObject, so they show member names; object-backed values
		/// such as lists print "invalid".
		/// </summary>
		public override readonly string ToString()
		{
			if (type == typeof(int))
				return data.intValue.ToString();
			if (type == typeof(float))
				return data.floatValue.ToString();
			if (type == typeof(bool))
				return data.boolValue.ToString();
			if (type != null && type.IsEnum)
				return Enum.ToObject(type, data.intValue).ToString();
			return "invalid";
		}

		/// <summary>
		/// Values must share the same stored type; for instance an int 3 against a float 3 logs an
		/// error and returns int.MaxValue.
		/// </summary>
		public readonly int CompareTo(GenericValue value)
		{
			if (type == null && value.type == null)
				return 0;
			
			if (type != value.type)
			{
				Debug.LogError(
					$"You are trying to compare two GenericValue of different Type ({value.type} and {type})");
				// int.MaxValue makes == false, != true and > true for mismatched types.
				return int.MaxValue;
			}

			if (type == typeof(int) || type.IsEnum)
				return data.intValue.CompareTo(value.data.intValue);
			if (type == typeof(float))
				return data.floatValue.CompareTo(value.data.floatValue);
			if (type == typeof(bool))
				return data.boolValue.CompareTo(value.data.boolValue);
			
			// Object-backed types such as lists reach here, so two such values never compare
			// equal, even when they hold the same reference.
			Debug.LogError($"Unsuported type ({type})");
			return int.MaxValue;
		}

		/// <summary>
		/// Every comparison operator goes through CompareTo, so mismatched or object-backed values
		/// get the int.MaxValue result described there.
		/// </summary>
		public static bool operator==(GenericValue left, GenericValue right) => left.CompareTo(right) == 0;
		public static bool operator!=(GenericValue left, GenericValue right) => left.CompareTo(right) != 0;
		public static bool operator>(GenericValue left, GenericValue right) => left.CompareTo(right) > 0;
		public static bool operator<(GenericValue left, GenericValue right) => left.CompareTo(right) < 0;
		public static bool operator>=(GenericValue left, GenericValue right) => left.CompareTo(right) >= 0;
		public static bool operator<=(GenericValue left, GenericValue right) => left.CompareTo(right) <= 0;

		public override readonly bool Equals(object obj) => obj is GenericValue value && this == value;

		/// <summary>
		/// Hashes only the type; values that compare equal always share a type, so this stays
		/// consistent with Equals.
		/// </summary>
		public override readonly int GetHashCode() => type?.GetHashCode() ?? 0;
	}

	// Base abstract class defining a modifier that will be applied on an attribute
	[Serializable]
	public abstract class Modifier
	{
		[SerializeField] public Category category = Category.Neutral;

		public enum Category
		{
			Buff,
			Debuff,
			Neutral,
			Definitive, // Permanent only
		}

		[SerializeField] public Target target = Target.CurrentValue;

		public enum Target
		{
			BaseValue,
			CurrentValue,
		}

		// How long the modifier will last
		[SerializeField] public LifeSpan lifeSpanType = LifeSpan.Permanent;


		// How long to wait before applying the modifier
		[SerializeField] public int delay = 0;

		// The life span amount, in number of turn
		[SerializeField] public int lifeSpan = 1;

		/// <summary>
		/// Definitive is only allowed with a permanent life span: passing Definitive with any other
		/// life span logs an error and forces Permanent.
		/// </summary>
		public Modifier(AttributeDescriptor attribute, Target target, LifeSpan lifeSpanType, int lifeSpan, Category category)
		{
			this.attribute = attribute;
			this.target = target;
			this.lifeSpan = lifeSpan;
			this.lifeSpanType = lifeSpanType;
			this.category = category;
			if (category == Category.Definitive && lifeSpanType != LifeSpan.Permanent)
			{
				Debug.LogError($"If category is Definitive, durationType must be Permanent");
				this.lifeSpanType = LifeSpan.Permanent;
			}
		}

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares the attribute reference and any
		/// reference-type values with the original.
		/// </summary>
		protected Modifier Clone()
		{
			return (Modifier)this.MemberwiseClone();
		}

		/// <summary>
		/// Applies the expression to a clone so the original modifier keeps its configured value.
		/// </summary>
		public Modifier CloneFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator) where TExpressionContext : ExpressionContextBase
		{
			Modifier tClone = Clone();
			tClone.ApplyExpression(expression, contextAllocator);
			return tClone;
		}

		// Generically applies modifiers
		// You want start with currentValue set to baseValue to only use the currentValue 
		public abstract GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue);

		public abstract GenericValue GetGenericValue();

		public virtual void CollectHelpData(HelpDataCollection helpDatas)
		{
		}


		/// <summary>
		/// Set through the constructor and hidden from the inspector; the ES3NonSerializable marker
		/// keeps it out of ES3 saves.
		/// </summary>
		[SerializeField, HideInInspector, ES3NonSerializable]
		public AttributeDescriptor attribute;

		protected abstract void ApplyExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
			where TExpressionContext : ExpressionContextBase;

		public virtual void SetRuntimeAttribute(IRuntimeAttribute runtimeAttribute)
		{
		}

		public abstract GenericValue GetGenericValueFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
			where TExpressionContext : ExpressionContextBase;


		public virtual bool SupportExpression => true;

		public virtual void DebugDrawGUI()
		{
		}

		/// <summary>
		/// Reads attribute.name, so the attribute reference must be set before this is called.
		/// </summary>
		public override string ToString()
		{
			return
				$"Modifier(Attribute: {attribute.name}, Target: {target}, LifeSpanType: {lifeSpanType}, LifeSpan: {lifeSpan}, Category: {category}, Delay: {delay})";
		}
	}

	// Inherit from this class to create an attribute that use scriptable objects
	public class MultiSOAttribute<T> : AttributeDescriptor where T : ScriptableObject
	{
		public override Type GetAttributeType()
		{
			return typeof(List<T>);
		}

		public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
		{
			return new MultiSORuntimeAttribute<T>(attributesComponent, this, baseValue.GetValue<List<T>>());
		}

		public override Modifier CreateModifier()
		{
			return new MultiSOModifier<T>(this);
		}

		public override Condition CreateCondition()
		{
			throw new NotImplementedException();
		}

		public override BaseExpression CreateExpression<TExpressionContext>()
		{
			return null;
		}

		public List<T> defaultValue;

		/// <summary>
		/// Copies the asset's list so runtime changes do not alter the serialized default;
		/// defaultValue must be non-null, since the List constructor throws on null.
		/// </summary>
		public override GenericValue GetDefaultValue()
		{
			return GenericValue.Create(new List<T>(defaultValue));
		}
	}

	public class MultiSORuntimeAttribute<T> : RuntimeAttribute<List<T>> where T : ScriptableObject
	{
		public MultiSORuntimeAttribute(AttributesComponent attributesComponent, MultiSOAttribute<T> attribute, List<T> baseValue) : base(attributesComponent, attribute, baseValue)
		{
		}

		/// <summary>
		/// Null and empty both print "[ ]"; otherwise items are printed by asset name, e.g. "[Fire,
		/// Ice]".
		/// </summary>
		protected override string ConvertValueToString(List<T> currentValue)
		{
			if (currentValue == null || currentValue.Count == 0)
				return "[ ]";

			StringBuilder valueAsString = new StringBuilder();
			foreach (T item in currentValue)
			{
				if (valueAsString.Length > 0)
					valueAsString.Append(", ");
				valueAsString.Append(item.name);
			}

			return $"[{valueAsString}]";
		}
	}

	[Serializable]
	public class MultiSOModifier<T> : Modifier where T : ScriptableObject
	{
		[SerializeField] private T value;
		[SerializeField] private MultiSOOperation operation = MultiSOOperation.Add;

		public MultiSOModifier(AttributeDescriptor attribute, T value = default, Target target = Target.CurrentValue,
			LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1, Category category = Category.Neutral)
			: base(attribute, target, lifeSpanType, lifeSpan, category)
		{
			this.value = value;
		}

		/// <summary>
		/// With a null value every operation except Set does nothing, and Set then leaves an empty
		/// list.
		/// </summary>
		public override GenericValue ApplyModifier(GenericValue baseValue, GenericValue currentValue)
		{
			// GenericValue keeps lists by reference, so the list is copied before editing to leave
			// the incoming current value's list untouched.
			List<T> listValues = new List<T>(currentValue.GetValue<List<T>>());
			switch (operation)
			{
				case MultiSOOperation.Add:
					if(value != null)
						listValues.Add(value);
					break;
				case MultiSOOperation.AddIfNotExists:
					if(value != null && !listValues.Contains(value))
						listValues.Add(value);
					break;
				case MultiSOOperation.Set:
					listValues.Clear();
					if(value != null)
						listValues.Add(value);
					break;
				// Remove drops only the first match while RemoveAll drops every match: from [A, B,
				// A], Remove A gives [B, A] and RemoveAll gives [B].
				case MultiSOOperation.Remove:
					if(value != null)
						listValues.Remove(value);
					break;
				case MultiSOOperation.RemoveAll:
					if(value != null)
						listValues.RemoveAll(item => item == value);
					break;
			}

			currentValue.SetValue(listValues);
			return currentValue;
		}

		public override bool SupportExpression => false;

		public override GenericValue GetGenericValue()
		{
			return GenericValue.Create(value);
		}

		public override void DebugDrawGUI()
		{
			GUILayout.Label($"{operation} {value.name}");
		}

		protected override void ApplyExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
		{
			throw new System.NotImplementedException();
		}

		public override GenericValue GetGenericValueFromExpression<TExpressionContext>(BaseExpression expression, ContextAllocator<TExpressionContext> contextAllocator)
		{
			throw new System.NotImplementedException();
		}

		/// <summary>
		/// Forwards to the referenced asset when it can supply its own help data.
		/// </summary>
		public override void CollectHelpData(HelpDataCollection helpDatas)
		{
			base.CollectHelpData(helpDatas);
			if (value is GameUI.IHelpDataProvider helpDataProvider)
				helpDataProvider.CollectHelpData(helpDatas);
		}
	}

	// Runtime/Instantiated attribute
	public abstract class IRuntimeAttribute
	{
		/// <summary>
		/// Exposes the descriptor this runtime instance was created from.
		/// </summary>
		public abstract AttributeDescriptor AttributeDescriptor { get; }

		public abstract ModifierReference AddModifier(RuntimeModifier modifier, ChangeReason changeReasonOverride = ChangeReason.Invalid, PreviewConfig previewConfig = null);
		public abstract bool RemoveModifier(ModifierReference modifierId, ChangeReason changeReasonOverride = ChangeReason.Invalid, PreviewConfig previewConfig = null);

		public abstract void ClearModifiers(bool clearBaseValueModifiers = true, bool clearCurrentValueModifiers = true, bool triggerEvent = true);

		/// <summary>
		/// Protected so subclasses raise them when values change; outside code reaches them only
		/// through the add and remove listener methods below.
		/// </summary>
		protected readonly UnityEvent<AttributeDescriptor> onBaseValueChanged = new UnityEvent<AttributeDescriptor>();

		protected readonly UnityEvent<AttributeDescriptor> onCurrentValueChanged =
			new UnityEvent<AttributeDescriptor>();

		public abstract void UpdateLifeSpan(LifeSpan lifespan,
			Battle.TurnPhase previousPhase = Battle.TurnPhase.Invalid, Battle.TurnPhase newPhase = Battle.TurnPhase.Invalid);

		public abstract List<RuntimeModifier> GetPreviewModifiers();

		public abstract bool HasPreviewModifiers();

		public void AddBaseValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onBaseValueChanged.AddListener(listener);
		}

		public void AddCurrentValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onCurrentValueChanged.AddListener(listener);
		}

		public void RemoveBaseValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onBaseValueChanged.RemoveListener(listener);
		}

		public void RemoveCurrentValueChangedListener(UnityAction<AttributeDescriptor> listener)
		{
			onCurrentValueChanged.RemoveListener(listener);
		}

		public abstract void WriteToSaveData(AttributesSaveData saveData, bool forceSaveAllModifiers = false);
		public abstract void InitializeFromSaveData(List<RuntimeModifier> modifiers);

		public abstract ModifierReference FindModifierReference(ModifierID modifierID);

		public abstract string GetCurrentValueAsString();
		public abstract string GetBaseValueAsString();
		public abstract GenericValue GetCurrentGenericValue();
		public abstract GenericValue GetBaseGenericValue();

		public abstract string GetPreviewValueAsString(PreviewConfig previewConfig);

		public abstract bool DebugDrawGUI(bool expanded, bool showPreviewModifiers);

		/// <summary>
		/// Empty hook that subclasses may override.
		/// </summary>
		public virtual void OnEnable()
		{
			
		}
	}
}

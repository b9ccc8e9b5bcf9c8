/*
 * Pairs a list of card effects with the trigger type that fires them and an optional condition.
 * IsConditionFullfill accepts a trigger only if three things hold: its runtime type equals the
 * configured one, it is not excluded from battle-plan evaluation, and the condition, when enabled,
 * holds. The condition is checked against a MyExpressionContext built from the trigger data and
 * optional Self and Owner. CollectAdditionalVariables declares the variable names and types that
 * context exposes, and the character and weapon subclasses add Self and Owner. The character
 * variant also fills smart-string arguments by running its effects immediately against a fresh
 * trigger instance.
 */
using System;
using System.Collections.Generic;
using CardEngine.CardEffect.Triggers;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class CharacterTriggeredEffects : TriggeredEffects
	{
		public bool showInCharacterStatPanel;
		public Sprite effectIcon;
		public UnityEngine.Localization.LocalizedString effectName;
		public UnityEngine.Localization.LocalizedString effectDescription;

		public override void CollectAdditionalVariables(Dictionary<string, IAdditionalVariableInfo> additionalVariables)
		{
			base.CollectAdditionalVariables(additionalVariables);
			additionalVariables.Add("Self", new AdditionalVariablesHolder(typeof(ICharacter)));
		}

		/// <summary>
		/// Fills args by applying every effect immediately, against a new unpooled trigger instance
		/// and a preview context wrapping args, then releases the effect context.
		/// </summary>
		public void PrepareSmartStringArgs(Dictionary<string, string> args, PreviewCharacter cardUser, Battle.BattleManagerBase battleManager)
		{
			var triggerData = CreateEmptyTriggerData();
			var cardEffectContext = CardEffectContext.CreateCharacterTriggeredEffectContext(cardUser, triggerData, battleManager, true, false);
			var previewContext = new PreviewContext(true, false, null, args);
			foreach (var effect in effects)
			{
				effect.ApplyEffectImmediate(cardEffectContext, previewContext);
			}
			CardEffectContext.ReleaseContext(cardEffectContext);
		}
	}

	[Serializable]
	public class TriggeredEffects : IAdditionalVariablesCollector
	{
		[SerializeReference]
		public List<CardEffectBase> effects = new();

		/// <summary>
		/// Runtime type of the trigger data this entry reacts to. CreateEmptyTriggerData and
		/// IsConditionFullfill both read trigger.Type.
		/// </summary>
		[SerializeField, TypeReferences.ClassExtends(typeof(CardEffectTriggerBase), Grouping = TypeReferences.ClassGrouping.None, HideCommonAncestors = true)] protected TypeReferences.ClassTypeReference trigger;
		[SerializeField] private bool useCondition;
		[SerializeField] private bool ignoreInBattlePlanEvaluation = false;
		[SerializeField] private ExpressionEngine.BoolExpression<MyExpressionContext> condition;

		private bool IsForbidden()
		{
			return false;
		}

		/// <summary>
		/// Builds the trigger through Activator, so the configured type needs a public
		/// parameterless constructor. The instance does not come from TriggerPool.
		/// </summary>
		public CardEffectTriggerBase CreateEmptyTriggerData() => (CardEffectTriggerBase)Activator.CreateInstance(trigger.Type);

		public virtual void CollectAdditionalVariables(Dictionary<string, IAdditionalVariableInfo> additionalVariables)
		{
			// Dictionary.Add throws if TriggerData is already present, so the dictionary passed in
			// must not hold these keys yet.
			additionalVariables.Add("TriggerData", new AdditionalVariablesHolder(trigger.Type));
		}

		public bool IsConditionFullfill(CardEffectTriggerBase triggerData, bool battlePlanEvaluation, IAdditionalVariableInfo self = null, IAdditionalVariableInfo owner = null)
		{
			// This is an exact type match, so a trigger of a derived type is rejected as well.
			if (trigger.Type != triggerData.GetType())
			{
				return false;
			}
			if (battlePlanEvaluation && ignoreInBattlePlanEvaluation)
			{
				return false;
			}

			// With useCondition off, every matching trigger passes; otherwise the expression
			// decides, given a factory that builds its context.
			return !useCondition || condition.Evaluate(new(() => new(triggerData, self, owner)));
		}

		public class MyExpressionContext : ContextWithAttributes, IAdditionalVariablesProvider
		{
			private Dictionary<string, IAdditionalVariableInfo> additionalVariables = new();

			/// <summary>
			/// TriggerData is always present, while Self and Owner exist only when passed in, so
			/// expressions reading them rely on callers supplying them.
			/// </summary>
			public MyExpressionContext(CardEffectTriggerBase triggerData, IAdditionalVariableInfo self, IAdditionalVariableInfo owner)
			{
				additionalVariables.Add("TriggerData", triggerData);
				if (self != null)
				{
					additionalVariables.Add("Self", self);
				}
				if (owner != null)
				{
					additionalVariables.Add("Owner", owner);
				}
			}
			[ShowInExpressionDocumentation]
			public Dictionary<string, IAdditionalVariableInfo> AdditionalVariables => additionalVariables;
		}
	}

	[Serializable]
	public class WeaponTriggeredEffects : TriggeredEffects
	{
		/// <summary>
		/// Weapon entries expose the weapon as Self and its owning character as Owner, the same
		/// keys MyExpressionContext fills.
		/// </summary>
		public override void CollectAdditionalVariables(Dictionary<string, IAdditionalVariableInfo> additionalVariables)
		{
			base.CollectAdditionalVariables(additionalVariables);
			additionalVariables.Add("Self", new AdditionalVariablesHolder(typeof(IWeapon)));
			additionalVariables.Add("Owner", new AdditionalVariablesHolder(typeof(ICharacter)));
		}
	}
}

/*
 * Adds an evaluated attribute modifier to weapons: those of the card user, or those of every
 * living character in the effect range around each target. ApplyWeaponAttribute decides which
 * weapons of a character receive it. It bases this on the targetWeapon choice, the context's
 * weapon filter and applyToCardUser. As in the other modifier effects, the preview receives the
 * applied value, or a "min-max" range across targets.
 */
using System;
using System.Collections.Generic;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.UI;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class ApplyWeaponAttributeModifier : CardEffectBase
	{
		[SerializeField]
		private bool applyToCardUser = false;
		/// <summary>
		/// Which weapons get the modifier; AttackingWeapon and DefendingWeapon only pick a single
		/// weapon when applyToCardUser is set, and with it cleared they fall back to both hands.
		/// </summary>
		[SerializeField]
		private TargetWeapon targetWeapon = TargetWeapon.All;
		/// <summary>
		/// Only read when targetWeapon is Expression.
		/// </summary>
		[SerializeField]
		private IWeaponExpression<CardEffectExpressionContext> weaponExpression = new IWeaponExpression<CardEffectExpressionContext>();
		[SerializeField]
		private string descriptionToken = "modifierValue";
		[SerializeField]
		private SerializedModifierWithExpression<CardTargetExpressionContext> modifier = new SerializedModifierWithExpression<CardTargetExpressionContext>();
		[SerializeField]
		private EffectRange effectRange = new EffectRange();

		private enum TargetWeapon
		{
			All,
			AttackingWeapon,
			DefendingWeapon,
			ContextWeapon,
			Expression
		}

		public override bool SupportPreview => true;

		protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
		{
			effectContext.DebugContext?.AmendLastEffectBeginMessage(modifier.Modifier.attribute.name);

			if (applyToCardUser && effectContext.CardUser != null)
			{
				var evaluatedModifier = this.modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, new Target(effectContext.CardUser)));
				ApplyWeaponAttribute(effectContext, effectContext.CardUser, evaluatedModifier);

				// Unlike the target branch, this sets the description whenever a preview context
				// exists, regardless of PrepareSmartStringArgs.
				if (previewContext != null)
				{
					previewContext.SetSmartStringArg(descriptionToken, evaluatedModifier.GetGenericValue());
				}
			}
			else if (effectContext.HasTargets())
			{
				var minValue = GenericValue.invalid;
				var maxValue = GenericValue.invalid;

				foreach (var target in effectContext.targets.targets)
				{
					// Evaluated once per target, and that single result is given to every
					// character in the target's range.
					var evaluatedModifier = this.modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, target));

					if (previewContext != null && previewContext.PrepareSmartStringArgs)
					{
						var gv = evaluatedModifier.GetGenericValue();
						if (!maxValue.IsValid() || gv.CompareTo(maxValue) > 0)
						{
							maxValue = gv;
						}
						if (!minValue.IsValid() || gv.CompareTo(minValue) < 0)
						{
							minValue = gv;
						}
					}

					List<NavigationNode> effectedCells = new List<NavigationNode>();
					effectRange.ComputeEffectRange(effectContext, target, effectedCells);
					foreach (var node in effectedCells)
					{
						// Dead characters are skipped.
						foreach (var character in node.FindAnchorsWithComponent<EVROLIN.ICharacter>(character=>!character.LifeComponent.IsDead()))
						{		
							ApplyWeaponAttribute(effectContext, character, evaluatedModifier);
						}
					}
					previewContext?.AddRangePreview(effectedCells);
				}

				// Set once after all targets; e.g. targets evaluating to 2, 4 and 3 produce "2-4",
				// while identical values produce the single value.
				if (previewContext != null && previewContext.PrepareSmartStringArgs)
				{
					if (minValue.CompareTo(maxValue) == 0)
					{
						previewContext.SetSmartStringArg(descriptionToken, minValue);
					}
					else
					{
						previewContext.SetSmartStringArg(descriptionToken, string.Format("{0}-{1}", minValue, maxValue));
					}
				}
			}
			else if (previewContext != null && previewContext.PrepareSmartStringArgs)
			{
				try
				{
					previewContext.SetSmartStringArg(descriptionToken, modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, Target.nullTarget)).GetGenericValue());
				}
				catch (CardEffectContext.BlackBoardValueNotFoundException)
				{

				}
			}
		}

		private void ApplyWeaponAttribute(CardEffectContext effectContext, EVROLIN.ICharacter targetCharacter, Modifier modifier)
		{
			var debugSource = effectContext.CardDescriptor ? effectContext.CardDescriptor.name + " CardDescriptor" : null;

			// Adds the modifier to one weapon. Null weapons are ignored, and unless
			// ignoreContextFilter is set the weapon must match the context's WeaponFilter.
			void TryApplyWeapon(IWeapon weapon, bool ignoreContextFilter = false)
			{
				if (weapon == null) return;
				if (ignoreContextFilter || weapon.MatchFilter(effectContext.WeaponFilter))
				{
					weapon.AttributesComponent.AddModifier(modifier, debugSource: debugSource);
				}
			}

			// Expression and ContextWeapon each pick a single weapon and bypass the weapon filter.
			if (targetWeapon == TargetWeapon.Expression)
			{
				var weapon = weaponExpression.Evaluate(() => new CardEffectExpressionContext(effectContext));
				TryApplyWeapon(weapon, true);
			}
			else if (targetWeapon == TargetWeapon.ContextWeapon)
			{
				TryApplyWeapon(effectContext.Weapon, true);
			}
			else if (!applyToCardUser || targetWeapon == TargetWeapon.All)
			{
				// Reached for All, and for every choice when applyToCardUser is false: both hand
				// weapons are tried, each checked against the filter.
				TryApplyWeapon(targetCharacter.RightHandWeapon);
				TryApplyWeapon(targetCharacter.LeftHandWeapon);
			}
			else
			{
				// This local shadows the field, hence this.targetWeapon below. The filter is
				// applied by the lookup and again in TryApplyWeapon.
				IWeapon targetWeapon = null;
				if (this.targetWeapon == TargetWeapon.AttackingWeapon)
				{
					targetWeapon = targetCharacter.GetAttackWeapon(effectContext.WeaponFilter);
				}
				if (this.targetWeapon == TargetWeapon.DefendingWeapon)
				{
					targetWeapon = targetCharacter.GetDefendWeapon(effectContext.WeaponFilter);
				}
				TryApplyWeapon(targetWeapon);
			}
		}

		protected override void OnCollectHelpData(HelpDataCollection helpDatas)
		{
			modifier.CollectHelpData(helpDatas);
		}
	}
}

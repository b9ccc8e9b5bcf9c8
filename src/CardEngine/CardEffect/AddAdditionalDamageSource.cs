/*
 * Adds extra damage to an attack that is being prepared. The trigger expression is evaluated
 * against a context built from the current effect context. When it yields an
 * OnCharacterPrepareAttack trigger, the damage expression is evaluated the same way. The result is
 * attached to that trigger as an additional damage source of the configured damage type.
 */
using System;
using CardEngine.CardEffect.Triggers;
using Sirenix.OdinInspector;
using UnityEngine;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class AddAdditionalDamageSource : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
	{
		public override bool SupportPreview => true;
		
		[SerializeField] private ExpressionEngine.IntExpression<CardEffectExpressionContext> additionalDamage;
		[SerializeField] private EVROLIN.DamageType additionalDamageType;
 
		[SerializeField] 
		OnCharacterPrepareAttackExpression<CardEffectExpressionContext> triggerData = new ();
		
		protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
		{
			var trigger = triggerData.Evaluate(() => new CardEffectExpressionContext(effectContext));
			// When no trigger is found, the damage expression is never evaluated and nothing is
			// added.
			if (trigger != null)
			{
				var damage = additionalDamage.Evaluate(() => new CardEffectExpressionContext(effectContext));
				trigger.AddAdditionalDamageSource(new EVROLIN.DamageContext(
						damage, 
						null, null, additionalDamageType));
			}
		}
 
		[Serializable]
		public class OnCharacterPrepareAttackExpression<TContext> : ExpressionEngine.ValueExpression<TContext,
			OnCharacterPrepareAttack> where TContext : ExpressionEngine.ExpressionContextBase
		{
		}
	}
}

/*
 * Card effect that evaluates a float expression and stores the result in the effect context's
 * blackboard under valueName. It can also expose the result as a smart-string argument for preview
 * text.
 */
using System;
using System.Runtime.CompilerServices;
using DamageNumbersPro;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;


namespace CardEngine.CardEffect
{
	[Serializable]
	public class WriteBlackBoardValue : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
	{
		[SerializeField] private string valueName = "Value";
		[SerializeField] private bool addSmartStringToken = false;
		[SerializeField] private FloatExpression<CardEffectExpressionContext> value;

		public override bool SupportPreview => true;


		protected override void OnApplyEffectImmediate(CardEffectContext effectContext,
			PreviewContext previewContext)
		{
			var result = value.Evaluate(new(() => new(effectContext)));
			// The smart-string argument is skipped when previewContext is null; the blackboard
			// write always happens.
			if (addSmartStringToken)
			{
				previewContext?.SetSmartStringArg(valueName, result);
			}
			effectContext.AddValueToBlackBoard(valueName, result);
		}
	}
}

/*
 * Asks the played card instance to stay in hand after play, but only during real application;
 * preview calls, which carry a preview context, change nothing.
 */
using System;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class StayInHandAfterPlay : CardEffectBase
	{
		protected override void OnApplyEffectImmediate(CardEffectContext effectContext,
			PreviewContext previewContext)
		{
			if (previewContext == null)
			{
				effectContext.CardInstance.RequestStayInHandAfterPlay();
			}
		}
	}
}

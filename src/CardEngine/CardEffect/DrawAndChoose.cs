/*
 * Lets the player pick from a set of cards, moves the picks into the hand and then deals with the
 * cards left over. The selector fills two lists in a single call: the chosen cards and the ones
 * offered but not chosen. Each chosen card is added to the hand. When triggerOnDrawEffect is set,
 * each chosen card also fires a draw trigger, and the next card waits until that trigger's effects
 * finish. The leftover cards are then exhausted, sent to the discard pile or left untouched,
 * depending on unselectedCardBehavior.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using CardEngine.CardEffect;
using CardEngine.CardEffect.CardsSelectors;
using CardEngine.CardEffect.Triggers;
using Coffee.UIEffects;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using Helpers;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class DrawAndChoose : CardEffectBase, IActiveDiscardEffect, IMonsterEffect
	{
		/// <summary>
		/// Chooses what happens to offered cards the player did not pick. Only Exhausted and
		/// GotoDiscardStack have a branch in OnApplyEffect, so BackToOriginalStack leaves the cards
		/// as the selector left them.
		/// </summary>
		private enum UnselectedCardBehavior
		{
			BackToOriginalStack,
			GotoDiscardStack,
			Exhausted
		}
		
		[SerializeReference] private CardsSelector cardsSelector = new SelectCardsFromStack();
		[SerializeField] UnselectedCardBehavior unselectedCardBehavior;
		[SerializeField] private bool triggerOnDrawEffect = true;

		/// <summary>
		/// Returns a one-element list holding the SelectCardsFromStack type.
		/// </summary>
		IEnumerable<Type> GetCardsSelectorClasses()
		{
			List<Type> types = new List<Type>();
			types.Add(typeof(SelectCardsFromStack));
			return types;
		}

		/// <summary>
		/// Reports false, so this effect does not take part in preview.
		/// </summary>
		public override bool SupportPreview => false;
		
		protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken)
		{
			var cards = new List<CardInstance>();
			var unselectedCards = new List<CardInstance>();
			// The null argument means no extra filter. The selector writes the picks into cards
			// and the rest into unselectedCards.
			await cardsSelector.SelectCards(effectContext, null, cards, unselectedCards, cancellationToken);

			CardsManager cardsManager = effectContext.CardsManager as CardsManager;
			foreach (var card in cards)
			{
				cardsManager.AddCardToHand(card);

                if (triggerOnDrawEffect)
                {
                    // The pooled trigger data is released only after the awaited
                    // ApplyTriggeredEffects call returns, so it stays valid while triggered
                    // effects run.
                    var triggerData = TriggerPool.Acquire<OnDrawCard>().Init(card, false);
                    await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext, previewContext, cancellationToken);
                    TriggerPool.Release(triggerData);
                }

            }

            // This check and the next one compare against different values, so at most one of the
            // two loops runs.
            if (unselectedCardBehavior == UnselectedCardBehavior.Exhausted)
            {
				foreach (var card in unselectedCards)
				{
					await cardsManager.ExhaustCard(card, false, cancellationToken);
				}
            }

            if (unselectedCardBehavior == UnselectedCardBehavior.GotoDiscardStack)
            {
                foreach (var card in unselectedCards)
                {
                    cardsManager.SendToDiscardPile(card);
                }
            }
		}

		public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
		{
			cardsSelector?.PrepareSmartStringArgs(effectContext, previewContext);
		}

		protected override void OnCollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
		{
			base.OnCollectHelpData(helpDatas);
			// Exhaust help is added only when leftover cards get exhausted, matching the Exhausted
			// branch in OnApplyEffect.
			if (unselectedCardBehavior == UnselectedCardBehavior.Exhausted)
			{
				helpDatas.Add(GlobalSettings.HelpSettings.exhaust);
			}

            
        }
	}
}

/*
 * Makes new battle copies of cards the player selects and puts each copy in a configured
 * destination. The number of copies is evaluated once, before selection, and every selected card
 * gets that many copies. For example, 2 selected cards with a count of 3 give 6 new cards. Each
 * new card belongs to the deck of the card it was copied from. It either carries over that card's
 * attributes or starts fresh from its descriptor, and it then receives the configured modifiers.
 * OnPrepareSmartString evaluates the same count expression so the card text can show it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CardEngine.CardEffect.CardsSelectors;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using Helpers;
using EVROLIN;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class DuplicateCards : CardEffectBase, IActiveDiscardEffect
	{
		[SerializeReference] private CardsSelector cardSelector = null;
		[SerializeField] private bool showcaseDuplicatedCard = true;
		[SerializeField] private bool canDuplicateSelf = true;
		[SerializeField] private bool copyAttributes = true;
		[SerializeField] IntExpression<CardEffectExpressionContext> numberOfCopiesExpression = new IntExpression<CardEffectExpressionContext>();
		[SerializeField] CardDestination destination = CardDestination.Hand;
		[SerializeField] private List<GameplayAttributes.SerializedModifierWithExpression<CardTargetExpressionContext>> cardModifiers;
		[SerializeField] private string numberOfCopiesToken = "numberOfCopies";

		IEnumerable<Type> GetCardsSelectorClasses()
		{
			return Class.GetDerivedClass<CardsSelector>();
		}
		
		public override bool SupportPreview => true;
		
		override protected IEnumerator OnApplyEffectCoroutine(CardEffectContext effectContext)
		{
			var count = numberOfCopiesExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
			List<CardInstance> selectedCards = new List<CardInstance>();
			// The filter keeps the card being played out of the selection unless canDuplicateSelf
			// is set. All other cards pass.
			yield return cardSelector.SelectCards(effectContext, cardInstance=> canDuplicateSelf || cardInstance != effectContext.CardInstance, selectedCards).ToCoroutine();

			foreach (var card in selectedCards)
			{
				GenerateCards(effectContext, card, count);
			}
		}
		
		public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
		{
			var count = numberOfCopiesExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
			previewContext.SetSmartStringArg(numberOfCopiesToken, count);
		}
		
		/// <summary>
		/// Runs count times for one original card. A count of zero or less adds nothing.
		/// </summary>
		private void GenerateCards(CardEffectContext effectContext,CardInstance originalCard, int count)
		{
			DeckID deckID = originalCard.DeckId;
			for (int i = 0; i < count; i++)
			{
				CardInstance card;
				// With copyAttributes the copy is made from the original instance. Otherwise only
				// its descriptor is used, so the new card starts with default attributes.
				if (copyAttributes)
				{
					card = effectContext.CardsManager.AddCardCopy(deckID, originalCard, destination, CardInstanceType.BattleCard, true,
						showcaseDuplicatedCard, showcaseDuplicatedCard);
				}
				else
				{
					card = effectContext.CardsManager.AddCard(deckID, originalCard.CardDescriptor, destination, CardInstanceType.BattleCard, true,
						showcaseDuplicatedCard, showcaseDuplicatedCard);
				}

				// Tags each modifier with the source card's descriptor name, for example "Strike
				// CardDescriptor". The tag is null when the context has no descriptor.
				var source = effectContext.CardDescriptor != null ? effectContext.CardDescriptor.name + " CardDescriptor" : null;
				foreach (var modifierInfo in cardModifiers)
				{
					// Each modifier is evaluated in a target context aimed at the card user, and
					// it is evaluated anew for every copy.
					var modifier = modifierInfo.Evaluate(new ContextAllocator<CardTargetExpressionContext>(() => new CardTargetExpressionContext(effectContext, new Target(effectContext.CardUser))));
					card.AttributesComponent.AddModifier(modifier, true, source);
				}
			}
		}
	}
}

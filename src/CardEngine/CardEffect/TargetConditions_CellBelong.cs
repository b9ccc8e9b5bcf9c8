/*
 * Card effect that adds characters or navigation cells to the effect context's target list.
 * targetCandidatesCollector chooses where a candidate comes from: a character expression, a
 * navigation-node expression, or every character in the battle. When cardTarget is set, its
 * potential targets act as a filter, and a candidate whose cell is not among them is dropped. The
 * work is synchronous, so OnApplyEffect returns an already completed task. Debug messages record
 * each expression candidate and each rejection.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class TryAddTargetCharacters : CardEffectBase
	{
		private enum TargetCandidatesCollector
		{
			CharacterExpression,
			NavigationNodeExpression,
			AllCharacters
		}

		/// <summary>
		/// Chooses which source feeds candidates. Any value other than the two expression modes
		/// falls through to the all-characters loop.
		/// </summary>
		[SerializeField] private TargetCandidatesCollector targetCandidatesCollector = TargetCandidatesCollector.AllCharacters;
		[SerializeField] private ICharacterExpression<CardEffectExpressionContext> targetCandidate = new();
		[SerializeField] private NavigationNodeExpression<CardEffectExpressionContext> targetNodeCandidate = new();

		/// <summary>
		/// Optional target rule. When null, nothing is filtered and every non-null candidate is
		/// added.
		/// </summary>
		[SerializeReference]
		private CardTarget.CardTargetBase cardTarget;

		public override bool SupportPreview => true;

		private static IEnumerable<Type> GetCardTargetClasses() => Class.GetDerivedClass<CardTarget.CardTargetBase>();

		protected override UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext,
			System.Threading.CancellationToken cancellationToken = new())
		{
			string CandidateName(ICharacter candidate) => candidate == null ? "null" : candidate.name;

			TargetCandidates potentialTargets = null;
			if (cardTarget != null)
			{
				// The target context is only needed to compute potentialTargets, so it is released
				// straight after.
				var cardTargetContext = CardTarget.CardTargetContext.CreateFromCardEffectContext(effectContext);
				potentialTargets = cardTarget.GetPotentialTargets(cardTargetContext);
				CardTarget.CardTargetContext.ReleaseContext(cardTargetContext);
			}
			switch (targetCandidatesCollector)
			{
				case TargetCandidatesCollector.CharacterExpression:
				{
					var candidate = targetCandidate.Evaluate(new(() => new(effectContext)));
					effectContext.DebugContext?.AmendLastEffectBeginMessage(CandidateName(candidate));
					if (!TryAddTarget(effectContext, candidate, potentialTargets))
					{
						effectContext.DebugContext?.AmendLastEffectBeginMessage($"{CandidateName(candidate)}: Not a valid target");
					}
					break;
				}
				case TargetCandidatesCollector.NavigationNodeExpression:
				{
					var candidate = targetNodeCandidate.Evaluate(new(() => new(effectContext)));
					effectContext.DebugContext?.AmendLastEffectBeginMessage($"{candidate}");
					if (!TryAddTarget(effectContext, candidate, potentialTargets))
					{
						effectContext.DebugContext?.AmendLastEffectBeginMessage($"{candidate}: Not a valid target");
					}
					break;
				}
				default:
				{
					// Each battle character is tried in turn, and rejections are not reported. The
					// "All Characters" message is appended once per character.
					foreach (var candidate in effectContext.BattleManager.BattleCharacters)
					{
						effectContext.DebugContext?.AmendLastEffectBeginMessage("All Characters");
						TryAddTarget(effectContext, candidate, potentialTargets);
					}
					break;
				}
			}
			return UniTask.CompletedTask;
		}

		/// <summary>
		/// Adds a character target if it is non-null and, when a filter exists, its current cell is
		/// found in it; returns whether it was added. Example: a filter holding only cell A rejects
		/// a character standing on cell B.
		/// </summary>
		private bool TryAddTarget(CardEffectContext effectContext, ICharacter candidate, TargetCandidates potentialTargets)
		{
			if (potentialTargets != null && candidate != null && potentialTargets.FindNavigationNode(candidate.NavigationAnchor.CurrentCell) < 0)
			{
				candidate = null;
			}

			// The targets holder is created on the first successful add, so it stays null when
			// nothing passes.
			if (candidate != null)
			{
				(effectContext.targets ??= new()).targets.Add(new(candidate));
			}

			return candidate != null;
		}

		/// <summary>
		/// Applies the same rule to a cell. NavigationNode.invalid counts as no candidate and is
		/// never added.
		/// </summary>
		private bool TryAddTarget(CardEffectContext effectContext, NavigationNode candidate, TargetCandidates potentialTargets)
		{
			if (potentialTargets != null && candidate != NavigationNode.invalid && potentialTargets.FindNavigationNode(candidate) < 0)
			{
				candidate = NavigationNode.invalid;
			}

			if (candidate != NavigationNode.invalid)
			{
				(effectContext.targets ??= new()).targets.Add(new(candidate));
			}

			return candidate != NavigationNode.invalid;
		}
	}
}

/*
 * Card effect that removes pooled game objects carrying a chosen component from each target cell
 * that passes the target condition, returning them to their pool. It counts removals per target
 * and in total and, when a blackboard name is set, writes both counts.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Helpers;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class UnspawnAnchorWithComponent : CardEffectBase
	{
		[SerializeField, TypeReferences.ClassExtends(typeof(MonoBehaviour), Grouping = TypeReferences.ClassGrouping.ByAddComponentMenu)] private TypeReferences.ClassTypeReference component;
		[SerializeField] private string blackBoardValueTotalGaoUnspawned;

		public override bool SupportTargetCondition => true;
		public override bool SupportPreview => false;

		protected override void OnApplyEffectImmediate(CardEffectContext cardEffectContext, PreviewContext preview)
		{
			int totalUnspawn = 0;

			// targets is read without a null check, so the context must already hold a target
			// list.
			foreach (var target in cardEffectContext.targets.targets)
			{
				int unspawnCount = 0;
				if (FullFillTargetCondition(cardEffectContext, target))
				{
					var gaoList = new List<GameObject>();
					
					target.cell.FindGameObjectWithComponent(gaoList, component.Type);
					foreach (var gao in gaoList)
					{
						if (gao.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
						{
							poolablePrefab.ReturnToPool();
							++unspawnCount;
							++totalUnspawn;
						}
						else
						{
							Debug.LogError("Trying to unspawn a gao with not poolable prefab");
						}
					}
				}

				// Written for every target when a name is set, including targets that failed the
				// condition, which get 0. Example: targets with 2 and 0 removals get 2 and 0, and
				// the total is 2.
				if (blackBoardValueTotalGaoUnspawned != null && blackBoardValueTotalGaoUnspawned != "")
				{
					cardEffectContext.AddValueToTargetBlackBoard(target, blackBoardValueTotalGaoUnspawned, unspawnCount);
				}
			}
			
			if (blackBoardValueTotalGaoUnspawned != null && blackBoardValueTotalGaoUnspawned != "")
			{
				cardEffectContext.AddValueToBlackBoard(blackBoardValueTotalGaoUnspawned, totalUnspawn);
			}
		}
	}
}

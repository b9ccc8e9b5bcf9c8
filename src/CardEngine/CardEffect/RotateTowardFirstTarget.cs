/*
 * Outside immediate mode, turns the card user toward a target cell and then waits a configurable
 * delay. The chosen cell is the last target whose cell is not the user's current cell. If no
 * target qualifies, the node keeps its default value, and rotation happens only when that value
 * differs from NavigationNode.invalid and the user has a LocomotionComponent.
 */
using System;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using Sirenix.OdinInspector;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect called Rotate
	/// </summary>
    [Serializable]
    public class RotateTowardFirstTarget : CardEffectBase, IMonsterEffect
    {
        [SerializeField] private bool useDefaultRotationSpeed = true;
        [SerializeField, Unit(Units.DegreesPerSecond)] private float rotationSpeed = 360f;
        [SerializeField] private float delay = 0;
        
        public override bool PlayWithDeadCardUser => false;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
	        if (!effectContext.immediate)
	        {
				NavigationNode targetCell = new NavigationNode();
				foreach (Target eff in effectContext.targets.targets)
				{
                    if (eff.cell != effectContext.CardUser.NavigationAnchor.CurrentCell) {
                        targetCell = eff.cell;
                    }
                }
				if (effectContext.targets != null && targetCell != NavigationNode.invalid && targetCell != NavigationNode.invalid)
				{
					if (effectContext.CardUser.TryGetComponent(out LocomotionComponent locomotionComponent))
					{
						// RotateToward is re-evaluated on every poll and the wait ends once it
						// returns 0.1 or less; NaN is passed as the speed when
						// useDefaultRotationSpeed is set.
						await UniTask.WaitWhile(() => locomotionComponent.RotateToward(targetCell.GetPosition(), useDefaultRotationSpeed ? float.NaN: rotationSpeed) > 0.1f, cancellationToken: cancellationToken);
					}
				}

				await UniTask.Delay(TimeSpan.FromSeconds(delay), cancellationToken: cancellationToken);
			}
        }
    }
}

/*
 * Requests a pause on each target's cell for every target whose character is moving, and records
 * those targets. When waiting is enabled, it then awaits each recorded character reaching its
 * cell. All requests are issued before any wait, so every character starts heading for its pause
 * at once.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°29
	/// </summary>
    [Serializable]
    public class RequestPauseOnTargetNode : CardEffectBase, IMonsterEffect
    {
        [SerializeField] private bool waitForTargetOnNode = true;
        
        protected override bool DetectUsage()
        {
            return true;
        }
        
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
            List<Target> pausedTargets = new List<Target>();
            foreach (Target target in effectContext.targets.targets)
            {
                if (target.character == null)
                    continue;

                if (target.character.TryGetComponent(out EVROLIN.LocomotionComponent locomotion))
                {
                    if (locomotion.IsMoving())
                    {
                        locomotion.RequestPauseOnCell(target.cell);
                        pausedTargets.Add(target);
                    }
                }
            }

            if (waitForTargetOnNode)
            {
                foreach (Target target in pausedTargets)
                {
                    // The character is checked again before the wait because the predicate below
                    // reads the character's anchor on every poll.
                    if (target.character == null)
                        continue;
                    // The waits run one after another, but the characters move at the same time,
                    // so the total wait is roughly the slowest arrival rather than the sum.
                    await UniTask.WaitWhile(() => target.character.NavigationAnchor.CurrentCell != target.cell, cancellationToken: cancellationToken);
                }
            }
        }
    }
}

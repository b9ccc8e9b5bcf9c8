/*
 * Outside preview, walks the effect's targets and cancels the pause on each target's own cell for
 * every target whose character has a LocomotionComponent and is moving.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°29
	/// </summary>
    [Serializable]
    public class CancelPauseOnTargetNode : CardEffectBase, IMonsterEffect
    {
        protected override bool DetectUsage()
        {
            return true;
        }
        
        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            if (previewContext != null)
                return;

            foreach (Target target in effectContext.targets.targets)
            {
                // Targets that are only a cell carry no character to act on, so they are skipped.
                if (target.character == null)
                    continue;
                
                if (target.character.TryGetComponent(out EVROLIN.LocomotionComponent locomotion))
                {
                    if (locomotion.IsMoving())
                        locomotion.CancelPauseOnCell(target.cell);
                }
            }
        }
    }
}

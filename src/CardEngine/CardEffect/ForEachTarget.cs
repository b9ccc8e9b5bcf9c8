/*
 * Runs the nested effects once per selected target of the card, each time in a clone limited to
 * that target, with CurrentCharacter set to the target's character. Without targets, a preview
 * still runs the effects once with a null character and a null single target.
 */
using System;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using CardEngine.Debugging;
using EVROLIN;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ForEachTarget : ForEach
    {
        protected override string InfoBoxText => "Apply a list of card effect for each target of the card.\n" +
                                                 base.InfoBoxText;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext =
            null, System.Threading.CancellationToken cancellationToken = new())
        {
            if (effectContext.HasTargets())
            {
                // Targets are processed in list order, and all nested effects finish on one target
                // before the next starts.
                foreach (Target target in effectContext.targets.targets)
                {
                    effectContext.AddAdditionalExpressionVariables(CurrentCharacterVariableName, target.character);
                    CardEffectContext singleTargetEffectContext = effectContext.CloneWithSingleTarget(target);
                    foreach (CardEffectBase cardEffect in this.effects)
                    {
                        await cardEffect.ApplyEffect(singleTargetEffectContext, cancellationToken, previewContext);
                    }
                }
                
                // Cleared only after the last target has been handled.
                effectContext.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
            }
            else if (previewContext != null)
            {
                // Preview path: the effects run once so their outcome can be shown even though no
                // target is chosen yet.
                effectContext.AddAdditionalExpressionVariables<ICharacter>(CurrentCharacterVariableName, null);
                CardEffectContext singleTargetEffectContext = effectContext.CloneWithSingleTarget(null);
                foreach (CardEffectBase cardEffect in this.effects)
                {
                    await cardEffect.ApplyEffect(singleTargetEffectContext, cancellationToken, previewContext);
                }
                effectContext.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            // Also prepares strings after application if no targets are left, defining
            // CurrentCharacter as null for the duration.
            if (!effectApplied || !context.HasTargets())
            {
                context.AddAdditionalExpressionVariables<ICharacter>(CurrentCharacterVariableName, null);
                foreach (CardEffectBase cardEffect in this.effects)
                {
                    cardEffect.OnPrepareSmartString(context, previewContext, effectApplied);
                }
                context.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
            }
        }
    }
}

/*
 * Runs the nested effects once for each battle character that is among the card's allowed targets,
 * whether selected or not. Each pass uses a single-target context and sets CurrentCharacter to
 * that character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using CardEngine.Debugging;
using EVROLIN;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ForEachAllowedTarget : ForEach
    {
        protected override string InfoBoxText => "Apply a list of card effect for each Allowed target of the card, whether they have been selected or not\n" +
                                                 base.InfoBoxText;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext =
            null, System.Threading.CancellationToken cancellationToken = new())
        {
            // Does nothing unless the card instance, its allowed-target list and the battle
            // manager all exist.
            if (effectContext.CardInstance != null && effectContext.CardInstance.AllowedTargets != null && effectContext.BattleManager != null)
            {
                using (ListPool<ICharacter>.Get(out List<ICharacter> characters))
                {
                    // Iterates a pooled copy, so the loop does not enumerate the manager's live
                    // collection while effects are awaited.
                    characters.AddRange(effectContext.BattleManager.BattleCharacters);
                    
                    foreach (ICharacter character in characters)
                    {
                        // Matches on OriginalCharacter rather than on the character reference;
                        // order follows the battle's character list, not the allowed-target list.
                        if (effectContext.CardInstance.AllowedTargets.Any(target => target.OriginalCharacter == character.OriginalCharacter))
                        {
                            effectContext.AddAdditionalExpressionVariables(CurrentCharacterVariableName, character);
                            CardEffectContext singleTargetEffectContext = effectContext.CloneWithSingleTarget(new Target(character));
                            foreach (CardEffectBase cardEffect in this.effects)
                            {
                                // Every nested effect finishes on one character before the next
                                // matching character is visited.
                                await cardEffect.ApplyEffect(singleTargetEffectContext, cancellationToken, previewContext);
                            }
                        }
                    }
                    
                    // Removed once after the loop, not after each character.
                    effectContext.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
                }
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            // String preparation also runs after application when no targets remain, with
            // CurrentCharacter defined as null so the nested effects see the variable.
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

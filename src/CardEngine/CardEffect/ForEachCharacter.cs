/*
 * Runs the nested effects once for each hero and/or monster on the battlefield, with
 * CurrentCharacter set to that character. It passes the outer context itself rather than a
 * single-target clone. The nested effects therefore keep the card's own targets and see the
 * character only through the expression variable.
 */
using System;
using System.Collections.Generic;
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
    public class ForEachCharacter : ForEach
    {
        [SerializeField]
        private bool heroes = true;

        [SerializeField]
        private bool monsters = true;

        protected override string InfoBoxText => "Apply a list of card effect for each character of the battle field.\n" +
                                                 base.InfoBoxText;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext =
            null, System.Threading.CancellationToken cancellationToken = new())
        {
            if (effectContext.BattleManager != null)
            {
                using (ListPool<ICharacter>.Get(out List<ICharacter> characters))
                {
                    // Heroes are gathered before monsters, so with both flags set every hero is
                    // handled first; with both flags off nothing runs.
                    if (this.heroes)
                    {
                        // Characters are copied into a pooled list, so the loop doesn't walk the
                        // manager's collections while effects are awaited.
                        characters.AddRange(effectContext.BattleManager.BattleHeroes);
                    }

                    if (this.monsters)
                    {
                        characters.AddRange(effectContext.BattleManager.BattleMonsters);
                    }

                    foreach (ICharacter character in characters)
                    {
                        effectContext.AddAdditionalExpressionVariables(CurrentCharacterVariableName, character);
                        foreach (CardEffectBase cardEffect in this.effects)
                        {
                            // Every nested effect finishes for one character before the next
                            // character begins.
                            await cardEffect.ApplyEffect(effectContext, cancellationToken, previewContext);
                        }
                    }
                    effectContext.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
                }
                effectContext.RemoveAdditionalExpressionVariables(CurrentCharacterVariableName);
            }
        }
        
        public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext, bool effectApplied)
        {
            // Only before application: CurrentCharacter is defined as null while the nested
            // effects prepare their strings, then removed.
            if (!effectApplied)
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

using System;
using System.Collections.Generic;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.Save;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using UnityEngine.Localization;
using static CardEngine.CardEffect.CardTargetExpressionContext;
using CardEngine.CardCondition;
using CardEngine.CardEffect;
using CardEngine.CardTarget;
using Helpers;

namespace CardEngine.CardTarget
{
    [Serializable]
    public class AttackPosition : Cell
    {
        [SerializeField] private TargetRange attackRange;
        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            var potentialCells = base.GetPotentialTargets(targetContext);
            var result = new TargetCandidates()
            {
                minNumberOfTargetToPick = 1,
                targetArea = new List<NavigationNode>()
            };

            foreach (var potentialCell in potentialCells.targets)
            {
                var targetList = attackRange.GetAllTargetInRange(targetContext, targetFilter: targetCell =>
                {
                    foreach (var anchoredCharacter in targetCell.FindAnchorsWithComponent<ICharacter>(character => !character.LifeComponent.IsDead()))
                    {
                        if (anchoredCharacter==null)
                            continue;

                        if (targetContext.allowedTargets == null)
                        {
                            return new Target(anchoredCharacter);
                        }
                        foreach (var target in targetContext.allowedTargets)
                        {
                            if (target.OriginalCharacter == anchoredCharacter.OriginalCharacter)
                            {
                                return new Target(anchoredCharacter);
                            }
                        }
                    }
                    return null;
                }, originCell:potentialCell.cell);
                if (targetList.targets.Count > 0)
                {
                    result.targetArea.Add(potentialCell.cell);
                    result.TryAddTarget(potentialCell);
                }
            }
            
            return result;
        }

        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);
            attackRange.PrepareSmartStringArgs(args, context);
        }
        #if UNITY_EDITOR
        [UnityEngine.Scripting.Preserve]
        private string InternalExtraInformationDescriptionExpression()
        {
            return "Right-Click For range preview";
        }
        #endif
    }
}

using System;
using System.Collections.Generic;
using Battle;
using CardEngine.CardCondition;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;


namespace CardEngine.CardTarget
{
    [Serializable]
    public abstract class CharacterTargetWithRange : CardTargetCharacterWithFilter
    {
        [SerializeField] protected TargetRange targetRange;
        public override bool IsContactTarget()
        {
            return targetRange.IsContactRange();
        }

        public override bool IsAllBoardTarget()
        {
            return targetRange.IsAllBoardRange();
        }

        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);
            targetRange.PrepareSmartStringArgs(args, context);
        }

        protected TargetList GetAllTargetInRange(CardTargetContext targetContext, List<NavigationNode> targetArea = null)
        {
#if UNITY_EDITOR
            if (targetContext.CardUser == null)
                Debug.LogError("CardUser is null");
#endif
            return targetRange.GetAllTargetInRange(targetContext, 
                targetFilter: (targetCell) =>
                {
                    foreach (var anchoredCharacter in targetCell.FindAnchorsWithComponent<ICharacter>())
                    {
                        if (anchoredCharacter==null)
                            continue;
                        if (IsCandidateValid(targetContext, anchoredCharacter))
                            return new Target(anchoredCharacter);
                    }
                    return null;
                }, targetArea: targetArea);
        }

        public override bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target)
        {
            if (!base.CanPlayCardOnTarget(targetContext, target))
                return false;
            return targetRange.IsTargetInRange(targetContext, target);
        }

        public override bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate)
        {
            if (targetRange.ExcludeCardUser)
            {
                if (targetContext.CardUser != null && targetContext.CardUser.OriginalCharacter == candidate.OriginalCharacter)
                    return true;
            }
            return base.IsCandidateNeverValid(targetContext, candidate);
        }

        public bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon)
        {
            return targetRange.QuickRangeCheck(navigationNode, target, weapon);
        }

        #if  UNITY_EDITOR
        [UnityEngine.Scripting.Preserve]
        private string InternalExtraInformationDescriptionExpression()
        {
            return "Right-Click For range preview";
        }
        #endif
    }
}

/*
 * Targets only the card user. Candidate search returns a single-entry list holding the user, or
 * null when there is no user or the user fails the candidate check. Other characters are reported
 * as never valid, and playing requires the target to stand on the user's current cell.
 */
using CardEngine.CardCondition;
using CardEngine.CardEffect;
using System;
using UnityEngine;
using EVROLIN;
using EVROLIN.Navigation;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class Self : CardTargetCharacter, IMonsterTarget
    {
        //------------------------------------------------------------------------------------------------------------
        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            // Make sure the card has a user (it is not the case for commands cards)
            if (targetContext.CardUser == null)
            {
                return null;
            }

            // Reuses the shared candidate rules, so a user that fails them leaves the card with no
            // target at all.
            if (!IsCandidateValid(targetContext, targetContext.CardUser))
            {
                return null;
            }

            return new TargetCandidates
            {
                minNumberOfTargetToPick = 1,
                targets = new() { new Target(targetContext.CardUser) }
            };
        }

        public override bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate)
        {
            // Any character other than the user is rejected outright; the base rules are consulted
            // only for the user.
            if (targetContext.CardUser != candidate)
            {
                return true;
            }

            return base.IsCandidateNeverValid(targetContext, candidate);
        }

        public override bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target)
        {
            if (!base.CanPlayCardOnTarget(targetContext, target))
            {
                return false;
            }

            return targetContext.CardUser.NavigationAnchor.CurrentCell == target.NavigationAnchor.CurrentCell;
        }

        public override TargetType GetTargetType() => TargetType.AllTargets;
        public bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon)
        {
            // Always in range, whatever the node, target or weapon.
            return true;
        }
    }
}

/*
 * Card target for the battle manager itself, with nothing to select: it yields no candidates and
 * no characters, and rejects every candidate. Because minNumberOfTargetToPick is 0, the base
 * HasEnoughPotentialTargets treats it as satisfied, so a card using it needs no pick.
 */
using System;
using System.Collections.Generic;
using Battle;
using EVROLIN;
using EVROLIN.Navigation;

namespace CardEngine.CardTarget
{
    [Serializable]
    public class BattleManager : CardTargetBase, IMonsterTarget
    {
        public bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target)
        {
            return false;
        }

        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            return new TargetCandidates()
            {
                minNumberOfTargetToPick = 0,
                targets = new List<Target>(),
            };
        }
        public override TargetType GetTargetType()
        {
            return TargetType.NoTarget;
        }

        /// <summary>
        /// Returns true for every candidate, the reverse of the CardTargetCharacter default.
        /// </summary>
        public bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate)
        {
            return true;
        }

        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<ICharacter> characters)
        {
            // do nothing
        }

        /// <summary>
        /// Always passes, since this target has no range to check.
        /// </summary>
        public bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon)
        {
            return true;
        }
    }
}

/*
 * Offers every target found by the inherited range query as one all-at-once selection, along with
 * the covered area for display.
 */
using EVROLIN;
using EVROLIN.Navigation;
using System;
using System.Collections.Generic;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class AllCharacters : CharacterTargetWithRange, IMonsterTarget
    {
        //------------------------------------------------------------------------------------------------------------
        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            List<NavigationNode> targetArea = new List<NavigationNode>();
            TargetList targetList = GetAllTargetInRange(targetContext, targetArea);

            // The count is at least 1, so finding zero targets still passes 1 as both counts. The
            // area is null rather than an empty list when no cell was collected.
            int nbTarget = Math.Max(1, targetList.Count);
            return new TargetCandidates(targetList, nbTarget, nbTarget, targetArea.Count > 0 ? targetArea : null);
        }

        public override TargetType GetTargetType() => TargetType.AllTargets;
    }
}

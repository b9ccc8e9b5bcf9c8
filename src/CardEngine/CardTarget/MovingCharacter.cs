/*
 * Lets a card pick one moving character whose planned path enters the user's range. Characters
 * that pass the candidate check and whose LocomotionComponent reports movement are gathered first.
 * Only then is the range queried, with every in-range cell kept as a target. Each moving character
 * becomes a target on the first cell of its trajectory, after the starting node, that lies in that
 * range.
 */
using EVROLIN;
using EVROLIN.Navigation;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class MovingCharacter : CharacterTargetWithRange, IMonsterTarget
    {
        //------------------------------------------------------------------------------------------------------------
        protected TargetList GetAllMovingTargetInRange(CardTargetContext targetContext, List<NavigationNode> targetArea = null)
        {
            List<ICharacter> movingCharacters = new List<ICharacter>();
            foreach (ICharacter candidate in targetContext.BattleManager.BattleCharacters)
            {
                if (candidate != null && IsCandidateValid(targetContext, candidate))
                {
                    if (candidate.TryGetComponent(out LocomotionComponent locomotion) && locomotion.IsMoving())
                    {
                        movingCharacters.Add(candidate);
                    }
                }
            }

            TargetList targets = new TargetList();
            // With no moving candidate the range is never queried, so targetArea stays empty and
            // the returned list is empty.
            if (movingCharacters.Count > 0)
            {
                TargetList targetList = targetRange.GetAllTargetInRange(targetContext, FilterTarget, targetArea, true);
                foreach (ICharacter movingCharacter in movingCharacters)
                {
                    List<NavigationNode> movementTrajectory = movingCharacter.GetComponent<LocomotionComponent>().GetMovementTrajectory();
                    if (movementTrajectory != null)
                    {
                        bool isFirstCell = true;
                        foreach (var node in movementTrajectory)
                        {
                            if (isFirstCell)
                            {
                                isFirstCell = false;
                                // The first trajectory node is skipped and never tested against
                                // the range.
                                continue;
                            }

                            if (targetList.FindUnderlyingCell(node) >= 0)
                            {
                                targets.TryAddTarget(new Target(movingCharacter, node));
                                // Stops at the first matching node, so each moving character
                                // yields at most one target, placed on that node.
                                break;
                            }
                        }
                    }
                }
            }
            return targets;

            // Turns every in-range cell into a cell target so that FindUnderlyingCell can look
            // trajectory nodes up in the resulting list.
            Target FilterTarget(NavigationNode targetCell)
            {
                return new Target(targetCell);
            }
        }

        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            if (targetContext.CardUser == null)
            {
                return null;
            }

            List<NavigationNode> targetArea = new List<NavigationNode>();
            // Passes 1 as both counts. The area is null when the range collected no cell.
            return new TargetCandidates(GetAllMovingTargetInRange(targetContext, targetArea), 1, 1, targetArea.Count > 0 ? targetArea : null);
        }

        public override TargetType GetTargetType() => TargetType.TargetSelection;
    }
}

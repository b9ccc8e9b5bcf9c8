/*
 * Moves the card user away from every character that matches fleeFromFilter. A grid path search
 * looks for a cell whose Manhattan distance to each of those characters exceeds an evaluated
 * distance. The user then walks to that cell, facing the first character collected, and the effect
 * waits for the walk unless the effect is immediate. A monster that moves also fires the
 * OnMonsterMove triggered effects. The shared static predicate is prepared before each path
 * search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using Helpers;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class Flee : CardEffectBase, IMonsterEffect
    {
        private class IsValidFleePositionPredicate : IPredicate<NavigationNode>
        {
            private List<NavigationNode> fleeTargets;
            private NavigationGridComponentBase navigationGridComponent;
            private int fleeDistance;

            public void Prepare(CardEffectContext effectContext, int fleeDistance, List<NavigationNode> fleeTargets)
            {
                navigationGridComponent = effectContext.CardUser.NavigationAnchor.NavigationGridComponent;
                this.fleeTargets = fleeTargets;
                this.fleeDistance = fleeDistance;
            }
            
            /// <summary>
            /// A cell is rejected when any threat lies within fleeDistance, inclusive. For example,
            /// with a distance of 3, a threat exactly 3 cells away rejects the cell, so a cell must
            /// be 4 or more cells from every threat.
            /// </summary>
            public bool Invoke(NavigationNode cell)
            {
                foreach (NavigationNode fleeTarget in fleeTargets)
                {
                    int distanceToDest = Mathf.RoundToInt(navigationGridComponent.ComputeManhatanDistance(fleeTarget, cell, DistanceUnit.Cells));

                    if (distanceToDest <= fleeDistance)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        [SerializeField]
        private IntExpression<CardEffectExpressionContext> distance = new IntExpression<CardEffectExpressionContext>();

        [SerializeField] 
        private bool forceRun = true;

        [SerializeField] 
        private CharacterFilter fleeFromFilter;
        
        /// <summary>
        /// Shared by all Flee instances; ComputeFleeDestination calls Prepare on it right before
        /// the path search.
        /// </summary>
        private static readonly IsValidFleePositionPredicate fleePositionPredicate = new IsValidFleePositionPredicate();

        public override bool SupportPreview => true;

        public override bool PlayWithDeadCardUser => false;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            NavigationNode destination = ComputeFleeDestination(effectContext, out Quaternion fleeRotation);
            
            // The destination equals the current cell when there are no threats or no path, and in
            // that case nothing moves.
            if (destination != effectContext.CardUser.NavigationAnchor.CurrentCell)
            {
                await DoMove(effectContext, previewContext, effectContext.CardUser, destination, fleeRotation, cancellationToken);

                // In non-immediate play this waits until the character has finished following its
                // path.
                if (!effectContext.immediate)
                {
                    if (effectContext.CardUser is Character character)
                    {
                        await UniTask.WaitWhile(() => character.IsFollowingPath(), PlayerLoopTiming.Update, cancellationToken);    
                    }
                }

                effectContext.CardUser?.OnPositionChangedByCard();
            }
        }

        private NavigationNode ComputeFleeDestination(CardEffectContext effectContext, out Quaternion fleeRotation)
        {
            using var poolHandle = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> fleeTargets);
            fleeTargets.Clear();
            // If the card user matches fleeFromFilter, its own starting cell is counted as a
            // threat too.
            CollectFleeTargets(effectContext, fleeTargets);
            // With nothing to flee from, the user stays in place with an identity rotation.
            if (fleeTargets == null || fleeTargets.Count == 0)
            {
                fleeRotation = Quaternion.identity;
                return effectContext.CardUser.NavigationAnchor.CurrentCell;
            }
            
            int fleeDistance = distance.Evaluate(() => new CardEffectExpressionContext(effectContext));
            NavigationGridComponentBase navigationGridComponent = effectContext.CardUser.NavigationAnchor.NavigationGridComponent;
            fleePositionPredicate.Prepare(effectContext, fleeDistance, fleeTargets);
            List<NavigationNode> fleePath = navigationGridComponent.FindPathWithPredicate(
                effectContext.CardUser.NavigationAnchor.CurrentCell,
                fleePositionPredicate, effectContext.CardUser.NavigationContext.WalkableFlags);

            if (fleePath == null || fleePath.Count == 0)
            {
                fleeRotation = Quaternion.identity;
                return effectContext.CardUser.NavigationAnchor.CurrentCell;
            }

            
            // Faces the first threat collected, which is not necessarily the nearest one. Zeroing
            // y keeps the rotation horizontal.
            Vector3 facing = fleeTargets[0].GetPosition() - fleePath[fleePath.Count - 1].GetPosition();
            facing.y = 0f;
            facing.Normalize();
            fleeRotation = Quaternion.LookRotation(facing);

            // The last node of the path is the flee destination.
            return fleePath[fleePath.Count - 1];
        }

        private void CollectFleeTargets(CardEffectContext effectContext, List<NavigationNode> fleeTargets)
        {
            foreach (ICharacter battleCharacters in effectContext.BattleManager.BattleCharacters)
            {
                if (battleCharacters.MatchFilter(fleeFromFilter, MatchingPolicy.Any))
                {
                    fleeTargets.Add(battleCharacters.NavigationAnchor.CurrentCell);
                }
            }
        }
        
        /// <summary>
        /// A blocked or invalid destination leaves commandCount at -1, so both errors are logged.
        /// Trigger data comes from a pool and is returned after the triggered effects finish.
        /// </summary>
        private async UniTask DoMove(CardEffectContext effectContext, PreviewContext previewContext, ICharacter characterToMove, NavigationNode destination, Quaternion rotation, CancellationToken cancellationToken)
        {
            int commandCount = -1;
            if (destination.IsValid() && !destination.IsBlockedByAnAnchor())
            {
                // A MoveTo result of 0 or less leaves commandCount negative, which is treated as
                // no path.
                commandCount = characterToMove.MoveTo(destination, rotation, forceRun: this.forceRun) - 1;
            }
            else
            {
                Debug.LogError("The target cell is blocked by an anchor");
            }
            
            if (commandCount < 0)
            {
                Debug.LogError("Can't find a path to the target cell");
            }
            else
            {
                if (characterToMove.MatchFilter(CharacterFilter.Monster) && characterToMove.TryGetComponent(out LocomotionComponent locomotionComponent))
                {
                    Triggers.OnMonsterMove triggerData = CardEngine.CardEffect.Triggers.TriggerPool.Acquire<CardEngine.CardEffect.Triggers.OnMonsterMove>().Init(characterToMove, locomotionComponent.GetMovementTrajectory());
                    await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext, previewContext, cancellationToken);
                    Triggers.TriggerPool.Release(triggerData);
                }
            }
        }
    }
}

/*
 * Moves a character to a destination cell as a card effect, through two subclasses that pick the
 * character and destination differently. DoMove chooses a teleport, a pathed walk trimmed by
 * movement range and occupied cells, or a move toward the character standing on the destination.
 * Afterwards it optionally deducts movement points and stores the distance on the blackboard. It
 * then notifies the character once it has finished moving. MoveCharacterToCell evaluates both ends
 * from expressions, and MoveCardUserToSelectedCell moves the card user to the first target cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public abstract class MoveCharacterBase : CardEffectBase
    {
        [SerializeField]
        private bool waitForCompletion = true;
        /// <summary>
        /// Turns off partial paths and the range limit (see the two properties below). It also
        /// enables the MoveToCharacter branch when the destination is blocked by an anchor.
        /// </summary>
        [SerializeField]
        private bool allowCellsWithCharacter;
        [SerializeField]
        private bool allowPartialPathWhenOccupied;
        [SerializeField]
        private bool restrictToMovementRange;
        [SerializeField]
        private bool consumeMovementPoints;
        [SerializeField]
        private bool forceRun;
                 
        /// <summary>
        /// Blackboard key that receives the distance traveled. A null key skips the write.
        /// </summary>
        [SerializeField]
        private string blackBoardValueDistanceTraveled;

        private bool AllowPartialPathWhenOccupied  => allowPartialPathWhenOccupied && !allowCellsWithCharacter;
        private bool RestrictToMovementRange => restrictToMovementRange && !allowCellsWithCharacter;
        
        #region EffectLogic

        /// <summary>
        /// Cuts the path to maxLength entries from its start, then strips trailing cells carrying
        /// any of cellFlags, or blocked by an anchor when trimCellBlocksByAnchors is set. It stops
        /// at the first acceptable cell from the end. Example: 6 cells with maxLength 4 keeps the
        /// first 4, and if the fourth is reserved, 3 remain.
        /// </summary>
        private static void TrimPath(List<NavigationNode> path, int maxLength = -1, CellFlags cellFlags = CellFlags.None, bool trimCellBlocksByAnchors = false)
        {
            if (path == null)
                return;
            
            if (maxLength >= 0 && path.Count > maxLength)
            {
                path.RemoveRange(maxLength, path.Count - maxLength);
            }

            // With no flags and no anchor check there is nothing to strip, so the backward scan is
            // skipped.
            if (cellFlags != CellFlags.None || trimCellBlocksByAnchors)
            {
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    if (path[i].HasAnyFlags(cellFlags))
                    {
                        path.RemoveAt(i);
                    }
                    else
                    {
                        if (trimCellBlocksByAnchors)
                        {
                            if (path[i].IsBlockedByAnAnchor())
                            {
                                path.RemoveAt(i);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        protected async UniTask DoMove(CardEffectContext effectContext, ICharacter characterToMove, NavigationNode destination,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // -1 marks "no move happened"; the check after the branches relies on this value.
            int distanceTraveled = -1;
            // A teleport counts as a distance of 1 however far it goes, so it costs one movement
            // point when points are consumed.
            if (characterToMove.LocomotionStyle == LocomotionStyle.Teleport)
            {
                if (destination.IsValid() && characterToMove.NavigationAnchor.CurrentCell == destination)
                {
                    distanceTraveled = 0;
                }
                else if (destination.IsValid() && (AllowPartialPathWhenOccupied || !destination.IsBlockedByAnAnchor()))
                {
                    distanceTraveled = 1;
                    characterToMove.MoveTo(destination, forceRun: forceRun);
                }
                else
                {
                    Debug.LogError("Could not teleport to destination");
                }
            }
            else if (destination.IsValid() && characterToMove.NavigationAnchor.CurrentCell == destination)
            {
                distanceTraveled = 0;
            }
            else if (destination.IsValid() && (AllowPartialPathWhenOccupied || !destination.IsBlockedByAnAnchor()))
            {
                CellFlags blockingFlags = characterToMove.NavigationContext.WalkableFlags;
                if (AllowPartialPathWhenOccupied)
                {
                    blockingFlags |= CellFlags.ReservedDestination;
                }

                List<NavigationNode> path = characterToMove.NavigationAnchor.NavigationGridComponent.FindPath(characterToMove.NavigationAnchor.CurrentCell,
                    destination,
                    blockingFlags, partialPathUntilDestination: true);

                // The +1 pairs with the -1 applied to MoveTo's result. A movement range of 3
                // allows a path of 4 entries and reports a distance of 3.
                int maxLength = RestrictToMovementRange ? characterToMove.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.movementRange) + 1 : -1;
                // When partial paths are allowed, trailing reserved or anchor-occupied cells are
                // removed, so the character stops on the last free cell before them.
                TrimPath(path, maxLength, AllowPartialPathWhenOccupied ? CellFlags.ReservedDestination : CellFlags.None, AllowPartialPathWhenOccupied);
                // An empty path after trimming gives a distance of 0 rather than -1, so no error
                // is logged for it.
                if (path != null && path.Count > 0)
                {
                    previewContext?.AddPathPreview(path);
                    distanceTraveled = characterToMove.MoveTo(destination, forceRun: forceRun, path: path) - 1; // -1 since pathLength gives us the number 
                    // Monster moves fire OnMonsterMove with the trimmed path. The triggered
                    // effects are awaited before the movement-point and blackboard steps run.
                    if (characterToMove.MatchFilter(CharacterFilter.Monster))
                    {
                        var triggerData = TriggerPool.Acquire<OnMonsterMove>()
                                .Init(characterToMove, path);

                        await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                            previewContext, cancellationToken);

                        TriggerPool.Release(triggerData);
                    }
                }
                else
                {
                    distanceTraveled = 0;
                }
            }
            else if (allowCellsWithCharacter)
            {
                // Reached only when the destination is invalid or blocked and
                // allowCellsWithCharacter is set. The character walks toward whoever stands on the
                // destination cell.
                ICharacter destinationCharacter = destination.FindFirstAnchorsWithComponent<ICharacter>();
                distanceTraveled = characterToMove.MoveToCharacter(destinationCharacter, out _, forceRun: forceRun) - 1; // -1 since pathLength gives us the number 
                if (characterToMove.MatchFilter(CharacterFilter.Monster))
                {
                    Debug.LogError("MoveCharacter effect with allowCellsWithCharacter is not triggering OnMonsterMove yet");
                }
            }
            else
            {
                Debug.LogError("The target cell is blocked by an anchor");
            }


            // Otherwise the distance is deducted from the battle's movement points: a 3-cell walk
            // costs 3 and a teleport costs 1.
            if (distanceTraveled < 0 && !AllowPartialPathWhenOccupied)
            {
                Debug.LogError("Can't find a path to the target cell");
            }
            else if (consumeMovementPoints)
            {
                effectContext.BattleManager.AddMovementPoints(-distanceTraveled);
            }

            // The value is written whatever the outcome, so a failed move stores -1.
            if (blackBoardValueDistanceTraveled != null)
            {
                effectContext.AddValueToBlackBoard(blackBoardValueDistanceTraveled, distanceTraveled);
            }
            
            // Only a real Character that is actually animating is awaited. Immediate application,
            // or any other ICharacter, gets OnPositionChangedByCard straight away.
            if (!effectContext.immediate && characterToMove is Character character)
            {
                if (waitForCompletion)
                {
                    // Polls until the character stops following its path, then notifies, so the
                    // effect finishes only after the move.
                    await UniTask.WaitWhile(() => character.IsFollowingPath(), cancellationToken: cancellationToken);
                    characterToMove.OnPositionChangedByCard();
                }
                else
                {
                    if (character.TryGetComponent(out LocomotionComponent locomotionComponent))
                    {
                        // Without waiting, notification is deferred to the locomotion's
                        // path-complete event and the effect returns at once.
                        locomotionComponent.onFollowPathComplete.AddListener(AfterCharacterMove);
                    }
                }
            }
            else
            {
                characterToMove?.OnPositionChangedByCard();
            }


            // Unsubscribes itself before notifying, so each DoMove notifies the character at most
            // once through this event.
            void AfterCharacterMove(GameObject obj)
            {
                if (characterToMove.TryGetComponent(out LocomotionComponent locomotionComponent))
                {
                    locomotionComponent.onFollowPathComplete.RemoveListener(AfterCharacterMove);
                }
                characterToMove.OnPositionChangedByCard();
            }
        }


        #endregion
    }

    [Serializable]
    public class MoveCharacterToCell : MoveCharacterBase
    {
        [SerializeField]
        private ICharacterExpression<CardEffectExpressionContext> character = new();
        [SerializeField]
        private NavigationNodeExpression<CardEffectExpressionContext> destinationCell = new();

        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            ICharacter characterToMove = character.Evaluate(() => new CardEffectExpressionContext(effectContext));
            NavigationNode destination = destinationCell.Evaluate(() => new CardEffectExpressionContext(effectContext));

            // Both expressions are always evaluated. The move is skipped when either result is
            // missing or invalid.
            if (characterToMove != null && destination.IsValid())
            {
                await DoMove(effectContext, characterToMove, destination, previewContext, cancellationToken);
            }
        }
    }

    [Serializable]
    public class MoveCardUserToSelectedCell : MoveCharacterBase
    {
        public override bool SupportPreview => true;
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // Only the first target is used as the destination. Any extra targets are logged and
            // ignored.
            if (effectContext.targets != null && effectContext.targets.targets.Count > 0)
            {
                if (effectContext.targets.targets.Count > 1)
                {
                    Debug.LogError("targets has more than one target, additional target will be ignored");
                }

                NavigationNode destinationCell = effectContext.targets.targets.First().cell;
                if (effectContext.CardUser != null && destinationCell.IsValid())
                {
                    await DoMove(effectContext, effectContext.CardUser, destinationCell, previewContext,
                        cancellationToken);
                }
            }
        }
    }
}

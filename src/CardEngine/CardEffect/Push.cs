/*
 * Pushes each targeted character away from the card user by a per-target number of cells, scaled
 * by the weapon's push factor. DoPush evaluates each amount and sends real characters through
 * LocomotionComponent.Push, firing OnMonsterMove for monsters. Preview characters are teleported
 * to the computed landing cell, with a push preview added. It also writes the smallest and largest
 * amounts into the description token. Non-immediate application then waits until no target is
 * still moving, before target cells are refreshed and every target is notified.
 */
using System;
using System.Threading;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class PushTarget : CardEffectBase, IMonsterEffect
    {
        /// <summary>
        /// Evaluated once per target with that target in its context. With no targets, the preview
        /// evaluates it with Target.nullTarget.
        /// </summary>
        [SerializeField]
        private IntExpression<CardTargetExpressionContext> cellAmount;

        [SerializeField]
        private string cellAmountToken = "cell";

        /// <summary>
        /// Scales the normalized push direction. The distance in cells comes from cellAmount, not
        /// from this force.
        /// </summary>
        [SerializeField]
        private float pushForce = 10f;

        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            await DoPush(effectContext, previewContext, cancellationToken);

            if (!effectContext.immediate)
            {
                // Polled until no target's LocomotionComponent reports movement, so notification
                // waits for every push to land.
                await UniTask.WaitWhile(() =>
                {
                    if (effectContext.targets != null)
                    {
                        foreach (Target target in effectContext.targets.targets)
                        {
                            if (target.character != null &&
                                target.character.TryGetComponent(out LocomotionComponent locomotionComponent))
                            {
                                if (locomotionComponent.IsMoving())
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    return false;
                }, cancellationToken: cancellationToken);
            }

            // Runs in immediate mode too, right after the pushes are issued.
            NotifyTargets(effectContext);
        }

        private void NotifyTargets(CardEffectContext effectContext)
        {
            effectContext.UpdateTargetCells();
            if (effectContext.targets != null)
            {
                foreach (Target target in effectContext.targets.targets)
                {
                    target.character?.OnPositionChangedByCard();
                }
            }
        }

        private async UniTask DoPush(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken)
        {
            CardTargetExpressionContext ComputeNoTargetExpressionContext() =>
                new(effectContext, Target.nullTarget);
            
            // The token is created empty first, so it still exists when nothing below sets it,
            // e.g. in a preview with no targets where PrepareSmartStringArgs is false.
            previewContext?.CreateEmptySmartStringArg(cellAmountToken);
            // Without a weapon the amounts are used unscaled.
            float weaponPushFactor = 1.0f;
            if (effectContext.Weapon != null)
            {
                weaponPushFactor =
                    effectContext.Weapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes
                        .pushFactor);
            }

            if (effectContext.HasTargets())
            {
                // Seeds for the range shown in the description. Amounts 2, 3, 2 give "2-3", and
                // amounts all equal to 2 give "2".
                int minPush = Int32.MaxValue;
                int maxPush = Int32.MinValue;
                foreach (Target target in effectContext.targets.targets)
                {
                    CardTargetExpressionContext ComputeTargetExpressionContext() => new(effectContext, target);

                    // Example: an amount of 3 with a push factor of 1.5 gives 4.5, which
                    // Mathf.RoundToInt rounds to the even value 4.
                    int valuePush = Mathf.RoundToInt(cellAmount.Evaluate(ComputeTargetExpressionContext) *
                                                     weaponPushFactor);
                    if (valuePush > maxPush)
                        maxPush = valuePush;
                    if (valuePush < minPush)
                        minPush = valuePush;

                    if (target.character != null)
                    {
                        if (target.character.TryGetComponent(out LocomotionComponent locomotionComponent))
                        {
                            // The pusher passed in is the card user's OriginalCharacter, while the
                            // direction is computed from the card user itself.
                            locomotionComponent.Push(effectContext.CardUser.OriginalCharacter,
                                ComputePushDirection(effectContext.CardUser, target) * pushForce, valuePush);

                            if (target.character.MatchFilter(CharacterFilter.Monster))
                            {
                                // The trajectory is read right after Push and becomes the path
                                // reported by the OnMonsterMove trigger, which is awaited before
                                // the next target.
                                var triggerData = TriggerPool.Acquire<OnMonsterMove>()
                                    .Init(target.character, locomotionComponent.GetMovementTrajectory());

                                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                                    previewContext, cancellationToken);

                                TriggerPool.Release(triggerData);
                            }
                        }
                        else if (target.character is PreviewCharacter previewCharacter)
                        {
                            LocomotionComponent.PushContext pushContext = LocomotionComponent.CreatePushContext(effectContext.CardUser, target.character,
                                ComputePushDirection(effectContext.CardUser, target) * pushForce, valuePush, false);
                            previewCharacter.TeleportToPosition(pushContext.pushDestinationOnNavigationGrid);
                            previewContext?.AddPushPreview(pushContext.pushOrigin, pushContext.pushDestination,
                                pushContext.pushDestinationOnNavigationGrid);
                        }
                        else
                        {
                            Debug.LogError("You can only push a character with locomotion component");
                        }
                    }
                    else
                    {
                        Debug.LogError("You can only push a character");
                    }
                }

                if (previewContext is not null)
                {
                    if (minPush == maxPush)
                    {
                        previewContext.SetSmartStringArg(cellAmountToken, $"{minPush}");
                    }
                    else
                    {
                        previewContext.SetSmartStringArg(cellAmountToken, $"{minPush}-{maxPush}");
                    }
                }
            }
            else if (previewContext is { PrepareSmartStringArgs: true })
            {
                try
                {
                    previewContext?.SetSmartStringArg(cellAmountToken,  cellAmount.Evaluate(ComputeNoTargetExpressionContext));
                }
                catch (CardEffectContext.BlackBoardValueNotFoundException)
                {
                }
            }
        }

        /// <summary>
        /// The direction runs from the card user's cell toward the target's cell. Each side uses
        /// its underlying cell closest to the other, and the vertical part is dropped before
        /// normalizing. If both chosen cells share a position, the normalized vector is zero.
        /// </summary>
        private Vector3 ComputePushDirection(ICharacter cardUser, Target target)
        {
            NavigationNode closestTargetCell =
                target.cell.GetClosestUnderlyingCell(cardUser.NavigationAnchor.CurrentCell.GetPosition());
            NavigationNode closestCardUserCell =
                cardUser.NavigationAnchor.CurrentCell.GetClosestUnderlyingCell(target.cell.GetPosition());
            Vector3 direction = closestTargetCell.GetPosition() - closestCardUserCell.GetPosition();
            direction.y = 0;
            return direction.normalized;
        }
    }
}

/*
 * Card effect that plays an animation on the card user, optionally turning it toward a target
 * first. For non-immediate contexts only, OnApplyEffect does the following in order: it rotates
 * until RotateToward returns 0.1 or less, may start a delayed action cancel, sets the aim-up
 * offset, and awaits TriggerAnimationOnGameObject before setting the offset back to 0. That shared
 * helper can wait for the idle macro state and switches weapon trails on around the request. It
 * asks the controller for either a clip transition or an action state, then waits delay seconds.
 * PreviewRealisationOnGameobject reuses the same helper as a coroutine on any game object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using AnimationFsm;
using Animancer;
using Battle;
using CardEngine.CardTarget;
using Cysharp.Threading.Tasks;
using Sirenix.OdinInspector;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class TriggerAnimation : CardEffectBase, IMonsterEffect
    {

        /// <summary>
        /// When set, the user turns toward the last target cell that differs from its own before
        /// animating.
        /// </summary>
        [SerializeField] private bool rotateTowardTarget = true;
        [SerializeField] private bool waitForIdleState = true;
        [SerializeField] private bool useDefaultRotationSpeed = true;
        /// <summary>
        /// Used only when useDefaultRotationSpeed is false; otherwise RotateToward receives NaN
        /// instead.
        /// </summary>
        [SerializeField, Unit(Units.Degree)] private float rotationSpeed = 360f;
        [SerializeField] private float aimUpAngle = 0f;
        /// <summary>
        /// Selects which request TriggerAnimationOnGameObject sends: the transition below or
        /// actionId.
        /// </summary>
        [SerializeField] private AnimationMode animationMode = AnimationMode.ClipTransition;
        
        [SerializeReference]
        private ITransition transition = new ClipTransition();
        
        [SerializeField]
        private AnimationFsm.ActionStateId actionId;
        
        /// <summary>
        /// Passed along with transition in ClipTransition mode only. ActionState mode ignores it,
        /// as it does stayInActionState.
        /// </summary>
        [SerializeField] private int overridePriority = -1;
        [SerializeField] private bool stayInActionState = false;
        [SerializeField] private bool activateWeaponTrails = false;
        /// <summary>
        /// When set, the action is cancelled cancelActionStateDelay seconds after the cancel task
        /// starts. That is before the idle wait and the animation request, so the delay also covers
        /// that wait.
        /// </summary>
        [SerializeField] private bool cancelActionStateAsynchronously = false;
        [SerializeField] private float cancelActionStateDelay = 0f;
        /// <summary>
        /// Seconds waited after the request before trails are switched off and the effect finishes;
        /// the animation itself is not awaited.
        /// </summary>
        [SerializeField] private float delay = 0f;
        
        private enum AnimationMode
        {
            ClipTransition = 1,
            ActionState = 2,
        }

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            if (!effectContext.immediate)
            {
                if (rotateTowardTarget)
                {
                    // Scans all targets and keeps the last one whose cell is not the user's
                    // current cell, so a target on the user's own cell never sets the facing
                    // direction.
                    var targetCell = default(NavigationNode);
                    if (effectContext.targets != null)
                    {
                        foreach (var target in effectContext.targets.targets)
                        {
                            if (target.cell != effectContext.CardUser.NavigationAnchor.CurrentCell)
                            {
                                targetCell = target.cell;
                            }
                        }
                    }

                    // rotate toward target
                    if (effectContext.targets != null
                        && targetCell != NavigationNode.invalid
                        && targetCell != NavigationNode.invalid
                        && effectContext.CardUser.TryGetComponent<LocomotionComponent>(out var locomotionComponent))
                    {
#pragma warning disable 4014
                        // Checks every frame until RotateToward returns 0.1 or less; the
                        // cancellation token also ends the wait.
                        await UniTask.WaitWhile(() =>
                        {
                            return locomotionComponent.RotateToward(targetCell.GetPosition(), useDefaultRotationSpeed ? float.NaN : rotationSpeed) > 0.1f;
                        }, cancellationToken: cancellationToken);
                    }
                }

                if (cancelActionStateAsynchronously)
                {
                    // Fire-and-forget: the cancel runs alongside the animation and is not awaited.
                    CancelActionStateAfterDelay(effectContext, cancellationToken).Forget();
                }

                // The aim-up offset stays applied for the whole helper call, including its idle
                // wait and trailing delay, and is then set back to 0.
                effectContext.CardUser.FsmController.SetAimUpOffset(aimUpAngle);
                await TriggerAnimationOnGameObject(effectContext.CardUser.gameObject, effectContext.CardUser.FsmController, cancellationToken);
                effectContext.CardUser.FsmController.SetAimUpOffset(0f);
            }
        }

        private async UniTaskVoid CancelActionStateAfterDelay(CardEffectContext effectContext, CancellationToken cancellationToken = default)
        {
            // Read before awaiting, so the cancel uses the user the context held when the task
            // started, not whatever it holds later.
            var cardUser = effectContext.CardUser;
            await UniTask.Delay(TimeSpan.FromSeconds(cancelActionStateDelay), cancellationToken: cancellationToken);
            cardUser.FsmController.CancelAction();
        }

        /// <summary>
        /// Finds the controller anywhere in the children and runs the helper without a cancellation
        /// token, wrapped as a coroutine.
        /// </summary>
        public override IEnumerator PreviewRealisationOnGameobject(GameObject gao)
        {
            var animationController = gao.GetComponentInChildren<AnimationStateMachineControllerBase>();
            yield return TriggerAnimationOnGameObject(gao, animationController).ToCoroutine();
        }

        async UniTask TriggerAnimationOnGameObject(GameObject gao, AnimationStateMachineControllerBase animationController, CancellationToken cancellationToken = default)
        {
            // Without a controller this only logs an error and carries on without waiting.
            if (waitForIdleState)
            {
                if (animationController != null)
                {
                    await UniTask.WaitUntil(() => animationController.GetCurrentMacroState() == MacroState.Idle, cancellationToken: cancellationToken);
                }
                else
                {
                    Debug.LogError("CardUSer doesn't have an animation controller");
                }
            }

            // Trails go on before the request and off after delay seconds, on every
            // CharacterWeapon under the object.
            if (activateWeaponTrails)
            {
                foreach (var weapon in gao.GetComponentsInChildren<CharacterWeapon>())
                {                
                    weapon.ActivateTrail(true);
                }
            }
      
            if (animationMode == AnimationMode.ClipTransition)
            {
                if (animationController != null)
                {
                    animationController.RequestAction(transition, stayInActionState, overridePriority);
                }
                else
                {
                    Debug.LogError("CardUSer doesn't have an animation controller");
                }
            }
            else if (animationMode == AnimationMode.ActionState)
            {
                if (animationController != null)
                {
                    // ActionState mode also forwards actionId to each CharacterWeapon found under
                    // the object.
                    animationController.RequestAction(actionId);
                    foreach (var weapon in gao.GetComponentsInChildren<CharacterWeapon>())
                    {
                        weapon.RequestAction(actionId);
                    }
                }
                else
                {
                    Debug.LogError("CardUSer doesn't have an animation controller");
                }
            }

            // The helper ends delay seconds after the request is sent.
            await UniTask.Delay(TimeSpan.FromSeconds(delay), cancellationToken: cancellationToken);

            if (activateWeaponTrails)
            {
                foreach (var weapon in gao.GetComponentsInChildren<CharacterWeapon>())
                {
                    weapon.ActivateTrail(false);
                }
            }
        }
    }
}

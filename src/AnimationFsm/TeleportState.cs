/*
 * Teleport state with priority 20 that plays its clip and notifies listeners once, either at the
 * clip's end or on an early exit.
 */
using Animancer;
using UnityEngine;
using UnityEngine.Events;

namespace AnimationFsm
{
    public class TeleportState : AnimationState
    {
        [SerializeField]
        private ClipTransition teleportAnimation;

        private AnimancerState animancerState;

        public UnityEvent onTeleportAnimationDone = new UnityEvent();

        public override int Priority => 20;

        public override MacroState MacroState => MacroState.Teleport;

        private void Awake()
        {
            // The event sits at normalized time 1, the end of the clip.
            teleportAnimation.Events.Add(1f, OnTeleportEnd);
        }

        private void OnDisable()
        {
            animancerState = null;
        }

        public override void OnTransitionDone()
        {
            animancerState = Animancer.Play(teleportAnimation);       
        }

        /// <summary>
        /// Listeners are removed after the call, so each subscriber is notified once per teleport
        /// and must subscribe again for the next one.
        /// </summary>
        private void OnTeleportEnd()
        {
            animancerState = null;
            onTeleportAnimationDone.Invoke();
            onTeleportAnimationDone.RemoveAllListeners();
        }

        public void ExitTeleportState()
        {
            
            // A non-null state means the end event has not fired yet, so listeners are notified
            // before the forced return to Idle; OnDisable clears it so that this step is skipped.
            if (animancerState != null)
            {
                OnTeleportEnd();
            }
            ForceSetMacroState(MacroState.Idle);
        }
    }
}

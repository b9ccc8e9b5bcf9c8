/*
 * Death state that refuses every normal exit, so only forced changes leave it. Its priority of 100
 * sits above the fixed values of Teleport (20), Dodge (5) and actions (1).
 */
using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    public class DeathState : AnimationState
    {
        [SerializeField]
        private ClipTransition deathAnimation;

        public override bool CanExitState => false;

        public override int Priority => 100;

        public override MacroState MacroState => MacroState.Death;

        private void FakeDeath()
        {
            // Toggles: when already dead it forces Idle, otherwise it tries to enter death.
            if (StateMachine.CurrentState == this)
            {
                ForceSetMacroState(MacroState.Idle);
            }
            else
            {
                StateMachine.TrySetState(this);
            }
        }
        public override void OnTransitionDone()
        {
            Animancer.Play(deathAnimation);
        }
    }
}

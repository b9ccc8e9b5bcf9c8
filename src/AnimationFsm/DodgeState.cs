/*
 * Dodge state with priority 5 that plays its clip from the start and forces Idle when OnDodgeEnd
 * runs; TestDodge re-enters it through a reset.
 */
using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    public class DodgeState : AnimationState
    {
        [SerializeField]
        private ClipTransition dodgeAnimation;

        public override int Priority => 5;

        public override MacroState MacroState => MacroState.Dodge;

        public override void OnTransitionDone()
        {
            Animancer.Play(dodgeAnimation);

            // Play keeps the time of an Animancer state that is already playing, so the time is
            // rewound to restart the dodge.
            dodgeAnimation.State.Time = 0;
        }

        private void TestDodge()
        {
            StateMachine.TryResetState(this);
        }

        private void OnDodgeEnd()
        {
            ForceSetMacroState(MacroState.Idle);
        }
    }
}

/*
 * Hit reaction state with an inspector priority, 10 by default, that plays its clip from the start
 * and forces Idle when OnHitEnd runs.
 */
using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    public class HitState : AnimationState
    {
        [SerializeField]
        private ClipTransition hitAnimation;

        [SerializeField]
        private int priority = 10;

        /// <summary>
        /// Lets TryResetState restart the hit while it is current, as the controller does on each
        /// non-lethal damage.
        /// </summary>
        public override bool CanInterruptSelf => true;

        public override int Priority => priority;

        public override MacroState MacroState => MacroState.Hit;
        private void FakeHit()
        {
            StateMachine.TryResetState(this);
        }
        public override void OnTransitionDone()
        {
            Animancer.Play(hitAnimation);

            // Rewound so that a repeated hit replays from its first frame.
            hitAnimation.State.Time = 0;
        }

        private void OnHitEnd ()
        {
            ForceSetMacroState(MacroState.Idle);
        }
    }
}

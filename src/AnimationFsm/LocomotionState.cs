using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    /// <summary>
    /// Locomotion state that plays a linear mixer and drives its blend parameter with the speed
    /// ratio.
    /// </summary>
    public class LocomotionState : AnimationState
    {
        [SerializeField]
        private LinearMixerTransition moveAnimation;

        public override MacroState MacroState => MacroState.Locomotion;
        public override void OnTransitionDone()
        {
            Animancer.Play(moveAnimation);
        }

        public void SetLocomotionSpeedRatio(float speedRatio)
        {
            // The mixer state exists only after the transition has been played, so a ratio set
            // before that is dropped.
            if (moveAnimation.State != null)
            {
                moveAnimation.State.Parameter = speedRatio;
            }
        }
    }
}

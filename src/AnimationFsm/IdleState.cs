/*
 * Idle macro state that plays its clip once its transition is done and exposes that clip for other
 * code to read.
 */
using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    public class IdleState : AnimationState
    {
        [SerializeField]
        private ClipTransition idleAnimation;

        public ClipTransition IdleAnimation => idleAnimation;
        public override MacroState MacroState => MacroState.Idle;
        public override void OnTransitionDone()
        {
            Animancer.Play(idleAnimation);
        }
    }
}

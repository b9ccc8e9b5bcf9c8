/*
 * Three-phase jump: a start clip, then an in-air clip held until the CharacterController reports
 * grounded, then a landing clip, after which Locomotion is forced. A phase without a clip is
 * skipped by calling its end handler directly.
 */
using Animancer;
using UnityEngine;

namespace AnimationFsm
{
    public class JumpingState : AnimationState
    {
        [SerializeField]
        private ClipTransition jumpStartAnimation;

        [SerializeField]
        private ClipTransition inAirAnimation;

        [SerializeField]
        private ClipTransition landingAnimation;

        private bool inAir;

        private CharacterController characterController;

        public override MacroState MacroState => MacroState.Jumping;
        public override void OnBeginState()
        {
            // inAir starts false so that Update does not test for landing during the start clip;
            // the CharacterController is fetched from the character root once and cached.
            inAir = false;
            if (characterController == null)
            {
                characterController = CharacterGao.GetComponent<CharacterController>();
            }
        }

        public override void OnTransitionDone()
        {
            if (jumpStartAnimation.Clip)
            {
                Animancer.Play(jumpStartAnimation);
            }
            else
            {
                OnJumpStartDone();
            }
        }

        private void Update()
        {
            // inAir is tested first, so the cached controller is not read outside the in-air
            // phase; clearing the flag makes the landing fire only once.
            if (inAir && characterController.isGrounded)
            {
                inAir = false;
                if (landingAnimation.Clip)
                {
                    Animancer.Play(landingAnimation);
                }
                else
                {
                    OnLandEnd();
                }
            }        
        }

        private void OnLandEnd()
        {
            ForceSetMacroState(MacroState.Locomotion);
        }

        private void OnJumpStartDone()
        {
            Animancer.Play(inAirAnimation);
            inAir = true;
        }
    }
}

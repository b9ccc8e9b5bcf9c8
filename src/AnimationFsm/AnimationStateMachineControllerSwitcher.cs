/*
 * Chooses which child animation controller is active from the weapons the hero holds, and forwards
 * every controller call to it. Each entry pairs a controller with hand constraints. Awake, and
 * each weapon change, pick the first entry the current weapons satisfy, keep only its GameObject
 * active, and relay every child's macro state change as coming from the character. LateUpdate
 * separately eases a spine bend toward the aim offset set through SetAimUpOffset.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Animancer;
using static HeroWeapon;

namespace AnimationFsm
{
    public class AnimationStateMachineControllerSwitcher : AnimationStateMachineControllerBase
    {
        [Serializable]
        private class ControllerWithConstraints
        {
            /// <summary>
            /// When set, the entry is considered only if at least one held weapon is two-handed.
            /// </summary>
            public bool bothHands;
            /// <summary>
            /// Weapon category bits accepted in the right hand; None here accepts only an empty
            /// hand.
            /// </summary>
            public HeroWeapon.CategoryFlags rightHandConstraint;
            public HeroWeapon.CategoryFlags leftHandConstraint;
            public AnimationStateMachineControllerBase controller;
        }
        [SerializeField]
        private GameObject characterGao;
        [SerializeField]
        private List<ControllerWithConstraints> controllers = new List<ControllerWithConstraints>();

        [SerializeField]
        private AnimancerComponent animancer;

        [SerializeField]
        private Transform spine;

        /// <summary>
        /// The only child controller whose GameObject is active; every override below forwards to
        /// it and needs it set by Awake.
        /// </summary>
        private AnimationStateMachineControllerBase currentController;

        private Hero hero;

        /// <summary>
        /// Smoothed offset, and the velocity that SmoothDampAngle carries between frames.
        /// </summary>
        private float currentAimUpOffset;
        private float rotationZVelocity;

        public override AnimancerComponent Animancer 
        { 
            get => animancer; 
            set => animancer = value; 
        }
        public override Animator Animator => animancer.Animator;

        public override void SetLocomotionSpeedRatio(float speedRatio, bool isJumping)
        {
            currentController.SetLocomotionSpeedRatio(speedRatio, isJumping);
        }

        public override bool IsInJumpingState()
        {
            return currentController.IsInJumpingState();
        }

        public override bool IsPlayingAction()
        {
            return currentController.IsPlayingAction();
        }

        public override MacroState GetCurrentMacroState()
        {
            return currentController.GetCurrentMacroState();
        }

        public override TeleportState RequestTeleportState()
        {
            return currentController.RequestTeleportState();
        }

        public override void RequestAction(ITransition transition, bool stayInActionState = false, int overridePriority = -1)
        {
            currentController.RequestAction(transition, stayInActionState, overridePriority);
        }

        public override bool RequestAction(ActionStateId action)
        {
            return currentController.RequestAction(action);
        }


        public override void CancelAction()
        {
            currentController.CancelAction();
        }

        /// <summary>
        /// Null-conditional, so reading it before Awake yields null instead of throwing.
        /// </summary>
        public override AnimationStateMachineController.AnimationStateMachine StateMachine => currentController?.StateMachine;

        private void Awake()
        {
            // Hero is read first because GetHeroWeapons depends on it; without a Hero both hands
            // count as empty.
            hero = characterGao.GetComponent<Hero>();
            if (hero != null)
            {
                hero.onWeaponChanged.AddListener(OnWeaponChange);
            }
            GetHeroWeapons(out HeroWeapon rightHandWeapon, out HeroWeapon leftHandWeapon);
            currentController = FindMatchingController(rightHandWeapon, leftHandWeapon);
            
            foreach (var controller in controllers)
            {
                // Every other child is deactivated, so only the chosen one is enabled and receives
                // Unity updates.
                controller.controller.gameObject.SetActive(controller.controller == currentController);
            }
            foreach (var controller in controllers)
            {
                // The sender is replaced by the character root, so listeners of the switcher see
                // the character whichever child fired.
                controller.controller.onMacroStateChange.AddListener((go, macroState) => 
                {
                    onMacroStateChange.Invoke(characterGao, macroState);
                });
            }
        }

        /// <summary>
        /// Runs after animation has posed the skeleton this frame, so the Animator does not replace
        /// the written roll. The smooth time is 0.25 s, and the bend is written only while the
        /// smoothed value is above 0.001, so small or negative offsets leave the animated pose
        /// untouched.
        /// </summary>
        private void LateUpdate()
        {
            if (spine)
            {
                currentAimUpOffset = Mathf.SmoothDampAngle(currentAimUpOffset, aimUpOffset, ref rotationZVelocity, 0.25f);
                if (currentAimUpOffset > 0.001f)
                {
                    var localEulerAngles = spine.transform.localEulerAngles;
                    // The offset is negated onto the local z axis, so an offset of 20 degrees sets
                    // the spine's local z to −20.
                    localEulerAngles.z = -currentAimUpOffset;
                    spine.transform.localEulerAngles = localEulerAngles;
                }
            }
        }

        private void GetHeroWeapons(out HeroWeapon rightHandWeapon, out HeroWeapon leftHandWeapon )
        {
            rightHandWeapon = null;
            leftHandWeapon = null;
            if (hero != null)
            {
                rightHandWeapon = hero.GetWeapon(HeroWeapon.Hand.Right);
                leftHandWeapon = hero.GetWeapon(HeroWeapon.Hand.Left);
            }
        }

        private AnimationStateMachineControllerBase FindMatchingController(HeroWeapon rightHandWeapon, HeroWeapon leftHandWeapon)
        {
            // A hand matches when its category shares any bit with the constraint, or when both
            // are None. Category 0b010 against constraint 0b110 matches, 0b001 against it does
            // not, and an empty hand only meets a None constraint.
            bool MatchConstraint(HeroWeapon.CategoryFlags weaponCategory, HeroWeapon.CategoryFlags constraint)
            {
                return ((weaponCategory & constraint) != 0) || (weaponCategory == HeroWeapon.CategoryFlags.None && constraint == HeroWeapon.CategoryFlags.None);
            }

            // Entries are tried in list order, so more specific entries must come before general
            // ones.
            foreach (var controller in controllers)
            {
                if (controller.bothHands && 
                    !((rightHandWeapon != null && rightHandWeapon.bothHand) || (leftHandWeapon != null && leftHandWeapon.bothHand)))
                {
                    continue;
                }
                
                var rightHandCategory = (rightHandWeapon != null ? rightHandWeapon.category : HeroWeapon.CategoryFlags.None);
                var leftHandCategory = (leftHandWeapon != null ? leftHandWeapon.category : HeroWeapon.CategoryFlags.None);

                bool matchRightHand = MatchConstraint(rightHandCategory, controller.rightHandConstraint);
                bool matchLeftHand = MatchConstraint(leftHandCategory, controller.leftHandConstraint);
                if (matchRightHand && matchLeftHand)
                {
                    return controller.controller;
                }
            }
            // With no match the last entry is used, so the list must hold at least one controller.
            return controllers[controllers.Count-1].controller;
        }

        private void OnWeaponChange()
        {
            GetHeroWeapons(out HeroWeapon rightHandWeapon, out HeroWeapon leftHandWeapon);
            var controller = FindMatchingController(rightHandWeapon, leftHandWeapon);

            if (controller != currentController)
            {
                // The old child is deactivated before the new one is activated. For
                // AnimationStateMachineController children, this runs the old one's OnDisable,
                // dropping its event listeners, then the new one's OnEnable, which hooks events
                // again and forces Idle.
                currentController.gameObject.SetActive(false);            
                currentController = controller;
                currentController.gameObject.SetActive(true);
            }
        }
    }
}

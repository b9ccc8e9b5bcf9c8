/*
 * Action state of the Action macro group that is entered only when its actionStateId equals
 * RequestedActionState and plays a configurable transition; stayInActionState keeps it from
 * exiting on its own.
 */
using Animancer;
using Sirenix.OdinInspector;
using UnityEngine;

namespace AnimationFsm
{
    public partial class CharacterAction : AnimationState
    {
        [SerializeReference]
        private ITransition transition = new ClipTransition();
        [SerializeField]
        private ActionStateId actionStateId;
        [SerializeField]
        private bool stayInActionState;
        private Vector3 startingPos;
        private EVROLIN.LocomotionComponent locomotionComponent;

        private AnimancerState transitionState;

        /// <summary>
        /// Validation hook that fills the message and its type by reference; a missing transition,
        /// or a ClipTransition without a clip, fails, while other transition types pass unchecked.
        /// </summary>
        private bool IsTransitionSet(ITransition value, ref string errorMessage, ref InfoMessageType? messageType)
        {
            if (value == null)
            {
                errorMessage = "Transition is not set.";
                messageType = InfoMessageType.Error;
                return false;
            }

            if (value is ClipTransition ct && ct.Clip == null)
            {
                errorMessage = "ClipTransition has no Clip set.";
                messageType = InfoMessageType.Error;
                return false;
            }

            return true;
        }

        public override int Priority => 1;

        /// <summary>
        /// With stayInActionState set, the state can only be left by a forced change.
        /// </summary>
        public override bool CanExitState => !stayInActionState && base.CanExitState;
        public override bool CanEnterState => actionStateId == AnimationFsm.RequestedActionState && base.CanEnterState;
        public override MacroState MacroState => MacroState.Action;

        /// <summary>
        /// True only while the stored Animancer state exists and reports itself current.
        /// </summary>
        public bool IsPlayingAction()
        {
            return transitionState != null && transitionState.IsCurrent;
        }
        protected virtual void Awake()
        {
            locomotionComponent = GetComponentInParent<EVROLIN.LocomotionComponent>();
            // The end callback is attached only when the state may exit; a held action gets none.
            if (!stayInActionState)
            {
                transition.Events.OnEnd += OnAnimationEnd;
            }
        }

    }
}

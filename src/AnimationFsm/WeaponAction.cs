/*
 * Weapon action in the Action macro group, entered only when its actionStateId equals
 * RequestedActionState and held there when stayInActionState is set.
 */
using Animancer;
using Sirenix.OdinInspector;
using UnityEngine;

namespace AnimationFsm
{
    public partial class WeaponAction : AnimationState
    {
        [SerializeReference]
        private ITransition transition = new ClipTransition();
        [SerializeField]
        private ActionStateId actionStateId;
        [SerializeField]
        private bool stayInActionState;

        private AnimancerState transitionState;
        public override int Priority => 1;

        public override bool CanExitState => !stayInActionState && base.CanExitState;
        public override bool CanEnterState => actionStateId == AnimationFsm.RequestedActionState && base.CanEnterState;
        public override MacroState MacroState => MacroState.Action;

        protected virtual void Awake()
        {
            if (!stayInActionState)
            {
                // The end callback is attached only for actions that are allowed to leave.
                transition.Events.OnEnd += OnAnimationEnd;
            }
        }

        private void TestAction()
        {
            // Requests this component's own id, so its CanEnterState comparison can pass.
            AnimationFsm.RequestAction(actionStateId);
        }
    }
}

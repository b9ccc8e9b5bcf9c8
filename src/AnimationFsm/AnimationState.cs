using Animancer;
using Animancer.FSM;
using UnityEngine;

namespace AnimationFsm
{
    /// <summary>
    /// A state of the animation state machine, a component beside its AnimationStateMachineController.
    /// A state leaves only for a state of the same or a higher priority (itself only if CanInterruptSelf).
    /// On entering, the transition of the library from the previous state plays first, then OnTransitionDone.
    /// </summary>
    public abstract class AnimationState : StateBehaviour
    {
        [SerializeField]
        private AnimationStateId stateId;

        private AnimationStateMachineController animationFsm;

        public AnimationStateId StateId => stateId;
        public abstract MacroState MacroState { get; }
        public virtual int Priority => 0;
        public virtual bool CanInterruptSelf => false;

        protected AnimationStateMachineController AnimationFsm => animationFsm ??= GetComponent<AnimationStateMachineController>();
        protected AnimationStateMachineController.AnimationStateMachine StateMachine => AnimationFsm.StateMachine;
        protected AnimancerComponent Animancer => AnimationFsm.Animancer;
        protected GameObject CharacterGao => AnimationFsm.CharacterGao;

        public override bool CanExitState
        {
            get
            {
                // No pending next state means nothing to compare priorities against, so exit is
                // allowed.
                var nextState = StateChange<AnimationState>.NextState;
                if (nextState == null)
                {
                    return true;
                }
                if (nextState == this)
                {
                    return CanInterruptSelf;
                }
                // Equal priority is enough. Two different states of priority 1 can replace each
                // other, but nothing below 20 can interrupt Teleport.
                return nextState.Priority >= Priority;
            }
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            var previousState = StateChange<AnimationState>.PreviousState;
            OnBeginState();
            // The event fires only when the macro state changes, not when moving between two
            // states of the same macro state.
            if (previousState == null || previousState.MacroState != MacroState)
            {
                AnimationFsm.onMacroStateChange.Invoke(CharacterGao, MacroState);
            }

            var library = AnimationFsm.TransitionLibrary;
            // A library transition needs both a previous state and an instantiated library.
            // Without either, OnTransitionDone runs at once, inside OnEnterState.
            var transition = previousState != null && library != null ? library.FindTransition(previousState, this) : null;
            if (transition != null)
            {
                transition.Events.OnEnd = OnLibraryTransitionEnd;
                Animancer.Play(transition);
            }
            else
            {
                OnTransitionDone();
            }
        }

        private void OnLibraryTransitionEnd()
        {
            // The state may have been left before the library transition ended. This check stops
            // its own animation from starting late.
            if (StateMachine.CurrentState == this)
            {
                OnTransitionDone();
            }
        }

        /// <summary>Called on entering, before the transition from the previous state.</summary>
        public virtual void OnBeginState() { }

        /// <summary>Called once the transition from the previous state is done: the state plays its own animation.</summary>
        public virtual void OnTransitionDone() { }

        /// <summary>End of the state's animation: back to idle.</summary>
        protected void OnAnimationEnd()
        {
            // Same guard: a late end event from a state already left must not force Idle over the
            // new state.
            if (StateMachine.CurrentState == this)
            {
                ForceSetMacroState(MacroState.Idle);
            }
        }

        protected AnimationState ForceSetMacroState(MacroState macroState)
        {
            return AnimationFsm.ForceSetMacroState(macroState);
        }
    }
}

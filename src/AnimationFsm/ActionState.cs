/*
 * Plays one requested transition as the Action macro state. Unless told to stay, it returns to
 * idle when that transition ends. The priority override, stay flag and played state last only
 * until the state is exited, where OnExitState resets them.
 */
using Animancer;

namespace AnimationFsm
{
    /// <summary>An action state that plays the transition it is given (RequestAction with a transition).</summary>
    public class ActionState : AnimationState
    {
        private const int defaultPriority = 1;

        private int overridePriority = -1;
        private bool stayInActionState;
        private AnimancerState transitionState;

        /// <summary>
        /// A negative override means none, so the default of 1 applies, above the base state's 0.
        /// For example, OverridePriority(0) lets a priority-0 state interrupt the action.
        /// </summary>
        public override int Priority => overridePriority >= 0 ? overridePriority : defaultPriority;
        public override bool CanExitState => !stayInActionState && base.CanExitState;
        public override MacroState MacroState => MacroState.Action;

        public bool IsPlayingAction()
        {
            return transitionState != null && transitionState.IsCurrent;
        }

        public void OverridePriority(int priority)
        {
            overridePriority = priority;
        }

        public void PlaySimpleAction(ITransition transition, bool stayInActionState)
        {
            this.stayInActionState = stayInActionState;
            // With stay set there is no end callback, and CanExitState refuses every exit, so the
            // action holds. The callback is written onto the given transition's events, so it
            // replaces whatever end callback that transition had.
            transition.Events.OnEnd = stayInActionState ? null : OnAnimationEnd;
            transitionState = Animancer.Play(transition);
        }

        public override void OnExitState()
        {
            base.OnExitState();
            overridePriority = -1;
            stayInActionState = false;
            transitionState = null;
        }
    }
}

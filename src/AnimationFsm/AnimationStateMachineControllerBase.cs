/*
 * Shared contract for animation controllers, so callers can drive a single state machine
 * controller or a switcher that forwards to one. It also holds the macro state change event and
 * the aim offset that subclasses read.
 */
using UnityEngine;
using UnityEngine.Events;

namespace AnimationFsm
{
    public abstract class AnimationStateMachineControllerBase : MonoBehaviour
    {
        /// <summary>
        /// Not serialized, so each instance keeps only the listener list built in code.
        /// </summary>
        [System.NonSerialized]
        public UnityEvent<GameObject, MacroState> onMacroStateChange = new UnityEvent<GameObject, MacroState>();


        protected float aimUpOffset;

        public void SetAimUpOffset(float angle)
        {
            aimUpOffset = angle; 
        }

        /// <summary>
        /// None maps to no flag, and any other value maps to bit (value − 1); a MacroState with
        /// integer value 3 gives 1 &lt;&lt; 2, which is flag value 4.
        /// </summary>
        public static MacroStateFlags ConvertMacroStateToFlags(MacroState macroState)
        {
            return macroState == MacroState.None ? MacroStateFlags.None : (MacroStateFlags)(1 << ((int)macroState - 1));
        }

        public virtual AnimationStateMachineController.AnimationStateMachine StateMachine { get; }
        public abstract void SetLocomotionSpeedRatio(float speedRatio, bool isJumping);
        public abstract bool IsInJumpingState();
        public abstract bool IsPlayingAction();
        public abstract void RequestAction(Animancer.ITransition transition, bool stayInActionState = false, int overridePriority = -1);
        public abstract bool RequestAction(ActionStateId action);
        public abstract void CancelAction();
        public abstract MacroState GetCurrentMacroState();
        public abstract TeleportState RequestTeleportState();

        public abstract Animancer.AnimancerComponent Animancer { get; set; }
        public abstract Animator Animator { get; }
    }
}

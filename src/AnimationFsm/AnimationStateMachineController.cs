/*
 * Drives a character's animation through an Animancer state machine whose states are the
 * AnimationState components on this GameObject, grouped by MacroState. Every request (locomotion,
 * jump, action, teleport, hit, dodge, death) goes first through FindFirstValidState, which picks
 * the first enterable state of a group, and then through the state machine's try, reset or force
 * call. Awake builds the groups and finds the character root. OnEnable, which Unity runs after
 * Awake, reads that root to hook life and dodge events and then forces Idle. Update re-checks the
 * current group each frame so that a preferred state of the same group can take over.
 */
using Animancer;
using Animancer.FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AnimationFsm
{
    public class AnimationStateMachineController : AnimationStateMachineControllerBase
    {
        [SerializeField]
        private StateTransitionLibrary transitionLibrary;
        /// <summary>
        /// Per-controller copy of the serialized library, made in Awake; TransitionLibrary exposes
        /// this copy, which stays null when no library is assigned.
        /// </summary>
        private StateTransitionLibrary instantiatedTransitionLibrary;
        /// <summary>
        /// Action id set by RequestAction(ActionStateId) just before the Action group is entered,
        /// and cleared again when that entry fails.
        /// </summary>
        private ActionStateId requestedActionState;
        private GameplayAttributes.AttributesComponent attributeComponent;
        private EVROLIN.LifeComponent lifeComponent;
        /// <summary>
        /// Attributes on the battle manager's GameObject; left null when no BattleManager is
        /// registered.
        /// </summary>
        private GameplayAttributes.AttributesComponent battleAttributeComponent;
        /// <summary>
        /// Root GameObject of the parent Character, found in Awake; when there is no Character
        /// above this object it stays null and OnEnable hooks no events.
        /// </summary>
        private GameObject characterGao;

        public ActionStateId RequestedActionState => requestedActionState;
        public StateTransitionLibrary TransitionLibrary => instantiatedTransitionLibrary;
        public override AnimationStateMachine StateMachine => stateMachine;
        public override MacroState GetCurrentMacroState() => StateMachine.CurrentState.MacroState;

        public GameplayAttributes.AttributesComponent AttributeComponent => attributeComponent;

        public GameplayAttributes.AttributesComponent BattleAttributeComponent => battleAttributeComponent;

        [field: SerializeField]
        public override AnimancerComponent Animancer { get; set; }

        public GameObject CharacterGao => characterGao;

        public override Animator Animator => Animancer.Animator;

        [Serializable]
        public class AnimationStateMachine : StateMachine<AnimationState>
        {
            /// <summary>
            /// Back-reference used to forward macro state requests; it stays null until
            /// InitializeAfterDeserialize(controller) runs, so the two macro methods below need
            /// that call first.
            /// </summary>
            private AnimationStateMachineController controller;
            public void InitializeAfterDeserialize(AnimationStateMachineController controller)
            {
                this.controller = controller;
                InitializeAfterDeserialize();
            }
            public void TrySetMacroState(MacroState state)
            {
                controller.TrySetMacroState(state);
            }
            public void ForceSetMacroState(MacroState state)
            {
                controller.ForceSetMacroState(state);
            }
        }
        private AnimationStateMachine stateMachine = new AnimationStateMachine();
        /// <summary>
        /// Groups of states keyed by macro state, in registration order; a group exists only when
        /// at least one state with that macro state is present.
        /// </summary>
        private Dictionary<MacroState, List<AnimationState>> macroStates = new Dictionary<MacroState, List<AnimationState>>();
        /// <summary>
        /// Builds the groups before initializing the state machine, so the OnEnable that follows
        /// finds them filled.
        /// </summary>
        private void Awake()
        {
            RegisterStates();
            StateMachine.InitializeAfterDeserialize(this);

            Battle.BattleManager battleManager = GameManagers.TryGetManager<Battle.BattleManager>();
            if (battleManager != null)
            {
                battleAttributeComponent = battleManager.GetComponent<GameplayAttributes.AttributesComponent>();
            }

            if (transitionLibrary != null)
            {
                // Instantiate clones the ScriptableObject, so runtime use of the library does not
                // touch the shared asset.
                instantiatedTransitionLibrary = Instantiate(transitionLibrary);
            }

            EVROLIN.Character character = gameObject.GetComponentInParent<EVROLIN.Character>();
            if (character != null)
            {
                characterGao = character.gameObject;
            }
        }

        private void OnEnable()
        {
            attributeComponent = CharacterGao ? CharacterGao.GetComponent<GameplayAttributes.AttributesComponent>() : null;
            lifeComponent = CharacterGao ? CharacterGao.GetComponent<EVROLIN.LifeComponent>() : null;

            // Each event is hooked only when a state of the matching group exists, so a controller
            // without a Hit or Death state ignores those life events.
            if (macroStates.ContainsKey(MacroState.Hit) && lifeComponent != null)
            {
                lifeComponent.onNonLethalDamage.AddListener(OnNonLethalDamage);
            }
            if (macroStates.ContainsKey(MacroState.Dodge))
            {
                EVROLIN.DodgeComponent dodgeComponent = CharacterGao ? CharacterGao.GetComponent<EVROLIN.DodgeComponent>() : null;
                if (dodgeComponent)
                {
                    dodgeComponent.onDodge.AddListener(OnDodge);
                }
            }
            if (macroStates.ContainsKey(MacroState.Death))
            {
                if (lifeComponent != null)
                {
                    lifeComponent.onDie.AddListener(OnDie);
                }
            }
            // Every enable starts in Idle, bypassing exit checks; if no Idle state can enter,
            // nothing is set.
            ForceSetMacroState(MacroState.Idle);
        }

        private void OnNonLethalDamage(int damage)
        {
            // Reset rather than set, so a fresh hit can restart the Hit state while it is already
            // current.
            TryResetMacroState(MacroState.Hit);
        }

        private void OnDie()
        {
            TrySetMacroState(MacroState.Death);
        }

        private void OnDodge()
        {
            TrySetMacroState(MacroState.Dodge);
        }

        private void OnDisable()
        {
            attributeComponent = null;

            // Looked up again because the dodge component is not cached; the listeners are removed
            // so that a later enable does not add them a second time.
            EVROLIN.DodgeComponent dodgeComponent = CharacterGao ? CharacterGao.GetComponent<EVROLIN.DodgeComponent>() : null;
            if (dodgeComponent)
            {
                dodgeComponent.onDodge.RemoveListener(OnDodge);
            }

            if (lifeComponent)
            {
                lifeComponent.onNonLethalDamage.RemoveListener(OnNonLethalDamage);
                lifeComponent.onDie.RemoveListener(OnDie);
                lifeComponent = null;
            }
        }

        /// <summary>
        /// Example: components Idle, ActionA and ActionB, plus one whose MacroState is None, give
        /// {Idle: [Idle], Action: [ActionA, ActionB]}; the None state is never reachable through
        /// macro requests.
        /// </summary>
        private void RegisterStates()
        {
            AnimationState[] states = GetComponents<AnimationState>();
            foreach (var state in states)
            {
                if (state.MacroState == MacroState.None)
                {
                    continue;
                }
                // TryAdd succeeds only for the first state of a macro group, which is when the
                // empty list is created.
                if (macroStates.TryAdd(state.MacroState, null))
                {
                    if (macroStates[state.MacroState] == null)
                    {
                        macroStates[state.MacroState] = new List<AnimationState>();
                    }
                }
                macroStates[state.MacroState].Add(state);
            }
        }

        /// <summary>
        /// Jumping wins when its state can be entered. Otherwise a positive speed tries Locomotion
        /// and passes the ratio on, and anything else, including a refused Locomotion entry, falls
        /// back to Idle. Example: (0.5, false) enters Locomotion with parameter 0.5; (0, false)
        /// requests Idle.
        /// </summary>
        public override void SetLocomotionSpeedRatio(float speedRatio, bool isJumping)
        {
            if (isJumping && TrySetMacroState(MacroState.Jumping))
            {
                return;
            }
            if (speedRatio > 0)
            {
                LocomotionState locomotionState = TrySetMacroState(MacroState.Locomotion) as LocomotionState;
                if (locomotionState != null)
                {
                    locomotionState.SetLocomotionSpeedRatio(speedRatio);
                    return;
                }
            }
            TrySetMacroState(MacroState.Idle);
        }

        /// <summary>
        /// Returns the entered teleport state so the caller can subscribe to its end event, or null
        /// when it cannot be entered.
        /// </summary>
        public override TeleportState RequestTeleportState()
        {
            if (TrySetMacroState(MacroState.Teleport) is TeleportState teleportState)
            {
                return teleportState;
            }
            return null;
        }

        public override bool IsInJumpingState()
        {
            return StateMachine.CurrentState.MacroState == MacroState.Jumping;
        }

        public override bool IsPlayingAction()
        {
            return (StateMachine.CurrentState is ActionState actionState && actionState.IsPlayingAction());
        }

        /// <summary>
        /// Uses the first enterable Action state, applies the priority override before the switch
        /// attempt, and plays the transition only after the switch succeeds.
        /// </summary>
        public override void RequestAction(ITransition transition, bool stayInActionState = false, int overridePriority = -1)
        {
            if (FindFirstValidState(MacroState.Action) is ActionState state && state != null)
            {
                state.OverridePriority(overridePriority);
                if (StateMachine.TrySetState(state))
                {
                    state.PlaySimpleAction(transition, stayInActionState);
                }
            }
        }

        /// <summary>
        /// Acts only while in the Action group; the change is forced, so a state holding the action
        /// (CanExitState false) is still left.
        /// </summary>
        public override void CancelAction()
        {
            if (StateMachine.CurrentState.MacroState == MacroState.Action)
            {
                ForceSetMacroState(MacroState.Idle);
            }
        }

        public override bool RequestAction(ActionStateId action)
        {
            // Stored before the switch because entry checks that compare against
            // RequestedActionState, as in CharacterAction and WeaponAction, run inside
            // TrySetMacroState.
            requestedActionState = action;
            if (TrySetMacroState(MacroState.Action))
            {
                return true;
            }
            requestedActionState = null;
            Debug.LogError(string.Format("{0} not found in {1}", action, gameObject));
            return false;
        }

        /// <summary>
        /// Returns the entered state, or null when the group is missing, has no enterable state, or
        /// the state machine refuses the change.
        /// </summary>
        public AnimationState TrySetMacroState(MacroState macroState)
        {
            var state = FindFirstValidState(macroState);
            if (state != null)
            {
                if (!StateMachine.TrySetState(state))
                {
                    return null;
                }
                return state;
            }
            return null;
        }

        /// <summary>
        /// Like TrySetMacroState, but through TryResetState, which re-enters a state that is
        /// already current.
        /// </summary>
        public AnimationState TryResetMacroState(MacroState macroState)
        {
            var state = FindFirstValidState(macroState);
            if (state != null)
            {
                if (!StateMachine.TryResetState(state))
                {
                    return null;
                }
                return state;
            }
            return null;
        }

        /// <summary>
        /// Skips the state machine's checks on the switch itself, but still only picks a state
        /// whose CanEnterState is true.
        /// </summary>
        public AnimationState ForceSetMacroState(MacroState macroState)
        {
            var state = FindFirstValidState(macroState);
            if (state)
            {
                StateMachine.ForceSetState(state);
                return state;
            }
            return null;
        }

        /// <summary>
        /// The first state in registration order whose CanEnterState is true wins, so component
        /// order on the GameObject sets the preference within a group.
        /// </summary>
        private AnimationState FindFirstValidState(MacroState macroState)
        {
            if (macroStates.TryGetValue(macroState, out List<AnimationState> states))
            {
                foreach (AnimationState state in states)
                {
                    if (state.CanEnterState)
                    {
                        return state;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Example: Locomotion holds A then B, and B is current; once A can enter, this tries to
        /// switch to A. A group with no enterable state logs an error and keeps the current state.
        /// </summary>
        private void Update()
        {
            if (macroStates.TryGetValue(StateMachine.CurrentState.MacroState, out List<AnimationState> states))
            {
                if (states.Count <= 0)
                {
                    return;
                }
                var state = FindFirstValidState(StateMachine.CurrentState.MacroState);
                if (state == null)
                {
                    Debug.LogError(string.Format("No valid state found for Macro State {0}", StateMachine.CurrentState.MacroState));
                    return;
                }
                if (state != StateMachine.CurrentState)
                {
                    StateMachine.TrySetState(state);
                }
            }
        }
    }
}

// Stand-in for Animancer.FSM: a finite state machine of IState objects, and a component state base.
using System;
using UnityEngine;

namespace Animancer.FSM
{
    public interface IState
    {
        bool CanEnterState { get; }
        bool CanExitState { get; }
        void OnEnterState();
        void OnExitState();
    }

    [Serializable]
    public class StateMachine<TState> where TState : class, IState
    {
        private TState currentState;

        public TState CurrentState => currentState;

        /// <summary>Enters the current state set by deserialization, if any.</summary>
        public void InitializeAfterDeserialize()
        {
            currentState?.OnEnterState();
        }

        public bool CanSetState(TState state)
        {
            var (previous, next) = StateChange<TState>.Begin(currentState, state);
            try
            {
                return (currentState == null || currentState.CanExitState) && (state == null || state.CanEnterState);
            }
            finally { StateChange<TState>.End(previous, next); }
        }

        /// <summary>Enters the state if it is not current already and both states allow it.</summary>
        public bool TrySetState(TState state) => currentState == state || TryResetState(state);

        /// <summary>Enters the state (again if it is current) if both states allow it.</summary>
        public bool TryResetState(TState state)
        {
            if (!CanSetState(state)) return false;
            ForceSetState(state);
            return true;
        }

        public void ForceSetState(TState state)
        {
            var (previous, next) = StateChange<TState>.Begin(currentState, state);
            try
            {
                currentState?.OnExitState();
                currentState = state;
                state?.OnEnterState();
            }
            finally { StateChange<TState>.End(previous, next); }
        }
    }

    /// <summary>The change being checked or made by a state machine (null outside of one); nested changes restore the outer one.</summary>
    public static class StateChange<TState> where TState : class, IState
    {
        public static TState PreviousState { get; private set; }
        public static TState NextState { get; private set; }

        internal static (TState, TState) Begin(TState previous, TState next)
        {
            var outer = (PreviousState, NextState);
            PreviousState = previous;
            NextState = next;
            return outer;
        }

        internal static void End(TState previous, TState next)
        {
            PreviousState = previous;
            NextState = next;
        }
    }

    /// <summary>A component that is a state: enabled while it is the current one.</summary>
    public abstract class StateBehaviour : MonoBehaviour, IState
    {
        public virtual bool CanEnterState => true;
        public virtual bool CanExitState => true;
        public virtual void OnEnterState() => enabled = true;
        public virtual void OnExitState() => enabled = false;
    }
}

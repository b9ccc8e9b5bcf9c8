/*
 * Filters that test one side of a state change, the source or the target, against a state id;
 * StateTransition entries use them to accept or reject a change.
 */
using System;
using Sirenix.OdinInspector;
using UnityEngine;

namespace AnimationFsm.StateFilter
{
    [Serializable]
    abstract class StateFilter
    {
        private enum FilterType
        {
            From = 1 << 0,
            To = 1 << 1
        }

        [SerializeField]
        private FilterType filterType = FilterType.From;

        abstract protected bool IsStateValid(AnimationState state);
        /// <summary>
        /// A From filter checks fromState and a To filter checks toState; a From filter given a
        /// null fromState returns false. Example: a From filter with id X accepts any change away
        /// from a state whose StateId is X, whatever the target.
        /// </summary>
        public bool IsValid(AnimationState fromState, AnimationState toState)
        {
            if (fromState != null && filterType == FilterType.From)
            {
                return IsStateValid(fromState);
            }
            else if (filterType == FilterType.To)
            {
                return IsStateValid(toState);
            }
            return false;
        }
    }

    [Serializable]
    class StateId : StateFilter
    {
        [SerializeField]
        private AnimationStateId stateId;

        protected override bool IsStateValid(AnimationState state)
        {
            // An unset id accepts every state.
            if (stateId == null)
            {
                return true;
            }
            return stateId == state.StateId;
        }
    }

    [Serializable]
    class NotStateId : StateFilter
    {
        [SerializeField]
        private AnimationStateId stateId;

        protected override bool IsStateValid(AnimationState state)
        {
            // An unset id accepts every state here too, not none of them.
            if (stateId == null)
            {
                return true;
            }
            return stateId != state.StateId;
        }
    }
}

/*
 * Data asset listing candidate clip transitions, each guarded by state filters. FindTransition
 * returns the clip of the first entry whose filters all accept the change between two states, and
 * the controller works on an instantiated copy of the asset.
 */
using Animancer;
using Helpers;
using Sirenix.OdinInspector;
using System.Collections.Generic;
using UnityEngine;

namespace AnimationFsm
{
    [System.Serializable]
    internal class StateTransition
    {
        [SerializeReference]
        List<StateFilter.StateFilter> statesFilters = new List<StateFilter.StateFilter>();

        static IEnumerable<System.Type> GetStatesFiltersClasses()
        {
            return Helpers.Class.GetDerivedClass<AnimationFsm.StateFilter.StateFilter>();
        }

        public ClipTransition transition;

        /// <summary>
        /// Every filter must pass; an entry with no filters accepts any change.
        /// </summary>
        public bool CanPlayTransition(AnimationState fromState, AnimationState toState)
        {
            foreach (StateFilter.StateFilter stateFilter in statesFilters)
            {
                if (!stateFilter.IsValid(fromState, toState))
                {
                    return false;
                }
            }
            return true;
        }
    }

    [CreateAssetMenu(fileName = "TransitionLibrary", menuName = "Shining Legacy/Animation Fsm/State Transition Library", order = 1)]
    public class StateTransitionLibrary : ScriptableObject
    {
        [SerializeField]
        private List<StateTransition> transitions;


        /// <summary>
        /// The first match in list order wins, so specific entries belong before catch-all ones;
        /// returns null when nothing matches.
        /// </summary>
        public ClipTransition FindTransition(AnimationState fromState, AnimationState toState)
        {
            foreach (StateTransition transition in transitions)
            {
                if(transition.CanPlayTransition(fromState, toState))
                {
                    return transition.transition;
                }     
            }

            return null;
        }
    }
}

// Stand-in for Animancer: a component that plays transitions as states advancing with Time.deltaTime (no real skinning).
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    /// <summary>The playable graph of a component: only its speed, applied to every state.</summary>
    public class AnimancerGraph
    {
        public float Speed { get; set; } = 1f;
    }

    public class AnimancerComponent : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        private readonly Dictionary<ITransition, AnimancerState> states = new();
        private AnimancerState current;
        private static readonly List<AnimancerComponent> playing = new();
        private static bool hooked;

        public Animator Animator { get => animator; set => animator = value; }

        public AnimancerGraph Graph { get; } = new AnimancerGraph();

        /// <summary>Plays the transition's state; another state playing stops, and a state that was not current starts from its beginning.</summary>
        public AnimancerState Play(ITransition transition)
        {
            if (!states.TryGetValue(transition, out var state))
            {
                state = transition.CreateState();
                state.Component = this;
                states[transition] = state;
            }
            transition.Apply(state);
            if (current != state)
            {
                // Here the previous state stops at once, whereas Animancer fades over the
                // transition's fade duration.
                current?.Stop();
                current = state;
                state.Time = 0f;
            }
            state.IsPlaying = true;
            Register();
            return state;
        }

        internal bool IsCurrent(AnimancerState state) => current == state;

        private void Register()
        {
            if (!hooked)
            {
                hooked = true;
                PlayerLoopRunner.OnUpdate += UpdateAll;
            }
            if (!playing.Contains(this)) playing.Add(this);
        }

        private static void UpdateAll()
        {
            playing.RemoveAll(c => c == null);
            foreach (var component in playing.ToArray())
            {
                if (component != null && component.isActiveAndEnabled && component.current != null)
                    component.current.Advance(Time.deltaTime * component.Graph.Speed);
            }
        }
    }
}

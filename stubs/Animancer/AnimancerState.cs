// Stand-in for Animancer: a playing state (time, speed, events), and the transitions that create states.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    public class AnimancerState
    {
        private float time;
        private bool endRaised;

        internal AnimancerState(float length) { Length = length; }

        internal AnimancerComponent Component { get; set; }

        public float Length { get; }

        public float Speed { get; set; } = 1f;

        public bool IsPlaying { get; set; }

        public bool IsCurrent => Component != null && Component.IsCurrent(this);

        public AnimancerEvent.Sequence Events { get; set; } = new AnimancerEvent.Sequence();

        /// <summary>Seconds since the start; setting it back before the end re-arms the end event.</summary>
        public float Time
        {
            get => time;
            set
            {
                time = value;
                if (NormalizedTime < 1f) endRaised = false;
            }
        }

        public float NormalizedTime
        {
            get => Length > 0f ? time / Length : 1f;
            set => Time = value * Length;
        }

        internal void Stop()
        {
            IsPlaying = false;
            Time = 0f;
        }

        /// <summary>Moves the time on and raises the events whose normalized time is passed, then OnEnd once at the end.</summary>
        internal void Advance(float deltaTime)
        {
            if (!IsPlaying) return;
            var from = NormalizedTime;
            time += deltaTime * Speed;
            var to = NormalizedTime;
            var events = Events;
            foreach (var e in events.ToArray())
            {
                if (e.normalizedTime > from && e.normalizedTime <= to) e.callback?.Invoke();
                if (!IsCurrent || events != Events) return;
            }
            if (!endRaised && to >= 1f)
            {
                endRaised = true;
                events.OnEnd?.Invoke();
            }
        }
    }

    public class LinearMixerState : AnimancerState
    {
        internal LinearMixerState(float length) : base(length) { }

        public float Parameter { get; set; }
    }

    public struct AnimancerEvent
    {
        public float normalizedTime;
        public Action callback;

        public AnimancerEvent(float normalizedTime, Action callback)
        {
            this.normalizedTime = normalizedTime;
            this.callback = callback;
        }

        public class Sequence
        {
            private readonly List<AnimancerEvent> events = new();

            public Action OnEnd { get; set; }

            public int Add(float normalizedTime, Action callback)
            {
                events.Add(new AnimancerEvent(normalizedTime, callback));
                return events.Count - 1;
            }

            internal AnimancerEvent[] ToArray() => events.ToArray();
        }
    }

    public interface ITransition
    {
        AnimancerEvent.Sequence Events { get; }
        AnimancerState CreateState();
        void Apply(AnimancerState state);
    }

    /// <summary>Common fields of the transitions; length is the state's length when no clip gives one (default 1 s).</summary>
    [Serializable]
    public abstract class Transition<TState> : ITransition where TState : AnimancerState
    {
        [SerializeField] private float speed = 1f;
        [SerializeField] private float length = 1f;
        private AnimancerEvent.Sequence events;

        public float Length { get => length; set => length = value; }

        public AnimancerEvent.Sequence Events => events ??= new AnimancerEvent.Sequence();

        /// <summary>The state most recently played from this transition.</summary>
        public TState State { get; private set; }

        public abstract AnimancerState CreateState();

        public void Apply(AnimancerState state)
        {
            State = (TState)state;
            state.Events = Events;
            state.Speed = speed;
        }
    }

    [Serializable]
    public class ClipTransition : Transition<AnimancerState>
    {
        [SerializeField] private AnimationClip clip;

        public AnimationClip Clip { get => clip; set => clip = value; }

        /// <summary>A state as long as the clip, or as the transition's length without a clip.</summary>
        public override AnimancerState CreateState() => new AnimancerState(clip != null ? clip.length : Length);
    }

    [Serializable]
    public class LinearMixerTransition : Transition<LinearMixerState>
    {
        public override AnimancerState CreateState() => new LinearMixerState(Length);
    }
}

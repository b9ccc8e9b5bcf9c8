// Stand-in for UnityEngine's ParticleSystem: no particles are drawn; it keeps its settings and a play state timed by
// Time.time (a non-looping system ends after delay + duration + lifetime; a stopped one stays alive one lifetime more).
using System;

namespace UnityEngine
{
    public enum ParticleSystemRingBufferMode { Disabled, PauseUntilReplaced, LoopUntilReplaced }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant) { m_ConstantMin = m_ConstantMax = constant; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
        }

        /// <summary>A view on the system's main settings, as in Unity.</summary>
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public float duration { get => system.m_Duration; set => system.m_Duration = value; }
            public MinMaxCurve startDelay { get => system.m_StartDelay; set => system.m_StartDelay = value; }
            public ParticleSystemRingBufferMode ringBufferMode { get => system.m_RingBufferMode; set => system.m_RingBufferMode = value; }
        }

        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Looping = true;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private MinMaxCurve m_StartDelay;
        [SerializeField] private MinMaxCurve m_StartLifetime = new MinMaxCurve(5f);
        [SerializeField] private ParticleSystemRingBufferMode m_RingBufferMode;

        [NonSerialized] bool initialized, playing, paused, emittedSinceStop;
        [NonSerialized] float playTime;     // system time when play started
        [NonSerialized] float stopTime;     // system time when emission stopped
        [NonSerialized] float pausedAt;     // system time frozen while paused
        [NonSerialized] float simulatedOffset;

        public MainModule main => new MainModule(this);

        float Now => (paused ? pausedAt : Time.time) + simulatedOffset;

        void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            // Play on awake takes effect the first time the system is queried or driven, and the
            // start time is taken then; Unity starts the system when its object becomes active.
            if (m_PlayOnAwake && gameObject.activeInHierarchy)
            {
                playing = true;
                playTime = Time.time;
            }
        }

        /// <summary>
        /// Curves keep only two constants, and every timing uses the larger one; Unity can also
        /// pick a random value between them or follow a curve.
        /// </summary>
        float Lifetime => m_StartLifetime.constantMax;
        float EmissionEnd => playTime + m_StartDelay.constantMax + m_Duration;

        public bool isPlaying
        {
            get
            {
                EnsureInitialized();
                if (!playing || paused) return false;
                return m_Looping || Now < EmissionEnd + Lifetime;
            }
        }

        public bool isPaused { get { EnsureInitialized(); return paused; } }
        public bool isStopped => !isPlaying && !isPaused && !IsAlive(false);

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.PlaySelf();
        }

        void PlaySelf()
        {
            EnsureInitialized();
            if (paused)
            {
                float frozen = pausedAt;
                paused = false;
                simulatedOffset += frozen - Time.time;
                if (playing) return;
            }
            if (playing && isPlaying) return;
            playing = true;
            simulatedOffset = 0;
            playTime = Time.time;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren)) ps.StopSelf(stopBehavior);
        }

        void StopSelf(ParticleSystemStopBehavior stopBehavior)
        {
            EnsureInitialized();
            float now = Now;
            emittedSinceStop = playing && stopBehavior == ParticleSystemStopBehavior.StopEmitting;
            stopTime = m_Looping ? now : Mathf.Min(now, EmissionEnd);
            if (!m_Looping && now >= EmissionEnd + Lifetime) emittedSinceStop = false;
            playing = false;
            paused = false;
        }

        public void Pause(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.EnsureInitialized();
                if (ps.paused) continue;
                ps.pausedAt = Time.time;
                ps.paused = true;
            }
        }

        /// <summary>Advances the system by t seconds (from its start when restart), then leaves it paused, as Unity does.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.EnsureInitialized();
                if (restart || !ps.playing)
                {
                    ps.playing = true;
                    ps.playTime = Time.time;
                    ps.simulatedOffset = 0;
                }
                if (!ps.paused)
                {
                    ps.pausedAt = Time.time;
                    ps.paused = true;
                }
                ps.simulatedOffset += t;
            }
        }

        public bool IsAlive(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
                if (ps.IsAliveSelf()) return true;
            return false;
        }

        /// <summary>
        /// Alive is judged from times alone, because no particles are counted; Unity reports
        /// whether particles still exist or are still being emitted.
        /// </summary>
        bool IsAliveSelf()
        {
            EnsureInitialized();
            if (paused) return playing || (emittedSinceStop && Now < stopTime + Lifetime);
            if (playing) return m_Looping || Now < EmissionEnd + Lifetime;
            return emittedSinceStop && Now < stopTime + Lifetime;
        }
    }
}

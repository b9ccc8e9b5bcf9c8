// Stand-in for DOTween (DG.Tweening): tweens advanced each frame by the player loop; they set their targets' values and call their callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>
    /// Only ten of DOTween's ease types exist here, so others such as OutBack or OutBounce are
    /// missing; an Ease value outside the switch in Evaluate falls back to linear.
    /// </summary>
    public enum Ease { Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic }

    public enum LoopType { Restart, Yoyo }

    public enum AxisConstraint { None = 0, X = 2, Y = 4, Z = 8, W = 16 }

    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal bool autoKill = true;
        internal bool active = true;
        internal bool playing = true;
        internal bool complete;
        internal bool backwards;
        internal TweenCallback onComplete, onStepComplete;
        internal event Action Finished;
        private readonly int createdFrame = Time.frameCount; // a later frame than now: made before a PlayerLoopRunner.Reset
        private bool started;
        private float position;
        private int completedLoops;

        /// <summary>Reads the start values and returns the setter of the eased progress.</summary>
        protected abstract Action<float> Startup();
        private Action<float> apply;

        internal void Update(float deltaTime)
        {
            if (createdFrame > Time.frameCount) { active = false; return; }
            if (!active || !playing || complete || Time.frameCount == createdFrame) return;
            if (target is UnityEngine.Object o && o == null) { Kill(false); return; }
            EnsureStarted();
            if (backwards)
            {
                position -= deltaTime;
                if (position > 0f) { Apply(position / duration); return; }
                position = 0f;
                Apply(0f);
                Finish();
                return;
            }
            position += deltaTime;
            if (position < duration) { Apply(position / duration); return; }
            Apply(1f);
            completedLoops++;
            onStepComplete?.Invoke();
            if (loops >= 0 && completedLoops >= Math.Max(loops, 1)) Finish();
            else position = duration > 0f ? (position - duration) % duration : 0f;
        }

        private void EnsureStarted()
        {
            if (started) return;
            started = true;
            apply = Startup();
        }

        private void Apply(float fraction)
        {
            if (loopType == LoopType.Yoyo && completedLoops % 2 == 1) fraction = 1f - fraction;
            apply(Evaluate(ease, fraction));
        }

        private void Finish()
        {
            complete = true;
            playing = false;
            onComplete?.Invoke();
            Finished?.Invoke();
            if (autoKill) Kill(false);
        }

        internal void Kill(bool completeIt)
        {
            if (!active) return;
            if (completeIt && !complete)
            {
                EnsureStarted();
                backwards = false;
                Apply(1f);
                complete = true;
                onComplete?.Invoke();
            }
            active = false;
            Finished?.Invoke();
        }

        internal void SmoothRewind()
        {
            if (!active || !started) return;
            if (complete) position = duration;
            backwards = true;
            complete = false;
            playing = true;
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InSine: return 1f - MathF.Cos(t * MathF.PI / 2f);
                case Ease.OutSine: return MathF.Sin(t * MathF.PI / 2f);
                case Ease.InOutSine: return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - (-2f * t + 2f) * (-2f * t + 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
                default: return t;
            }
        }
    }

    /// <summary>A tween of one value, from the value read when it starts to its end value.</summary>
    public class Tweener : Tween
    {
        private readonly Func<Action<float>> startup;

        internal Tweener(object target, float duration, Func<Action<float>> startup)
        {
            this.target = target;
            this.duration = duration;
            this.startup = startup;
            DOTween.Add(this);
        }

        protected override Action<float> Startup() => startup();
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops; t.loopType = loopType; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { t.onStepComplete = action; return t; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t?.Kill(complete);
        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsComplete(this Tween t) => t != null && t.active && t.complete;
        public static void SmoothRewind(this Tween t) => t.SmoothRewind();

        /// <summary>For coroutines: waits while the tween is alive and not complete.</summary>
        public static IEnumerator WaitForCompletion(this Tween t)
        {
            while (t.active && !t.complete) yield return null;
        }

        /// <summary>
        /// Returns a UniTask here, while DOTween's method returns a System.Threading.Tasks.Task;
        /// either way it completes once the tween finishes or is killed, and at once when it is
        /// already dead or complete.
        /// </summary>
        public static UniTask AsyncWaitForCompletion(this Tween t)
        {
            if (!t.active || t.complete) return UniTask.CompletedTask;
            var promise = new UniTaskPromise<AsyncUnit>();
            t.Finished += () => promise.TrySetResult(default);
            return new UniTask(promise);
        }
    }

    public static class DOTween
    {
        private static readonly List<Tween> tweens = new();
        private static bool hooked;

        internal static void Add(Tween tween)
        {
            if (!hooked)
            {
                hooked = true;
                PlayerLoopRunner.OnUpdate += Update;
            }
            tweens.Add(tween);
        }

        private static void Update()
        {
            foreach (var tween in tweens.ToArray())
            {
                try { tween.Update(Time.deltaTime); }
                catch (Exception e) { Debug.LogException(e); tween.Kill(false); }
            }
            tweens.RemoveAll(t => !t.active);
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            new Tweener(null, duration, () =>
            {
                var start = getter();
                return t => setter(start + (endValue - start) * t);
            });

        public static Tweener To(DOSetter<float> setter, float startValue, float endValue, float duration) =>
            new Tweener(null, duration, () => t => setter(startValue + (endValue - startValue) * t));

        /// <summary>
        /// Compares only each tween's target here, while DOTween also matches tweens whose id, set
        /// with SetId, equals the argument; tweens made by To have a null target, so this stub
        /// cannot find them this way.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            var killed = 0;
            foreach (var tween in tweens.ToArray())
            {
                if (!tween.active || !Equals(tween.target, targetOrId)) continue;
                tween.Kill(complete);
                killed++;
            }
            return killed;
        }
    }
}

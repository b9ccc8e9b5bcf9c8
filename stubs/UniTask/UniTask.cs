// Stand-in for UniTask (Cysharp.Threading.Tasks): awaitable tasks resumed on the stand-in's player loop, on one thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    /// <summary>
    /// Only Update exists here, while UniTask offers many player-loop timings, such as FixedUpdate
    /// or PostLateUpdate.
    /// </summary>
    public enum PlayerLoopTiming { Update }

    /// <summary>Completion state shared by a task and its awaiters; continuations run as soon as it completes.</summary>
    internal class UniTaskPromise
    {
        public UniTaskStatus Status { get; private set; } = UniTaskStatus.Pending;
        private ExceptionDispatchInfo error;
        private Action continuations;

        protected bool Complete(UniTaskStatus status, Exception exception)
        {
            if (Status != UniTaskStatus.Pending) return false;
            Status = status;
            if (exception != null) error = ExceptionDispatchInfo.Capture(exception);
            var c = continuations;
            continuations = null;
            c?.Invoke();
            return true;
        }

        public bool TrySetCanceled() => Complete(UniTaskStatus.Canceled, null);

        public bool TrySetException(Exception exception) =>
            exception is OperationCanceledException oce ? Complete(UniTaskStatus.Canceled, oce) : Complete(UniTaskStatus.Faulted, exception);

        public void OnCompleted(Action continuation)
        {
            if (Status == UniTaskStatus.Pending) continuations += continuation;
            else continuation();
        }

        public void ThrowIfFailed()
        {
            if (Status == UniTaskStatus.Faulted) error.Throw();
            if (Status == UniTaskStatus.Canceled)
            {
                error?.Throw();
                throw new OperationCanceledException();
            }
            if (Status == UniTaskStatus.Pending) throw new InvalidOperationException("UniTask is not completed yet.");
        }

        internal Exception Error => error?.SourceException;
    }

    internal class UniTaskPromise<T> : UniTaskPromise
    {
        public T Result { get; private set; }

        public bool TrySetResult(T result)
        {
            if (Status != UniTaskStatus.Pending) return false;
            Result = result;
            return Complete(UniTaskStatus.Succeeded, null);
        }

        public T GetResult()
        {
            ThrowIfFailed();
            return Result;
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly UniTaskPromise promise;

        internal UniTask(UniTaskPromise promise) { this.promise = promise; }

        public UniTaskStatus Status => promise?.Status ?? UniTaskStatus.Succeeded;

        public static UniTask CompletedTask => default;

        public Awaiter GetAwaiter() => new Awaiter(promise);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTaskPromise promise;
            internal Awaiter(UniTaskPromise promise) { this.promise = promise; }
            public bool IsCompleted => promise == null || promise.Status != UniTaskStatus.Pending;
            public void GetResult() => promise?.ThrowIfFailed();
            public void OnCompleted(Action continuation) => promise.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => promise.OnCompleted(continuation);
        }

        /// <summary>Logs a failure (not a cancellation) that nothing awaits.</summary>
        public void Forget()
        {
            var p = promise;
            p?.OnCompleted(() =>
            {
                if (p.Status == UniTaskStatus.Faulted) Debug.LogException(p.Error);
            });
        }

        public IEnumerator ToCoroutine()
        {
            while (Status == UniTaskStatus.Pending) yield return null;
            promise?.ThrowIfFailed();
        }

        internal static UniTask Canceled()
        {
            var p = new UniTaskPromise<AsyncUnit>();
            p.TrySetCanceled();
            return new UniTask(p);
        }

        /// <summary>Completes on the first player-loop frame (OnUpdate) where step returns true; canceled by the token.</summary>
        private static UniTask RunEachFrame(Func<bool> step, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Canceled();
            var p = new UniTaskPromise<AsyncUnit>();
            UniTaskLoop.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested) { p.TrySetCanceled(); return false; }
                bool done;
                try { done = step(); }
                catch (Exception e) { p.TrySetException(e); return false; }
                if (done) p.TrySetResult(default);
                return !done;
            }, false);
            return new UniTask(p);
        }

        public static UniTask Yield(CancellationToken cancellationToken = default) => RunEachFrame(() => true, cancellationToken);

        public static UniTask WaitForEndOfFrame(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return Canceled();
            var p = new UniTaskPromise<AsyncUnit>();
            UniTaskLoop.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested) p.TrySetCanceled();
                else p.TrySetResult(default);
                return false;
            }, true);
            return new UniTask(p);
        }

        /// <summary>
        /// delayTiming is ignored, so time is always counted in the stub's OnUpdate run, while
        /// UniTask counts it at the chosen timing.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            var seconds = (float)delayTimeSpan.TotalSeconds;
            var elapsed = 0f;
            return RunEachFrame(() =>
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                return elapsed >= seconds;
            }, cancellationToken);
        }

        public static UniTask WaitForSeconds(float duration, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromSeconds(duration), ignoreTimeScale, delayTiming, cancellationToken);

        /// <summary>
        /// The timing argument is ignored here and in WaitWhile: the predicate is always polled in
        /// the OnUpdate run, while UniTask polls it at the given timing.
        /// </summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            RunEachFrame(predicate, cancellationToken);

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            RunEachFrame(() => !predicate(), cancellationToken);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly UniTaskPromise<T> promise;
        private readonly T result;

        internal UniTask(UniTaskPromise<T> promise) { this.promise = promise; result = default; }

        public UniTask(T result) { promise = null; this.result = result; }

        public UniTaskStatus Status => promise?.Status ?? UniTaskStatus.Succeeded;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> task;
            internal Awaiter(UniTask<T> task) { this.task = task; }
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            public T GetResult() => task.promise == null ? task.result : task.promise.GetResult();
            public void OnCompleted(Action continuation) => task.promise.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => task.promise.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    /// <summary>Queues of per-frame steps, run from PlayerLoopRunner.OnUpdate / OnLateUpdate; steps added while running wait for the next run.
    /// A step stamped with a later frame than the current one was queued before a PlayerLoopRunner.Reset and is dropped.</summary>
    internal static class UniTaskLoop
    {
        private static List<(Func<bool> step, int frame)> update = new(), lateUpdate = new();
        private static bool hooked;

        public static void Add(Func<bool> step, bool endOfFrame)
        {
            if (!hooked)
            {
                hooked = true;
                PlayerLoopRunner.OnUpdate += () => Run(ref update);
                PlayerLoopRunner.OnLateUpdate += () => Run(ref lateUpdate);
            }
            (endOfFrame ? lateUpdate : update).Add((step, Time.frameCount));
        }

        private static void Run(ref List<(Func<bool> step, int frame)> queue)
        {
            if (queue.Count == 0) return;
            var running = queue;
            queue = new List<(Func<bool>, int)>();
            var kept = new List<(Func<bool>, int)>();
            foreach (var item in running)
            {
                if (item.frame > Time.frameCount) continue;
                bool again;
                try { again = item.step(); }
                catch (Exception e) { Debug.LogException(e); again = false; }
                if (again) kept.Add(item);
            }
            kept.AddRange(queue);
            queue = kept;
        }
    }
}

// Stand-in for UniTask (Cysharp.Threading.Tasks): async method builders; the method runs synchronously on the caller until its first pending await.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>The promise of a method that awaited: it holds the state machine, which each completed await moves on.</summary>
    internal sealed class StateMachineBox<TStateMachine, T> : UniTaskPromise<T> where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine StateMachine;
        public readonly Action MoveNextAction;
        public StateMachineBox() { MoveNextAction = () => StateMachine.MoveNext(); }

        /// <summary>For both builders: the first pending await boxes the state machine as the promise (set before the copy, so the copy's builder sees it).</summary>
        public static void Await<TAwaiter>(ref UniTaskPromise<T> promise, ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion
        {
            if (promise == null)
            {
                // A new box is allocated for every method that awaits. UniTask differs: it takes
                // its runner objects from a pool and returns them after completion.
                var box = new StateMachineBox<TStateMachine, T>();
                promise = box;
                box.StateMachine = stateMachine;
            }
            awaiter.OnCompleted(((StateMachineBox<TStateMachine, T>)promise).MoveNextAction);
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private UniTaskPromise<AsyncUnit> promise;

        public static AsyncUniTaskMethodBuilder Create() => default;

        public UniTask Task => promise == null ? UniTask.CompletedTask : new UniTask(promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult() => promise?.TrySetResult(default);

        public void SetException(Exception exception)
        {
            promise ??= new UniTaskPromise<AsyncUnit>();
            promise.TrySetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => StateMachineBox<TStateMachine, AsyncUnit>.Await(ref promise, ref awaiter, ref stateMachine);

        /// <summary>
        /// The awaiter's OnCompleted is called even for critical awaiters, where UniTask calls
        /// UnsafeOnCompleted. This only shows with awaiters whose two methods differ; for example,
        /// OnCompleted may flow the execution context and UnsafeOnCompleted does not.
        /// </summary>
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private UniTaskPromise<T> promise;
        private T result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task => promise == null ? new UniTask<T>(result) : new UniTask<T>(promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult(T value)
        {
            if (promise == null) result = value;
            else promise.TrySetResult(value);
        }

        public void SetException(Exception exception)
        {
            promise ??= new UniTaskPromise<T>();
            promise.TrySetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => StateMachineBox<TStateMachine, T>.Await(ref promise, ref awaiter, ref stateMachine);

        /// <summary>
        /// As in the non-generic builder, OnCompleted is called where UniTask calls
        /// UnsafeOnCompleted.
        /// </summary>
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>async UniTaskVoid: runs like an async UniTask whose failure is logged.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncUniTaskMethodBuilder inner;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult() => inner.SetResult();

        public void SetException(Exception exception)
        {
            if (exception is not OperationCanceledException) Debug.LogException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    internal readonly struct AsyncUnit { }
}

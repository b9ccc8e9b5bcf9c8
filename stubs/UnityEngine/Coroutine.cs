// Stand-in for UnityEngine core: coroutines and yield instructions, async operations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>A running IEnumerator: nested IEnumerators (and CustomYieldInstructions) are stepped as a stack.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator routine;
        internal object wait;
        internal float resumeTime;
        internal int lastFrame = -1;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            finished = true;
            owner.coroutines.Remove(this);
        }

        internal bool Ready(bool endOfFrame) => wait switch
        {
            null => true,
            WaitForSeconds => Time.time >= resumeTime,
            WaitForEndOfFrame => endOfFrame,
            Coroutine c => c.finished,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        internal void Step()
        {
            lastFrame = Time.frameCount;
            wait = null;
            while (!finished)
            {
                if (owner == null) { Stop(); return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = current;
                if (current is WaitForSeconds ws) resumeTime = Time.time + ws.seconds;
                return;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Counts unscaled (simulated) time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public override bool keepWaiting
        {
            get
            {
                // The deadline is taken from Time.unscaledTime here. Unity's version reads the
                // real-time clock, Time.realtimeSinceStartup.
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    /// <summary>Completes on the next frame; completed handlers added after that are called at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> onCompleted;
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else onCompleted += value; }
            remove => onCompleted -= value;
        }
        public AsyncOperation() => PlayerLoopRunner.AddOperation(this);
        internal void Complete()
        {
            isDone = true;
            var handlers = onCompleted;
            onCompleted = null;
            try { handlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class AsyncInstantiateOperation : AsyncOperation
    {
        public Object[] Result { get; }
        internal AsyncInstantiateOperation(Object[] result) => Result = result;

        /// <summary>The instances are made at once here: cancelling destroys them.</summary>
        public void Cancel()
        {
            foreach (var o in Result) Object.Destroy(o);
        }
    }
}

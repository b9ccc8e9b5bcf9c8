// Stand-in for Unity's player loop (UnityEngine core): the host program drives it frame by frame.
using System;

namespace UnityEngine
{
    /// <summary>Runs frames: Start of new behaviours, Update, OnUpdate hooks (UniTask, DOTween), coroutines, LateUpdate, end-of-frame destroys.</summary>
    public static partial class PlayerLoopRunner
    {
        /// <summary>Called each frame after the behaviours' Update (UniTask continuations, DOTween tweens).</summary>
        public static event Action OnUpdate;

        /// <summary>Called each frame after LateUpdate, before the end-of-frame destroys.</summary>
        public static event Action OnLateUpdate;

        internal static void RaiseUpdate() => OnUpdate?.Invoke();
        internal static void RaiseLateUpdate() => OnLateUpdate?.Invoke();
    }
}

// Stand-in for UniTask (Cysharp.Threading.Tasks): coroutine bridge.
using System.Collections;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class EnumeratorAsyncExtensions
    {
        /// <summary>Runs the coroutine on the runner; the task completes when it ends.</summary>
        public static UniTask ToUniTask(this IEnumerator enumerator, MonoBehaviour coroutineRunner)
        {
            var promise = new UniTaskPromise<AsyncUnit>();
            coroutineRunner.StartCoroutine(Run(enumerator, promise));
            return new UniTask(promise);
        }

        private static IEnumerator Run(IEnumerator enumerator, UniTaskPromise<AsyncUnit> promise)
        {
            yield return enumerator;
            promise.TrySetResult(default);
        }
    }
}

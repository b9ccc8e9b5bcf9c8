using System.Collections;
using UnityEngine;

namespace EVROLIN
{
    /// <summary>Runs coroutines for objects that are not MonoBehaviours (or that may be disabled meanwhile).</summary>
    public static class CoroutineRunner
    {
        /// <summary>
        /// Runs on a persistent object, so the coroutine outlives scene loads and the caller being
        /// disabled or destroyed.
        /// </summary>
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return CoroutineRunnerBehavior.Instance.StartCoroutine(routine);
        }

        public static void StopCoroutine(Coroutine coroutine)
        {
            // Only coroutines started through this runner can be stopped here.
            CoroutineRunnerBehavior.Instance.StopCoroutine(coroutine);
        }
    }
}

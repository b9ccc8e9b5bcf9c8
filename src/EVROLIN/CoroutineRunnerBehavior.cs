/*
 * Provides a single coroutine host that is created on first access and kept across scene loads.
 */
using UnityEngine;

namespace EVROLIN
{
    /// <summary>The behaviour that runs the game's free coroutines; created on first use.</summary>
    public class CoroutineRunnerBehavior : MonoBehaviour
    {
        private static CoroutineRunnerBehavior instance;

        public static CoroutineRunnerBehavior Instance
        {
            get
            {
                // Unity's null check is also true after the host object is destroyed, so a fresh
                // one is created then.
                if (instance == null)
                {
                    var gao = new GameObject(nameof(CoroutineRunnerBehavior));
                    DontDestroyOnLoad(gao);
                    instance = gao.AddComponent<CoroutineRunnerBehavior>();
                }
                return instance;
            }
        }
    }
}

/*
 * Pools GameObject instances per prefab on top of Unity's ObjectPool. PrefabPools keeps one
 * PoolWrapper per prefab asset, created on first use, which tracks handed-out instances, the last
 * access time and an optional asynchronous warm-up. GetFromPool and ReturnToPool move instances
 * between a hidden inactive parent and the scene, while each instance's PoolablePrefab records
 * which prefab and pool it belongs to. A timer, the low-memory event and a debug GUI clear idle
 * pools. EditorPrefabPools offers the same interface without pooling.
 */
using EVROLIN;
using EVROLIN.DebugGUI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;

/// <summary>
/// Implementation of IPrefabPools that keeps nothing: each get instantiates a new copy, each return
/// destroys it immediately, and every pool reports as warm.
/// </summary>
public class EditorPrefabPools : IPrefabPools
{
    public bool IsPoolWarm(GameObject prefab)
    {
        return true;
    }

    public GameObject GetFromPool(GameObject prefab, bool keepUnactive = false)
    {
        if (prefab.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
        {
            var gao = null as GameObject;
            gao = GaoHelpers.InstantiateDisabled(prefab);
            if (gao == null)
            {
                Debug.LogError($"Failed to retrieve {prefab} from the pool");
                return null;
            }
            if (gao.TryGetComponent<PoolablePrefab>(out var pooledItem))
            {
                // The copy is activated only after OnTakeFromPool has been raised, and not at all
                // when keepUnactive is set.
                pooledItem.OnTakeFromPool();
                if (!keepUnactive)
                {
                    pooledItem.gameObject.SetActive(true);
                }
            }
            gao.transform.parent = null;
            return gao;
        }
        else
        {
            Debug.LogError($"{prefab} doesn't have a {nameof(PoolablePrefab)} behavior");
            return null;
        }
    }

    public void ReturnToPool(GameObject gao)
    {
        GameObject.DestroyImmediate(gao);
    }

    public bool WarmUpPool(GameObject prefab, System.Action<GameObject> onPooledGaoReady = null)
    {
        // Reports ready at once and passes the prefab itself, not an instance, matching what the
        // pooled version passes to its callbacks.
        onPooledGaoReady?.Invoke(prefab);
        return true;
    }
}

public class PrefabPools : MonoBehaviour, IPrefabPools, IDrawDebugGUI
{
    [SerializeField]
    GameObject poolsParentGao;

    /// <summary>
    /// Keyed by the prefab asset, not by instances; entries are added lazily by CreatePoolIfNeeded
    /// and never removed.
    /// </summary>
    private readonly Dictionary<GameObject, PoolWrapper> pools = new Dictionary<GameObject, PoolWrapper>();
    /// <summary>
    /// Counts instances cleared by ReleaseOldPools; once it exceeds 50 it resets and unused assets
    /// are unloaded.
    /// </summary>
    private int numberOfItemsReleaseSinceLastUnload = 0;
    /// <summary>
    /// Static scratch list reused by the debug GUI, holding idle pools ordered from longest idle to
    /// shortest.
    /// </summary>
    private static List<KeyValuePair<GameObject, PoolWrapper>> deadPools;

    #region MonoBehaviours

    private void Start()
    {
        // Checks for idle pools every 60 seconds, starting 60 seconds after Start.
        InvokeRepeating(nameof(ReleaseOldPools), 60, 60);
        Application.lowMemory += OnLowMemory;
    }

    private void OnDestroy()
    {
        foreach (var pool in pools)
        {
            // Pending asynchronous warm-ups are cancelled and their queued callbacks dropped.
            pool.Value.CancelWarmUp();
        }

        CancelInvoke(nameof(ReleaseOldPools));
        Application.lowMemory -= OnLowMemory;
    }

    private void OnLowMemory()
    {
        Debug.LogWarning("Low memory warning received. Releasing all pools.");
        foreach (var pool in pools)
        {
            pool.Value.pool.Clear(); // Clear each pool to release unused prefab instances
        }

        Resources.UnloadUnusedAssets(); // Clean up unused Unity resources
    }

    #endregion

    public T GetFromPool<T>(T prefab, bool keepUnactive = false) where T : Component
    {
        var gao = GetFromPool(prefab.gameObject, keepUnactive);
        // T is looked up on the pooled instance's root object, so it must sit on the prefab's
        // root.
        return gao.GetComponent<T>();
    }

    public bool IsPoolWarm(GameObject prefab)
    {
        if (!pools.ContainsKey(prefab))
        {
            return false;
        }

        // IsWarm also refreshes the pool's last access time, so polling a pool keeps it from being
        // released as idle.
        return pools[prefab].IsWarm();
    }

    public bool WarmUpPool(GameObject prefab, System.Action<GameObject> onPooledGaoReady = null)
    {
        CreatePoolIfNeeded(prefab); // Ensure a pool exists for this prefab

        // CreatePoolIfNeeded adds nothing when the prefab lacks PoolablePrefab, which is the case
        // the else branch reports.
        if (pools.ContainsKey(prefab))
        {
            return pools[prefab].WarmUpPool(onPooledGaoReady);
        }
        else
        {
            Debug.LogError($"Failed to warm up pool for {prefab.name} because no pool was created");
            return false;
        }
    }

    private void CreatePoolIfNeeded(GameObject prefab)
    {
        // defaultCapacity 0 preallocates nothing, and collectionCheck makes Unity's pool reject
        // releasing an instance that is already stored. The release callback looks up
        // pools[prefab] only when it runs, after the wrapper has been added below.
        if (!pools.ContainsKey(prefab) && prefab.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
        {
            var newPool = new ObjectPool<PoolablePrefab>(
                createFunc: () => CreatePooledItem(prefab),
                actionOnGet: OnTakeFromPool,
                actionOnRelease: (PoolablePrefab poolablePrefab) => OnReturnedToPool(poolablePrefab, pools[prefab]),
                actionOnDestroy: OnDestroyPoolObject,
                collectionCheck: true,
                defaultCapacity: 0,
                maxSize: poolablePrefab.poolCapacity);

            pools.Add(prefab, new PoolWrapper(prefab, newPool, this, poolsParentGao.transform));
        }
    }

    public GameObject GetFromPool(GameObject prefab, bool keepUnactive = false)
    {
        // Uses the real-time clock so retrievals taking 8 ms or more, such as a fresh instantiate,
        // are logged.
        var beginTime = Time.realtimeSinceStartupAsDouble;
        if (prefab.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
        {
            // A prefab asset has not run Awake, so an awakened object here is a scene instance and
            // is rejected rather than becoming a pool key.
            if (poolablePrefab.didAwake)
            {
                Debug.LogError($"{prefab} has alreaady been awake, this is probably an instance and not a prefab");
                return null;
            }

            CreatePoolIfNeeded(prefab);
            var pooledItem = pools[prefab].Get();
            if (pooledItem == null)
            {
                Debug.LogError($"Failed to retrieve {prefab} from the pool");
                return null;
            }
            if (pooledItem.TryGetComponent<PoolablePrefab>(out var pooledItemPrefab))
            {
                pooledItemPrefab.OnTakeFromPool();

                if (!keepUnactive)
                {
                    pooledItemPrefab.gameObject.SetActive(true);
                }

                var elapsed = Time.realtimeSinceStartupAsDouble - beginTime;
                if (elapsed >= 0.008f)
                {
                    Debug.LogWarning($"GetFromPool({prefab}) took {(elapsed * 1000):F1}" +
                        $" ms");
                }
            }

            // The pool's parent object is inactive, so an instance left under it would stay
            // inactive in the hierarchy even after SetActive(true); detaching puts it at scene
            // root.
            pooledItem.transform.SetParent(null);
            return pooledItem;
        }
        else
        {
            Debug.LogError($"{prefab} doesn't have a {nameof(PoolablePrefab)} behavior");
            return null;
        }
    }

    public void ReturnToPool(GameObject gao)
    {
        if (gao.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
        {
            // No recorded prefab means a pool never created this object, so it is destroyed
            // instead of stored.
            if (poolablePrefab.originalPrefab == null)
            {
                GaoHelpers.DestroyGao(gao);
                return;
            }
            // Only the PrefabPools that created the instance takes it back; an instance from
            // another PrefabPools is destroyed with an error.
            if (poolablePrefab.poolOfOrigin == this
                && pools.ContainsKey(poolablePrefab.originalPrefab))
            {
                pools[poolablePrefab.originalPrefab].Release(poolablePrefab);
            }
            else
            {
                Debug.LogError($"No pool for {poolablePrefab.originalPrefab.name} was found, it will be destroy instead. Are You returning the gao to the wrong pool?");
                GaoHelpers.DestroyGao(gao);
            }
        }
        else
        {
            Debug.LogError($"{gao} doesn't have a {nameof(PoolablePrefab)} behavior and" +
                $" can't be return to pool, it will be destroy instead");
            GaoHelpers.DestroyGao(gao);
        }
    }

    #region Callbacks

    /// <summary>
    /// Create callback for the pool: the new instance records its prefab and owning pool so
    /// ReturnToPool can route it back later.
    /// </summary>
    private PoolablePrefab CreatePooledItem(GameObject prefab)
    {
        var gao = GaoHelpers.InstantiateDisabled(prefab);
        if (gao.TryGetComponent<PoolablePrefab>(out var pooledItem))
        {
            pooledItem.originalPrefab = prefab;
            pooledItem.poolOfOrigin = this;
            return pooledItem;
        }
        return null;
    }

    private void OnReturnedToPool(PoolablePrefab poolablePrefab, PoolWrapper pool)
    {
        poolablePrefab.OnReturnToPool();

        // The transform is reset before the instance is stored. Reparenting under the hidden pool
        // object and resetting scale happen only while the active scene is loaded.
        poolablePrefab.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        if (SceneManager.GetActiveScene().isLoaded)
        {
            poolablePrefab.transform.SetParent(pool.poolParentGao.transform, false);
            poolablePrefab.transform.localScale = Vector3.one;
        }
        poolablePrefab.gameObject.SetActive(false);
    }

    private void OnTakeFromPool(PoolablePrefab poolablePrefab)
    {
    }

    private void OnDestroyPoolObject(PoolablePrefab poolablePrefab)
    {
        GaoHelpers.DestroyGao(poolablePrefab);
    }

    #endregion

    #region IDrawDebugGUI

    public string GetDebugGUIName()
    {
        return nameof(PrefabPools);
    }

    public void DrawDebugGUI()
    {
        int numberOfActivePools = 0;
        int totalGaoInPools = 0;
        EVROLIN.DebugGUI.Helpers.LabelField<int>("Active Pool Count", numberOfActivePools);
        EVROLIN.DebugGUI.Helpers.LabelField<int>("Total Gao in pools", totalGaoInPools);
        DisplayDeadPools();
        if (GUILayout.Button("Release all pools"))
        {
            foreach (var pool in pools)
            {
                pool.Value.pool.Clear();
            }
        }
        if (GUILayout.Button("Unload Unused Assets"))
        {
            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Clears pools whose stored instances have sat for more than 600 seconds since the last
    /// access, which destroys those instances. The running total decides when to unload assets; for
    /// example, three clears of 20 instances each reach 60 and trigger one unload.
    /// </summary>
    private void ReleaseOldPools()
    {
        foreach (var pool in pools.Values)
        {
            var inactiveCount = pool.pool.CountInactive;
            if (inactiveCount > 0
                && pool.LastAccessSince > 600)
            {
                numberOfItemsReleaseSinceLastUnload += inactiveCount;
                pool.pool.Clear();
            }
        }

        if (numberOfItemsReleaseSinceLastUnload > 50)
        {
            numberOfItemsReleaseSinceLastUnload = 0;
            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Collects pools holding idle instances, ordered by idle time through an insertion scan, and
    /// lists the first ten with their idle time and a button to clear them.
    /// </summary>
    private void DisplayDeadPools()
    {
        deadPools ??= new List<KeyValuePair<GameObject, PoolWrapper>>();

        deadPools.Clear();

        foreach (var pool in pools)
        {
            if (pool.Value.pool.CountInactive > 0)
            {
                var index = deadPools.Count;

                // Finds the first entry that has been idle for less time than this pool; if there
                // is none, the index stays at the end.
                for (int i = 0; i < deadPools.Count; i++)
                {
                    if (pool.Value.LastAccessSince > deadPools[i].Value.LastAccessSince)
                    {
                        index = i;
                        break;
                    }
                }

                // We keep only 10 pools to not have too many GUI components.
                if (index < 10)
                {
                    deadPools.Insert(index, pool);
                }
            }
        }

        if (deadPools.Count > 0)
        {
            GUILayout.Label("Dead pools");
            EVROLIN.DebugGUI.Helpers.BeginIndent();
            var displayCount = Mathf.Min(10, deadPools.Count);
            for (int i = 0; i < displayCount; i++)
            {
                var pool = deadPools[i];
                var key = pool.Key.name ?? "[Unnamed Pool]";
                // Idle times above 59 seconds are shown in whole minutes, so 130 s shows as 2min;
                // shorter times are shown in seconds.
                string durationLabel = pool.Value.LastAccessSince > 59f ? $"{(pool.Value.LastAccessSince / 60f):F0}min" : $"{pool.Value.LastAccessSince:F0}s";
                
                EVROLIN.DebugGUI.Helpers.LabelField<string>($"{key} ({pool.Value.pool.CountInactive} gaos)", durationLabel ?? "");
            }

            EVROLIN.DebugGUI.Helpers.EndIndent();
            if (GUILayout.Button("Release dead pools"))
            {
                for (int i = 0; i < displayCount; i++)
                {
                    deadPools[i].Value.pool.Clear();
                }
            }
        }
    }

    #endregion

    #region PoolWrapper

    /// <summary>
    /// Per-prefab state around one Unity object pool: the hidden inactive parent of stored
    /// instances, the set of instances handed out, the last access time used for idle release, and
    /// at most one asynchronous warm-up instantiation with its queued callbacks.
    /// </summary>
    private class PoolWrapper
    {
        public IObjectPool<PoolablePrefab> pool;
        public GameObject poolParentGao;
        private PrefabPools prefabPools;
        private GameObject prefab;
        private AsyncInstantiateOperation warmUpOperation;
        private double lastAccesTime;
        private List<System.Action<GameObject>> onPooledGaoReadyActions
            = new List<System.Action<GameObject>>();
        /// <summary>
        /// Instances handed out and not yet released. IsWarm treats any still-alive member as proof
        /// that the prefab has already been instantiated.
        /// </summary>
        private readonly HashSet<PoolablePrefab> instanceFromPool = new HashSet<PoolablePrefab>();

        public PoolWrapper(GameObject prefab, IObjectPool<PoolablePrefab> pool,
            PrefabPools prefabPools, Transform poolsParentTrs)
        {
            this.prefab = prefab;
            this.pool = pool;
            this.prefabPools = prefabPools;
            poolParentGao = new GameObject(prefab.name + " pool");
            // Kept inactive so the stored instances under it stay hidden.
            poolParentGao.SetActive(false);
            if (poolsParentTrs != null)
            {
                poolParentGao.transform.parent = poolsParentTrs;
            }
        }

        public bool IsWarm()
        {
            lastAccesTime = Time.realtimeSinceStartupAsDouble;
            if (pool.CountInactive > 0)
            {
                return true;
            }
            // Destroyed instances compare equal to null under Unity's overloaded equality, so a
            // warning is logged for each one before the loop moves on.
            foreach (var gao in instanceFromPool)
            {
                if (gao != null) // Only need one instance to complete the warmup
                {
                    return true;
                }
                Debug.LogWarning($"Some object has been destroyed instead of returned to" +
                    $" the pool {(poolParentGao != null ? poolParentGao.name : "[poolParentGao is null]") ?? prefab.name}");
            }
            return false;
        }

        public bool WarmUpPool(System.Action<GameObject> onPooledGaoReady = null)
        {
            lastAccesTime = Time.realtimeSinceStartupAsDouble;
            if (IsWarm())
            {
                onPooledGaoReady?.Invoke(prefab);
                return true;
            }
            else
            {
                // Callbacks are queued so every caller waiting on the same warm-up is notified
                // when it completes; only one InstantiateAsync runs at a time.
                onPooledGaoReadyActions.Add(onPooledGaoReady);
                if (warmUpOperation == null)
                {
                    // The asynchronous copy is created under the inactive pool object and released
                    // straight into the pool, which runs OnReturnedToPool on it; it never passes
                    // through Get.
                    warmUpOperation = GameObject.InstantiateAsync(prefab, poolParentGao.transform);
                    warmUpOperation.completed += (AsyncOperation op) => {
                        if (warmUpOperation != null && warmUpOperation.Result != null && warmUpOperation.Result.Length > 0)
                        {
                            if (warmUpOperation.Result[0] is GameObject gao 
                                && gao.TryGetComponent<PoolablePrefab>(out var pooledPrefab))
                            {
                                pooledPrefab.poolOfOrigin = prefabPools;
                                pooledPrefab.originalPrefab = prefab;
                                pool.Release(pooledPrefab);
                                foreach (var act in onPooledGaoReadyActions)
                                {
                                    act?.Invoke(prefab);
                                }
                                onPooledGaoReadyActions.Clear();
                            }
                        }
                        // Cleared in every case so a later WarmUpPool call can start a new
                        // attempt; when the result was unusable, the queued callbacks remain for
                        // that next attempt.
                        warmUpOperation = null;
                    };
                }
            }

            return false;
        }

        public void CancelWarmUp()
        {
            onPooledGaoReadyActions.Clear();
            if (warmUpOperation != null)
            {
                warmUpOperation.Cancel();
                warmUpOperation = null;
            }
        }

        public double LastAccessSince => Time.realtimeSinceStartupAsDouble - lastAccesTime;

        /// <summary>
        /// Records the instance as handed out before returning it. A null item logs an error, and
        /// the method then calls itself to take the next item.
        /// </summary>
        public GameObject Get()
        {
            lastAccesTime = Time.realtimeSinceStartupAsDouble;
            var pooledItem = pool.Get();
            if (pooledItem != null)
            {
                instanceFromPool.Add(pooledItem);
                return pooledItem.gameObject;
            }
            else
            {
                Debug.LogError($"The pool {(poolParentGao != null ? poolParentGao.name : "[poolParentGao is null]") ?? prefab.name} seems to contains null object, are you storing the PrefabPools in a static variable? If so you shouldn't provid a parent Gao or clear the pool yourself.");
            }
            return Get(); // Retry
        }

        public void Release(PoolablePrefab poolablePrefab)
        {
            lastAccesTime = Time.realtimeSinceStartupAsDouble;
            // Removed from the handed-out set before release, so the pool then holds it as
            // inactive.
            instanceFromPool.Remove(poolablePrefab);
            pool.Release(poolablePrefab);
        }
    }

    #endregion
}

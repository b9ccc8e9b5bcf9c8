/*
 * Marks a prefab as poolable and carries per-instance pool bookkeeping: the size limit read when
 * its pool is created, the source prefab and owning pool filled in by PrefabPools, and events
 * raised when an instance is taken or returned. ReturnToPool routes an instance back through its
 * owning pool.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class PoolablePrefab : MonoBehaviour
{
    /// <summary>
    /// Used as maxSize when this prefab's pool is created; instances released while the pool is
    /// already full are destroyed by Unity's ObjectPool.
    /// </summary>
    public int poolCapacity         = 25;
    public bool warnIfPoolTooSmall  = true;
    public bool addToShaderCollection = true;

    /// <summary>
    /// NonSerialized so instantiated copies do not inherit these from the prefab; they stay null
    /// until a pool sets them.
    /// </summary>
    [System.NonSerialized] public GameObject originalPrefab;
    [System.NonSerialized] public PrefabPools poolOfOrigin;

    [System.NonSerialized]
    public UnityEvent<GameObject> onTakeFromPool = new UnityEvent<GameObject>();

    [System.NonSerialized]
    public UnityEvent<GameObject> onReturnToPool = new UnityEvent<GameObject>();

    public void OnTakeFromPool()
    {
        onTakeFromPool.Invoke(gameObject);
    }

    public void OnReturnToPool()
    {
        onReturnToPool.Invoke(gameObject);
    }

    public bool IsComingFromPool()
    {
        return poolOfOrigin != null;
    }

    public void ReturnToPool()
    {
        if (poolOfOrigin != null)
        {
            poolOfOrigin.ReturnToPool(gameObject);
        }
        else if (SceneManager.GetActiveScene().isLoaded)
        {
            Debug.LogError("Fail to return to pool");
        }
        // else scene is destroyed and everythings will be destroyed anyway.
    }

    #region Helpers

    public static GameObject GetOriginalPrefab(Component component)
    {
        return GetOriginalPrefab(component.gameObject);
    }

    /// <summary>
    /// Returns the prefab the instance was cloned from, or the object itself when none was
    /// recorded, or null when it has no PoolablePrefab.
    /// </summary>
    public static GameObject GetOriginalPrefab(GameObject gao)
    {
        if (gao.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
        {
            if (poolablePrefab.originalPrefab != null)
            {
                return poolablePrefab.originalPrefab;
            }
            else
            {
                // This is likely the world's prefab instance.
                return gao;
            }
        }
        else
        {
            Debug.LogError("Gao doesn't have a poolable prefab");
            return null;
        }
    }

    #endregion
}

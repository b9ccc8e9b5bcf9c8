/*
 * Pools instances by prefab: a pool is warmed first, instances are taken by prefab, and each is
 * returned by the instance alone.
 */
using UnityEngine;

public interface IPrefabPools
{
    bool IsPoolWarm(GameObject prefab);
    bool WarmUpPool(GameObject prefab, System.Action<GameObject> onPooledGaoReady = null);
    GameObject GetFromPool(GameObject prefab, bool keepUnactive = false);
    void ReturnToPool(GameObject gao);
}

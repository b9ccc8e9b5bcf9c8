/*
 * When a particle system on this object stops, hands the nearest PoolablePrefab on it or its
 * parents back to the pool that object came from.
 */
using UnityEngine;

public class PoolableFx : MonoBehaviour
{
    private void OnParticleSystemStopped()
    {
        var poolablePrefab = GetComponentInParent<PoolablePrefab>();

        if (poolablePrefab != null)
        {
            poolablePrefab.poolOfOrigin.ReturnToPool(poolablePrefab.gameObject);
        }
        else
        {
            Debug.LogError("Couldn't find a poolable prefab in my parent");
        }
    }
}

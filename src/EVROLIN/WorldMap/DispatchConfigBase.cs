/*
 * Defines a dispatch config asset: a content pool plus the seed that ContentDispatcher uses to
 * draw from it. Each subclass yields its pool lazily through EnumerateContentToDispatch. One
 * streams item descriptors from a serialized list. The other streams the prefabs of a prefab-list
 * asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public abstract class DispatchConfigBase : ScriptableObject
    {
        public enum RandomPolicy
        {
            IslandSeed,
            RunSeed,
        }
        /// <summary>
        /// IslandSeed and RunSeed select which field of the WorldSeed seeds the shared generator
        /// for this config.
        /// </summary>
        public RandomPolicy randomPolicy;

        public abstract IEnumerable<UnityEngine.Object> EnumerateContentToDispatch();
    }

    [CreateAssetMenu(fileName = "Item List", menuName = "Shining Legacy/WorldMap/ContentDipatch/Item List", order = 1)]
    public class DispatchConfigItemsList : DispatchConfigBase
    {
        [SerializeField] List<Inventory.ItemDescriptor> itemsList;

        public override IEnumerable<UnityEngine.Object> EnumerateContentToDispatch()
        {
            foreach (var descriptor in itemsList)
                yield return descriptor;
        }
    }
    
    [CreateAssetMenu(fileName = "Prefab List", menuName = "Shining Legacy/WorldMap/ContentDipatch/Prefab List", order = 1)]
    public class DispatchConfigPrefabsList : DispatchConfigBase
    {
        [SerializeField] PrefabsListBase prefabsList;

        public override IEnumerable<UnityEngine.Object> EnumerateContentToDispatch()
        {
            foreach (var prefab in prefabsList.Prefabs())
                yield return prefab;
        }
    }
}

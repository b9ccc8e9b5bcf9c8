/*
 * Assigns content assets to targets registered at tile coordinates. Targets register per tile,
 * then DoDispatch rebuilds a config → tile → object table by drawing each config's content from a
 * RandomObjectBucket. The bucket's generator is seeded from the island seed or the run seed, and
 * each draw is filtered by the content's dispatch constraints. GetDispatchedData reads the table
 * afterwards, so it sees only the targets that were registered before the last DoDispatch call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class ContentDispatchTarget : MonoBehaviour
    {
        public DispatchConfigBase dispatchConfig;
    }

    public class ContentDispatcher
    {
        readonly Dictionary<TypedCoordinates<TileCoordinates>, List<ContentDispatchTarget>> contentDispatchTargets =
            new Dictionary<TypedCoordinates<TileCoordinates>, List<ContentDispatchTarget>>();
        readonly Dictionary<DispatchConfigBase, Dictionary<TypedCoordinates<TileCoordinates>, UnityEngine.Object>> dispatchedData =
            new Dictionary<DispatchConfigBase, Dictionary<TypedCoordinates<TileCoordinates>, UnityEngine.Object>>();

        public void RegisterDispatchTarget(TypedCoordinates<TileCoordinates> dispatchTargetCoordinates, ContentDispatchTarget dispatchTarget)
        {
            // TryAdd with a null placeholder succeeds only on the first registration at a tile,
            // and only then is the real list created. The same target can still be appended twice.
            if (contentDispatchTargets.TryAdd(dispatchTargetCoordinates, null))
                contentDispatchTargets[dispatchTargetCoordinates] = new List<ContentDispatchTarget>();
            
            contentDispatchTargets[dispatchTargetCoordinates].Add(dispatchTarget);
        }

        /// <summary>
        /// Returns null in three cases: the config or tile was never dispatched, nothing matched
        /// its constraints, or the stored object is not a T.
        /// </summary>
        public T GetDispatchedData<T>(DispatchConfigBase dispatchConfig, TypedCoordinates<TileCoordinates> tileCoordinates) where T : UnityEngine.Object
        {
            if (dispatchedData.TryGetValue(dispatchConfig, out var dispatchedToTileCoordinates) &&
                dispatchedToTileCoordinates.TryGetValue(tileCoordinates, out var value))
            {
                return value as T;
            }
            
            return null;
        }

        public void DoDispatch(WorldMapComponent worldMap, WorldSeed dispatchSeed)
        {
            System.Random islandRandomGenerator = null;
            System.Random runRandomGenerator = null;
            
            // Each generator is created lazily and shared by every config with the same policy in
            // this call. Draws therefore depend on the order in which configs are processed. A
            // policy outside the two cases yields null.
            System.Random RandomGeneratorForPolicy(DispatchConfigBase.RandomPolicy randomPolicy)
            {
                switch (randomPolicy)
                {
                    case DispatchConfigBase.RandomPolicy.IslandSeed:
                        islandRandomGenerator ??= new System.Random(dispatchSeed.IslandSeed);
                        return islandRandomGenerator;
                    case DispatchConfigBase.RandomPolicy.RunSeed:
                        runRandomGenerator ??= new System.Random(dispatchSeed.RunSeed);
                        return runRandomGenerator;
                }
                return null;
            }
            
            dispatchedData.Clear();
            
            // Initialize the dispatched data before randomizing, so that its dictionary enumeration is deterministic
            foreach (var pair in contentDispatchTargets)
            {
                foreach (var dispatchTarget in pair.Value)
                {
                    if (dispatchedData.TryAdd(dispatchTarget.dispatchConfig, null))
                        dispatchedData[dispatchTarget.dispatchConfig] = new Dictionary<TypedCoordinates<TileCoordinates>, UnityEngine.Object>();

                    // Each config may appear only once per tile, because Dictionary.Add throws
                    // when two targets at the same coordinate share a config.
                    dispatchedData[dispatchTarget.dispatchConfig].Add(pair.Key, null);
                }
            }

            foreach (var pair in dispatchedData)
            {
                var dispatchConfig = pair.Key;

                var dispatchedToTileCoordinates = pair.Value;
                var randomObjectBucket = new RandomObjectBucket<UnityEngine.Object>(RandomGeneratorForPolicy(dispatchConfig.randomPolicy), dispatchConfig.EnumerateContentToDispatch());

                // Copying the keys to a list is needed because values are written into the
                // dictionary while these coordinates are walked.
                var dispatchTargetCoordinates = dispatchedToTileCoordinates.Keys.ToList();
                // Sort the list in place so that it is inconsequent to the 'key' allocation
                dispatchTargetCoordinates.Sort((a, b) => a.CompareTo(b));

                for (int i = 0; i < dispatchTargetCoordinates.Count; i++)
                {
                    // The predicate lets the bucket skip candidates whose constraints reject this
                    // tile. A null result means no candidate passed.
                    dispatchedToTileCoordinates[dispatchTargetCoordinates[i]] =
                        randomObjectBucket.PopRandomObject(obj => IDispatchConstraints.MatchConstraints(worldMap, obj, dispatchTargetCoordinates[i]));

                    if (dispatchedToTileCoordinates[dispatchTargetCoordinates[i]] == null)
                        Debug.LogError($"[ContentDispatcher] Could not dispatch any content for {dispatchConfig.name} at {dispatchTargetCoordinates[i]}. " +
                                       $"This is most likely because no candidate match the constraints. The chest will spawn open");
                }
            }
        }
    }
}

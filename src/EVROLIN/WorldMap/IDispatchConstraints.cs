/*
 * Lets dispatched content limit which tiles it can go to. The static helper first checks the asset
 * itself and then, for a GameObject, a component on it. Content that has no constraint matches
 * every tile.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public interface IDispatchConstraints
    {
        public bool MatchConstraints(WorldMapComponent worldMap, TypedCoordinates<TileCoordinates> candidateCoordinates);
        
        public static bool MatchConstraints(WorldMapComponent worldMap, UnityEngine.Object content, TypedCoordinates<TileCoordinates> candidateCoordinates)
        {
            if (content is IDispatchConstraints dispatchConstraint)
                return dispatchConstraint.MatchConstraints(worldMap, candidateCoordinates);
            
            // Only the first implementing component found on the GameObject is consulted.
            if (content is GameObject gameObject && gameObject.TryGetComponent(out dispatchConstraint))
                return dispatchConstraint.MatchConstraints(worldMap, candidateCoordinates);

            return true;
        }
    }
}

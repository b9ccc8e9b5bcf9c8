/*
 * Constrains weapon prefabs by progression tier. A weapon with no tier is allowed everywhere or
 * nowhere depending on the flag. A tiered weapon is allowed only on tiles whose tier equals its
 * own.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class WeaponDispatchConstraints : MonoBehaviour, IDispatchConstraints
    {
        [SerializeField] bool dispatchWeaponWithNoTier;
        
        public bool MatchConstraints(WorldMapComponent worldMap, TypedCoordinates<TileCoordinates> candidateCoordinates)
        {
            // Requires a HeroWeapon on the same object.
            var weapon = GetComponent<HeroWeapon>();
            if (weapon.WeaponTier == Progression.ProgressionTier.None)
                return dispatchWeaponWithNoTier;
            
            var chestTier = worldMap.GetProgressionTier(candidateCoordinates);
            return chestTier == weapon.WeaponTier;
        }
    }
}

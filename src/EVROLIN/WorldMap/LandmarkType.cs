/*
 * Defines a ScriptableObject asset describing one kind of landmark and deciding, for a given
 * sector, whether one of that kind should spawn there. ComputeChancesOfSpawn applies the spawn
 * policy first. Under Auto it checks shore limits, the minimum distance to the nearest landmark of
 * this type, the maximum count and then the maximum distance, and rolls the configured chance with
 * the supplied generator only when none applies. Results are keyed by type and merged in
 * Landmark.ComputeChancesOfSpawn.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "LandmarkType", menuName = "Shining Legacy/WorldMap/LandmarkType", order = 1)]
    public class LandmarkType : ScriptableObject
    {
        public enum SpawnPolicy
        {
            Auto,
            Disabled,
            Forced
        }
        public SpawnPolicy spawnPolicy;

        /// <summary>
        /// Flag mask of progression tiers this type may appear on; Landmark ANDs the masks of all
        /// its types.
        /// </summary>
        public Progression.ProgressionTierRestriction progressionTierRestriction = Progression.ProgressionTierRestriction.All;

        /// <summary>
        /// Chance passed to Helpers.Random.Chances when no rule decides the outcome.
        /// </summary>
        public int chancesOfLandmark = 30;

        public bool noLandmarkOnFirstSector = true;

        /// <summary>
        /// Landmark.TryPlaceLandmark marks the sector invalid for battle when any type of the
        /// placed landmark has this set.
        /// </summary>
        public bool noBattleOnThisLandmark = true;

        /// <summary>
        /// Compared with the sector's distance from this type: below the minimum blocks, above the
        /// maximum forces a spawn.
        /// </summary>
        public int minSectorsBetweenLandmarks;

        public int maxSectorsBetweenLandmarks;

        /// <summary>
        /// Shore limits apply only under Auto, and a distance outside min..max blocks the spawn.
        /// </summary>
        public bool hasShoreContraints;

        public int minDistanceFromShore;

        public int maxDistanceFromShore = 100;

        public int minimumLandmarkCount;
        /// <summary>
        /// -1 means no upper limit. minimumLandmarkCount only sets hasReachMinimumCount and never
        /// blocks or forces a spawn here.
        /// </summary>
        public int maximumLandmarkCount = -1;

        /// <summary>
        /// Example with min 3 and max 8 sectors between landmarks: distance 2 blocks, distance 9
        /// forces with chance 100, and distance 5 rolls chancesOfLandmark. Disabled blocks and
        /// Forced spawns without looking at shore, distance or count.
        /// </summary>
        public LandmarkChancesOfSpawn ComputeChancesOfSpawn(System.Random randomGenerator, Sector sector, int numberOfLandmarkOfThatTypeAlreadyPlaced)
        {            
            int landmarkDist = sector.GetDistanceFromLandmark(this);

            bool hasReachMinimumCount = numberOfLandmarkOfThatTypeAlreadyPlaced >= minimumLandmarkCount;

            if (spawnPolicy == SpawnPolicy.Auto)
            {
                if (hasShoreContraints)
                {
                    int distFromShore = sector.GetDistanceFromShore();
                    if (distFromShore < minDistanceFromShore || distFromShore > maxDistanceFromShore)
                    {
                        return new LandmarkChancesOfSpawn
                        {
                            chancesOfLandmark = 0,
                            hasReachMinimumCount = hasReachMinimumCount,
                            progressionTierRestriction = progressionTierRestriction,
                            blockSpawn = true,
                        };
                    }
                }

                // The min-distance and max-count blocks are checked before the max-distance rule,
                // so a blocked sector is never forced.
                if (landmarkDist < minSectorsBetweenLandmarks)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 0,
                        hasReachMinimumCount = hasReachMinimumCount,
                        progressionTierRestriction = progressionTierRestriction,
                        blockSpawn = true,
                    };
                }
                else if (numberOfLandmarkOfThatTypeAlreadyPlaced >= maximumLandmarkCount && maximumLandmarkCount != -1)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 0,
                        hasReachMinimumCount = hasReachMinimumCount,
                        progressionTierRestriction = progressionTierRestriction,
                        blockSpawn = true,
                    };
                }
                else if (landmarkDist > maxSectorsBetweenLandmarks)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 100,
                        hasReachMinimumCount = hasReachMinimumCount,
                        progressionTierRestriction = progressionTierRestriction,
                        shouldSpawn = true,
                    };
                }
            }
            else
            {
                if (spawnPolicy == SpawnPolicy.Disabled)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 0,
                        hasReachMinimumCount = hasReachMinimumCount,
                        progressionTierRestriction = progressionTierRestriction,
                        blockSpawn = true,
                    };
                }
                if (spawnPolicy == SpawnPolicy.Forced)
                {
                    return new LandmarkChancesOfSpawn
                    {
                        chancesOfLandmark = 100,
                        hasReachMinimumCount = hasReachMinimumCount,
                        progressionTierRestriction = progressionTierRestriction,
                        shouldSpawn = true,
                    };
                }
            }

            // Reached under Auto when no rule decided, including when the shore check passes;
            // blocked results above leave shouldSpawn false.
            return new LandmarkChancesOfSpawn
            {
                chancesOfLandmark = chancesOfLandmark,
                hasReachMinimumCount = hasReachMinimumCount,
                progressionTierRestriction = progressionTierRestriction,
                shouldSpawn = Helpers.Random.Chances(randomGenerator, chancesOfLandmark)
            };
        }
    }
}

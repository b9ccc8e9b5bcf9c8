/*
 * Holds a 32-bit world seed whose int view overlaps two 16-bit halves, an island seed and a run
 * seed. It also derives a per-day seed from the run half and the active save. The factories fill
 * either the whole int or the two halves independently.
 */
namespace EVROLIN.WorldMap
{
    using System.Runtime.InteropServices;
    using EVROLIN.Save;
    using UnityEngine;
    using Random = System.Random;

    [System.Serializable]
    public struct WorldSeed
    {
        [UnityEngine.SerializeField]
        private Seed seed;
        
        public readonly int IslandSeed => seed.islandSeed;
        public readonly int RunSeed => seed.runSeed;
        
        public readonly int GlobalSeed => seed.globalSeed;

        /// <summary>
        /// Scales the run seed by days plus 2. Example: runSeed 100 after 3 days gives 500; with no
        /// active save, days counts as 0, giving 200.
        /// </summary>
        public readonly int DailySeed
        {
            get
            {
                int days = RunSaveData.ActiveSave != null ? RunSaveData.ActiveSave.numberOfDaysSpentOnTheIsland : 0;
                return seed.runSeed * (days + 2);
            }
        }

        /// <summary>
        /// The explicit layout overlaps globalSeed with both shorts, so writing either view changes
        /// the other. On a little-endian machine islandSeed is the low 16 bits: globalSeed
        /// 0x00030005 reads as islandSeed 5 and runSeed 3.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [System.Serializable]
        private struct Seed
        {
            // The total size of both fields is 32 bits --> islandSeed + runSeed 
            [FieldOffset(0)]
            public short islandSeed;
            [FieldOffset(2)]
            public short runSeed;

            // Global Seed : Just a 32 bits seed used to create <islandSeed + runSeed> 
            [FieldOffset(0)]
            public int globalSeed;
        }

        /// <summary>
        /// Tests both halves at once through the overlapping int.
        /// </summary>
        public readonly bool IsSet()
        {
            return seed.globalSeed != 0;
        }

        public override readonly string ToString()
        {
            return $"{seed.globalSeed}[R:{RunSeed},I:{IslandSeed},D:{DailySeed}]";
        }

        public static WorldSeed CreateRandomSeed()
        {
            WorldSeed computedSeed = default;
            computedSeed.seed = default;
            // The int overload of Range excludes its maximum, so int.MaxValue is never produced.
            computedSeed.seed.globalSeed =  UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            return computedSeed;
        }

        /// <summary>
        /// System.Random.Next excludes its upper bound, so short.MaxValue is never drawn; each
        /// value fits a short, so the cast keeps it exactly.
        /// </summary>
        public static WorldSeed Create(Random islandRandomGenerator, Random runRandomGenerator)
        {
            WorldSeed computedSeed = default;
            computedSeed.seed.islandSeed = (short)islandRandomGenerator.Next(short.MinValue, short.MaxValue);
            computedSeed.seed.runSeed = (short)runRandomGenerator.Next(short.MinValue, short.MaxValue);
            return computedSeed;
        }

        
        public static WorldSeed CreateFromIslandSeed(int islandSeed)
        {
            WorldSeed computedSeed = default;
            computedSeed.seed.islandSeed = (short)islandSeed;
            computedSeed.seed.runSeed = (short)UnityEngine.Random.Range(short.MinValue, short.MaxValue);
            return computedSeed;
        }

        
        /// <summary>
        /// XORs both halves with x ^ z and truncates to 16 bits. Example: islandSeed 10 at x 3, z 5
        /// gives 10 ^ 6 = 12. Swapping x and z gives the same seed, and tiles with x equal to z
        /// return the source halves unchanged.
        /// </summary>
        public static WorldSeed CreateLocationBasedSeed(TypedCoordinates<TileCoordinates> coordinates, WorldSeed sourceSeed)
        {
            WorldSeed computedSeed = default;
            computedSeed.seed.islandSeed = (short)(sourceSeed.seed.islandSeed ^ coordinates.x ^ coordinates.z);
            computedSeed.seed.runSeed = (short)(sourceSeed.seed.runSeed ^ coordinates.x ^ coordinates.z);
            return computedSeed;
        }
    }
}

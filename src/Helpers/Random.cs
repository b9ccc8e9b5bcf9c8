using System.Collections.Generic;
using UnityEngine;

namespace Helpers
{
    // Random helpers drawing from a given System.Random (or Unity's global generator when none is given).
    public static class Random
    {
        // Integer in [min, max).
        public static int RandomRange(System.Random random, int min, int max)
        {
            return random != null ? random.Next(min, max) : UnityEngine.Random.Range(min, max);
        }

        // Float in [min, max).
        public static float RandomRange(System.Random random, float min, float max)
        {
            float t = random != null ? (float)random.NextDouble() : UnityEngine.Random.value;
            return min + (max - min) * t;
        }

        // True with the given chance, in percent.
        public static bool Chances(System.Random random, float percent)
        {
            return RandomRange(random, 0f, 100f) < percent;
        }

        public static Vector3 GetRandomVector3Between(System.Random random, Vector3 min, Vector3 max)
        {
            return new Vector3(RandomRange(random, min.x, max.x), RandomRange(random, min.y, max.y), RandomRange(random, min.z, max.z));
        }

        // Fisher-Yates shuffle in place.
        public static void Shuffle<T>(IList<T> list, System.Random random = null)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = RandomRange(random, 0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        // Every item of the list once, in a random order (drawn lazily).
        public static IEnumerable<T> RandomItems<T>(System.Random random, IList<T> items)
        {
            var indices = new List<int>(items.Count);
            for (int i = 0; i < items.Count; i++)
                indices.Add(i);
            for (int remaining = indices.Count; remaining > 0; remaining--)
            {
                int pick = RandomRange(random, 0, remaining);
                int index = indices[pick];
                indices[pick] = indices[remaining - 1];
                yield return items[index];
            }
        }
    }
}

/*
 * Draws items at random from a working bag that holds a copy of the content. Each pop first
 * collects the bag indices whose items pass the optional predicate. When none pass, the bag is
 * refilled with the whole content and the collection runs once more. So a fitting item repeats
 * only after the bag ran out of fitting items.
 */
using System;
using System.Collections.Generic;

namespace EVROLIN.WorldMap
{
    // A bag of objects drawn at random without replacement; refilled with the whole content once nothing left in it fits.
    public class RandomObjectBucket<T>
    {
        readonly System.Random randomGenerator;
        readonly List<T> content;
        readonly List<T> bucket;
        readonly List<int> candidates = new List<int>();

        public RandomObjectBucket(System.Random randomGenerator, IEnumerable<T> content)
        {
            this.randomGenerator = randomGenerator;
            // The content is copied into a new list, so later changes to the caller's sequence do
            // not reach the bucket.
            this.content = new List<T>(content);
            bucket = new List<T>(this.content);
        }

        public T PopRandomObject(Predicate<T> predicate = null)
        {
            if (!CollectCandidates(predicate))
            {
                bucket.Clear();
                bucket.AddRange(content);
                // Retried on the full content; default is returned only when no item of the
                // content passes the predicate, or the content is empty.
                if (!CollectCandidates(predicate))
                    return default;
            }

            // Candidates hold bag indices, so the draw picks uniformly among the fitting items
            // only.
            int index = candidates[randomGenerator.Next(candidates.Count)];
            T obj = bucket[index];
            bucket.RemoveAt(index);
            return obj;
        }

        bool CollectCandidates(Predicate<T> predicate)
        {
            candidates.Clear();
            for (int i = 0; i < bucket.Count; i++)
            {
                if (predicate == null || predicate(bucket[i]))
                    candidates.Add(i);
            }
            return candidates.Count > 0;
        }
    }
}

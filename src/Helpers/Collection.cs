/*
 * Static helpers over lists and grids, plus a list view that chains other lists. Permutate lazily
 * yields every ordering as a fresh list, so callers may keep or change each one.
 * VisitItemAroundPositionIn2dGrid walks cells outward from a centre and stops as soon as its
 * visitor refuses one. CompositeList<T> indexes, searches and enumerates across its lists in the
 * order they were added and reads them live, so later changes to them show through.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Helpers
{
    public static class Collection
    {
        public static void Shuffle<T>(IList<T> list, System.Random random = null)
        {
            Random.Shuffle(list, random);
        }

        // Every ordering of the items (Heap's algorithm).
        public static IEnumerable<List<T>> Permutate<T>(this IList<T> items)
        {
            var current = new List<T>(items);
            var counters = new int[current.Count];
            // The input order comes first; an empty or one-item list yields exactly one list, and
            // n items yield n! lists.
            yield return new List<T>(current);
            int i = 1;
            while (i < current.Count)
            {
                if (counters[i] < i)
                {
                    // Heap's rule: an even i swaps with position 0 and an odd i swaps with
                    // position counters[i]. For [a, b], i = 1 swaps positions 1 and 0 to give [b,
                    // a]; counters[1] then reaches 1, is reset, and i passes the end.
                    int j = i % 2 == 0 ? 0 : counters[i];
                    (current[i], current[j]) = (current[j], current[i]);
                    yield return new List<T>(current);
                    counters[i]++;
                    i = 1;
                }
                else
                {
                    counters[i] = 0;
                    i++;
                }
            }
        }

        // Visits the cells of a 2d grid ring by ring (chessboard distance 0..radius) around (x, z) until the visitor returns false.
        // Returns false when the visitor stopped the visit.
        public static bool VisitItemAroundPositionIn2dGrid(int x, int z, Func<int, int, bool> visitor, int radius)
        {
            // The centre is visited first; a radius of 0 or less visits only the centre.
            if (!visitor(x, z))
                return false;
            for (int r = 1; r <= radius; r++)
            {
                // Rows z - r and z + r include the corners, so the side columns below skip them
                // and each cell is visited once: ring r has 8r cells, and ring 1 has 3 + 3 + 1 +
                // 1. No bounds are checked, so the visitor gets coordinates outside any grid.
                for (int dx = -r; dx <= r; dx++)
                {
                    if (!visitor(x + dx, z - r) || !visitor(x + dx, z + r))
                        return false;
                }
                for (int dz = -r + 1; dz <= r - 1; dz++)
                {
                    if (!visitor(x - r, z + dz) || !visitor(x + r, z + dz))
                        return false;
                }
            }
            return true;
        }

        // A read-only list that chains several lists without copying them.
        public class CompositeList<T> : IList<T>
        {
            private readonly List<IList<T>> lists = new List<IList<T>>();

            public CompositeList(params IList<T>[] lists)
            {
                foreach (var list in lists)
                    AddToCompositeList(list);
            }

            public void AddToCompositeList(IList<T> list)
            {
                if (list != null)
                    lists.Add(list);
            }

            public void Reset()
            {
                lists.Clear();
            }

            public int Count
            {
                get
                {
                    int count = 0;
                    foreach (var list in lists)
                        count += list.Count;
                    return count;
                }
            }

            public bool IsReadOnly => true;

            public T this[int index]
            {
                get
                {
                    // Walks the lists and subtracts each count: with lists of 2 and 3 items, index
                    // 3 lands on index 1 of the second list.
                    foreach (var list in lists)
                    {
                        if (index < list.Count)
                            return list[index];
                        index -= list.Count;
                    }
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                set => throw new NotSupportedException();
            }

            public int IndexOf(T item)
            {
                int offset = 0;
                foreach (var list in lists)
                {
                    // The first match found, in list order, gives its position in the combined
                    // list.
                    int index = list.IndexOf(item);
                    if (index >= 0)
                        return offset + index;
                    offset += list.Count;
                }
                return -1;
            }

            public bool Contains(T item) => IndexOf(item) >= 0;

            public void CopyTo(T[] array, int arrayIndex)
            {
                foreach (var item in this)
                    array[arrayIndex++] = item;
            }

            public IEnumerator<T> GetEnumerator()
            {
                foreach (var list in lists)
                    foreach (var item in list)
                        yield return item;
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            /// <summary>
            /// Mutating members throw; contents change through AddToCompositeList, Reset or the
            /// underlying lists.
            /// </summary>
            public void Add(T item) => throw new NotSupportedException();
            public void Clear() => throw new NotSupportedException();
            public void Insert(int index, T item) => throw new NotSupportedException();
            public bool Remove(T item) => throw new NotSupportedException();
            public void RemoveAt(int index) => throw new NotSupportedException();
        }
    }
}

/*
 * Keeps reusable List<T> instances to cut allocations, with one shared pool for NavigationNode
 * lists that keeps up to 50 lists of capacity at most 25. Callers take a list with Get, fill it,
 * and hand it back with Release, which clears it before storing it.
 */
using System.Collections.Generic;
using EVROLIN.Navigation;
using UnityEngine;

public static class ListPools
{
    public static ListPool<NavigationNode> navigationCellPool = new ListPool<NavigationNode>(50, 25);

    public class ListPool<T>
    {
        private readonly Stack<List<T>> pool;
        private readonly int            maxPoolSize;
        private readonly int            maxListCapacity;

        public ListPool(int maxPoolSize, int maxListCapacity = -1)
        {
            this.maxPoolSize      = maxPoolSize;
            this.maxListCapacity = maxListCapacity;
            pool                  = new Stack<List<T>>(maxPoolSize);
        }

        public List<T> Get()
        {
            if (pool.Count > 0)
            {
                var list = pool.Pop();
                // Pooled lists are cleared on release, so a non-empty popped list was written to
                // after being released; it is dropped and a fresh list is returned instead.
                if (list.Count > 0)
                {
                    Debug.LogError("A list in the pool has been used after release");
                    return new List<T>();
                }

                return list;
            }

            return new List<T>();
        }

        public List<T> Get(int capacity)
        {
            // Requests larger than maxListCapacity bypass the pool. A negative maxListCapacity
            // means no limit.
            if (pool.Count > 0 && (maxListCapacity < 0 || capacity <= maxListCapacity))
            {
                var list = pool.Pop();
                if (list.Capacity < capacity) list.Capacity = capacity;
                return list;
            }

            return new List<T>(capacity);
        }

        public void Release(List<T> list)
        {
            if (list != null)
            {
                list.Clear();
                // Lists beyond the pool size, or grown past maxListCapacity, are cleared but not
                // kept.
                if (pool.Count < maxPoolSize && (maxListCapacity < 0 || list.Capacity <= maxListCapacity))
                {
                    pool.Push(list);
                }
            }
        }
    }
}

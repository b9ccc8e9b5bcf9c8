// Stand-in for UnityEngine.Pool: ObjectPool (stack based, with create/get/release/destroy callbacks), PooledObject and the collection pools.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        PooledObject<T> Get(out T v);
        void Release(T element);
        void Clear();
    }

    /// <summary>Returned by Get(out v): disposing it releases v to its pool.</summary>
    public struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T m_ToReturn;
        private readonly IObjectPool<T> m_Pool;

        internal PooledObject(T value, IObjectPool<T> pool) { m_ToReturn = value; m_Pool = pool; }

        void IDisposable.Dispose() => m_Pool.Release(m_ToReturn);
    }

    public class ObjectPool<T> : IObjectPool<T> where T : class
    {
        private readonly Stack<T> m_Stack;
        private readonly Func<T> m_CreateFunc;
        private readonly Action<T> m_ActionOnGet, m_ActionOnRelease, m_ActionOnDestroy;
        private readonly int m_MaxSize;
        private readonly bool m_CollectionCheck;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_Stack = new Stack<T>(defaultCapacity);
            m_CreateFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            m_ActionOnGet = actionOnGet;
            m_ActionOnRelease = actionOnRelease;
            m_ActionOnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck;
            m_MaxSize = maxSize;
        }

        /// <summary>
        /// Only the inactive count is kept; Unity's ObjectPool also reports CountAll and
        /// CountActive.
        /// </summary>
        public int CountInactive => m_Stack.Count;

        public T Get()
        {
            T element = m_Stack.Count == 0 ? m_CreateFunc() : m_Stack.Pop();
            m_ActionOnGet?.Invoke(element);
            return element;
        }

        public PooledObject<T> Get(out T v) => new PooledObject<T>(v = Get(), this);

        public void Release(T element)
        {
            if (m_CollectionCheck && m_Stack.Count > 0 && m_Stack.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            m_ActionOnRelease?.Invoke(element);
            if (m_Stack.Count < m_MaxSize) m_Stack.Push(element);
            else m_ActionOnDestroy?.Invoke(element);
        }

        /// <summary>Destroys the inactive objects.</summary>
        public void Clear()
        {
            if (m_ActionOnDestroy != null)
                foreach (T item in m_Stack) m_ActionOnDestroy(item);
            m_Stack.Clear();
        }
    }

    /// <summary>A shared pool of collections, cleared when released.</summary>
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        internal static readonly ObjectPool<TCollection> s_Pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());

        /// <summary>
        /// Only Get(out) exists here; Unity's collection pools also have Get() and Release, so here
        /// a collection goes back only when the returned PooledObject is disposed.
        /// </summary>
        public static PooledObject<TCollection> Get(out TCollection value) => s_Pool.Get(out value);
    }

    public class ListPool<T> : CollectionPool<List<T>, T> { }
}

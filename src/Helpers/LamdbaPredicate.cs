/*
 * Adapts a Predicate<T> delegate to IPredicate<T>; Invoke forwards each item to the predicate
 * field.
 */
using System;

namespace Helpers
{
    // IPredicate wrapping a delegate.
    public class LamdbaPredicate<T> : IPredicate<T>
    {
        public Predicate<T> predicate;

        public bool Invoke(T item)
        {
            return predicate.Invoke(item);
        }
    }
}

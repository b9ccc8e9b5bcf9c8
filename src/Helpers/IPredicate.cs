namespace Helpers
{
    // A predicate as an object, so that callers can keep one instance instead of allocating closures.
    public interface IPredicate<T>
    {
        bool Invoke(T item);
    }
}

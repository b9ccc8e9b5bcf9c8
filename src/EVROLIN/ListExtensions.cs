using System.Collections.Generic;

namespace EVROLIN
{
    public static class ListExtensions
    {
        // Removes and returns the last item (the lists used as stacks of pooled contexts).
        public static T PopLast<T>(this List<T> list)
        {
            // An empty list throws ArgumentOutOfRangeException here; callers must check Count
            // first.
            T last = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return last;
        }
    }
}

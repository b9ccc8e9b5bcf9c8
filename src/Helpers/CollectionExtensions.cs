/*
 * Collection extensions: joining items into one string and shuffling a list through
 * Random.Shuffle.
 */
using System.Collections.Generic;
using System.Text;

namespace Helpers
{
    public static class CollectionExtensions
    {
        // "a, b, c" (in brackets when asked), for logs and the debug GUI.
        public static string ContentToString<T>(this IEnumerable<T> collection, bool withBrackets = false)
        {
            var builder = new StringBuilder();
            foreach (T item in collection)
            {
                // A separator goes before every item but the first text written; an item that
                // writes nothing, such as null, adds none of its own, so [null, b] gives "b".
                if (builder.Length > 0)
                    builder.Append(", ");
                builder.Append(item);
            }
            return withBrackets ? $"[{builder}]" : builder.ToString();
        }

        public static void Shuffle<T>(this IList<T> list, System.Random random = null) => Random.Shuffle(list, random);
    }
}

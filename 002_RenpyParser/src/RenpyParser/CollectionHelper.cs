/*
 * Enumerator helpers for the callstack.
 */
namespace RenpyParser
{
    using System.Collections.Generic;

    public static class CollectionHelper
    {
        /// <summary>
        /// Moves the enumerator on by count items, stopping early at the end.
        /// </summary>
        public static void Skip<T>(int count, ref IEnumerator<T> enumerator)
        {
            for (int i = 0; i < count && enumerator.MoveNext(); i++)
            {
            }
        }
    }
}

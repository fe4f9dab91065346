using System;
using System.Collections.Generic;
using System.Linq;

namespace Pribedex.Core
{
    /// <summary>
    /// Sequence helpers.
    /// </summary>
    public static class Functional
    {
        /// <summary>
        /// Applies a function to each item.
        /// </summary>
        public static IEnumerable<TResult> Map<T, TResult>(IEnumerable<T> items, Func<T, TResult> f)
        {
            return items.Select(f);
        }

        /// <summary>
        /// The first items, then the "more" item when more follow.
        /// </summary>
        /// <param name="items">
        /// The sequence.
        /// </param>
        /// <param name="count">
        /// How many items to keep.
        /// </param>
        /// <param name="more">
        /// Stands for the items left out.
        /// </param>
        public static IEnumerable<T> First<T>(IEnumerable<T> items, int count, T more)
        {
            var i = 0;
            foreach (var item in items)
            {
                if (i == count)
                {
                    yield return more;
                    yield break;
                }

                yield return item;
                i++;
            }
        }

        /// <summary>
        /// Whether the sequence has no item.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }
    }
}

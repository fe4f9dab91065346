using System;
using System.Collections.Generic;

namespace Pribedex.Core
{
    /// <summary>
    /// General helpers.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Parses an enum member by name, ignoring case.
        /// </summary>
        /// <typeparam name="T">
        /// The enum type.
        /// </typeparam>
        /// <param name="text">
        /// The member name.
        /// </param>
        /// <param name="what">
        /// What is parsed, for the error message.
        /// </param>
        /// <returns>
        /// The member.
        /// </returns>
        public static T EnumParse<T>(string text, string what) where T : struct
        {
            T result;
            if (Enum.TryParse(text, true, out result) && Enum.IsDefined(typeof(T), result))
            {
                return result;
            }

            throw new Exception(
                $"{text} is not a valid {what}, valid values are "
                + StringListCombiner.EnglishOr.CombineFromEnumerable(Enum.GetNames(typeof(T))));
        }

        /// <summary>
        /// The keys of a dictionary.
        /// </summary>
        public static IEnumerable<TKey> Keys<TKey, TValue>(IDictionary<TKey, TValue> dictionary)
        {
            return dictionary.Keys;
        }

        /// <summary>
        /// The given items as a sequence.
        /// </summary>
        public static IEnumerable<T> Enumerate<T>(params T[] items)
        {
            return items;
        }
    }
}

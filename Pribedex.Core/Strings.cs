using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pribedex.Core
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The given strings as a sequence.
        /// </summary>
        public static IEnumerable<string> Enumerate(params string[] items)
        {
            return items;
        }

        /// <summary>
        /// Replaces every ${NAME} in the text with what the lookup gives for NAME.
        /// </summary>
        /// <param name="text">
        /// The text; null stays null.
        /// </param>
        /// <param name="lookup">
        /// Gives the value of a name.
        /// </param>
        /// <returns>
        /// The expanded text.
        /// </returns>
        public static string ExpandEnvironment(string text, Func<string, string> lookup)
        {
            return text == null ? null : Regex.Replace(text, @"\$\{([^}]+)\}", m => lookup(m.Groups[1].Value));
        }

        /// <summary>
        /// Removes the leading zeros of a number's text.
        /// </summary>
        /// <param name="text">
        /// The text.
        /// </param>
        /// <param name="keepOneZero">
        /// True: a text of zeros only gives "0"; false: it gives an empty string.
        /// </param>
        /// <returns>
        /// The text without leading zeros.
        /// </returns>
        public static string RemoveLeadingZeros(string text, bool keepOneZero)
        {
            var result = text.TrimStart('0');
            return result.Length == 0 && keepOneZero && text.Length > 0 ? "0" : result;
        }
    }
}

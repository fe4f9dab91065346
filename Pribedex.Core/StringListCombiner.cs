using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pribedex.Core
{
    /// <summary>
    /// Joins a list of strings into one, such as "a, b or c".
    /// </summary>
    public class StringListCombiner
    {
        /// <summary>
        /// "a, b or c".
        /// </summary>
        public static readonly StringListCombiner EnglishOr = new StringListCombiner(", ", " or ", string.Empty);

        /// <summary>
        /// "a, b and c".
        /// </summary>
        public static readonly StringListCombiner EnglishAnd = new StringListCombiner(", ", " and ", string.Empty);

        /// <summary>
        /// "[a, b, c]".
        /// </summary>
        public static readonly StringListCombiner Array = new StringListCombiner(", ", ", ", "[]", "[", "]");

        private readonly string separator;

        private readonly string lastSeparator;

        private readonly string empty;

        private readonly string start;

        private readonly string end;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringListCombiner"/> class.
        /// </summary>
        /// <param name="separator">
        /// Put between the items.
        /// </param>
        /// <param name="lastSeparator">
        /// Put before the last item.
        /// </param>
        /// <param name="empty">
        /// The result for an empty list.
        /// </param>
        /// <param name="start">
        /// Put before the first item.
        /// </param>
        /// <param name="end">
        /// Put after the last item.
        /// </param>
        public StringListCombiner(string separator, string lastSeparator, string empty, string start = "", string end = "")
        {
            this.separator = separator;
            this.lastSeparator = lastSeparator;
            this.empty = empty;
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Joins the list.
        /// </summary>
        public string Combine(IList<string> list)
        {
            if (list.Count == 0)
            {
                return this.empty;
            }

            var result = new StringBuilder(this.start);
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    result.Append(i == list.Count - 1 ? this.lastSeparator : this.separator);
                }

                result.Append(list[i]);
            }

            return result.Append(this.end).ToString();
        }

        /// <summary>
        /// Joins the sequence.
        /// </summary>
        public string CombineFromEnumerable(IEnumerable<string> items)
        {
            return this.Combine(items.ToList());
        }
    }
}

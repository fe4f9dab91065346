using System;
using System.IO;

namespace Pribedex.Core
{
    /// <summary>
    /// Tells an HTML page from other content.
    /// </summary>
    public static class HtmlCheck
    {
        /// <summary>
        /// Whether the text starts as an HTML page.
        /// </summary>
        /// <param name="text">
        /// The text.
        /// </param>
        /// <returns>
        /// True for an HTML page.
        /// </returns>
        public static bool IsHtml(string text)
        {
            var start = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return start.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
                || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the file starts as an HTML page.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <returns>
        /// True for an HTML page.
        /// </returns>
        public static bool IsHtmlFile(string path)
        {
            var buffer = new char[1024];
            using (var reader = new StreamReader(path))
            {
                var count = reader.Read(buffer, 0, buffer.Length);
                return IsHtml(new string(buffer, 0, count));
            }
        }
    }
}

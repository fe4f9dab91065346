using System;
using System.Text;

namespace Pribedex.Core
{
    /// <summary>
    /// Exception helpers.
    /// </summary>
    public static class ExceptionUtil
    {
        /// <summary>
        /// The first exception of the given type in the inner-exception chain, the exception itself
        /// included.
        /// </summary>
        public static T GetException<T>(this Exception ex) where T : Exception
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is T found)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The messages of the inner-exception chain, outermost first, for showing to the user.
        /// </summary>
        public static string GenerateString(Exception ex)
        {
            var result = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                result.AppendLine(e.Message);
            }

            return result.ToString().TrimEnd();
        }
    }
}

/*
 * Checks the format of license keys and license names with regular expressions that are compiled
 * once and shared.
 */
using System.Text.RegularExpressions;

namespace Pribedex.License.Data
{
    public class Helpers
    {
        /// <summary>
        /// Accepts exactly four groups of five ASCII letters or digits joined by hyphens, for
        /// example "AB12C-3D4E5-FGH67-89JKL"; null or empty is rejected before matching.
        /// </summary>
        public static bool ValidateLicenseKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            return RegexLicenseKey.Match(key).Success;
        }
        
        /// <summary>
        /// On success code is the text after the last ':', so "office:12-34" yields "12-34"; on
        /// failure code holds an error message instead.
        /// </summary>
        public static bool ValidateLicenseName(string name, out string code)
        {
            if (string.IsNullOrEmpty(name))
            {
                code = "name is empty";
                return false;
            }

            if (!RegexLicenseName.Match(name).Success)
            {
                code = name + " is a badly formatted license name";
                return false;
            }
            
            var i = name.LastIndexOf(':');

            if (i < 0)
            {
                code = name + " is a invalid license name, needs to contain a ':'";
                return false;
            }

            code = name.Substring(i + 1);
            return true;
        }

        private static readonly Regex RegexLicenseKey = new Regex("^[a-zA-Z0-9]{5}(-[a-zA-Z0-9]{5}){3}$");
        private static readonly Regex RegexLicenseName = new Regex(@"^[^:]*:[0-9]+-[0-9]+$");
    }
}

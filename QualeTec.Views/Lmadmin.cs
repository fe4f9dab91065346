using System.IO;
using Pribedex.License.Data;

namespace QualeTec.Views
{
    /// <summary>
    /// Checks the licence server software (lmadmin) installed here against the licence file.
    /// </summary>
    public static class Lmadmin
    {
        /// <summary>
        /// A message when the licence file and the installed licence server disagree, else an
        /// empty string. A server licence needs lmadmin, and PribeDex's licence server serves
        /// only a server licence.
        /// </summary>
        public static string IsBadlyConfiguredServer()
        {
            var pribedexServerInstalled = !string.IsNullOrEmpty(Backend.GetLmAdminInstallDirFromPribedex());
            var isServerLicense = Flexera.IsServerLicense();

            if (isServerLicense && !pribedexServerInstalled && Backend.GetLmAdminVersionByProbingLmadmin() == null)
            {
                return "The license is a server license, but no license server (lmadmin) is installed on this computer.";
            }

            if (!isServerLicense && pribedexServerInstalled && File.Exists(CommonPaths.LicensePath))
            {
                return "A license server (lmadmin) is installed on this computer, but the license file is not a server license.";
            }

            return string.Empty;
        }
    }
}

/*
 * Reports whether the system license file is a server license by scanning its lines in order,
 * ignoring case: a line starting "use_server" before any "feature" line gives true; a missing
 * file, a "feature" line first or neither gives false.
 */
using System.IO;

namespace Pribedex.License.Data
{
    public static class Flexera
    {
        public static bool IsServerLicense()
        {
            if (!File.Exists(CommonPaths.LicensePath))
                return false;

            foreach (var line in File.ReadAllLines(CommonPaths.LicensePath))
            {
                var lower = line.ToLower();

                if (lower.StartsWith("use_server"))
                    return true;

                if (lower.StartsWith("feature"))
                    return false;
            }

            return false;
        }
    }
}

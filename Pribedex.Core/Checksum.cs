using System;
using System.IO;
using System.Security.Cryptography;

namespace Pribedex.Core
{
    /// <summary>
    /// File checksums.
    /// </summary>
    public static class Checksum
    {
        /// <summary>
        /// The SHA-256 of a file as lower-case hex.
        /// </summary>
        public static string Sha256FromFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Whether two hex hashes are the same, ignoring case and surrounding space.
        /// </summary>
        public static bool HashesMatch(string expected, string actual)
        {
            return expected != null && actual != null
                && string.Equals(expected.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.Linq;

#pragma warning disable SA1201 // Elements must appear in the correct order
namespace Pribedex.Core
{
    /// <summary>
    /// The system information.
    /// </summary>
    public static class SystemInformation
    {
        /// <summary>
        /// Enum values for platforms
        /// </summary>
        public enum Platform
        {
            X86,
            X64,
            /// <summary>
            /// Settings uses Unknown to mean no preferred platform, so it must remain a member.
            /// </summary>
            Unknown,
            /// <summary>
            /// No platform filter: every install entry applies.
            /// </summary>
            None
        }

        /// <summary>
        /// Gets Platform
        /// </summary>
        /// <returns>
        /// The Platform.
        /// </returns>
        public static Platform GetPlatform()
        {
            // Any architecture other than 32 or 64 bit maps to Unknown.
            switch (OsVersionInfo.OsBits)
            {
                case OsVersionInfo.SoftwareArchitecture.Bit32:
                    return Platform.X86;
                case OsVersionInfo.SoftwareArchitecture.Bit64:
                    return Platform.X64;
                default:
                    return Platform.Unknown;
            }
        }

        /// <summary>
        /// Is this higher than Windows XP?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWinXpOrHigher()
        {
            // GreaterThan also accepts the given version itself. XP reports 5.1, so this is true
            // on XP.
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 5, 1);
        }

        /// <summary>
        /// Is this higher than Windows Server 2003?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWin2003OrHigher()
        {
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 5, 2);
        }

        /// <summary>
        /// Is this higher than Windows Vista?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWinVistaOrHigher()
        {
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 6, 0);
        }

        /// <summary>
        /// Is this higher than Windows 7?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWin7OrHigher()
        {
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 6, 1);
        }

        /// <summary>
        /// Is this higher than Windows 8?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWin8OrHigher()
        {
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 6, 2);
        }

        /// <summary>
        /// Is this higher than Windows 10?
        /// </summary>
        /// <returns>
        /// true or false
        /// </returns>
        public static bool IsWin10OrHigher()
        {
            // Environment.OSVersion reports 6.2 on Windows 8.1 and later unless the application
            // manifest declares support for them, as QualeTec's app.manifest does.
            return GreaterThan(Environment.OSVersion, PlatformID.Win32NT, 10, 0);
        }

        /// <summary>
        /// Debug output
        /// </summary>
        /// <returns>
        /// The string.
        /// </returns>
        public static string InformationDebugString()
        {
            var lines = Strings.Enumerate(
                $"Platform: {GetPlatform()}",
                $"Xp: {IsWinXpOrHigher()}",
                $"2003: {IsWin2003OrHigher()}",
                $"Vista: {IsWinVistaOrHigher()}",
                $"7: {IsWin7OrHigher()}",
                $"8: {IsWin8OrHigher()}",
                $"10: {IsWin10OrHigher()}");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The greater than.
        /// </summary>
        /// <param name="os">
        /// The os.
        /// </param>
        /// <param name="platformId">
        /// The platform id.
        /// </param>
        /// <param name="major">
        /// The major.
        /// </param>
        /// <param name="minor">
        /// The minor.
        /// </param>
        /// <returns>
        /// The greater than.
        /// </returns>
        private static bool GreaterThan(OperatingSystem os, PlatformID platformId, int major, int minor)
        {
            // Windows 95/98 has the same build number as XP does
            if (platformId == PlatformID.Win32Windows && os.Platform == PlatformID.Win32NT)
            {
                // A check against the 9x line is met by any NT system, which is treated as newer.
                return true;
            }

            // A check against the NT line is never met on 9x, whatever its version number.
            if (platformId == PlatformID.Win32NT && os.Platform == PlatformID.Win32Windows)
            {
                return false;
            }

            // Any other pair of differing platforms fails.
            if (platformId != os.Platform)
            {
                return false;
            }

            var version = os.Version;

            if (version.Major < major)
            {
                return false;
            }

            if (version.Major > major)
            {
                return true;
            }

            // Major is compared first, then minor; build is ignored and an equal version passes.
            // For example, 6.1 against 6.1 is true, 6.0 against 6.1 is false, and 10.0 against 6.2
            // is true.
            if (version.Minor < minor)
            {
                return false;
            }

            return true;
        }
    }
}

using System;

namespace Pribedex.Core
{
    /// <summary>
    /// Facts about the operating system.
    /// </summary>
    public static class OsVersionInfo
    {
        /// <summary>
        /// The bitness of software.
        /// </summary>
        public enum SoftwareArchitecture
        {
            Bit32,
            Bit64
        }

        /// <summary>
        /// Gets the bitness of the operating system.
        /// </summary>
        public static SoftwareArchitecture OsBits =>
            Environment.Is64BitOperatingSystem ? SoftwareArchitecture.Bit64 : SoftwareArchitecture.Bit32;
    }
}

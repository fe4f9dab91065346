/*
 * Holds build facts as fixed strings for other code to read; nothing here computes them.
 */
namespace Pribedex.Core
{
    public static class GeneratedData
    {
        public const string BuildDate = "2023-03-21 13:44";
        public const string Version = "2.3.20";
        public static string BuildHash = "40ab82288ef41d00096978b6b069476d5b7cb5bc";
    }
}

/*
 * Holds a fixed build hash string for the program to read.
 */
namespace QualeTec
{
    public static class GeneratedData
    {
        public static string BuildHash = "40ab82288ef41d00096978b6b069476d5b7cb5bc";
    }
}

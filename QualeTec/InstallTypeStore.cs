using Pribedex.Core;

namespace QualeTec
{
    /// <summary>
    /// Remembers the install type the user chose for each app, in the current user's registry, so
    /// an update can reuse it without asking.
    /// </summary>
    public static class InstallTypeStore
    {
        private const string KeyPath = @"Software\PribeDex\Installer\InstallTypes";

        /// <summary>
        /// The id stored for the app's key, or null when none is.
        /// </summary>
        public static string GetStoredType(string key)
        {
            return Reg.CurrentUser(KeyPath, key);
        }

        public static void Store(string key, string id)
        {
            Reg.CurrentUser(KeyPath, key, id);
        }
    }
}

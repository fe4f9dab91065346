using System;
using Microsoft.Win32;

namespace Pribedex.Core
{
    /// <summary>
    /// The windows registry.
    /// </summary>
    public static class WindowsRegistry
    {
        /// <summary>
        /// Gets Registry value of RegistryHive "HKLM" or "HKCU"
        /// </summary>
        /// <param name="hiveName">
        /// HKLM or HKCU.
        /// </param>
        /// <returns>
        /// The Registry Hive.
        /// </returns>
        public static RegistryHive GetHive(string hiveName)
        {
            // The short names match in any case and with surrounding spaces, e.g. " HKLM ".
            // Anything else is parsed as a RegistryHive name such as LocalMachine. A null hiveName
            // throws NullReferenceException.
            switch (hiveName.Trim().ToLower())
            {
                case "hklm":
                    return RegistryHive.LocalMachine;
                case "hkcu":
                    return RegistryHive.CurrentUser;
            }

            return Util.EnumParse<RegistryHive>(hiveName.Trim(), "hive");
        }

        /// <summary>
        /// Gets the Registry value of path in 32 bit registry
        /// </summary>
        /// <param name="hive">
        /// The hive.
        /// </param>
        /// <param name="keyName">
        /// The key name.
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// Registry string
        /// </returns>
        public static string GetRegKey32(RegistryHive hive, string keyName, string propertyName)
        {
            return GetRegistryString(hive, keyName, RegistryView.Registry32, propertyName);
        }

        /// <summary>
        /// Gets the Registry value of path in 64 bit registry
        /// </summary>
        /// <param name="hive">
        /// The hive.
        /// </param>
        /// <param name="keyName">
        /// The key name.
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// Registry string
        /// </returns>
        public static string GetRegKey64(RegistryHive hive, string keyName, string propertyName)
        {
            return GetRegistryString(hive, keyName, RegistryView.Registry64, propertyName);
        }

        /// <summary>
        /// Gets the Registry value of path in 64 bit registry if possible, else the separate 32 bit
        /// </summary>
        /// <param name="hive">
        /// The hive.
        /// </param>
        /// <param name="keyName">
        /// The key name.
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// Registry string
        /// </returns>
        public static string GetRegistry(RegistryHive hive, string keyName, string propertyName)
        {
            // Unlike Reg, there is no 64-bit OS check here: on a 32-bit OS the 64-bit view maps to
            // the 32-bit one, so both lookups read the same key. An empty string from the 64-bit
            // view is returned as is and stops the fallback.
            return GetRegKey64(hive, keyName, propertyName) ?? GetRegKey32(hive, keyName, propertyName);
        }

        /// <summary>
        /// Gets the registry string.
        /// </summary>
        /// <param name="hive">
        /// The hive.
        /// </param>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="registryView">
        /// The registry view.
        /// </param>
        /// <param name="propname">
        /// The propname.
        /// </param>
        /// <returns>
        /// The value at the path if found,
        /// Empty string if propName null.
        /// null if not found.
        /// </returns>
        private static string GetRegistryString(
            RegistryHive hive, string path, RegistryView registryView, string propname)
        {
            // No exception is caught here, so an access or path error reaches the caller instead
            // of becoming null.
            using var baseKey = RegistryKey.OpenBaseKey(hive, registryView);
            using var key = baseKey.OpenSubKey(path);

            if (key == null)
            {
                Logger.Log("Failed to open key, " + RegInfo(hive, path, registryView, propname));
                return null;
            }

            // A null propname only asks whether the key exists: an empty string means it does, and
            // null means it does not.
            if (propname == null)
            {
                Logger.Log("Found key, propname was null, " + RegInfo(hive, path, registryView, propname));
                return string.Empty;
            }

            var val = key.GetValue(propname);
            if (val == null)
            {
                Logger.Log("Propvalue was null, " + RegInfo(hive, path, registryView, propname));
                return null;
            }

            // Non-string data comes back as ToString text, e.g. a DWORD of 1 as "1". A
            // REG_MULTI_SZ value gives the array type name rather than its strings.
            var valAsStr = val.ToString();
            // The data read is passed to the log along with its location.
            Logger.Log("Found data: " + valAsStr + ", " + RegInfo(hive, path, registryView, propname));
            return valAsStr;
        }

        /// <summary>
        /// Gets registry information as string
        /// </summary>
        /// <param name="hive">
        /// The hive.
        /// </param>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="registryView">
        /// The registry view.
        /// </param>
        /// <param name="propname">
        /// The propname.
        /// </param>
        /// <returns>
        /// Registry information
        /// </returns>
        private static string RegInfo(RegistryHive hive, string path, RegistryView registryView, string propname)
        {
            return $"<{hive}({registryView}): {path} ({propname})>";
        }
    }
}
#pragma warning restore SA1201 // Elements must appear in the correct order

using System;
using System.Linq;
using Microsoft.Win32;

namespace Pribedex.Core
{
    /// <summary>
    /// Registry static class 
    /// 
    /// Handles registry reading and writing.
    /// </summary>
    public static class Reg
    {
        #region Public Methods and Operators

        /// <summary>
        /// Reads from local machine hive
        /// </summary>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry value name.
        /// </param>
        /// <returns>
        /// Value or null
        /// </returns>
        public static string LocalMachine(string keyPath, string valueName)
        {
            return ReadRegistry(RegistryHive.LocalMachine, keyPath, valueName);
        }

        /// <summary>
        /// Writes to local machine hive
        /// </summary>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry value name.
        /// </param>
        /// <param name="val">
        /// The value to store in the registry.
        /// </param>
        public static void LocalMachine(string keyPath, string valueName, string val)
        {
            WriteRegistry(RegistryHive.LocalMachine, keyPath, valueName, val);
        }

        /// <summary>
        /// Reads from current user hive
        /// </summary>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry value name.
        /// </param>
        /// <returns>
        /// Value or null
        /// </returns>
        public static string CurrentUser(string keyPath, string valueName)
        {
            return ReadRegistry(RegistryHive.CurrentUser, keyPath, valueName);
        }

        /// <summary>
        /// Writes to current user hive
        /// </summary>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry value name.
        /// </param>
        /// <param name="val">
        /// The value to store in the registry.
        /// </param>        
        public static void CurrentUser(string keyPath, string valueName, string val)
        {
            WriteRegistry(RegistryHive.CurrentUser, keyPath, valueName, val);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads value from specified registry hive
        /// </summary>
        /// <param name="root">
        /// The registry hive, 
        /// </param>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry valuename.
        /// </param>
        /// <returns>
        /// Value or null
        /// </returns>
        private static string ReadRegistry(RegistryHive root, string keyPath, string valueName)
        {
            // The 64-bit view is tried first and the 32-bit view is the fallback. On a 32-bit OS
            // only the 32-bit view is read.
            if (Environment.Is64BitOperatingSystem)
            {
                var subKeyString = ReadRegistrySub(root, keyPath, valueName, RegistryView.Registry64);
                // Null here also stands for an empty value or a failed read, so each of those
                // falls through to the 32-bit view.
                if (subKeyString != null)
                {
                    return subKeyString;
                }
            }
            return ReadRegistrySub(root, keyPath, valueName, RegistryView.Registry32);
        }

        /// <summary>
        /// Wites value to specified registry hive
        /// </summary>
        /// <param name="root">
        /// The registry hive, 
        /// </param>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry valuename.
        /// </param>
        /// <param name="value">
        /// The value to store in the registry.
        /// </param> 
        private static void WriteRegistry(RegistryHive root, string keyPath, string valueName, string value)
        {
            // The value goes to both views, so a later read finds it whichever view it checks
            // first. If the 32-bit write throws, the 64-bit view is left unchanged.
            WriteRegistrySub(root, keyPath, valueName, value, RegistryView.Registry32);
            if (Environment.Is64BitOperatingSystem)
            {
                WriteRegistrySub(root, keyPath, valueName, value, RegistryView.Registry64);
            }
        }

        /// <summary>
        /// Reads from registry.
        /// </summary>
        /// <param name="root">
        /// The registry hive.
        /// </param>
        /// <param name="keyPath">
        /// The registry key path.
        /// </param>
        /// <param name="valueName">
        /// The registry value name.
        /// </param>
        /// <param name="view">
        /// The registry view.
        /// </param>
        /// <returns>
        /// The string.
        /// </returns>
        private static string ReadRegistrySub(RegistryHive root, string keyPath, string valueName, RegistryView view)
        {
            // Any exception, such as access denied or a malformed path, is reported as null, the
            // same as a missing value.
            try
            {
                using var parentKey = RegistryKey.OpenBaseKey(root, view);
                using var key = parentKey.OpenSubKey(keyPath);

                if (key == null)
                {
                    return null;
                }

                var value = key.GetValue(valueName);
                // An empty value counts as absent, so this method returns either null or a
                // non-empty string.
                if (value == null || value.ToString() == string.Empty)
                {
                    return null;
                }

                // Non-string data comes back as its ToString text, e.g. a DWORD of 1 becomes "1".
                var valueString = value.ToString();
                key.Close();

                return valueString;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// The write registry sub.
        /// </summary>
        /// <param name="root">
        /// The root.
        /// </param>
        /// <param name="keyPath">
        /// The key path.
        /// </param>
        /// <param name="valueName">
        /// The value name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="view">
        /// The view.
        /// </param>
        /// <exception cref="Exception">
        /// Throws exception if registry key couldn't be created.
        /// </exception>
        private static void WriteRegistrySub(
            RegistryHive root, string keyPath, string valueName, string value, RegistryView view)
        {
            var parentKey = RegistryKey.OpenBaseKey(root, view);
            // CreateSubKey opens the key for writing and creates it, along with any missing parent
            // keys, if needed.
            var key = parentKey.CreateSubKey(keyPath);

            if (key == null)
            {
                throw new Exception("Failed to open registry " + keyPath + " for writing!");
            }

            // The value is always stored as REG_SZ, replacing an existing value of another kind
            // under the same name.
            key.SetValue(valueName, value, RegistryValueKind.String);
            key.Close();
        }

        #endregion
    }
}

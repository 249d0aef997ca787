// Stand-in for the maker's framework registry helper (Seagull.Framework.Utility): a working
// replacement over Microsoft.Win32.Registry, which Mono keeps in files.
using System;
using Microsoft.Win32;

namespace Seagull.Framework.Utility
{
    public static class RegistryUtility
    {
        private const string RootPrefix = "Root:";

        /// <summary>
        /// Opens or creates a writable key under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static RegistryKey CreateKey(string rootName, string keyName)
        {
            return Registry.LocalMachine.CreateSubKey(KeyPath(rootName, keyName));
        }

        /// <summary>
        /// Opens a key under HKEY_LOCAL_MACHINE read-only; null when it is missing.
        /// </summary>
        public static RegistryKey OpenKeyReadOnly(string rootName, string keyName)
        {
            return Registry.LocalMachine.OpenSubKey(KeyPath(rootName, keyName), false);
        }

        public static int GetInt(RegistryKey key, string name, int defaultValue)
        {
            object value = (key == null) ? null : key.GetValue(name);
            return (value == null) ? defaultValue : Convert.ToInt32(value);
        }

        public static string GetString(RegistryKey key, string name, string defaultValue)
        {
            object value = (key == null) ? null : key.GetValue(name);
            return (value == null) ? defaultValue : value.ToString();
        }

        // "Root:Settings" names rootName\Settings; any other name is a path under the hive.
        private static string KeyPath(string rootName, string keyName)
        {
            if (keyName.StartsWith(RootPrefix, StringComparison.Ordinal))
            {
                return rootName + "\\" + keyName.Substring(RootPrefix.Length);
            }
            return keyName;
        }
    }
}

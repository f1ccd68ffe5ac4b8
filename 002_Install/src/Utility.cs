using System;
using Microsoft.Win32;

namespace Install
{
    /// <summary>
    /// Registry access through the 64-bit view, for a 32-bit process that must reach keys outside
    /// WOW6432Node.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Returns null when the key or value is missing or cannot be read.
        /// </summary>
        public static string Get64BitRegistryKey(string hive, string subKey, string valueName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(ToHive(hive), RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(subKey, false))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Like Installer's 32-bit write, only opens the key (the installer payload creates it).
        /// Returns the value written, or null when the key is missing or cannot be written.
        /// </summary>
        public static string Set64BitRegistryKey(string hive, string subKey, string valueName, string value)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(ToHive(hive), RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(subKey, true))
                {
                    if (key == null) return null;
                    key.SetValue(valueName, value, RegistryValueKind.String);
                    return value;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                return null;
            }
        }

        private static RegistryHive ToHive(string hive)
        {
            switch (hive)
            {
                case "HKEY_LOCAL_MACHINE": return RegistryHive.LocalMachine;
                case "HKEY_CURRENT_USER": return RegistryHive.CurrentUser;
                default: throw new ArgumentException(hive);
            }
        }
    }
}

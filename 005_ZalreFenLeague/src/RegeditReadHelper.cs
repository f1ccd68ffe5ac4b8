using System;
using Microsoft.Win32;
using NLog;

namespace ZalreFen.League
{
    /// <summary>
    /// Reads and writes League settings under HKEY_CURRENT_USER.
    /// </summary>
    internal static class RegeditReadHelper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the value as the kind asks (DWord as int, String as string), or def when the key
        /// or value is missing or unreadable.
        /// </summary>
        public static object GetCurrentUserRegValue(string key, string name, object def, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    object value = regKey?.GetValue(name);
                    if (value == null)
                        return def;
                    if (kind == RegistryValueKind.DWord)
                        return Convert.ToInt32(value);
                    if (kind == RegistryValueKind.String)
                        return value.ToString();
                    return value;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return def;
            }
        }

        /// <summary>
        /// Creates the key when missing. A DWord value may be given as a number or its text.
        /// </summary>
        public static void SetOrCreateCurrentUser(string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(key))
                {
                    regKey.SetValue(name, kind == RegistryValueKind.DWord ? Convert.ToInt32(value) : value, kind);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}

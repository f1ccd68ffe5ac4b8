using Microsoft.Win32;
using NLog;
using System;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Settings under HKEY_CURRENT_USER. Values are written as text and read back in the type of
    /// the caller's default: flags written as "1"/"0" come back as int 1/0 whether they were
    /// stored as a DWord or as a string, and paths come back as strings.
    /// </summary>
    public static class RegeditReadHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reads HKCU\subKey\name. A missing key or value, or stored data that does not convert
        /// to the type of defaultValue, gives defaultValue.
        /// </summary>
        /// <param name="kind">The kind the value is stored with; the returned type follows
        /// defaultValue.</param>
        public static object GetCurrentUserRegValue(string subKey, string name, object defaultValue, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, false))
                {
                    object value = key?.GetValue(name);
                    if (value == null)
                    {
                        return defaultValue;
                    }
                    return ConvertStored(value, defaultValue);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Writes HKCU\subKey\name, creating the key when it is missing. With a DWord
        /// kind the text must be a number ("1", "0", "150"); otherwise it is stored as a string.
        /// </summary>
        public static bool SetOrCreateCurrentUser(string subKey, string name, string value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
                {
                    if (kind == RegistryValueKind.DWord && int.TryParse(value, out int number))
                    {
                        key.SetValue(name, number, RegistryValueKind.DWord);
                    }
                    else
                    {
                        key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        private static object ConvertStored(object value, object defaultValue)
        {
            if (defaultValue is int)
            {
                if (value is int)
                {
                    return value;
                }
                return int.TryParse(value.ToString().Trim(), out int number) ? number : defaultValue;
            }
            if (defaultValue is string)
            {
                return value.ToString();
            }
            return value;
        }
    }
}

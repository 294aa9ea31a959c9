/*
 * Stored settings of the app, one string value per key under HKCU\Software\fenvavia\Timeroverlay.
 * Numbers and flags are written in invariant form and read back with a default for missing or
 * unreadable values.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Timeroverlay
{
    static class Prefs
    {
        private const string KeyPath = "Software\\fenvavia\\Timeroverlay";

        public static string Get(string key, string def)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    object v = k == null ? null : k.GetValue(key);
                    return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { return def; }
        }

        public static int GetInt(string key, int def)
        {
            int v;
            return int.TryParse(Get(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public static bool GetBool(string key, bool def)
        {
            bool v;
            return bool.TryParse(Get(key, string.Empty), out v) ? v : def;
        }

        public static void Set(string key, object value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                    k.SetValue(key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            }
            catch (Exception) { }
        }
    }
}

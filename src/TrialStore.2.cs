/*
 * Persists the trial seconds already used in two places: the preference trialUsage and a file
 * under the local application data folder. Both hold the same sealed text "seconds:check", where
 * check is the first 16 hex characters of a SHA-256 over a fixed prefix, the serial and the
 * whole-second value. Load validates each copy against the serial and returns the larger value,
 * and Save writes the new value to both. The preference trialTestReset makes Load return 0 and
 * Save do nothing.
 */
using System;
using System.Globalization;
using System.IO;
using Fenvavia.Licensing;

namespace Timeroverlay
{

    /// <summary>
    /// Merkt sich die bereits genutzte Versuchszeit – in den Einstellungen und als versiegelte Datei getrennt.
    /// </summary>
    internal static class TrialStore
    {

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "fenvavia-tmo", ".u");
            }
        }

        private static string Seal(string serial, double seconds)
        {
            // The fraction is dropped, so 123.9 seconds is stored as "123".
            string value = ((long)seconds).ToString(CultureInfo.InvariantCulture);
            string check = FenvaviaLicense.Hex(FenvaviaLicense.Sha256("tmo-trial|" + serial + "|" + value))
                .Substring(0, 16);
            return value + ":" + check;
        }

        private static double? Open(string serial, string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            double seconds;
            if (!double.TryParse(s.Split(':')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                return null;
            // The seal is rebuilt from the parsed number and must equal the whole trimmed text, so
            // "123.0:…" or a seal made for another serial yields null.
            return Seal(serial, seconds) == s ? seconds : (double?)null;
        }

        /// <summary>
        /// Die verbrauchte Zeit. Gibt es Spuren, sind sie aber beschädigt, ist dauerhaft „abgelaufen“,
        /// sonst ließe sich ein einmal verbrauchter Versuch erschleichen, indem man die Datei zerstört.
        /// </summary>
        public static double Load(string serial)
        {
            if (Prefs.GetBool("trialTestReset", false)) return 0;

            string settings = Prefs.Get("trialUsage");
            string file = null;
            try
            {
                if (File.Exists(FilePath)) file = File.ReadAllText(FilePath);
            }
            catch (Exception)
            {
            }

            double? fromSettings = Open(serial, settings);
            double? fromFile = Open(serial, file);
            if (!fromSettings.HasValue && !fromFile.HasValue)
            {
                // If both values are invalid but some trace exists, the result is infinity; when
                // neither copy exists, the result is 0.
                if (settings.Length > 0 || file != null) return double.PositiveInfinity;
            }
            // If only one copy is valid, its value is returned, and the missing one counts as 0.
            return Math.Max(fromSettings.HasValue ? fromSettings.Value : 0d,
                            fromFile.HasValue ? fromFile.Value : 0d);
        }

        public static void Save(string serial, double seconds)
        {
            if (Prefs.GetBool("trialTestReset", false)) return;
            string value = Seal(serial, seconds);
            Prefs.Set("trialUsage", value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Errors while writing the file are ignored; the preference copy is still written.
                File.WriteAllText(FilePath, value);
            }
            catch (Exception)
            {
            }
        }
    }
}

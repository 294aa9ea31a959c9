/*
 * Persists the used trial seconds in two places, each sealed with a hash bound to the machine ID.
 * Load reads both, keeps the larger verified value and treats unverifiable data as fully used;
 * Save writes both. A "trialTestReset" setting makes Load return 0 and Save do nothing.
 */
using Fenvavia.Licensing;
using System;
using System.Globalization;
using System.IO;

namespace Timeroverlay
{
    // DEITSCH: Die verbrauchte freie Zeit wird doppelt gespeichert: in den Prefs (trialUsage) und in
    // LocalApplicationData\fenvavia-tmo\.u. Der größere gültige Wert zählt.
    // ENGLISH: The used free time is stored twice: in Prefs (trialUsage) and in
    // LocalApplicationData\fenvavia-tmo\.u. The larger valid value counts.
    static class TrialStore
    {
        private static string FilePath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(dir, "fenvavia-tmo", ".u");
            }
        }

        // DEITSCH: Wert mit einer an die Maschinenkennung gebundenen Prüfsumme versiegelt, damit er
        // nicht von Hand geändert oder auf einen anderen Computer übertragen werden kann.
        // ENGLISH: Value sealed with a checksum bound to the machine identification, so it cannot
        // be edited by hand or carried over to another computer.
        private static string Seal(string serial, double seconds)
        {
            // Seconds are truncated to whole numbers, so 59.8 is stored and reloaded as 59. The
            // seal is the first 16 hex characters of the hash.
            string s = ((long)seconds).ToString(CultureInfo.InvariantCulture);
            return s + ":" + FenvaviaLicense.Hex(FenvaviaLicense.Sha256("tmo-trial|" + serial + "|" + s)).Substring(0, 16);
        }

        private static double? Open(string serial, string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            double seconds;
            if (!double.TryParse(s.Split(':')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return null;
            // Resealing the parsed number must reproduce the whole trimmed text, so a fractional
            // number or a changed hash fails.
            return Seal(serial, seconds) == s ? seconds : (double?)null;
        }

        public static double Load(string serial)
        {
            if (Prefs.GetBool("trialTestReset", false)) return 0;

            string value = Prefs.Get("trialUsage", string.Empty);
            string file = null;
            try { if (File.Exists(FilePath)) file = File.ReadAllText(FilePath); }
            catch (Exception) { }

            double? a = Open(serial, value);
            double? b = Open(serial, file);
            // Present but unverifiable data in both places counts as infinite use. One valid copy
            // is enough: a valid 120 plus a corrupt file gives 120.
            if (a == null && b == null && (value.Length > 0 || file != null)) return double.PositiveInfinity; // manipuliert: als verbraucht werten
            return Math.Max(a ?? 0, b ?? 0);
        }

        public static void Save(string serial, double seconds)
        {
            if (Prefs.GetBool("trialTestReset", false)) return;
            string v = Seal(serial, seconds);
            Prefs.Set("trialUsage", v);
            // File errors are ignored, and the settings copy has already been written.
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, v); }
            catch (Exception) { }
        }
    }
}

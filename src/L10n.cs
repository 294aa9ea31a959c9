/*
 * Picks one of three UI languages at start-up and translates German source strings through a JSON
 * table read from an embedded resource, then fills printf-style placeholders from the arguments.
 * The German text itself is the lookup key, so German needs no table entry, and any text missing
 * from the table appears in German.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Timeroverlay
{
    // DEITSCH: Unterstützte Sprachen: Deutsch, Englisch, Französisch.
    // ENGLISH: Supported languages: German, English, French.
    static class L10n
    {
        public static readonly string[] Languages = { "de", "en", "fr" };
        public static readonly string Current = Pick();
        private static readonly Dictionary<string, object> table = Load();

        /// <summary>
        /// A stored "appLanguage" setting wins if it is one of the supported codes; otherwise the
        /// system UI language is used, falling back to "en".
        /// </summary>
        private static string Pick()
        {
            string forced = Prefs.Get("appLanguage", string.Empty);
            if (Array.IndexOf(Languages, forced) >= 0) return forced;
            string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Array.IndexOf(Languages, two) >= 0 ? two : "en";
        }

        /// <summary>
        /// Any failure, including a missing resource, leaves the table null, and T then returns the
        /// untranslated German text.
        /// </summary>
        private static Dictionary<string, object> Load()
        {
            try
            {
                using (Stream s = typeof(L10n).Assembly.GetManifestResourceStream("strings.json"))
                using (var r = new StreamReader(s))
                    return Json.Parse(r.ReadToEnd());
            }
            catch (Exception) { return null; }
        }

        // %@ (Text), %d, %s, %02d, %% – wie bei printf.
        private static readonly Regex placeholder = new Regex(@"%%|%(0?)(\d*)([@ds])");

        public static string T(string s, params object[] args)
        {
            if (s == null) return string.Empty;
            string t = s;
            if (Current != "de" && table != null)
            {
                string translated = Json.Str(Json.Obj(table, s), Current);
                if (!string.IsNullOrEmpty(translated)) t = translated;
            }
            if (args == null || args.Length == 0) return t;

            // Arguments are consumed left to right, one per placeholder; missing ones become empty
            // and extras are ignored. For example, "%d:%02d" with 2 and 5 gives "2:05", because
            // "02" pads with zeros to width 2.
            int i = 0;
            return placeholder.Replace(t, m =>
            {
                if (m.Value == "%%") return "%";
                object arg = i < args.Length ? args[i++] : string.Empty;
                string val = Convert.ToString(arg, CultureInfo.InvariantCulture);
                if (m.Groups[2].Value.Length > 0)
                {
                    int width = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    val = m.Groups[1].Value == "0" ? val.PadLeft(width, '0') : val.PadLeft(width);
                }
                return val;
            });
        }
    }
}

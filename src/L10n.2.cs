using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Timeroverlay
{

    /// <summary>
    /// Übersetzungen: Deutsch ist die Sprache des Programms im Quelltext, Englisch und Französisch
    /// kommen aus der gemeinsamen strings.json. Fehlt ein Eintrag, erscheint der deutsche Text.
    /// </summary>
    internal static class L10n
    {

        public static readonly string[] Languages = { "de", "en", "fr" };

        /// <summary>
        /// Die eingestellte Sprache; „Automatisch“ bedeutet die Sprache des Systems,
        /// sonst Englisch.
        /// </summary>
        private static string Pick()
        {
            // A stored value that is not a supported code, including the empty "automatic" value,
            // falls through to the system UI language. Any other system language ends up as
            // English.
            string chosen = Prefs.Get("appLanguage", "");
            if (Languages.Contains(chosen)) return chosen;
            string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Languages.Contains(system) ? system : "en";
        }

        /// <summary>
        /// The language is computed once, when the type is first used. Changing the preference only
        /// takes effect after a restart.
        /// </summary>
        public static readonly string Current = Pick();

        private static Dictionary<string, object> Load()
        {
            try
            {
                // A missing resource or unreadable JSON leaves the table null, and every text then
                // appears in German.
                using (var stream = typeof(L10n).Assembly.GetManifestResourceStream("strings.json"))
                using (var reader = new StreamReader(stream))
                    return Json.Parse(reader.ReadToEnd());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static readonly Dictionary<string, object> table = Load();

        /// <summary>
        /// Übersetzt einen Text und setzt Zahlen und Texte ein.
        /// Platzhalter: %d Zahl, %@ und %s Text, %02d auf zwei Ziffern mit Nullen.
        /// </summary>
        public static string T(string s, params object[] args)
        {
            if (s == null) return "";
            string text = s;
            // German is the source language, so it never needs a lookup. A missing or empty
            // translation also keeps the German text.
            if (Current != "de" && table != null)
            {
                string translation = Json.Str(Json.Obj(table, s), Current);
                if (!string.IsNullOrEmpty(translation)) text = translation;
            }
            if (args == null || args.Length == 0) return text;

            int used = 0;
            // Arguments are used in order, whatever the type letter says. Placeholders beyond the
            // argument count become empty, and "%%" consumes no argument.
            return placeholder.Replace(text, m =>
            {
                if (m.Value == "%%") return "%";
                // Invariant culture keeps number formatting independent of the system, so 1.5
                // always becomes "1.5".
                string value = used < args.Length ? Convert.ToString(args[used++], CultureInfo.InvariantCulture) : "";
                if (m.Groups[2].Value.Length > 0)
                {
                    int width = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    // A width pads on the left: "%02d" with 7 gives "07", and "%3d" with 7 gives "
                    // 7".
                    value = m.Groups[1].Value == "0" ? value.PadLeft(width, '0') : value.PadLeft(width);
                }
                return value;
            });
        }

        /// <summary>
        /// Group 1 is the optional zero flag, group 2 the optional width, and group 3 the type
        /// letter.
        /// </summary>
        private static readonly Regex placeholder = new Regex(@"%%|%(0?)(\d*)([@ds])");

    }
}

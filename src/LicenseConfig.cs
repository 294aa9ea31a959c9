/*
 * Fixed product identity, price, links and trial length used by licensing and the registration
 * mails.
 */
namespace Timeroverlay
{
    // DEITSCH: Alles, was fest in die App eingebaut ist – Produktname, Preis, PayPal, Mail-Adresse, Webseite.
    // ENGLISH: Everything fixed in the app – product names, price, PayPal, mail address, website.
    static class LicenseConfig
    {
        public const string Product = "FENVAVIA.EU Timeroverlay";
        /// <summary>
        /// Salt for the machine ID. Changing it changes the ID, so saved trial values no longer
        /// verify and count as used up.
        /// </summary>
        public const string LegacyName = "fenvavia Timeroverlay";
        /// <summary>
        /// Must equal the product id inside signed codes, or every code is rejected.
        /// </summary>
        public const string ProductId = "timeroverlay";
        public const string Price = "5,00 €";
        public const string PayPalUrl = "https://paypal.me/ExampleSeller/5EUR";
        public const string RegistrationEmail = "registration@vendor.example";
        public const string Website = "https://www.vendor.example/software/timeroverlay/";

        // Sekunden, die die freie Version den Timer zeigt: 10 Minuten (Test: trialSecondsTest).
        public static double TrialSeconds
        {
            // A positive "trialSecondsTest" setting replaces the 600-second default; for example,
            // 30 gives a 30-second trial.
            get { int s = Prefs.GetInt("trialSecondsTest", 0); return s > 0 ? s : 600; }
        }
    }
}

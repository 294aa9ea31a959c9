/*
 * Holds fixed product, price and contact constants for the licensing screens, plus the trial
 * length, which is taken from the integer preference trialSecondsTest when set.
 */
using Fenvavia.Licensing;

namespace Timeroverlay
{

    internal static class LicenseConfig
    {
        public const string Product = "fenvavia Timeroverlay";
        public const string ProductId = "timeroverlay";
        public const string Price = "5,00 €";
        public const string PayPalUrl = "https://paypal.me/ExampleSeller/5EUR";
        public const string RegistrationEmail = "registration@vendor.example";
        public const string Website = "https://www.vendor.example/software/timeroverlay/";

        public static double TrialSeconds
        {
            get
            {
                int seconds = Prefs.GetInt("trialSecondsTest", 0);
                // Zero or negative preference values fall back to 600 seconds; for example,
                // trialSecondsTest = 30 gives a 30 second trial.
                return seconds > 0 ? seconds : 600;
            }
        }
    }
}

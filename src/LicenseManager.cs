/*
 * Keeps the app's license state and free-time counter on top of stored settings. Check turns the
 * stored code plus the current name and e-mail into IsLicensed and Master. Activate validates a
 * new code, stores it and reruns Check. Count adds displayed seconds to the per-computer trial
 * total and saves it. The purchase and mail methods only prepare outside actions and report their
 * outcome through Message and MessageIsError, which the registration window shows.
 */
using Fenvavia.Licensing;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Timeroverlay
{
    // DEITSCH: Ed25519-Lizenzen: persönliche Lizenz (an Name und E-Mail gebunden) oder Masterlizenz
    // mit Ablaufdatum. Die freie Nutzungszeit wird pro Computer gezählt.
    // ENGLISH: Ed25519 licenses: personal license (bound to name and e-mail) or master license
    // with an expiry date. Free usage time is counted per computer.
    class LicenseManager
    {
        /// <summary>
        /// Per-computer ID that seals the saved trial time, so a value copied from another computer
        /// fails to verify.
        /// </summary>
        private readonly string machine = FenvaviaLicense.MachineID(LicenseConfig.LegacyName);

        public LicenseManager()
        {
            Check();
            // Used may be positive infinity when the saved values were unreadable; Remaining then
            // clamps to 0.
            Used = TrialStore.Load(machine);
        }

        public bool IsLicensed { get; private set; }
        public bool MessageIsError;
        public string Message = string.Empty;
        public double Used { get; private set; }
        public MasterInfo Master { get; private set; }

        public string Email { get { return Prefs.Get("licenseEmail", string.Empty); } set { Prefs.Set("licenseEmail", (value ?? string.Empty).Trim()); } }
        public string Name { get { return Prefs.Get("licenseName", string.Empty); } set { Prefs.Set("licenseName", value ?? string.Empty); } }

        /// <summary>
        /// Master codes take precedence, and a signed master for this product stays valid until the
        /// end of its expiry day. Any other code is checked as a personal code against the name and
        /// e-mail stored now, so IsLicensed reflects them only as of the last call.
        /// </summary>
        public void Check()
        {
            string code = Prefs.Get("licenseCode", string.Empty);
            Master = null;
            MasterInfo m = FenvaviaLicense.Master(code);
            if (m != null && m.Product == LicenseConfig.ProductId)
            {
                if (FenvaviaLicense.IsExpired(m.Expires))
                {
                    IsLicensed = false;
                    Message = L10n.T("Die Masterlizenz „%@“ ist am %@ abgelaufen.", m.Label, FenvaviaLicense.DisplayDate(m.Expires));
                    MessageIsError = true;
                }
                else
                {
                    IsLicensed = true;
                    Master = m;
                }
            }
            else
            {
                IsLicensed = FenvaviaLicense.IsValidPersonal(code, LicenseConfig.ProductId, Name, Email);
            }
        }

        // Sekunden der freien Nutzung, die noch übrig sind.
        // Seconds of free use remaining.
        public double Remaining { get { return Math.Max(0, LicenseConfig.TrialSeconds - Used); } }
        /// <summary>
        /// Licensed users never count as ended, whatever Used holds.
        /// </summary>
        public bool TrialEnded { get { return !IsLicensed && Remaining <= 0; } }

        public string StatusLine
        {
            get
            {
                if (Master != null) return L10n.T("Vollversion – Masterlizenz bis %@", FenvaviaLicense.DisplayDate(Master.Expires));
                if (IsLicensed) return L10n.T("Vollversion");
                if (TrialEnded) return L10n.T("Freie Version – die 10 Minuten sind aufgebraucht");
                // The cast applies to Remaining before dividing: 125.7 seconds becomes 125, shown
                // as 2:05.
                return L10n.T("Freie Version – noch %d:%02d Minuten", (int)Remaining / 60, (int)Remaining % 60);
            }
        }

        /// <summary>
        /// Adds time only while unlicensed and caps the total at the trial length; for example, 590
        /// plus 15 stores 600. Each call writes both saved copies.
        /// </summary>
        public void Count(double seconds)
        {
            if (IsLicensed) return;
            Used = Math.Min(Used + seconds, LicenseConfig.TrialSeconds);
            TrialStore.Save(machine, Used);
        }

        private bool Fail(string text)
        {
            Message = text;
            MessageIsError = true;
            return false;
        }

        /// <summary>
        /// Whitespace is removed first, so pasted codes with spaces or line breaks still match.
        /// Master codes are checked for product and expiry. Personal codes first need a name and an
        /// e-mail containing "@", and must then verify against them. The code is stored only on
        /// success, after which Check sets IsLicensed and Master from it.
        /// </summary>
        public bool Activate(string code)
        {
            string c = FenvaviaLicense.Clean(code);
            if (FenvaviaLicense.IsMaster(c))
            {
                MasterInfo m = FenvaviaLicense.Master(c);
                if (m == null || m.Product != LicenseConfig.ProductId)
                    return Fail(L10n.T("Der Mastercode ist für diese App nicht gültig."));
                if (FenvaviaLicense.IsExpired(m.Expires))
                    return Fail(L10n.T("Die Masterlizenz „%@“ ist am %@ abgelaufen.", m.Label, FenvaviaLicense.DisplayDate(m.Expires)));
            }
            else
            {
                if (FenvaviaLicense.NormName(Name).Length == 0) return Fail(L10n.T("Bitte zuerst den Namen eintragen."));
                if (!Email.Contains("@")) return Fail(L10n.T("Bitte zuerst die E-Mail-Adresse eintragen."));
                if (!FenvaviaLicense.IsValidPersonal(c, LicenseConfig.ProductId, Name, Email))
                    return Fail(L10n.T("Der Freischaltcode passt nicht zu Name und E-Mail-Adresse."));
            }
            Prefs.Set("licenseCode", c);
            Check();
            Message = L10n.T("Vielen Dank! Die Vollversion ist freigeschaltet.");
            MessageIsError = false;
            return true;
        }

        // DEITSCH: Registrierungsdaten für die PayPal-Mitteilung, damit klar ist,
        // für wen die Lizenz ausgestellt werden soll.
        // ENGLISH: Registration data for the PayPal note, so that it is clear
        // to whom the license should be issued.
        public string RegistrationText
        {
            get
            {
                return LicenseConfig.Product + " – " + L10n.T("Name") + ": " + Name.Trim()
                    + " – " + L10n.T("E-Mail") + ": " + FenvaviaLicense.NormEmail(Email);
            }
        }

        private bool CheckInput()
        {
            if (FenvaviaLicense.NormName(Name).Length == 0) return Fail(L10n.T("Bitte zuerst den Namen eintragen."));
            if (!Email.Contains("@")) return Fail(L10n.T("Bitte zuerst die E-Mail-Adresse eintragen."));
            return true;
        }

        public void PayWithPayPal()
        {
            if (!CheckInput()) return;
            // Clipboard errors are ignored so that the payment page still opens.
            try { Clipboard.SetText(RegistrationText); } catch (Exception) { }
            Open(LicenseConfig.PayPalUrl);
            Message = L10n.T("Der Text für die PayPal-Mitteilung wurde in die Zwischenablage kopiert – bitte dort einfügen.");
            MessageIsError = false;
        }

        public void SendRegistration()
        {
            if (!CheckInput()) return;
            // Keeps only major and minor, for example 2.3 from 2.3.0.0.
            string version = typeof(LicenseManager).Assembly.GetName().Version.ToString(2);
            string body =
                L10n.T("Registrierung") + " " + LicenseConfig.Product + "\r\n\r\n"
                + "Product: " + LicenseConfig.Product + " " + version + " (Windows)\r\n"
                + "ProductID: " + LicenseConfig.ProductId + "\r\n"
                + "Name: " + Name.Trim() + "\r\n"
                + "Email: " + FenvaviaLicense.NormEmail(Email) + "\r\n"
                + "Language: " + L10n.Current + "\r\n\r\n"
                + L10n.T("Bezahlt per PayPal (%@).", LicenseConfig.Price) + "\n\n"
                + L10n.T("Hinweis: Die Antwort mit dem Freischaltcode landet manchmal im Spam-Ordner.");
            // Subject and body are percent-encoded so that line breaks and symbols survive in the
            // mailto link; the mail program only prepares the message.
            Open("mailto:" + LicenseConfig.RegistrationEmail
                + "?subject=" + Uri.EscapeDataString(L10n.T("Registrierung") + " " + LicenseConfig.Product + " – " + Name.Trim())
                + "&body=" + Uri.EscapeDataString(body));
            Message = L10n.T("Die E-Mail mit Ihren Registrierungsdaten wurde vorbereitet – bitte absenden.");
            MessageIsError = false;
        }

        /// <summary>
        /// Sets no Message, and puts the name and e-mail into the mail as typed, without
        /// normalising them.
        /// </summary>
        public void RequestMaster()
        {
            Open("mailto:" + LicenseConfig.RegistrationEmail
                + "?subject=" + Uri.EscapeDataString(L10n.T("Anfrage Masterlizenz") + " " + LicenseConfig.Product)
                + "&body=" + Uri.EscapeDataString("Product: " + LicenseConfig.Product + "\r\nProductID: " + LicenseConfig.ProductId + "\r\nName: " + Name + "\r\nEmail: " + Email + "\r\n\r\n"));
        }

        public static void Open(string url)
        {
            // Opens URLs and mailto links through the shell. Failures are swallowed, so callers
            // cannot tell whether anything opened.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}

/*
 * Builds the unlock window around a shared LicenseManager. The name and e-mail boxes write
 * straight through to the manager's stored settings on each keystroke, and the buttons call
 * manager actions. After each button action, Refresh_ rereads the manager's state to update the
 * status line, the message line and whether the unlock steps are shown. Refresh_ also runs once at
 * the end of construction, so the window opens showing the current state.
 */
using Fenvavia.Licensing;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Timeroverlay
{
    // DEITSCH: Fenster zum Freischalten: kaufen, aktivieren, Masterlizenz anfragen.
    // ENGLISH: Window for unlocking: purchase, activate, request a master license.
    class RegistrationForm : Form
    {
        private readonly LicenseManager license;
        /// <summary>
        /// The status and message labels are fields so that Refresh_ can rewrite their text and
        /// colour after every action.
        /// </summary>
        private readonly Label status = UI.Text(string.Empty, false, UI.Wide);
        private readonly Label message = UI.Text(string.Empty, true, UI.Wide);
        /// <summary>
        /// Holds the three numbered unlock steps as one control, so Refresh_ can hide them all at
        /// once.
        /// </summary>
        private readonly Control unlockArea;

        public RegistrationForm(LicenseManager license)
        {
            this.license = license;

            var email = new TextBox { Width = 300, Text = license.Email };
            // The Email setter trims before storing, so the box text and the stored value can
            // differ by surrounding spaces; licensing state is not recomputed here.
            email.TextChanged += delegate { license.Email = email.Text; };
            var name = new TextBox { Width = 300, Text = license.Name };
            name.TextChanged += delegate { license.Name = name.Text; };
            // The code box is not bound to the manager; its text is read only when the unlock
            // button is pressed.
            var code = new TextBox { Width = 380 };

            var request = new LinkLabel { AutoSize = true, Text = L10n.T("anfragen"), Margin = new Padding(3, 6, 3, 3) };
            // Opens a prepared mail without calling Refresh_, so the message line keeps its
            // previous text.
            request.LinkClicked += delegate { license.RequestMaster(); };

            // The price and product name in these texts are literals rather than values from
            // LicenseConfig, so a change there must be repeated here.
            unlockArea = UI.Column(
                UI.Text(L10n.T(
                    "Die freie Version zeigt den Timer insgesamt 10 Minuten lang an, danach nur noch „DEMO“. "
                    + "Die verbrauchte Zeit bleibt auch nach einem Neustart erhalten.")
                    + " " + L10n.T("Mit der Registrierung (%@) läuft die App ohne Einschränkungen und unbefristet. "
                    + "Die Lizenz gilt für bis zu 2 Computer (Mac oder Windows) und enthält Updates für 1 Jahr ab Kauf. "
                    + "Apps für iOS und Android sind darin nicht enthalten und werden separat berechnet.", "5,00 €"), true, UI.Wide),
                UI.Group("1. Ihre Daten",
                    UI.Column(
                        UI.Row(UI.Text("Name", false, UI.Wide), name),
                        UI.Row(UI.Text("E-Mail", false, UI.Wide), email))),
                UI.Group("2. Bezahlen und Daten senden",
                    UI.Column(
                        UI.Row(
                            UI.Button(L10n.T("Mit PayPal bezahlen – %@", "5,00 €"), delegate { license.PayWithPayPal(); Refresh_(); }),
                            UI.Button("Registrierungsdaten senden", delegate { license.SendRegistration(); Refresh_(); })),
                        UI.Text(L10n.T("Bitte bei PayPal „%@“, Ihren Namen und Ihre E-Mail-Adresse angeben. Den Freischaltcode erhalten Sie per E-Mail.", "FENVAVIA.EU Timeroverlay")
                            + " " + L10n.T("📬 Die E-Mail mit dem Freischaltcode landet manchmal im Spam-Ordner – bitte auch dort nachsehen."),
                            true, UI.Wide))),
                UI.Group("3. Freischaltcode eingeben",
                    UI.Column(
                        UI.Row(code, UI.Button("Freischalten", delegate { license.Activate(code.Text); Refresh_(); })),
                        UI.Row(UI.Text("Masterlizenz für Firmen und Veranstalter (1 Jahr, beliebig viele Computer):", false, UI.Wide), request)))
            );

            Control content = UI.Column(
                UI.Brand("FENVAVIA.EU Timeroverlay", UI.Title("FENVAVIA.EU Timeroverlay")),
                status,
                unlockArea,
                message,
                UI.Row(UI.Button("Webseite", delegate { LicenseManager.Open(LicenseConfig.Website); }),
                       UI.Button("Schließen", Close)));

            UI.Setup(this, "Registrieren", content);
            Refresh_();
        }

        /// <summary>
        /// Status text is chosen in the order master, personal, free. The colour is green when
        /// licensed, red when the free time is used up, and orange while free time remains.
        /// </summary>
        private void Refresh_()
        {
            var l = license;
            if (l.Master != null)
            {
                status.Text = l.StatusLine + " – " + L10n.T("Masterlizenz „%@“, gültig bis %@. Vielen Dank!",
                    l.Master.Label, FenvaviaLicense.DisplayDate(l.Master.Expires));
            }
            else if (l.IsLicensed)
            {
                status.Text = l.StatusLine + " – " + L10n.T("Registriert für %@ (%@). Vielen Dank!", l.Name.Trim(), FenvaviaLicense.NormEmail(l.Email));
            }
            else
            {
                status.Text = l.StatusLine;
            }
            status.ForeColor = l.IsLicensed ? Color.ForestGreen : (l.TrialEnded ? Color.Firebrick : Color.DarkOrange);
            // Any valid license, including a master license, hides the purchase and activation
            // steps.
            unlockArea.Visible = !l.IsLicensed;
            message.Text = l.Message;
            message.ForeColor = l.MessageIsError ? Color.Firebrick : Color.ForestGreen;
        }
    }
}

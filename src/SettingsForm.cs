/*
 * Shows the main settings dialog and keeps it in step with the running app through the Controller
 * passed in. Each control applies its change at once, either into Prefs or through a Controller
 * call, so there is no save step and Fertig only closes the window. A 400 ms timer runs only
 * between OnShown and OnFormClosed and calls Refresh_. Refresh_ copies scan state, the source
 * line, timer state, overlay visibility and licence status from the Controller into labels and
 * button texts. It also runs once in the constructor, so the window opens already filled in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Timeroverlay
{
    /// <summary>The settings window.</summary>
    class SettingsForm : Form
    {
        /// <summary>
        /// The controller that owns the overlay, the timer clients and the licence; every button
        /// forwards to it.
        /// </summary>
        readonly Controller app;
        readonly Label source = UI.Text("");
        readonly Label scanInfo = UI.Text("", small: true);
        readonly Label license = UI.Text("");
        /// <summary>
        /// These four buttons get new texts or enabled states from Refresh_, so they are kept as
        /// fields.
        /// </summary>
        readonly Button search, showButton, registerButton, timerButton;
        readonly ProgressBar progress = new ProgressBar
        {
            Width = 90, Height = 14, Maximum = 100, Visible = false,
            Margin = new Padding(3, 8, 3, 3),
        };
        /// <summary>
        /// A Windows Forms timer, so its ticks and Refresh_ run on the UI thread.
        /// </summary>
        readonly Timer refresh = new Timer { Interval = 400 };

        public SettingsForm(Controller app)
        {
            this.app = app;
            search = UI.Button("Timer im Netzwerk suchen", () => app.SearchTimers());
            showButton = UI.Button("Timer-Fenster anzeigen", () => app.ToggleOverlay());
            registerButton = UI.Button("Registrieren …", () => app.ShowRegistration());
            timerButton = UI.Button("Timer starten / fortsetzen", () => app.ToggleTimer());

            // The stored opacity is clamped to 30–100 first, because a TrackBar throws when Value
            // lies outside its range; a stored 15 shows as 30.
            TrackBar opacity = new TrackBar
            {
                Minimum = 30, Maximum = 100, TickFrequency = 10, Width = 200,
                Value = Math.Max(30, Math.Min(100, Prefs.GetInt("opacity", 90))),
            };
            Label opacityLabel = UI.Text(opacity.Value + " %");
            // Attached after Value is set, so opening writes nothing. Each later step saves the
            // value, updates the percent label and applies the opacity to the overlay at once.
            opacity.ValueChanged += (s, e) =>
            {
                Prefs.Set("opacity", opacity.Value);
                opacityLabel.Text = opacity.Value + " %";
                app.Overlay.ApplyOpacity();
            };

            // Groups run top to bottom: source, display, screen, internal timer and hotkeys,
            // language, licence, then the signature with the close button. The sharing checkbox
            // uses invert, so checking it stores showInSharing as false. The signature shows only
            // the major and minor parts of the assembly version, e.g. 1.4.
            FlowLayoutPanel content = UI.Column(
                UI.Group("Timer-Quelle", UI.Column(
                    source,
                    UI.Text("Sucht im Netzwerk nach laufenden Ontime- und Stagetimer-Programmen – nur wenn Sie hier oder im Menü auf „Timer im Netzwerk suchen“ klicken. Gibt es mehrere, fragt ein Fenster, welcher Timer angezeigt wird. Zeit, Zeitbalken und Nachrichten werden übernommen.", small: true),
                    UI.Row(search, progress,
                           UI.Button("Ontime …", () => app.ShowOntimeSetup()),
                           UI.Button("Stagetimer …", () => app.ShowStagetimerSetup()),
                           UI.Button("Interner Timer", () => app.UseInternalTimer())),
                    scanInfo)),
                UI.Group("Anzeige", UI.Column(
                    UI.Check("Titel des Events anzeigen", "showCaption", true,
                             () => app.Overlay.Invalidate()),
                    UI.Check("Nachrichten anzeigen", "showMessages", true,
                             () => app.Overlay.Invalidate()),
                    UI.Check("Zeitbalken anzeigen", "showBar", true,
                             () => app.Overlay.Invalidate()),
                    UI.Check("Bei Bildschirmfreigabe und Aufnahmen verbergen",
                             "showInSharing", false, () => app.Overlay.ApplySharing(),
                             invert: true),
                    UI.Row(UI.Text("Deckkraft"), opacity, opacityLabel),
                    UI.Row(showButton,
                           UI.Button("Position und Größe zurücksetzen",
                                     () => app.Overlay.ResetBounds())),
                    UI.Text("Das Timer-Fenster lässt sich überall anfassen und verschieben und an jedem Rand größer und kleiner ziehen.", true))),
                UI.Group("Bildschirm", UI.Column(
                    UI.Row(UI.Text("Timer-Fenster auf"), ScreenBox()),
                    UI.Text("Ist der gewählte Bildschirm nicht angeschlossen, bleibt das Fenster auf dem Hauptbildschirm und springt zurück, sobald er wieder da ist.", true),
                    UI.Check("Mit Windows starten", "autostart", false,
                             () => app.ApplyAutostart()))),
                UI.Group("Interner Timer und Tastenkürzel", UI.Column(
                    UI.Row(timerButton, UI.Button("Timer zurücksetzen",
                                                  () => app.ResetTimer())),
                    UI.Text("Strg+Alt+Umschalt+T – Timer-Fenster auf den Hauptbildschirm holen"),
                    UI.Text("Strg+Alt+Umschalt+S – Internen Timer starten / anhalten (auch Doppelklick auf die Zeit)"),
                    UI.Text("Strg+Alt+Umschalt+R – Internen Timer zurücksetzen"),
                    UI.Text("Die Tastenkürzel wirken in jedem Programm, auch während einer Präsentation, und überschneiden sich nicht mit PowerPoint, Keynote oder Presentern.", true))),
                UI.Group("Sprache", UI.Row(
                    LanguageBox(),
                    UI.Text("Die Sprache wird nach einem Neustart der App gewechselt.", true, 330))),
                UI.Group("Lizenz", UI.Row(license, registerButton)),
                UI.Row(UI.Brand("FENVAVIA.EU Timeroverlay "
                       + typeof(Controller).Assembly.GetName().Version.ToString(2),
                       UI.Text("", small: true)),
                   UI.Button("Fertig", Close)));
            UI.Setup(this, L10n.T("%@ – Einstellungen", "FENVAVIA.EU Timeroverlay"),
                     content);

            // Ticks refresh the window; this first Refresh_ runs now, before the timer is started.
            refresh.Tick += (s, e) => Refresh_();
            Refresh_();
        }

        /// <summary>The "Timer-Fenster auf" choice: the main screen or any
        /// other connected screen, by its device name.</summary>
        ComboBox ScreenBox()
        {
            // Only non-primary screens are listed. Item 0 is always the main screen, so item i
            // maps to screens[i - 1].
            List<Screen> screens = Screen.AllScreens.Where(x => !x.Primary).ToList();
            ComboBox box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 300,
            };
            box.Items.Add(L10n.T("Hauptbildschirm"));
            // Numbering starts at 2 because the main screen counts as 1; two extra screens appear
            // as 2 and 3, each with its pixel size.
            int num = 2;
            foreach (Screen s in screens)
            {
                box.Items.Add(L10n.T("Bildschirm %d", num++)
                    + string.Format(" ({0} × {1})", s.Bounds.Width, s.Bounds.Height));
            }
            // A saved device name that no connected screen has gives −1, and the box then shows
            // the main screen without changing the saved choice.
            int current = screens.FindIndex(
                x => x.DeviceName == Prefs.Get("overlayScreen", ""));
            box.SelectedIndex = current < 0 ? 0 : current + 1;
            // Attached after the initial selection, so opening the dialog writes no choice; the
            // main screen is stored as an empty name.
            box.SelectedIndexChanged += (s, e) => app.ChosenScreen =
                box.SelectedIndex <= 0 ? "" : screens[box.SelectedIndex - 1].DeviceName;
            return box;
        }

        /// <summary>The UI language; an empty code follows the system.</summary>
        static ComboBox LanguageBox()
        {
            // Parallel to the items: index 0 is the empty code for the automatic choice, "de" goes
            // with Deutsch, and so on.
            string[] codes = { "", "de", "en", "fr" };
            ComboBox box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150,
            };
            box.Items.AddRange(new object[]
            {
                L10n.T("Automatisch"), "Deutsch", "English", "Français"
            });
            // A saved code not in the list gives −1 from IndexOf, which falls back to Automatisch.
            box.SelectedIndex = Math.Max(0,
                Array.IndexOf(codes, Prefs.Get("appLanguage", "")));
            // Math.Max guards against an index of −1; only the code is stored, and the language
            // switches after a restart.
            box.SelectedIndexChanged += (s, e) =>
                Prefs.Set("appLanguage", codes[Math.Max(0, box.SelectedIndex)]);
            return box;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Polling starts once the window is shown and stops when it closes, so a closed dialog
            // no longer reads the controller.
            refresh.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            refresh.Stop();
            base.OnFormClosed(e);
        }

        void Refresh_()
        {
            source.Text = app.SourceLine;
            source.ForeColor = app.SourceOK ? Color.ForestGreen : Color.DarkOrange;
            // While a scan runs, the search button is disabled and relabelled, so a second scan
            // can't be started from here.
            search.Enabled = !app.Ontime.Scanning;
            search.Text = app.Ontime.Scanning
                ? L10n.T("Suche läuft …") : L10n.T("Timer im Netzwerk suchen");
            progress.Visible = app.Ontime.Scanning;
            // ScanProgress is clamped to 0–1 and scaled to the bar's 0–100 range; 0.456 becomes 45
            // because the cast truncates.
            progress.Value = (int)(Math.Max(0, Math.Min(1, app.Ontime.ScanProgress)) * 100);
            scanInfo.Text = app.Ontime.ScanInfo;
            timerButton.Text = app.TimerRunning
                ? L10n.T("Timer anhalten") : L10n.T("Timer starten / fortsetzen");
            showButton.Text = app.Overlay.Visible
                ? L10n.T("Timer-Fenster schließen") : L10n.T("Timer-Fenster anzeigen");

            LicenseManager lic = app.License;
            license.Text = lic.StatusLine;
            // Green when licensed, red when the trial has ended, otherwise orange.
            license.ForeColor = lic.IsLicensed ? Color.ForestGreen
                : lic.TrialEnded ? Color.Firebrick : Color.DarkOrange;
            // The button text tells apart viewing an existing registration from registering.
            registerButton.Text = lic.IsLicensed ? L10n.T("Registrierung …")
                                                 : L10n.T("Registrieren …");
        }
    }
}

/*
 * Builds five dialogs. SettingsForm is the main settings window, OntimeForm and StagetimerForm
 * edit the two remote timer clients, ChooserForm picks one entry from a list, and RegistrationForm
 * drives a LicenseManager. The forms keep almost no state of their own: buttons call actions on
 * the model they were given, and labels and button texts are copied back from that model.
 * SettingsForm, OntimeForm and StagetimerForm do this copying on a 400 ms timer, which is started
 * in OnShown and stopped in OnFormClosed. RegistrationForm instead refreshes after each of its own
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Timeroverlay
{
    /// <summary>
    /// Das Einstellungsfenster: Quelle, Anzeige, Bildschirm, Tastenkürzel, Sprache und Lizenz.
    /// </summary>
    internal class SettingsForm : Form
    {

        /// <summary>
        /// The Controller that every button and every poll goes through; this form only reads its
        /// properties and calls its actions.
        /// </summary>
        private readonly Controller app;
        /// <summary>
        /// These labels start empty and get their text only from Refresh_, first in the constructor
        /// and then on every tick.
        /// </summary>
        private readonly Label source = UI.Text("", false, 520);
        private readonly Label scanInfo = UI.Text("", true, 520);
        private readonly Label license = UI.Text("", false, 520);
        /// <summary>
        /// Hidden until a scan runs; Maximum 100 matches the scan fraction times 100 that Refresh_
        /// assigns.
        /// </summary>
        private readonly ProgressBar progress = new ProgressBar
        {
            Width = 90,
            Height = 14,
            Maximum = 100,
            Visible = false,
            Margin = new Padding(3, 8, 3, 3)
        };
        /// <summary>
        /// Kept as fields because Refresh_ rewrites their texts, and for search also its Enabled
        /// state, on every tick.
        /// </summary>
        private readonly Button search;
        private readonly Button showButton;
        private readonly Button registerButton;
        private readonly Button timerButton;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and Refresh_ may touch the controls
        /// directly.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 400 };

        public SettingsForm(Controller app)
        {
            this.app = app;

            // Created in the constructor rather than at the field, because the click lambdas
            // capture the app parameter.
            search = UI.Button("Timer im Netzwerk suchen", () => app.SearchTimers());
            showButton = UI.Button("Timer-Fenster anzeigen", () => app.ToggleOverlay());
            registerButton = UI.Button("Registrieren …", () => app.ShowRegistration());
            timerButton = UI.Button("Timer starten / fortsetzen", () => app.ToggleTimer());

            // The stored opacity is clamped to 30..100 before it is assigned, because TrackBar
            // rejects values outside Minimum..Maximum; a stored 20 becomes 30, and 150 becomes
            // 100.
            var opacity = new TrackBar
            {
                Minimum = 30,
                Maximum = 100,
                TickFrequency = 10,
                Width = 200,
                Value = Math.Max(30, Math.Min(100, Prefs.GetInt("opacity", 90))),
            };
            var opacityLabel = UI.Text(opacity.Value + " %", false, 520);
            // Each slider move persists the value, updates the percent label and then asks the
            // overlay to apply the new opacity.
            opacity.ValueChanged += (s, e) =>
            {
                Prefs.Set("opacity", opacity.Value);
                opacityLabel.Text = opacity.Value + " %";
                app.Overlay.ApplyOpacity();
            };

            // The checkboxes pass a preference key, a default and the action to run. showInSharing
            // and autostart default to false, the other display options to true. The three display
            // toggles only repaint the overlay, while the sharing and autostart options call their
            // own apply methods.
            var panel = UI.Column(
                UI.Group("Timer-Quelle", UI.Column(
                    source,
                    UI.Text("Sucht im Netzwerk nach laufenden Ontime- und Stagetimer-Programmen. "
                            + "Gibt es mehrere, fragt ein Fenster, welcher Timer angezeigt wird. "
                            + "Zeit, Zeitbalken und Nachrichten werden übernommen.", true, 520),
                    UI.Row(search, progress, UI.Button("Ontime …", () => app.ShowOntimeSetup()),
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
                    UI.Check("Bei Bildschirmfreigabe und Aufnahmen verbergen", "showInSharing", false,
                             () => app.Overlay.ApplySharing(), neutral: true),
                    UI.Row(UI.Text("Deckkraft", false, 520), opacity, opacityLabel),
                    UI.Row(showButton, UI.Button("Position und Größe zurücksetzen",
                                                 () => app.Overlay.ResetBounds())),
                    UI.Text("Das Timer-Fenster lässt sich überall anfassen und verschieben und an "
                            + "jedem Rand größer und kleiner ziehen.", true, 520))),
                UI.Group("Bildschirm", UI.Column(
                    UI.Row(UI.Text("Timer-Fenster auf", false, 520), ScreenBox()),
                    UI.Text("Ist der gewählte Bildschirm nicht angeschlossen, bleibt das Fenster auf "
                            + "dem Hauptbildschirm und springt zurück, sobald er wieder da ist.", true, 520),
                    UI.Check("Mit Windows starten", "autostart", false,
                             () => app.ApplyAutostart()))),
                UI.Group("Interner Timer und Tastenkürzel", UI.Column(
                    UI.Row(timerButton, UI.Button("Timer zurücksetzen", () => app.ResetTimer())),
                    UI.Text("Strg+Alt+Umschalt+T – Timer-Fenster auf den Hauptbildschirm holen", false, 520),
                    UI.Text("Strg+Alt+Umschalt+S – Internen Timer starten / anhalten "
                                   + "(auch Doppelklick auf die Zeit)", false, 520),
                    UI.Text("Strg+Alt+Umschalt+R – Internen Timer zurücksetzen", false, 520),
                    UI.Text("Die Tastenkürzel wirken in jedem Programm, auch während einer "
                                   + "Präsentation, und überschneiden sich nicht mit PowerPoint, Keynote "
                                   + "oder Presentern.", true, 520))),
                UI.Group("Sprache", UI.Row(
                    LanguageBox(),
                    UI.Text("Die Sprache wird nach einem Neustart der App gewechselt.", true, 330))),
                UI.Group("Lizenz", UI.Row(license, registerButton)),
                UI.Row(UI.Text("fenvavia Timeroverlay " + typeof(Controller).Assembly.GetName().Version.ToString(2),
                               true, 520), UI.Button("Fertig", Close)));
            // The window title goes through L10n.T, with the product name filled into the %@
            // placeholder.
            UI.Setup(this, L10n.T("%@ – Einstellungen", "fenvavia Timeroverlay"), panel);

            // Tick is hooked up here, but the timer only starts in OnShown; the direct call fills
            // the labels before the window first appears.
            refresh.Tick += (s, e) => Refresh_();
            Refresh_();
        }

        /// <summary>
        /// Item 0 is always the main screen; the non-primary screens follow in AllScreens order,
        /// numbered from 2, so item i maps to screens[i - 1]. With two extra monitors, the items
        /// are Hauptbildschirm, Bildschirm 2 (w × h) and Bildschirm 3 (w × h).
        /// </summary>
        private ComboBox ScreenBox()
        {
            // The screen list is captured once, so a monitor plugged in while the form is open
            // only appears after the form is reopened.
            var screens = Screen.AllScreens.Where(x => !x.Primary).ToList();
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            box.Items.Add(L10n.T("Hauptbildschirm"));
            int n = 2;
            foreach (var s in screens)
                box.Items.Add(L10n.T("Bildschirm %d", n++) + string.Format(" ({0} × {1})", s.Bounds.Width, s.Bounds.Height));
            // The saved DeviceName is searched only among the non-primary screens. If it is not
            // found, for example because it is empty or the monitor is disconnected, the result is
            // -1 and item 0 is selected; otherwise the index is shifted by one past the main
            // entry.
            int chosen = screens.FindIndex(x => x.DeviceName == Prefs.Get("overlayScreen"));
            box.SelectedIndex = chosen < 0 ? 0 : chosen + 1;
            // Choosing item 0 stores an empty string, which stands for the main screen; any other
            // item stores the DeviceName of that screen.
            box.SelectedIndexChanged += (s, e) => app.ChosenScreen = box.SelectedIndex <= 0
                ? "" : screens[box.SelectedIndex - 1].DeviceName;
            return box;
        }

        /// <summary>
        /// codes runs parallel to the items. The empty code means Automatisch, and L10n.Pick
        /// resolves it to the system language because it is not in L10n.Languages. An unknown
        /// stored code gives IndexOf -1, which Math.Max turns into Automatisch. Only the preference
        /// is written: L10n.Current is read once, which is why the label asks for a restart.
        /// </summary>
        private static ComboBox LanguageBox()
        {
            string[] codes = { "", "de", "en", "fr" };
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            box.Items.AddRange(new object[] { L10n.T("Automatisch"), "Deutsch", "English", "Français" });
            box.SelectedIndex = Math.Max(0, Array.IndexOf(codes, Prefs.Get("appLanguage")));
            box.SelectedIndexChanged += (s, e) => Prefs.Set("appLanguage", codes[Math.Max(0, box.SelectedIndex)]);
            return box;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Polling starts only once the window is shown, so no tick runs before the controls
            // are on screen.
            refresh.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops polling, so Refresh_ no longer runs after the window has closed.
            refresh.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Copies the current Controller state into every label and button on each call, without
        /// change detection, so calling it again with unchanged state has no visible effect.
        /// </summary>
        private void Refresh_()
        {
            source.Text = app.SourceLine;
            source.ForeColor = app.SourceOK ? Color.ForestGreen : Color.DarkOrange;
            search.Enabled = !app.Ontime.Scanning;
            search.Text = app.Ontime.Scanning ? L10n.T("Suche läuft …") : L10n.T("Timer im Netzwerk suchen");
            progress.Visible = app.Ontime.Scanning;
            // ScanProgress is clamped to 0..1 before scaling, because ProgressBar rejects values
            // outside 0..100; 0.456 becomes 45 (the cast truncates), and 1.2 becomes 100.
            progress.Value = (int)(Math.Max(0, Math.Min(1, app.Ontime.ScanProgress)) * 100);
            scanInfo.Text = app.Ontime.ScanInfo;
            timerButton.Text = app.TimerRunning ? L10n.T("Timer anhalten") : L10n.T("Timer starten / fortsetzen");
            showButton.Text = app.Overlay.Visible ? L10n.T("Timer-Fenster schließen") : L10n.T("Timer-Fenster anzeigen");

            // This local shadows the label field of the same name, so the label is reached through
            // this.license.
            var license = app.License;
            this.license.Text = license.StatusLine;
            // Green means licensed, red means the trial has ended, and orange covers the remaining
            // case of a running trial.
            this.license.ForeColor = license.IsLicensed ? Color.ForestGreen
                                  : license.TrialEnded   ? Color.Firebrick : Color.DarkOrange;
            registerButton.Text = license.IsLicensed ? L10n.T("Registrierung …") : L10n.T("Registrieren …");
        }

    }

    /// <summary>
    /// Einrichtung von Ontime: Suche im Netzwerk und Verbinden auf Wunsch.
    /// </summary>
    internal class OntimeForm : Form
    {

        /// <summary>
        /// The shared OntimeClient; the form reads Status, ScanInfo, Scanning, Found and Server
        /// from it and calls Search, Connect and Disconnect on it.
        /// </summary>
        private readonly OntimeClient model;
        private readonly Label status = UI.Text("", false, 520);
        private readonly Label info = UI.Text("", true, 520);
        private readonly ListBox list = new ListBox { Width = 520, Height = 140 };
        private readonly TextBox host = new TextBox { Width = 260 };
        /// <summary>
        /// Limited to 1..65535; the constructor assigns model.Port to Value, and NumericUpDown
        /// rejects a value outside this range.
        /// </summary>
        private readonly NumericUpDown port = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 65535,
            Width = 80,
        };
        private readonly Button search;
        private readonly Timer refresh = new Timer { Interval = 400 };
        /// <summary>
        /// shown is the snapshot currently listed, so list index i is shown[i]; marked is the
        /// server that was connected when the list was last rebuilt.
        /// </summary>
        private List<OntimeServer> shown = new List<OntimeServer>();
        private OntimeServer marked;

        public OntimeForm(OntimeClient model)
        {
            this.model = model;
            search = UI.Button("Netzwerk durchsuchen", () => model.Search());
            port.Value = model.Port;
            // Every change is written straight into the model, so a later Connect uses the port
            // shown.
            port.ValueChanged += (s, e) => model.Port = (int)port.Value;
            host.Text = model.LastHost;
            // A double-click connects the selected entry, the same as the Verbinden button in the
            // found-servers group.
            list.DoubleClick += (s, e) => ConnectSelected();

            var panel = UI.Column(
                UI.Title("Ontime-Timer"),
                UI.Text("Sucht ein laufendes Ontime im Netzwerk und zeigt dessen Timer und "
                        + "Nachrichten im Timer-Fenster. Ontime wird dabei nur gelesen, nicht gesteuert.", true, 520),
                status,
                UI.Group("Gefundene Ontime-Server", UI.Column(list,
                    UI.Row(search, UI.Button("Verbinden", ConnectSelected)),
                    info)),
                UI.Group("Adresse von Hand eingeben", UI.Row(host, UI.Text("Port", false, 520), port,
                    UI.Button("Verbinden", () => model.Connect(host.Text)))),
                UI.Row(UI.Button("Trennen und ausblenden", () => model.Disconnect()),
                       UI.Button("Fertig", Close)));
            UI.Setup(this, "Ontime", panel);
            refresh.Tick += (s, e) => Refresh_();
            Refresh_();
        }

        private void ConnectSelected()
        {
            // Checked against the snapshot rather than model.Found, so the index always refers to
            // the entry the user sees; with no selection (-1), nothing happens.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count)
                model.Connect(shown[list.SelectedIndex]);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            refresh.Start();
            // When the form opens with no connected server and no scan running, a search starts at
            // once, so the list fills without a click.
            if (model.Server == null && !model.Scanning) model.Search(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            refresh.Stop();
            base.OnFormClosed(e);
        }

        private void Refresh_()
        {
            status.Text = model.Status;
            info.Text = model.ScanInfo;
            search.Enabled = !model.Scanning;
            search.Text = model.Scanning ? L10n.T("Suche läuft …") : L10n.T("Netzwerk durchsuchen");
            // The list is rebuilt only when the found servers or the connected one change, compared
            // by OntimeServer equality. Rebuilding on every tick would clear the user's selection
            // every 400 ms.
            if (!model.Found.SequenceEqual(shown) || !Equals(model.Server, marked))
            {
                // A copy, not the live collection: if shown were the same instance as model.Found,
                // the SequenceEqual test above would always match and later finds would never
                // appear.
                shown = model.Found.ToList();
                marked = model.Server;
                list.Items.Clear();
                foreach (var s in shown)
                    list.Items.Add(s.Label + (s.Equals(model.Server) ? "  ✓" : ""));
            }
        }
    }

    /// <summary>
    /// Einrichtung von Stagetimer: Raum-ID, API-Key und Server.
    /// </summary>
    internal class StagetimerForm : Form
    {

        private readonly StagetimerClient model;
        private readonly Label status = UI.Text("", false, 520);
        private readonly Timer refresh = new Timer { Interval = 400 };

        public StagetimerForm(StagetimerClient model)
        {
            this.model = model;
            // The text boxes are prefilled from the model, but their values are copied back only
            // by Verbinden, so closing with Fertig discards unsaved edits.
            var room = new TextBox { Width = 300, Text = model.RoomID };
            // The API key is masked on screen.
            var key = new TextBox { Width = 300, Text = model.ApiKey, UseSystemPasswordChar = true };
            var server = new TextBox { Width = 300, Text = model.Server };
            var fields = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
            };
            fields.Controls.Add(UI.Text("Raum-ID", false, 520), 0, 0);
            fields.Controls.Add(room, 1, 0);
            fields.Controls.Add(UI.Text("API-Key", false, 520), 0, 1);
            fields.Controls.Add(key, 1, 1);
            fields.Controls.Add(UI.Text("Server", false, 520), 0, 2);
            fields.Controls.Add(server, 1, 2);
            // This hint sits in column 1, row 3, directly below the Server box.
            fields.Controls.Add(UI.Text("leer = stagetimer.io (Cloud) · Desktop-App: IP:Port",
                                        true, 520), 1, 3);

            var panel = UI.Column(
                UI.Title("Stagetimer"),
                UI.Text("Zeigt den Timer und die Nachricht eines Stagetimer-Raums im Timer-Fenster. "
                        + "Raum-ID und API-Key finden Sie in Stagetimer im Controller unter „API“.", true, 520),
                status,
                fields,
                UI.Row(UI.Button("Trennen und ausblenden", () => model.Disconnect()),
                       UI.Button("Verbinden", () =>
                       {
                           // All three values are assigned before Connect, so the connection uses
                           // what is typed now.
                           model.RoomID = room.Text;
                           model.ApiKey = key.Text;
                           model.Server = server.Text;
                           model.Connect();
                       }),
                       UI.Button("Fertig", Close)));
            UI.Setup(this, "Stagetimer", panel);
            // Only the status label is polled; the input fields are never overwritten, so typing
            // is not disturbed by the timer.
            refresh.Tick += (s, e) => status.Text = model.Status;
            status.Text = model.Status;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            refresh.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            refresh.Stop();
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Welcher der gefundenen Timer angezeigt werden soll.
    /// </summary>
    internal class ChooserForm : Form
    {

        /// <summary>
        /// Stays -1 unless Anzeigen is pressed; after Abbrechen or closing the window, the caller
        /// should rely on DialogResult.
        /// </summary>
        public int Choice = -1;

        public ChooserForm(List<string> labels, int preselected)
        {
            var radios = labels.Select(l => new RadioButton
                {
                    Text = l,
                    AutoSize = true,
                    Margin = new Padding(3, 4, 3, 4),
                })
                .ToList();
            // preselected is clamped into the valid range: with 3 labels, 5 becomes 2 and -1
            // becomes 0. labels must hold at least one entry, because index 0 is accessed.
            radios[Math.Max(0, Math.Min(preselected, radios.Count - 1))].Checked = true;

            var show = UI.Button("Anzeigen", () =>
            {
                // The index of the checked radio button, which matches the order of labels.
                Choice = radios.FindIndex(r => r.Checked);
                DialogResult = DialogResult.OK;
                Close();
            });
            var cancel = UI.Button("Abbrechen", () =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            });
            var panel = UI.Column(UI.Title("Timer gefunden"),
                                  UI.Text("Welcher Timer soll im Timer-Fenster angezeigt werden?", false, 520),
                                  UI.Column(radios.Cast<Control>().ToArray()),
                                  UI.Row(show, cancel));
            UI.Setup(this, "fenvavia Timeroverlay", panel);
            // Enter triggers Anzeigen and Esc triggers Abbrechen.
            AcceptButton = show;
            CancelButton = cancel;
        }
    }

    /// <summary>
    /// Registrierung und Masterlizenz.
    /// </summary>
    internal class RegistrationForm : Form
    {

        /// <summary>
        /// Name and e-mail edits are written into this manager on every keystroke, so PayWithPayPal
        /// and SendRegistration see the current input without a separate save step.
        /// </summary>
        private readonly LicenseManager license;
        private readonly Label status = UI.Text("", false, 520);
        private readonly Label message = UI.Text("", true, 520);
        private readonly Control unlockArea;

        public RegistrationForm(LicenseManager license)
        {
            this.license = license;

            var email = new TextBox { Width = 300, Text = license.Email };
            email.TextChanged += (s, e) => license.Email = email.Text;
            var name = new TextBox { Width = 300, Text = license.Name };
            name.TextChanged += (s, e) => license.Name = name.Text;
            // The unlock code is not bound to the manager; it is passed to Activate only when
            // Freischalten is clicked.
            var code = new TextBox { Width = 380 };
            var asking = new LinkLabel
            {
                AutoSize = true,
                Text = L10n.T("anfragen"),
                Margin = new Padding(3, 6, 3, 3),
            };
            // The link requests a master license from the manager.
            asking.LinkClicked += (s, e) => license.RequestMaster();

            // The three steps are grouped in one control, so Refresh_ can hide them together once
            // the program is licensed.
            unlockArea = UI.Column(
                UI.Text(L10n.T("Die freie Version zeigt den Timer insgesamt 10 Minuten lang an, danach "
                        + "nur noch „DEMO“. Die verbrauchte Zeit bleibt auch nach einem Neustart erhalten.")
                        + " " + L10n.T("Mit der Registrierung (%@) läuft die App ohne Einschränkungen – "
                        + "auf allen Ihren Computern.", LicenseConfig.Price), true, 520),
                UI.Group("1. Ihre Daten", UI.Column(
                    UI.Row(UI.Text("Name", false, 520), name),
                    UI.Row(UI.Text("E-Mail", false, 520), email))),
                UI.Group("2. Bezahlen und Daten senden", UI.Column(
                    UI.Row(UI.Button(L10n.T("Mit PayPal bezahlen – %@", LicenseConfig.Price),
                                     () => { license.PayWithPayPal(); Refresh_(); }),
                           UI.Button("Registrierungsdaten senden",
                                     () => { license.SendRegistration(); Refresh_(); })),
                    UI.Text(L10n.T("Bitte bei PayPal „%@“, Ihren Namen und Ihre E-Mail-Adresse angeben. "
                                   + "Den Freischaltcode erhalten Sie per E-Mail.", LicenseConfig.Product), true, 520))),
                UI.Group("3. Freischaltcode eingeben", UI.Column(
                    UI.Row(code, UI.Button("Freischalten", () => { license.Activate(code.Text); Refresh_(); })),
                    UI.Row(UI.Text("Masterlizenz für Firmen und Veranstalter (1 Jahr, beliebig viele Computer):",
                                   false, 520), asking))));

            var panel = UI.Column(
                UI.Title(LicenseConfig.Product),
                status,
                unlockArea,
                message,
                UI.Row(UI.Button("Webseite", () => LicenseManager.Open(LicenseConfig.Website)),
                       UI.Button("Schließen", Close)));
            UI.Setup(this, "Registrieren", panel);
            Refresh_();
        }

        /// <summary>
        /// Not timer-driven: it runs once in the constructor and after each button action that
        /// changes the license state.
        /// </summary>
        private void Refresh_()
        {
            var m = license;
            // The master license is checked first, then a personal registration; otherwise only
            // the status line is shown. For a personal registration, the trimmed name and the
            // normalized e-mail address are filled into the two placeholders.
            status.Text = m.Master != null
                ? m.StatusLine + " – " + L10n.T("Masterlizenz „%@“, gültig bis %@. Vielen Dank!",
                                                m.Master.Label,
                                                Fenvavia.Licensing.FenvaviaLicense.DisplayDate(m.Master.Expires))
                : m.IsLicensed
                ? m.StatusLine + " – " + L10n.T("Registriert für %@ (%@). Vielen Dank!",
                                                m.Name.Trim(),
                                                Fenvavia.Licensing.FenvaviaLicense.NormEmail(m.Email))
                : m.StatusLine;
            status.ForeColor = m.IsLicensed ? Color.ForestGreen
                            : m.TrialEnded   ? Color.Firebrick : Color.DarkOrange;
            // Once licensed, the payment and unlock steps disappear, leaving the status, the
            // message and the bottom buttons.
            unlockArea.Visible = !m.IsLicensed;
            message.Text = m.Message;
            // Red marks an error message, and green marks any other message.
            message.ForeColor = m.MessageIsError ? Color.Firebrick : Color.ForestGreen;
        }
    }
}

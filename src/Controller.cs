/*
 * Runs the application's message loop without a main form. It owns the overlay window, tray icon,
 * two network timer clients, the license counter and an internal stopwatch, and wires their events
 * together. Two Windows Forms timers drive the state. Every 250 ms Tick makes the overlay's
 * visibility follow the stored preference, starts or suspends the clients, and pushes a fresh
 * TimerDisplay. Every second TrialTick charges visible time to the trial. CurrentDisplay picks the
 * first matching source: trial end, then the selected and enabled StagetimerClient, then an
 * enabled OntimeClient, then the stopwatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Timeroverlay
{
    /// <summary>
    /// Deriving from ApplicationContext lets Application.Run keep the process alive with no main
    /// form; ExitThread in Quit ends that loop.
    /// </summary>
    internal class Controller : ApplicationContext
    {
        /// <summary>
        /// Hotkey ids handed to Overlay.RegisterHotkey and matched again in OnHotkey, so each must
        /// stay distinct.
        /// </summary>
        private const int HotkeyMain = 1;
        private const int HotkeyStartPause = 2;
        private const int HotkeyReset = 3;
        private const string ShowSettingsMessage = "fenvavia-Timeroverlay-show";
        /// <summary>
        /// A PostMessage to this handle goes to every top-level window, which is how a second
        /// process reaches the first without knowing its window.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        [DllImport("user32.dll")]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Runs the action for the one registered message and returns true so that message is
        /// consumed; every other message passes through untouched.
        /// </summary>
        private class ShowFilter : IMessageFilter
        {
            private readonly uint msg;
            private readonly Action action;
            public ShowFilter(uint msg, Action action) { this.msg = msg; this.action = action; }
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != msg) return false;
                action();
                return true;
            }
        }

        // Ask the already running copy to show its settings.
        internal static void SignalRunningInstance()
        {
            // Both sides register the same message name, so they get the same message number,
            // which lets the broadcast reach the first instance.
            // Where user32 is missing (Mono), the second copy just exits.
            try { PostMessage(HWND_BROADCAST, RegisterWindowMessage(ShowSettingsMessage), IntPtr.Zero, IntPtr.Zero); }
            catch (Exception) { }
        }

        /// <summary>
        /// Reading its Handle in the constructor creates the window early, so hotkeys and
        /// BeginInvoke calls have a target before it is first shown.
        /// </summary>
        internal readonly OverlayForm Overlay;
        internal readonly OntimeClient Ontime = new OntimeClient();
        internal readonly StagetimerClient Stagetimer = new StagetimerClient();
        internal readonly LicenseManager License = new LicenseManager();

        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Drives Tick four times a second; Windows Forms timers fire on the UI thread, so Tick and
        /// the button handlers share state without locking.
        /// </summary>
        private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// Drives TrialTick; License.Count(1) assumes this one-second period, so changing Interval
        /// changes how fast the trial is used up.
        /// </summary>
        private readonly System.Windows.Forms.Timer trialTicker = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Cached forms reused by ShowForm; a null or disposed instance is recreated on the next
        /// show.
        /// </summary>
        private SettingsForm settings;
        private OntimeForm ontimeForm;
        private StagetimerForm stagetimerForm;
        private RegistrationForm registration;
        /// <summary>
        /// Remembers whether Tick has started the clients, so they are started or suspended only on
        /// a change rather than every 250 ms.
        /// </summary>
        private bool timersActive;
        /// <summary>
        /// Stops TrialTick from reopening the registration form every second after the trial ends.
        /// </summary>
        private bool demoNoticeShown;
        /// <summary>
        /// Guards ChooseTimer against a second chooser while one is open, since queued OnChoice
        /// calls still run inside ShowDialog's modal loop.
        /// </summary>
        private bool choosing;

        // Internal timer binding: seconds of running time
        private DateTime? timerStart;
        /// <summary>
        /// Time from finished run periods; the live period since timerStart is added on pause, or
        /// on the fly when Seconds is read.
        /// </summary>
        private TimeSpan timerAccumulated = TimeSpan.Zero;

        internal Controller()
        {
            Overlay = new OverlayForm();
            // Forces handle creation now rather than at the first Show.
            var _ = Overlay.Handle;

            // Make sure callbacks posted back to this thread land on the UI thread.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            Overlay.GearClicked += ShowSettings;
            Overlay.CloseClicked += CloseOverlay;
            Overlay.DoubleClicked += ToggleTimer;
            // The overlay menu and the tray menu are both filled by FillTrayMenu, so they always
            // list the same items.
            Overlay.OverlayMenu = BuildMenu();
            Overlay.HotkeyPressed += OnHotkey;
            Overlay.RegisterHotkey(HotkeyMain, Keys.T);
            Overlay.RegisterHotkey(HotkeyStartPause, Keys.S);
            Overlay.RegisterHotkey(HotkeyReset, Keys.R);
            // Lets a later copy's broadcast reopen the overlay and settings; if the native call
            // throws, startup continues without this wake-up.
            try
            {
                Application.AddMessageFilter(new ShowFilter(RegisterWindowMessage(ShowSettingsMessage), () =>
                {
                    OverlayShown = true;
                    ShowSettings();
                }));
            }
            catch (Exception) { }

            // Connecting either client disconnects the other, so only one network source stays
            // connected.
            Ontime.OnConnected = () => Stagetimer.Disconnect();
            Stagetimer.OnConnected = () => Ontime.Disconnect();
            // Marshalled onto the overlay's thread with BeginInvoke because ChooseTimer shows a
            // modal dialog.
            Ontime.OnChoice = (o, st) => Overlay.BeginInvoke(new Action(() => ChooseTimer(o, st)));

            // Falls back to the generic application icon when the executable's icon can't be
            // extracted.
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { tray.Icon = SystemIcons.Application; }
            tray.Text = "fenvavia Timeroverlay";
            tray.ContextMenuStrip = new ContextMenuStrip();
            // The menu is cleared and refilled on every opening, so labels match the current
            // state.
            tray.ContextMenuStrip.Opening += (s, e) => FillTrayMenu(tray.ContextMenuStrip);
            tray.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    OverlayShown = true;
                    ShowSettings();
                }
            };
            tray.Visible = true;

            // Queued with BeginInvoke; onlyIfElsewhere keeps the overlay where it is if it is
            // still on the chosen screen.
            SystemEvents.DisplaySettingsChanged += (s, e) => Overlay.BeginInvoke(new Action(() => MoveToChosenScreen(true)));
            MoveToChosenScreen(true);

            // Safe swallows exceptions so a failing tick doesn't escape into the message loop; the
            // next tick simply tries again.
            ticker.Tick += (s, e) => Safe(Tick);
            trialTicker.Tick += (s, e) => Safe(TrialTick);
            ticker.Start();
            trialTicker.Start();
            // Runs once right away so the overlay appears and the clients start without waiting
            // for the first tick.
            Tick();
        }

        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception) { }
        }

        /// <summary>
        /// The stopwatch counts as running exactly while timerStart holds a start moment.
        /// </summary>
        internal bool TimerRunning => timerStart != null;

        /// <summary>
        /// The stored wish to see the overlay, true by default; setters only change this flag and
        /// call Tick, which then shows or hides the window.
        /// </summary>
        private bool OverlayShown
        {
            get { return Prefs.GetBool("overlayShown", true); }
            set { Prefs.Set("overlayShown", value); }
        }

        // -- Lifecycle / Menü ----------------------------------------------

        private void Quit()
        {
            // Timers stop first so no further Tick can restart clients or reshow the overlay
            // during shutdown.
            ticker.Stop();
            trialTicker.Stop();
            Ontime.Suspend();
            Stagetimer.Suspend();
            Overlay.SaveBounds();
            tray.Visible = false;
            // Disposing removes the icon from the notification area right away instead of leaving
            // a stale one.
            tray.Dispose();
            ExitThread();
        }

        private ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip();
            m.Opening += (s, e) => FillTrayMenu(m);
            return m;
        }

        private void FillTrayMenu(ContextMenuStrip m)
        {
            m.Items.Clear();
            // Disabled header line showing the current source and its status.
            m.Items.Add(new ToolStripMenuItem(SourceLine) { Enabled = false });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Overlay.Visible ? L10n.T("Timer-Fenster schließen") : L10n.T("Timer-Fenster anzeigen"),
                        null, (s, e) => ToggleOverlay());
            m.Items.Add(L10n.T("Timer-Fenster auf den Hauptbildschirm (%@)", "Strg+Alt+Umschalt+T"),
                        null, (s, e) => BringToMainScreen());
            // Start/pause and reset appear only when the display falls through to the stopwatch.
            if (UsesInternalTimer)
            {
                // Pause while running, resume when stopped above zero, start at zero.
                var toggle = TimerRunning ? L10n.T("Timer anhalten")
                                          : (Seconds > 0 ? L10n.T("Timer fortsetzen") : L10n.T("Timer starten"));
                m.Items.Add(toggle + "  (Strg+Alt+Umschalt+S)", null, (s, e) => ToggleTimer());
                m.Items.Add(L10n.T("Timer zurücksetzen") + "  (Strg+Alt+Umschalt+R)", null, (s, e) => ResetTimer());
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L10n.T("Einstellungen …"), null, (s, e) => ShowSettings());
            // Disabled while a scan is already running.
            m.Items.Add(L10n.T("Timer im Netzwerk suchen"), null, (s, e) => SearchTimers()).Enabled = !Ontime.Scanning;
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(License.IsLicensed ? L10n.T("Registrierung …") : L10n.T("Registrieren …"),
                        null, (s, e) => ShowRegistration());
            m.Items.Add(L10n.T("%@ beenden", "fenvavia Timeroverlay"), null, (s, e) => Quit());
        }

        // -- Fensterhandling -------------------------------------------------

        private void OnHotkey(int id)
        {
            if (id == HotkeyMain) BringToMainScreen();
            else if (id == HotkeyStartPause) ToggleTimer();
            else if (id == HotkeyReset) ResetTimer();
        }

        /// <summary>
        /// Only clears the preference; Tick then saves the bounds and hides the window.
        /// </summary>
        private void CloseOverlay()
        {
            OverlayShown = false;
            Tick();
        }

        internal void ToggleOverlay()
        {
            // Based on actual visibility rather than the stored flag, so the action matches what
            // the user sees.
            OverlayShown = !Overlay.Visible;
            Tick();
        }

        private void BringToMainScreen()
        {
            OverlayShown = true;
            // Moves without changing ChosenScreen, so a later display change can move the overlay
            // back to the chosen screen.
            Overlay.MoveTo(Screen.PrimaryScreen);
            Tick();
        }

        /// <summary>
        /// Stored device name of the target screen, where an empty name means the primary screen;
        /// setting it moves the overlay at once.
        /// </summary>
        internal string ChosenScreen
        {
            get { return Prefs.Get("overlayScreen", ""); }
            set
            {
                Prefs.Set("overlayScreen", value ?? "");
                MoveToChosenScreen(false);
            }
        }

        private void MoveToChosenScreen(bool onlyIfElsewhere)
        {
            var name = ChosenScreen;
            // A saved name that no attached screen matches, such as an unplugged monitor, gives
            // null, and the overlay then stays where it is.
            var screen = name.Length == 0 ? Screen.PrimaryScreen : Screen.AllScreens.FirstOrDefault(x => x.DeviceName == name);
            if (screen == null) return;
            // FromRectangle picks the screen with the largest overlap, so an overlay straddling
            // two monitors counts as being on the one holding most of it.
            if (onlyIfElsewhere && Screen.FromRectangle(Overlay.Bounds).DeviceName == screen.DeviceName) return;
            Overlay.MoveTo(screen);
        }

        private void Tick()
        {
            bool wants = OverlayShown;

            if (wants && !Overlay.Visible)
            {
                Overlay.Show();
                demoNoticeShown = false;                          // a reopening window earns the notice again
            }
            else if (!wants && Overlay.Visible)
            {
                // Bounds are saved before hiding so the next show restores the last position.
                Overlay.SaveBounds();
                Overlay.Hide();
            }
            // Repeated on every tick while the overlay is wanted, not only when it is first shown.
            if (wants)
                Overlay.KeepOnTop();

            // Clients stay active while the settings form is visible even with the overlay hidden;
            // when neither is showing, both clients are suspended.
            bool active = wants || (settings != null && !settings.IsDisposed && settings.Visible);
            if (active && !timersActive)
            {
                timersActive = true;
                StartTimers();
            }
            else if (!active && timersActive)
            {
                timersActive = false;
                Ontime.Suspend();
                Stagetimer.Suspend();
            }

            // The display is recomputed on every tick, also while the overlay is hidden.
            Overlay.SetDisplay(CurrentDisplay());
        }

        // Free version: every second of overlay visibility counts against the trial; once it ends the display shows "DEMO".
        private void TrialTick()
        {
            // A hidden overlay or a licensed copy uses no trial time.
            if (!Overlay.Visible || License.IsLicensed) return;
            License.Count(1);
            if (License.TrialEnded && !demoNoticeShown)
            {
                demoNoticeShown = true;
                ShowRegistration();
            }
        }

        // -- Timer-Bindung ---------------------------------------------------

        // Double-click or Ctrl+Alt+Shift+S: start / pause the internal stopwatch.
        internal void ToggleTimer()
        {
            // Pausing folds the running period into timerAccumulated. For example, running from
            // 10:00:00 and paused at 10:00:30 adds 30 s and clears timerStart.
            if (timerStart != null)
            {
                timerAccumulated += DateTime.Now - timerStart.Value;
                timerStart = null;
            }
            else
            {
                timerStart = DateTime.Now;
            }
            // Refreshes now instead of waiting up to 250 ms for the next tick.
            Tick();
        }

        // Ctrl+Alt+Shift+R: back to zero.
        internal void ResetTimer()
        {
            // Reset also stops the stopwatch, so the display returns to the idle 00:00:00.
            timerAccumulated = TimeSpan.Zero;
            timerStart = null;
            Tick();
        }

        /// <summary>
        /// Truncates to whole seconds: 90 s accumulated plus a live 2.7 s gives 92.
        /// </summary>
        private int Seconds =>
            (int)(timerAccumulated + (timerStart != null ? DateTime.Now - timerStart.Value : TimeSpan.Zero)).TotalSeconds;

        // -- Anzeige ---------------------------------------------------------

        private string Source => Prefs.Get("timerSource", "");
        /// <summary>
        /// True when neither the selected, enabled StagetimerClient nor an enabled OntimeClient
        /// claims the display; this mirrors CurrentDisplay's fall-through apart from the trial
        /// check.
        /// </summary>
        private bool UsesInternalTimer => (Source != "stagetimer" || !Stagetimer.Enabled) && !Ontime.Enabled;

        private TimerDisplay CurrentDisplay()
        {
            var d = new TimerDisplay();
            // A finished trial overrides every source.
            if (License.TrialEnded)
            {
                d.Time = "DEMO";
                d.Tone = Tone.Demo;
                d.Caption = L10n.T("Freie Version – bitte registrieren");
                return d;
            }
            // The StagetimerClient wins only when it is the selected source; the OntimeClient wins
            // whenever it is enabled.
            if (Source == "stagetimer" && Stagetimer.Enabled)
            {
                var s = Stagetimer;
                // Shows the status text until connected, then the timer name, falling back to a
                // fixed label.
                d.Caption = !s.Connected ? s.Status : (s.TimerName.Length > 0 ? s.TimerName : "Stagetimer");
                var ms = s.RemainingMs;
                Fill(d, ms, s.IsPaused, s.Running);
                d.Message = s.Message;
                var dur = s.DurationMs;
                if (ms != null && dur != null)
                    Bar(d, ms.Value, dur.Value, Math.Min(120000, dur.Value * 0.2), Math.Min(60000, dur.Value * 0.1));
                return d;
            }
            if (Ontime.Enabled)
            {
                var o = Ontime;
                d.Caption = !o.Connected ? o.Status : (o.EventTitle.Length > 0 ? o.EventTitle : "Ontime");
                var ms = o.RemainingMs;
                Fill(d, ms, o.IsPaused, o.IsRunning);
                d.Message = o.TimerMessage;
                d.Blink = o.TimerMessageBlinks;
                d.Secondary = o.SecondaryMessage;
                // Uses the server's warning and danger times when present, otherwise 120000 and
                // 60000 ms.
                if (ms != null && o.DurationMs != null)
                    Bar(d, ms.Value, o.DurationMs.Value, o.WarningMs ?? 120000, o.DangerMs ?? 60000);
                return d;
            }

            int secs = Seconds;
            // For example, 3725 s gives 3725/3600 = 1, (3725/60)%60 = 2 and 3725%60 = 5, so
            // 01:02:05; hours don't wrap at 24.
            d.Time = $"{secs / 3600:00}:{(secs / 60) % 60:00}:{secs % 60:00}";
            d.Tone = TimerRunning ? Tone.Running : (secs > 0 ? Tone.Paused : Tone.Idle);
            d.Caption = TimerRunning ? L10n.T("Vortragszeit")
                      : secs > 0 ? L10n.T("Vortragszeit (angehalten)")
                      : L10n.T("Vortragszeit – Start mit %@ oder Doppelklick", "Strg+Alt+Umschalt+S");
            return d;
        }

        private static void Fill(TimerDisplay d, double? ms, bool paused, bool running)
        {
            // With no remaining time known, the time shows as a placeholder with the idle tone.
            if (ms == null)
            {
                d.Time = "--:--";
                d.Tone = Tone.Idle;
                return;
            }
            d.Time = TimeFormat.Format(ms.Value);
            // Negative remaining time means overtime, which outranks paused and running.
            d.Tone = ms != null && ms.Value < 0 ? Tone.Overtime : paused ? Tone.Paused : running ? Tone.Running : Tone.Idle;
        }

        // The progress bar shows the elapsed share of the running time and switches to the
        // warning and danger tones once the remaining time reaches the given thresholds.
        private static void Bar(TimerDisplay d, double ms, double duration, double warning, double danger)
        {
            // A zero or negative duration would make the ratio meaningless, so Progress and
            // BarTone keep their defaults.
            if (duration <= 0) return;
            // Elapsed share, clamped to 0..1: 90000 ms left of 300000 gives 0.7, and in overtime
            // the ratio exceeds 1 and is clamped to 1.
            d.Progress = Math.Min(1, Math.Max(0, 1 - ms / duration));
            // Danger is tested first, so negative remaining time always gets the danger tone.
            d.BarTone = ms <= danger ? BarTone.Danger : (ms <= warning ? BarTone.Warning : BarTone.Normal);
        }

        internal string SourceLine
        {
            get
            {
                if (Source == "stagetimer" && Stagetimer.Enabled) return "Stagetimer – " + Stagetimer.Status;
                if (Ontime.Enabled) return "Ontime – " + Ontime.Status;
                return Ontime.Scanning ? L10n.T("Interner Timer – suche Ontime und Stagetimer …")
                                       : L10n.T("Interner Timer (Vortragszeit)");
            }
        }

        /// <summary>
        /// False only when the network source in charge isn't connected; the stopwatch always
        /// counts as fine.
        /// </summary>
        internal bool SourceOK
        {
            get
            {
                if (Source == "stagetimer" && Stagetimer.Enabled) return Stagetimer.Connected;
                return Ontime.Enabled ? Ontime.Connected : true;
            }
        }

        // -- Autostart ------------------------------------------------------------

        internal void ApplyAutostart()
        {
            try
            {
                // Uses the per-user Run key; the path is quoted so spaces in it survive, and
                // DeleteValue with false doesn't throw when no value exists.
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                {
                    if (Prefs.GetBool("autostart", false))
                        key.SetValue("fenvavia Timeroverlay", "\"" + Application.ExecutablePath + "\"");
                    else
                        key.DeleteValue("fenvavia Timeroverlay", false);
                }
            }
            catch (Exception) { }
        }

        // -- Timer-Verwaltung --------------------------------------------------------

        private void StartTimers()
        {
            // Prefers the StagetimerClient when it is selected, or when it is the only enabled
            // client, and otherwise an enabled OntimeClient. With "internal" selected, or with
            // neither client enabled, it starts a search instead.
            var source = Source;
            if (source != "internal" && Stagetimer.Enabled && (source == "stagetimer" || !Ontime.Enabled))
                Stagetimer.Start();
            else if (source != "internal" && Ontime.Enabled)
                Ontime.Start();
            else
                Ontime.Search(true, true);
        }

        internal void SearchTimers()
        {
            // Ignored while a scan runs, so repeated clicks don't start overlapping searches.
            if (!Ontime.Scanning) Ontime.Search(true, true);
        }

        private void ChooseTimer(List<OntimeServer> ontimes, List<StagetimerDesktop> stagetimers)
        {
            // Returns if a chooser is already open or nothing was found.
            if (choosing || ontimes.Count + stagetimers.Count == 0) return;
            var names = ontimes.Select(o => o.Label).Concat(stagetimers.Select(s => s.Label)).ToList();
            // The internal entry always comes last, so indexes split into servers, then apps, then
            // internal. With 2 servers and 1 app, 0–1 connect a server, 2 uses the app and 3 the
            // internal timer.
            names.Add(L10n.T("Interner Timer (Vortragszeit)"));
            choosing = true;
            try
            {
                // Preselects the internal entry when it is the current source, otherwise the first
                // timer found.
                using (var chooser = new ChooserForm(names, Source == "internal" ? names.Count - 1 : 0))
                {
                    if (chooser.ShowDialog() != DialogResult.OK || chooser.Choice < 0) return;
                    var idx = chooser.Choice;
                    if (idx < ontimes.Count)
                        Ontime.Connect(ontimes[idx]);
                    else if (idx < ontimes.Count + stagetimers.Count)
                        UseStagetimer(stagetimers[idx - ontimes.Count]);
                    else
                        UseInternalTimer();
                }
            }
            finally
            {
                // Runs even if connecting throws, so a failure can't block every later chooser.
                choosing = false;
            }
        }

        private void UseStagetimer(StagetimerDesktop d)
        {
            // Apps without API v1 are refused with a notice, and Stagetimer.Server is left
            // unchanged.
            if (!d.ApiV1)
            {
                MessageBox.Show(L10n.T("Die Stagetimer-Desktop-App auf %@ unterstützt die API v1 noch nicht. Bitte Stagetimer aktualisieren.", d.Address),
                                L10n.T("Stagetimer-App zu alt"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Stagetimer.Server = d.Address;
            // Without a room id or API key, the setup form opens instead of connecting.
            if (Stagetimer.RoomID.Length == 0 || Stagetimer.ApiKey.Length == 0)
                ShowStagetimerSetup();
            else
                Stagetimer.Connect();
        }

        /// <summary>
        /// Persisting "internal" makes StartTimers search on the next activation instead of
        /// reconnecting a client.
        /// </summary>
        internal void UseInternalTimer()
        {
            Ontime.Disconnect();
            Stagetimer.Disconnect();
            Prefs.Set("timerSource", "internal");
        }

        /// <summary>
        /// The ref parameter lets it replace a null or disposed form in the caller's own field;
        /// closed modeless forms are disposed, so closing and reopening builds a new form.
        /// </summary>
        private static T ShowForm<T>(ref T form, Func<T> make) where T : Form
        {
            if (form == null || form.IsDisposed) form = make();
            form.Show();
            form.Activate();
            return form;
        }

        internal void ShowSettings()
        {
            // Tick afterwards so the open settings form counts as active and starts the clients
            // even with the overlay hidden.
            ShowForm(ref settings, () => new SettingsForm(this));
            Tick();
        }

        internal void ShowOntimeSetup()
        {
            ShowForm(ref ontimeForm, () => new OntimeForm(Ontime));
        }

        internal void ShowStagetimerSetup()
        {
            ShowForm(ref stagetimerForm, () => new StagetimerForm(Stagetimer));
        }

        internal void ShowRegistration()
        {
            ShowForm(ref registration, () => new RegistrationForm(License));
        }
    }
}

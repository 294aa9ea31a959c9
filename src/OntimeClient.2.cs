using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Timeroverlay {
    /// <summary>Folgt einer Ontime-Instanz; liefert Event-Dauer + Restzeit fürs Overlay.</summary>
    internal partial class OntimeClient {
        public OntimeServer Server { get; private set; }
        public bool Connected { get; private set; }
        public string Status = L10n.T("Nicht verbunden");
        // Suche – „Verbindung suchen" + Scan-Fenster
        public bool Scanning;
        public string ScanInfo = string.Empty;
        public List<OntimeServer> Found = new List<OntimeServer>();
        public List<StagetimerDesktop> StagetimersFound = new List<StagetimerDesktop>();
        public double ScanProgress;
        public Action<List<OntimeServer>, List<StagetimerDesktop>> OnChoice;
        public Action OnConnected;

        /// <summary>Blinkender Meldungstext (blink-Flag).</summary>
        public bool TimerMessageBlinks;

        public bool Enabled {
            get { return Prefs.GetBool("ontimeEnabled", false); }
            set { Prefs.Set("ontimeEnabled", value); }
        }
        public string LastHost {
            // An empty stored host is reported as null, so callers only need to test for null.
            get { var h = Prefs.Get("ontimeHost", string.Empty); return h.Length > 0 ? h : null; }
        }
        public int Port {
            // A missing or non-positive stored port falls back to 4001.
            get { var p = Prefs.GetInt("ontimePort", 4001); return p > 0 ? p : 4001; }
            set { Prefs.Set("ontimePort", value); }
        }

        public void Start() {
            if (Enabled) Reconnect();
        }

        private void Reconnect() {
            Cancel(ref scanCts);
            var mine = scanCts = new CancellationTokenSource();
            Run(async () => {
                var host = LastHost;
                if (host != null) {
                    Status = L10n.T("Verbinde mit %@ …", host);
                    var s = await Discovery.Probe(host, Port, Http.Poll);
                    // Each run keeps its own token source. Cancel nulls the field, so a stale
                    // probe can only learn it was replaced through this captured instance.
                    if (mine.IsCancellationRequested) return;
                    if (s != null) { Connect(s); return; }
                }
                await ScanLoop(true, false, mine.Token);
            });
        }
        private CancellationTokenSource scanCts;
        /// <summary>„Verbindung suchen": startet einen neuen Netz-Scan.</summary>
        public void Search(bool autoConnect, bool offerChoice) {
            Cancel(ref scanCts);
            var mine = scanCts = new CancellationTokenSource();
            Run(() => ScanLoop(autoConnect, offerChoice, mine.Token));
        }

        public void Connect(string host) {
            host = (host ?? string.Empty).Trim();
            if (host.Length == 0) return;
            Status = L10n.T("Verbinde mit %@ …", host);
            Run(async () => {
                var s = await Discovery.Probe(host, Port, Http.Poll);
                if (s != null) Connect(s);
                else Status = L10n.T("Kein Ontime unter %@:%d", host, Port);
            });
        }
        public void Connect(OntimeServer s) {
            Cancel(ref scanCts);
            Scanning = false;
            Server = s;
            Enabled = true;
            Prefs.Set("ontimeHost", s.Host);
            // The list keeps at most one entry per host. An entry for the same host is replaced by
            // the connected server.
            if (!Found.Contains(s))
                Found = Found.Where(f => f.Host != s.Host).Concat(new[] { s }).ToList();
            Status = L10n.T("Verbunden mit %@", s.Label);
            // State is cleared so values from the previous server are not shown before the first
            // poll of this one.
            Current = null; Playback = string.Empty; EventTitle = string.Empty;
            Cancel(ref pollCts);
            var mine = pollCts = new CancellationTokenSource();
            Run(() => PollLoop(s, mine.Token));
            Prefs.Set("timerSource", "ontime");
            if (OnConnected != null) OnConnected();
        }
        public void Disconnect() {
            Suspend();
            // Unlike Suspend, this also clears the messages and turns off Enabled, so Start will
            // not reconnect.
            TimerMessage = string.Empty; SecondaryMessage = string.Empty;
            Enabled = false;
            Status = L10n.T("Nicht verbunden");
        }

        // ---- Status ----
        public double? Current;                 // laufender Wert (vorzeichenbehaftet)
        public string Playback = string.Empty;
        public double? DurationMs;
        public string EventTitle = string.Empty, TimerMessage = string.Empty, SecondaryMessage = string.Empty;
        public double? WarningMs, DangerMs;
        private DateTime pollTime = DateTime.UtcNow;

        public bool IsRunning { get { return Playback == "play" || Playback == "start" || Playback == "roll"; } }
        public bool IsPaused { get { return Playback == "pause"; } }
        public double? RemainingMs {
            get {
                // Returns null when there is nothing to count down: not connected, no value,
                // stopped, or armed with zero left. A running, paused or armed timer with a value
                // does yield a number.
                if (!Connected || Current == null || Playback == "stop" || (Playback == "armed" && Current == 0)) return null;
                var rem = Current.Value;
                // Only a running timer is extrapolated between polls. For example, Current 60000
                // polled 300 ms ago gives 59700. A paused value is shown as polled.
                if (IsRunning) rem -= (DateTime.UtcNow - pollTime).TotalMilliseconds;
                return rem;
            }
        }

        // ---- Polling ----
        private CancellationTokenSource pollCts;
        private async Task PollLoop(OntimeServer s, CancellationToken ct) {
            int failCount = 0;
            var url = "http://" + s.Host + ":" + s.Port + (s.V1 ? "/ontime/poll" : "/api/poll");
            while (!ct.IsCancellationRequested) {
                var r = await Http.Get(Http.Poll, url);
                // Checked again after the await so that a loop replaced by a newer Connect or
                // Suspend never writes this server's data into the shared state.
                if (ct.IsCancellationRequested) break;
                var d = r.Item1 == null ? null : Json.Parse(r.Item1);
                if (d != null) {
                    failCount = 0;
                    // The newer API nests everything under "payload", while the V1 response is
                    // flat.
                    if (!s.V1) Apply(Json.Obj(d, "payload"));
                    else ApplyV1(d);
                    // This is stamped only on a successful poll. While polls fail, a running timer
                    // keeps counting down from the last good value.
                    pollTime = DateTime.UtcNow;
                    if (!Connected) { Connected = true; Status = L10n.T("Verbunden mit %@", s.Label); }
                }
                else {
                    failCount++;
                    // Three failures in a row, at about 500 ms apart plus request time, mark the
                    // link as interrupted. Polling continues so it can recover by itself.
                    if (failCount >= 3 && Connected) { Connected = false; Status = L10n.T("Verbindung zu %@ unterbrochen …", s.Host); }
                    // 10 Fehler in Folge (≈5 s): Gegenstelle weg → Verbindung still lösen und
                    // erneut suchen (zeitnahe Wiedererkennung statt festhängenden Fehlern).
                    if (failCount >= 10) { Server = null; Reconnect(); break; }
                }
                // Polls run about twice a second. The delay is not tied to the token, so
                // cancellation is noticed after it ends.
                await Task.Delay(500);
            }
        }
        private void Apply(Dictionary<string, object> p) {
            var timer = Json.Obj(p, "timer");
            var ev = Json.Obj(p, "eventNow");
            Current = Json.Num(timer, "current");
            Playback = Json.Str(timer, "playback") ?? string.Empty;
            DurationMs = Json.Num(timer, "duration");
            EventTitle = Json.Str(ev, "title") ?? string.Empty;
            WarningMs = Json.Num(ev, "timeWarning");
            DangerMs = Json.Num(ev, "timeDanger");
            var msg = Json.Obj(p, "message");
            var t = Json.Obj(msg, "timer");
            TimerMessage = Json.Bool(t, "visible") ? (Json.Str(t, "text") ?? string.Empty) : string.Empty;
            // Blink-Flag der echten Timer-Meldung (Ontime blinkt sie bei aktivem blink-Flag).
            TimerMessageBlinks = Json.Bool(t, "blink");
            // Die 'secondary'-Message zeigt Ontime nur, wenn 'secondarySource' auf 'secondary' steht.
            var sec = Json.Str(msg, "secondary");
            // When the payload has no "secondary" field, the visible "external" message is used
            // instead.
            if (sec != null)
                SecondaryMessage = Json.Str(t, "secondarySource") == "secondary" ? sec : string.Empty;
            else { var ex = Json.Obj(msg, "external"); SecondaryMessage = Json.Bool(ex, "visible") ? (Json.Str(ex, "text") ?? string.Empty) : string.Empty; }
        }

        /// <summary>Ontime v1 (aktuelles Release): kein timer-Objekt; "running" ist Sekunden.</summary>
        private void ApplyV1(Dictionary<string, object> d) {
            var running = Json.Num(d, "running");
            // V1 reports seconds, so 90 becomes 90000 ms to match the other format.
            Current = running == null ? (double?)null : running.Value * 1000d;
            Playback = Json.Str(d, "playback") ?? string.Empty;
            EventTitle = Json.Str(d, "title") ?? string.Empty;
            DurationMs = null;
            // V1 carries no messages or duration, so stale values from a previous server are
            // cleared.
            TimerMessage = string.Empty; SecondaryMessage = string.Empty;
        }
        /// <summary>
        /// Nulling after cancel makes repeated calls harmless and lets owners detect replacement.
        /// </summary>
        private static void Cancel(ref CancellationTokenSource c) { if (c != null) { c.Cancel(); c = null; } }
        public void Suspend() {
            Cancel(ref pollCts);
            Cancel(ref scanCts);
            Scanning = false;
            Server = null;
            Connected = false;
            Current = null;
        }
        /// <summary>
        /// Exceptions from the task are discarded, so a failed probe or loop ends silently without
        /// changing Status.
        /// </summary>
        internal static async void Run(Func<Task> f) { try { await f(); } catch { } }
        private void SetScanProgress(double p) { ScanProgress = p; }
        private bool IsLastHost(OntimeServer s) { return s.Host == LastHost; }
    }
}

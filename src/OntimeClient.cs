/*
 * Keeps one connection to a timer server: Start, Search or a typed host leads to
 * Connect(OntimeServer), which saves the host, marks the client enabled and starts PollLoop under
 * its own cancellation source. Reconnecting and scanning share scanCts and polling uses pollCts;
 * each new attempt cancels the previous source first, so only one loop of each kind runs. Every
 * successful poll overwrites the public live fields and stamps pollTime, which RemainingMs uses to
 * count down between polls. After ten failed polls the loop clears Server and hands over to
 * Reconnect, which retries the saved host every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Timeroverlay {
    internal partial class OntimeClient {
        public OntimeServer Server { get; private set; }
        public bool Connected { get; private set; }
        public bool Enabled {
            get { return Prefs.GetBool("ontimeEnabled", false); }
            set { Prefs.Set("ontimeEnabled", value); }
        }
        /// <summary>
        /// An empty stored host is reported as null, so callers test one case; Reconnect stops
        /// there and shows the search hint.
        /// </summary>
        public string LastHost { get { string h = Prefs.Get("ontimeHost", string.Empty); return h.Length > 0 ? h : null; } }
        /// <summary>
        /// A stored port of zero or less falls back to 4001.
        /// </summary>
        public int Port { get { int p = Prefs.GetInt("ontimePort", 4001); return p > 0 ? p : 4001; } set { Prefs.Set("ontimePort", value); } }
        public static string SearchHint { get { return L10n.T("Nicht verbunden – Timer suchen in den Einstellungen oder im Menü"); } }
        public string Status = SearchHint;
        public string ScanInfo = string.Empty;
        public bool Scanning;
        public double ScanProgress;
        public List<OntimeServer> Found = new List<OntimeServer>();
        public List<StagetimerDesktop> StagetimersFound = new List<StagetimerDesktop>();
        public Action<List<OntimeServer>, List<StagetimerDesktop>> OnChoice;
        public Action OnConnected;

        /// <summary>
        /// pollCts owns the running poll loop; scanCts is shared by Reconnect and Search, so
        /// starting one cancels the other.
        /// </summary>
        CancellationTokenSource pollCts, scanCts;

        // Live-Zustand (alle Zeitwerte in Millisekunden)
        public string Playback = string.Empty;            // play, start, pause, roll, armed, stop
        public double? Current, DurationMs;
        public string EventTitle = string.Empty;
        public double? WarningMs, DangerMs;
        public string TimerMessage = string.Empty, SecondaryMessage = string.Empty;
        public bool TimerMessageBlinks;

        /// <summary>
        /// Only reconnects if an earlier Connect left the client enabled; otherwise it stays idle.
        /// </summary>
        public void Start() { if (Enabled) Reconnect(); }

        void Reconnect() {                               // gespeicherten Host erneut verbinden
            Cancel(ref scanCts);
            Scanning = false;
            string host = LastHost;
            if (host == null) { Status = L10n.T("Nicht verbunden – Timer suchen in den Einstellungen oder im Menü"); return; }
            // The source is kept in a local so the loop keeps watching its own token after scanCts
            // is replaced or nulled by Cancel.
            CancellationTokenSource cts = scanCts = new CancellationTokenSource();
            int port = Port;
            Run(async () => {
                while (!cts.IsCancellationRequested) {
                    Status = L10n.T("Verbinde mit %@ …", host);
                    OntimeServer s = await Discovery.Probe(host, port, Http.Poll);
                    // Search, Connect or Suspend may have cancelled during the probe; without this
                    // check a late result could still connect.
                    if (cts.IsCancellationRequested) break;
                    if (s != null) { Connect(s); break; }
                    // Not at its address: the network is scanned once, in case it moved.
                    await ScanOnce(true, false, cts.Token);
                    if (cts.IsCancellationRequested) break;
                    Status = L10n.T("%@ nicht erreichbar – neuer Versuch alle 30 s. Suchen in den Einstellungen oder im Menü", host);
                    // The wait takes the token, so cancelling ends it at once instead of after up
                    // to 30 s.
                    try { await Task.Delay(30000, cts.Token); } catch (TaskCanceledException) { break; }
                }
            });
        }

        public void Search(bool autoConnect = false, bool offerChoice = false) {
            Cancel(ref scanCts);
            CancellationTokenSource cts = scanCts = new CancellationTokenSource();
            // The token comes from the local source, so a later Search or Connect cancels this
            // scan.
            Run(() => ScanOnce(autoConnect, offerChoice, cts.Token));
        }

        public void Connect(string host) {
            host = (host ?? string.Empty).Trim();
            // Blank or null input does nothing and leaves Status unchanged.
            if (host.Length == 0) return;
            Status = L10n.T("Verbinde mit %@ …", host);
            // The probe takes its own scanCts, so a later Search, Connect, Suspend or Disconnect
            // cancels it and a late result connects nothing.
            Cancel(ref scanCts); Scanning = false;
            CancellationTokenSource cts = scanCts = new CancellationTokenSource();
            Run(async () => {
                OntimeServer s = await Discovery.Probe(host, Port, Http.Poll);
                if (cts.IsCancellationRequested) return;
                if (s != null) Connect(s); else Status = L10n.T("Kein Ontime unter %@:%d", host, Port);
            });
        }

        // Verbindet mit einem Timer aus dem Scan.
        public void Connect(OntimeServer s) {
            Cancel(ref scanCts); Scanning = false;
            Server = s;
            Enabled = true;
            Prefs.Set("ontimeHost", s.Host);
            // If s is not already listed, entries with the same host are dropped and s is
            // appended, so that host appears once.
            if (!Found.Contains(s)) Found = Found.Where(f => f.Host != s.Host).Concat(new[] { s }).ToList();
            Status = L10n.T("Verbunden mit %@", s.Label);
            // Clearing Current makes RemainingMs return null until this server's first poll fills
            // it.
            Current = null;
            Playback = EventTitle = string.Empty;
            // The old poll loop is cancelled before the new one starts, so two loops never write
            // the same fields.
            Cancel(ref pollCts);
            CancellationTokenSource cts = pollCts = new CancellationTokenSource();
            Run(() => PollLoop(s, cts.Token));
            Prefs.Set("timerSource", "ontime");          // Quelle folgt der letzten Verbindung
            // Runs after the loop is started, so handlers see Server and Enabled set but no poll
            // data yet.
            if (OnConnected != null) OnConnected();
        }

        // Stoppt Polling und Suche, behält Host und Enabled.
        public void Suspend() {
            // Enabled and the saved host are kept, so Start can reconnect later.
            Cancel(ref pollCts); Cancel(ref scanCts); Scanning = false;
            Server = null; Connected = false;
            Current = null;
        }

        public void Disconnect() {
            Suspend();
            TimerMessage = SecondaryMessage = string.Empty;
            // With Enabled cleared, Start does nothing until a new Connect.
            Enabled = false;
            Status = SearchHint;
        }

        // Pollt alle 500 ms; nach 3 Fehlschlägen getrennt, nach 10 neu verbinden.
        async Task PollLoop(OntimeServer s, CancellationToken ct) {
            int failures = 0;
            // V1 servers use another path and reply shape; the same flag chooses ApplyV1 below.
            string url = "http://" + s.Host + ":" + s.Port + (s.V1 ? "/ontime/poll" : "/api/poll");
            while (!ct.IsCancellationRequested) {
                Tuple<string, bool> r = await Http.Get(Http.Poll, url);
                if (ct.IsCancellationRequested) break;
                // A failed request (Item1 null) and an unparsable reply both count as one failure.
                Dictionary<string, object> d = r.Item1 == null ? null : Json.Parse(r.Item1);
                if (d != null) {
                    failures = 0;
                    if (s.V1) ApplyV1(d); else Apply(Json.Obj(d, "payload"));
                    // Stamped after applying, so RemainingMs extrapolates from when fresh data
                    // arrived.
                    pollTime = DateTime.UtcNow;
                    if (!Connected) {
                        Connected = true;
                        Status = L10n.T("Verbunden mit %@", s.Label);
                    }
                } else {
                    failures++;
                    // With the 500 ms pause, three failures take at least 1.5 s before the status
                    // changes.
                    if (failures >= 3 && Connected) {
                        Connected = false;
                        Status = L10n.T("Verbindung zu %@ unterbrochen …", s.Host);
                    }
                    // At ten failures this loop ends and Reconnect takes over with the saved host.
                    if (failures >= 10) {
                        Server = null;
                        Reconnect();
                        break;
                    }
                }
                await Task.Delay(500);
            }
        }

        void Apply(Dictionary<string, object> p) {
            Dictionary<string, object> t = Json.Obj(p, "timer");
            Dictionary<string, object> ev = Json.Obj(p, "eventNow");
            Current = Json.Num(t, "current");
            Playback = Json.Str(t, "playback") ?? string.Empty;
            DurationMs = Json.Num(t, "duration");
            EventTitle = Json.Str(ev, "title") ?? string.Empty;
            WarningMs = Json.Num(ev, "timeWarning");
            DangerMs = Json.Num(ev, "timeDanger");
            Dictionary<string, object> msg = Json.Obj(p, "message");
            Dictionary<string, object> mt = Json.Obj(msg, "timer");
            // The timer message is shown only while its visible flag is set; otherwise it is
            // cleared.
            TimerMessage = Json.Bool(mt, "visible") ? (Json.Str(mt, "text") ?? string.Empty) : string.Empty;
            TimerMessageBlinks = Json.Bool(mt, "blink");
            // If secondary is present it shows only when the timer message's secondarySource is
            // "secondary"; otherwise the external message is used when visible.
            string sec = Json.Str(msg, "secondary");
            // ohne `secondary` gilt das Feld `external`
            SecondaryMessage = sec != null
                ? (Json.Str(mt, "secondarySource") == "secondary" ? sec : string.Empty)
                : (Json.Bool(Json.Obj(msg, "external"), "visible") ? (Json.Str(Json.Obj(msg, "external"), "text") ?? string.Empty) : string.Empty);
        }

        // Ontime-1.x-Poll: running ist in Sekunden.
        void ApplyV1(Dictionary<string, object> d) {
            double? sec = Json.Num(d, "running");
            // Example: running 90 gives Current 90000 ms.
            Current = sec.HasValue ? sec.Value * 1000 : (double?)null;
            Playback = Json.Str(d, "playback") ?? string.Empty;
            EventTitle = Json.Str(d, "title") ?? string.Empty;
            // The V1 reply is read for no duration or messages, so these are cleared.
            DurationMs = null;
            TimerMessage = SecondaryMessage = string.Empty;
        }

        /// <summary>
        /// "roll" counts as running, so RemainingMs keeps counting down.
        /// </summary>
        public bool IsRunning { get { return Playback == "play" || Playback == "start" || Playback == "roll"; } }
        public bool IsPaused { get { return Playback == "pause"; } }
        // Im Lauf die seit dem letzten Poll verstrichene Zeit abziehen.
        public double? RemainingMs {
            get {
                // Null when disconnected, without a value, stopped, or armed at zero.
                if (!Connected || !Current.HasValue || Playback == "stop" || (Playback == "armed" && Current.Value == 0)) return null;
                double c = Current.Value;
                // Example: Current 60000 at the poll, read 300 ms later while running, gives
                // 59700; the result can go below zero.
                if (IsRunning) c -= (DateTime.UtcNow - pollTime).TotalMilliseconds;
                return c;
            }
        }
        /// <summary>
        /// Starts at construction time, so a read before the first poll subtracts little.
        /// </summary>
        DateTime pollTime = DateTime.UtcNow;

        /// <summary>
        /// Nulling the field after cancelling makes a second Cancel a no-op and forces a fresh
        /// source next time.
        /// </summary>
        static void Cancel(ref CancellationTokenSource c) { if (c != null) { c.Cancel(); c = null; } }

        /// <summary>
        /// Fire-and-forget wrapper: any exception is caught and dropped, so a failing task ends
        /// without changing Status.
        /// </summary>
        internal static async void Run(Func<Task> f) {
            try { await f(); } catch (Exception) { }
        }

    }
}

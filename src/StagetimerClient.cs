using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Timeroverlay {
    /// <summary>
    /// Reads the current Stagetimer.io timer (live start/stop state).
    ///
    /// Auth (API key) lives in the X-API-Key header. The room is sent as the
    /// room_id query parameter on every request.
    /// </summary>
    class StagetimerClient {
        public const string CloudBase = "https://api.stagetimer.io/v1";
        /// <summary>Port the network scan probes for a stagetimer desktop app.</summary>
        public const int DesktopPort = 6600;

        public Action OnConnected;

        public bool   Connected  { get; private set; }
        public bool   Connecting { get; private set; }
        public bool   Running    { get; private set; }
        public bool   Enabled   {
            get { return Prefs.GetBool("stagetimerEnabled", false); }
            set { Prefs.Set("stagetimerEnabled", value); }
        }
        public string RoomID    {
            get { return Prefs.Get("stagetimerRoom", string.Empty); }
            set { Prefs.Set("stagetimerRoom", (value ?? string.Empty).Trim()); }
        }
        public string ApiKey    {
            get { return Prefs.Get("stagetimerKey", string.Empty); }
            set { Prefs.Set("stagetimerKey", (value ?? string.Empty).Trim()); }
        }
        public string Server    {
            get { return Prefs.Get("stagetimerServer", string.Empty); }
            set { Prefs.Set("stagetimerServer", (value ?? string.Empty).Trim()); }
        }

        public void Start() {
            if (Enabled && RoomID.Length > 0 && ApiKey.Length > 0) Connect();
        }

        /// <summary>
        /// What to try as the API base. Empty → cloud. A server given with a
        /// scheme is tried as written, then with /api/v1 and /v1 appended; a
        /// bare host name is tried over http with /api/v1, /v1 and as is.
        /// </summary>
        IEnumerable<string> Candidates() {
            string server = Server;
            if (server.Length == 0) {
                yield return CloudBase;
                yield break;
            }
            if (server.StartsWith("http://") || server.StartsWith("https://")) {
                string root = server.TrimEnd('/');
                yield return root;
                yield return root + "/api/v1";
                yield return root + "/v1";
            } else {
                yield return "http://" + server + "/api/v1";
                yield return "http://" + server + "/v1";
                yield return "http://" + server;
            }
        }

        /// <summary>Perform one GET beneath the base path; returns (state, message).</summary>
        async Task<Tuple<Dictionary<string, object>, string>> Get(string endpoint, string b, string extra = "") {
            // room_id is always the first query parameter, so any extra must begin with "&" to
            // append further parameters correctly.
            string url = b + "/" + endpoint + "/?room_id=" + Uri.EscapeDataString(RoomID)
                       + (extra ?? string.Empty);
            using (HttpRequestMessage rq = new HttpRequestMessage(HttpMethod.Get, url)) {
                rq.Headers.Add("X-API-Key", ApiKey);
                HttpResponseMessage rs = await Http.SendAsync(rq).ConfigureAwait(false);
                string body = await rs.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A 404 is treated as a wrong base path or room rather than an error, and its
                // message names the base that was tried.
                if ((int)rs.StatusCode == 404)
                    return Tuple.Create((Dictionary<string, object>)null,
                        L10n.T("nichts gefunden (%@) — Raum-ID vergessen, Slug zu API-Key, oder ein HTTPS-Server", b));
                if ((int)rs.StatusCode == 401 || (int)rs.StatusCode == 403)
                    return Tuple.Create((Dictionary<string, object>)null,
                        L10n.T("abgelehnt — bitte API-Key prüfen"));

                // A JSON object is taken as state only with a success status; under any other
                // status it is an error, and the status code ends up in the message text.
                Dictionary<string, object> o = Json.Obj(body);
                if (o != null) return Tuple.Create(rs.IsSuccessStatusCode ? o : null, L10n.T("HTTP %@", rs.StatusCode));
                return Tuple.Create((Dictionary<string, object>)null,
                    string.IsNullOrEmpty(body) ? L10n.T("keine Antwort") : L10n.T("eine verschlüsselte Antwort"));
            }
        }

        int lastHttpCode;

        CancellationTokenSource cts;

        public void Connect() {
            if (RoomID.Length == 0 || ApiKey.Length == 0) {
                Status = L10n.T("Bitte Raum-ID und API-Key eingeben");
                return;
            }
            // Cancelling the previous source stops an older poll loop at its next check, so only
            // one loop keeps writing state.
            if (cts != null) cts.Cancel();
            // The loop captures this local token, not the field, so a later Connect or Suspend
            // that replaces or clears cts cannot switch the running loop onto another token.
            CancellationTokenSource c = cts = new CancellationTokenSource();
            Connecting = true;
            Connected  = false;
            apiBase    = string.Empty;
            Status     = L10n.T("Verbinde mit Stagetimer …");
            OntimeClient.Run(() => PollLoop(c.Token));
            // As with Ontime, the source follows the last connection.
            Enabled = true;
            Prefs.Set("timerSource", "stagetimer");
            if (OnConnected != null) OnConnected();
        }

        public string Status = L10n.T("Nicht verbunden");

        /// <summary>Name of the Stagetimer timer currently running.</summary>
        public string TimerName = string.Empty;

        /// <summary>
        /// The message currently showing on Stagetimer's screen, or empty.
        /// Fetched on the same poll loop as the timer state, every other tick.
        /// </summary>
        public string Message = string.Empty;

        string apiBase = string.Empty;

        public void Suspend() {
            if (cts != null) { cts.Cancel(); cts = null; }
            Connecting = Connected = false;
        }

        public void Disconnect() {
            Suspend();
            Enabled = false;
            Message = string.Empty;
            TimerName = string.Empty;
            // Clearing namedTimerID forces the timer name to be fetched again after the next
            // connect.
            finish = null; namedTimerID = null;
            Status = L10n.T("Nicht verbunden");
        }

        async Task PollLoop(CancellationToken ct) {
            int misses = 0;
            int tick   = 0;
            while (!ct.IsCancellationRequested) {
                // The first candidate base whose get_status answers with JSON is kept until the
                // next Connect; while none does, the first one's answer counts as a miss.
                if (apiBase.Length == 0) {
                    Tuple<Dictionary<string, object>, string> first = null;
                    foreach (string b in Candidates()) {
                        Tuple<Dictionary<string, object>, string> p = await Get("get_status", b).ConfigureAwait(false);
                        if (p.Item1 != null) { apiBase = b; break; }
                        if (first == null) first = p;
                    }
                    if (ct.IsCancellationRequested) break;
                    if (apiBase.Length == 0) {
                        if (++misses >= 3) { Connected = false; Status = L10n.T("Stagetimer: %@", first.Item2); }
                        await Task.Delay(1500).ConfigureAwait(false);
                        continue;
                    }
                }
                // The message has to be looked up in "messages"; get_status
                // carries the timer while it runs but not the text around it.
                if (tick % 2 == 0) {
                    Tuple<Dictionary<string, object>, string> mr =
                        await Get("get_all_messages", apiBase).ConfigureAwait(false);
                    // The cancellation check follows every await, because a response that arrives
                    // after cancellation must not overwrite state.
                    if (ct.IsCancellationRequested) break;
                    object[] messages = Json.Arr(mr.Item1, "messages");
                    if (messages != null) {
                        Dictionary<string, object> live = messages
                            .OfType<Dictionary<string, object>>()
                            .FirstOrDefault(x => Json.Bool(x, "showing"));
                        // When no message has showing set, live is null and Message becomes empty.
                        Message = Json.Str(live, "text") ?? string.Empty;
                    }
                }

                Tuple<Dictionary<string, object>, string> r =
                    await Get("get_status", apiBase).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                if (r.Item1 != null) {
                    misses = 0;
                    Apply(r.Item1);

                    // The named timer rarely changes — ask for it once, not every tick.
                    string tid = Json.Str(r.Item1, "timer_id");
                    // namedTimerID is only set after a successful lookup, so a failed get_timer is
                    // retried on the next tick.
                    if (tid != null && tid != namedTimerID) {
                        Tuple<Dictionary<string, object>, string> t =
                            await Get("get_timer", apiBase,
                                      "&timer_id=" + Uri.EscapeDataString(tid)).ConfigureAwait(false);
                        if (t.Item1 != null) {
                            TimerName = Json.Str(t.Item1, "name") ?? string.Empty;
                            namedTimerID = tid;
                        }
                    }
                } else if (++misses >= 3) {
                    Connected = false;
                    Status = L10n.T("Stagetimer: %@", r.Item2);
                }
                tick++;
                await Task.Delay(1500).ConfigureAwait(false);
            }
        }

        // ── Timer state (absolute timestamps on the server's clock) ────────

        double? finish;
        double? pause;
        double? startTime;

        /// <summary>Server time minus local time, so a skewed clock can't skew the result.</summary>
        double clockOffset;

        /// <summary>ID of the timer whose name has been fetched, so it's fetched once rather than on every poll.</summary>
        string namedTimerID;

        void Apply(Dictionary<string, object> st) {
            Running = Json.Bool(st, "running");
            finish  = Json.Num(st, "finish");
            pause   = Json.Num(st, "pause");
            startTime = Json.Num(st, "start");

            double? server = Json.Num(st, "server_time");
            // Example: server_time 1,000,500 against local 1,000,000 gives an offset of 500, which
            // RemainingMs adds to local time.
            if (server.HasValue) clockOffset = server.Value - Now();

            // Status changes only on the transition into connected, not on every successful poll.
            if (!Connected) {
                Connected = true;
                Connecting = false;
                Status    = L10n.T("Verbunden mit %@", Server.Length == 0 ? "stagetimer.io" : Server);
            }
        }

        /// <summary>
        /// Milliseconds remaining. Running: the finish timestamp minus the
        /// server's current time. Paused: finish minus the pause timestamp.
        /// Otherwise finish minus start. null when not connected or no finish
        /// time is known.
        /// </summary>
        public double? RemainingMs {
            get {
                if (!Connected || finish == null) return null;
                // Running can be negative once past finish, which means overtime.
                if (Running) return finish.Value - (Now() + clockOffset);
                // A pause value of zero or less counts as not paused.
                if (pause != null && pause.Value > 0) return finish.Value - pause.Value;
                if (startTime != null && startTime.Value > 0) return finish.Value - startTime.Value;
                return null;
            }
        }

        public bool IsPaused {
            // This matches the paused branch of RemainingMs, so the two always agree.
            get { return !Running && pause != null && pause.Value > 0; }
        }

        /// <summary>Configured duration — used to turn the countdown into a percentage.</summary>
        public double? DurationMs {
            get {
                // Example: start 1,000,000 and finish 1,300,000 give 300,000 ms, which is five
                // minutes; a finish at or before start yields null.
                if (finish != null && startTime != null && startTime.Value > 0 && finish.Value > startTime.Value)
                    return finish.Value - startTime.Value;
                return null;
            }
        }

        static double Now() {
            // This is Unix epoch milliseconds, the same scale as the server timestamps.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}

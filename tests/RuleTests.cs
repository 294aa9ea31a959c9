// The rules and error paths that the timer sources rest on.
using System.Net;
using Xunit;

namespace Timeroverlay.Tests
{
    public class RuleTests
    {
        [Fact]
        public void OntimeFallsBackToV1ShowsSecondaryBySourceAndReportsALostServer()
        {
            Gui.Run(() =>
            {
                // A lone OntimeClient with no Controller, aimed at a fixed port.
                var o = new OntimeClient { Port = 14002 };
                using (new Stub("ontime_server.py", 14002, "--v1 --minutes 10"))
                {
                    o.Connect("127.0.0.1");
                    // The stub runs with --v1, so the client must drop to the 1.x API. It reads a
                    // remaining time of 590000..600000 ms but gets no duration.
                    Assert.True(Gui.Until(() => o.Connected && o.Current.HasValue));
                    Assert.True(o.Server.V1);
                    Assert.InRange(o.Current.Value, 590000, 600000);
                    Assert.Null(o.DurationMs);
                    // Polling stops before this stub goes away, so the next phase starts without a
                    // lost-server state.
                    o.Suspend();
                }
                // The second phase uses another port, so the two stubs never share a server.
                o.Port = 14003;
                using (new Stub("ontime_server.py", 14003))
                using (var w = new WebClient())
                {
                    o.Connect("127.0.0.1");
                    // The secondary text is set while secondarySource is unset, and it stays
                    // empty. It shows up only once the source names "secondary".
                    w.DownloadString("http://127.0.0.1:14003/api/message?secondary=Note");
                    Assert.True(Gui.Until(() => o.Connected && !o.Server.V1 && o.DurationMs == 600000));
                    Assert.Equal(string.Empty, o.SecondaryMessage);
                    w.DownloadString("http://127.0.0.1:14003/api/message?timer.secondarySource=secondary");
                    Assert.True(Gui.Until(() => o.SecondaryMessage == "Note"));
                }
                // After the second stub ends, the client must report the lost host in Status and
                // clear RemainingMs.
                Assert.True(Gui.Until(() => !o.Connected));
                Assert.Equal(L10n.T("Verbindung zu %@ unterbrochen …", "127.0.0.1"), o.Status);
                Assert.Null(o.RemainingMs);
                o.Suspend();
            });
        }

        [Fact]
        public void StagetimerReportsAWrongKey()
        {
            Gui.Run(() =>
            {
                // The server is given as host and port without a scheme. The key differs from the
                // stub's K1.
                var s = new StagetimerClient { RoomID = "R1", ApiKey = "wrong", Server = "127.0.0.1:16602" };
                using (new Stub("stagetimer_server.py", 16602, "--room R1 --key K1"))
                {
                    s.Connect();
                    // Waits up to 10 s for the rejected-key status, and shows the actual status on
                    // failure.
                    Assert.True(Gui.Until(() => s.Status == L10n.T("Stagetimer: %@", L10n.T("abgelehnt — bitte API-Key prüfen")), 10000), s.Status);
                    Assert.False(s.Connected);
                    s.Disconnect();
                }
            });
        }
    }
}

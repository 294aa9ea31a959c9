// One test a job, through the program's own classes as Controller joins them.
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Fenvavia.Licensing;
using Xunit;

namespace Timeroverlay.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Changes a stub's state with a GET, adding the X-API-Key header when a key is given.
        /// DownloadString throws on an error status, so a refused request fails the test.
        /// </summary>
        static void Get(string url, string key = null)
        {
            using (var w = new WebClient()) { if (key != null) w.Headers["X-API-Key"] = key; w.DownloadString(url); }
        }

        [Fact]
        public void StopwatchStartsPausesAndResets()
        {
            Gui.Run(() =>
            {
                // The internal source needs no server.
                Prefs.Set("timerSource", "internal");
                var c = new Controller();
                try
                {
                    Assert.Equal("00:00:00", c.Overlay.Display.Time);
                    c.ToggleTimer();
                    // Gives the stopwatch up to 3000 ms to reach its first second.
                    Assert.True(Gui.Until(() => c.Overlay.Display.Time == "00:00:01", 3000));
                    Assert.Equal(Tone.Running, c.Overlay.Display.Tone);
                    c.ToggleTimer();
                    Assert.Equal(Tone.Paused, c.Overlay.Display.Tone);
                    // Expected texts go through L10n.T, so the tests hold in any app language.
                    Assert.Equal(L10n.T("Vortragszeit (angehalten)"), c.Overlay.Display.Caption);
                    c.ResetTimer();
                    Assert.Equal("00:00:00", c.Overlay.Display.Time);
                    Assert.Equal(Tone.Idle, c.Overlay.Display.Tone);
                }
                finally { Gui.Quit(c); }
            });
        }

        [Fact]
        public void OntimeIsFoundConnectedAndPolled()
        {
            Gui.Run(() =>
            {
                Prefs.Set("ontimePort", 14001);
                using (new Stub("ontime_server.py", 14001, "--title Keynote --minutes 10"))
                {
                    var c = new Controller();
                    try
                    {
                        Assert.True(Gui.Until(() => c.Overlay.Display.Caption == "Keynote"));
                        Assert.Equal("127.0.0.1", c.Ontime.Server.Host);
                        // The stub runs a 10-minute timer. The pattern accepts 10:00 or 09:5x,
                        // because a few seconds may pass before the read.
                        Assert.Matches("^(09:5|10:00)", c.Overlay.Display.Time);
                        // Less than a tenth of the time has elapsed.
                        Assert.True(c.Overlay.Display.Progress < 0.1);
                        // %20 is an encoded space, so the message text is "Wrap up".
                        Get("http://127.0.0.1:14001/api/message?timer.text=Wrap%20up&timer.visible=true");
                        Assert.True(Gui.Until(() => c.Overlay.Display.Message == "Wrap up"));
                    }
                    finally { Gui.Quit(c); }
                }
            });
        }

        [Fact]
        public void StagetimerCloudRoomIsPolled()
        {
            Gui.Run(() =>
            {
                const string stubArgs = "--room R1 --key K1 --timer-name Panel --minutes 5";
                var c = new Controller();
                try
                {
                    // The server exists only inside this block. Leaving the block ends it, and the
                    // rest of the test uses that as an outage.
                    using (new Stub("stagetimer_server.py", 16601, stubArgs))
                    {
                        c.Stagetimer.RoomID = "R1";
                        c.Stagetimer.ApiKey = "K1";
                        c.Stagetimer.Server = "http://127.0.0.1:16601";
                        c.Stagetimer.Connect();
                        Assert.True(Gui.Until(() => c.Overlay.Display.Caption == "Panel"));
                        Assert.Matches("^(04:5|05:00)", c.Overlay.Display.Time);
                        // The stub was started with key K1, so the request carries the same key.
                        Get("http://127.0.0.1:16601/v1/show_message?room_id=R1&text=Applause", "K1");
                        Assert.True(Gui.Until(() => c.Overlay.Display.Message == "Applause"));
                    }
                    // Failed requests count as misses and the polling goes on, so the room is read
                    // again once it answers.
                    Assert.True(Gui.Until(() => !c.Stagetimer.Connected, 10000));
                    // A fresh stub on the same port and room, with the client left polling all
                    // along.
                    using (new Stub("stagetimer_server.py", 16601, stubArgs))
                        Assert.True(Gui.Until(() => c.Stagetimer.Connected, 10000), c.Stagetimer.Status);
                }
                finally { Gui.Quit(c); }
            });
        }

        [Fact]
        public void StagetimerDesktopIsFoundChosenAndPolled()
        {
            Gui.Run(() =>
            {
                // Room and key are stored before the Controller starts, so the desktop app can be
                // read with the values the stub expects.
                Prefs.Set("stagetimerRoom", "R1");
                Prefs.Set("stagetimerKey", "K1");
                using (new Stub("stagetimer_server.py", StagetimerClient.DesktopPort, "--room R1 --key K1 --timer-name Desk"))
                {
                    // The chooser is answered with its preselected first entry, the desktop app.
                    var answer = new Timer { Interval = 100 };
                    answer.Tick += (s, e) =>
                    {
                        var chooser = Application.OpenForms.OfType<ChooserForm>().FirstOrDefault(f => f.Visible);
                        if (chooser != null) { answer.Stop(); ((Button)chooser.AcceptButton).PerformClick(); }
                    };
                    answer.Start();
                    var c = new Controller();
                    try
                    {
                        // On failure, the message shows the caption, the Ontime scan info and the
                        // Stagetimer status.
                        Assert.True(Gui.Until(() => c.Overlay.Display.Caption == "Desk", 15000), c.Overlay.Display.Caption + " / " + c.Ontime.ScanInfo + " / " + c.Stagetimer.Status);
                        // The chosen desktop app is stored as host and port without a scheme.
                        Assert.Equal("127.0.0.1:" + StagetimerClient.DesktopPort, c.Stagetimer.Server);
                    }
                    finally { answer.Dispose(); Gui.Quit(c); }
                }
            });
        }

        [Fact]
        public void SettingsAreAppliedAndStored()
        {
            Gui.Run(() =>
            {
                Prefs.Set("timerSource", "internal");
                var c = new Controller();
                try
                {
                    c.ShowSettings();
                    var form = Application.OpenForms.OfType<SettingsForm>().Single();
                    var all = Descendants(form).ToList();
                    // Setting the track bar must store and apply the opacity at once, without
                    // closing the form.
                    all.OfType<TrackBar>().Single().Value = 50;
                    Assert.Equal(50, Prefs.GetInt("opacity", 0));
                    Assert.Equal(0.5, c.Overlay.Opacity, 2);
                    var sharing = all.OfType<CheckBox>().Single(x => x.Text == L10n.T("Bei Bildschirmfreigabe und Aufnahmen verbergen"));
                    // showInSharing defaults to false, so the hide box starts checked. Unchecking
                    // it must store showInSharing as true, the inverse of the box.
                    Assert.True(sharing.Checked);
                    sharing.Checked = false;
                    Assert.True(Prefs.GetBool("showInSharing", false));
                }
                finally { Gui.Quit(c); }
            });
        }

        static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            // Depth-first walk over all nested controls, each parent before its children.
            foreach (Control x in c.Controls) { yield return x; foreach (var y in Descendants(x)) yield return y; }
        }

        [Fact]
        public void LanguageSettingSwitchesTextsAtNextStart()
        {
            Gui.Run(() =>
            {
                Prefs.Set("appLanguage", "fr");
                // Static fields live per AppDomain, so a new domain starts with fresh statics and
                // reads appLanguage anew, as a new start would. The domain uses the current setup.
                // The text comes back through SetData and GetData, because the lambda runs inside
                // the other domain.
                var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("text", L10n.T("Timer starten")));
                    Assert.Equal("Démarrer le minuteur", domain.GetData("text"));
                }
                finally { AppDomain.Unload(domain); }
            });
        }

        [Fact]
        public void TrialRunsOutIntoDemo()
        {
            Gui.Run(() =>
            {
                Prefs.Set("timerSource", "internal");
                // With trialSecondsTest at 2, the test expects DEMO within 6000 ms.
                Prefs.Set("trialSecondsTest", 2);
                var c = new Controller();
                try
                {
                    Assert.False(c.License.TrialEnded);
                    Assert.True(Gui.Until(() => c.Overlay.Display.Time == "DEMO", 6000));
                    Assert.True(c.License.TrialEnded);
                    Assert.Single(Application.OpenForms.OfType<RegistrationForm>());
                    // A fresh LicenseManager also reports the trial as ended, so the end is kept
                    // outside the running controller.
                    Assert.True(new LicenseManager().TrialEnded);
                }
                finally { Gui.Quit(c); }
            });
        }

        [Fact]
        public void TrialStoreKeepsOneValidCopyAndTreatsTamperingAsUsedUp()
        {
            Gui.Run(() =>
            {
                // One copy of the trial store is kept in this file under LocalApplicationData; the
                // test places a second copy in Prefs under trialUsage.
                string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenvavia-tmo", ".u");
                TrialStore.Save("W1", 120);
                Assert.Equal(120, TrialStore.Load("W1"));
                // Only the file copy is overwritten here. Load still returns 120, so one intact
                // copy is enough.
                System.IO.File.WriteAllText(file, "5:0000000000000000");
                Assert.Equal(120, TrialStore.Load("W1"));
                // Now the Prefs copy is overwritten as well, so no intact copy is left and Load
                // treats the trial as used up.
                Prefs.Set("trialUsage", "5:0000000000000000");
                Assert.Equal(double.PositiveInfinity, TrialStore.Load("W1"));
                TrialStore.Save("W1", 30);
                // A value saved for W1 does not load for W2; an id without a matching copy also
                // counts as used up.
                Assert.Equal(double.PositiveInfinity, TrialStore.Load("W2"));
            });
        }

        [Fact]
        public void LicenceCodesThatDoNotVerifyAreRefused()
        {
            Gui.Run(() =>
            {
                var l = new LicenseManager();
                // A made-up code in the personal format.
                string fake = FenvaviaLicense.PersonalPrefix + Convert.ToBase64String(new byte[64]).TrimEnd('=');
                // The checks run in this order: name first, then e-mail, then whether the code
                // matches both. Each message names the first thing that fails.
                Assert.False(l.Activate(fake));
                Assert.Equal(L10n.T("Bitte zuerst den Namen eintragen."), l.Message);
                l.Name = "Ada Lovelace";
                Assert.False(l.Activate(fake));
                Assert.Equal(L10n.T("Bitte zuerst die E-Mail-Adresse eintragen."), l.Message);
                l.Email = "ada@example.org";
                Assert.False(l.Activate(fake));
                Assert.Equal(L10n.T("Der Freischaltcode passt nicht zu Name und E-Mail-Adresse."), l.Message);
                string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("timeroverlay|Firma|2099-12-31"));
                // A made-up code in the master format is refused with the app-mismatch message.
                Assert.False(l.Activate(FenvaviaLicense.MasterPrefix + payload + "." + Convert.ToBase64String(new byte[64])));
                Assert.Equal(L10n.T("Der Mastercode ist für diese App nicht gültig."), l.Message);
                Assert.False(l.IsLicensed);
                // A refused code leaves nothing stored.
                Assert.Equal(string.Empty, Prefs.Get("licenseCode", string.Empty));
            });
        }

        [Fact]
        public void TimesAreFormatted()
        {
            // 400 ms already shows as one second, while −400 ms shows as −00:00 with its sign
            // kept.
            Assert.Equal("00:01", TimeFormat.Format(400));
            Assert.Equal("-00:00", TimeFormat.Format(-400));
            Assert.Equal("02:05", TimeFormat.Format(125000));
            // 3725000 ms is 1 h 2 min 5 s. Hours get no padding; minutes and seconds get two
            // digits.
            Assert.Equal("1:02:05", TimeFormat.Format(3725000));
            // L10n.T also fills printf-style placeholders from its extra arguments.
            Assert.Equal("2:05", L10n.T("%d:%02d", 2, 5));
        }
    }
}

/*
 * Lets the user pick an OntimeServer from the OntimeClient's search results, or type a host and
 * port, and connects the client to it. Buttons and the port field call the client directly. A 400
 * ms timer copies status, scan state and the found list back into the window. The list box mirrors
 * a private snapshot, so a selected row always maps to the server it shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Timeroverlay
{
    /// <summary>Find a running Ontime on the network and use it.</summary>
    class OntimeForm : Form
    {
        readonly OntimeClient model;
        readonly ListBox list = new ListBox { Width = UI.Wide, Height = 140 };
        readonly Button search;
        readonly Label status = UI.Text("");
        readonly Label info = UI.Text("", small: true);
        readonly TextBox host = new TextBox { Width = 260 };
        readonly NumericUpDown port = new NumericUpDown
        {
            Minimum = 1, Maximum = 65535, Width = 80,
        };
        readonly Timer refresh = new Timer { Interval = 400 };
        /// <summary>
        /// Snapshot of model.Found as last put into the list; list row i is shown[i].
        /// </summary>
        List<OntimeServer> shown = new List<OntimeServer>();
        /// <summary>The connected server as last marked in the list.</summary>
        OntimeServer marked;

        public OntimeForm(OntimeClient model)
        {
            this.model = model;
            search = UI.Button("Netzwerk durchsuchen", () => model.Search());
            // Set before the handler is attached, so loading writes nothing back. Later changes go
            // to model.Port at once, so a manual connect uses the current field value.
            port.Value = model.Port;
            port.ValueChanged += (s, e) => model.Port = (int)port.Value;
            host.Text = model.LastHost ?? "";
            list.DoubleClick += (s, e) => { ConnectSelected(); };

            FlowLayoutPanel content = UI.Column(
                UI.Title("Ontime-Timer"),
                UI.Text("Sucht ein laufendes Ontime im Netzwerk und zeigt dessen Timer und Nachrichten im Timer-Fenster. Ontime wird dabei nur gelesen, nicht gesteuert.", small: true),
                status,
                UI.Group("Gefundene Ontime-Server", UI.Column(
                    list, UI.Row(search, UI.Button("Verbinden", ConnectSelected)),
                    info)),
                UI.Group("Adresse von Hand eingeben", UI.Row(
                    host, UI.Text("Port"), port,
                    UI.Button("Verbinden", () => model.Connect(host.Text)))),
                UI.Row(UI.Button("Trennen und ausblenden", () => model.Disconnect()),
                       UI.Button("Fertig", Close)));
            UI.Setup(this, "Ontime", content);

            refresh.Tick += (s, e) => Refresh_();
            Refresh_();
        }

        void ConnectSelected()
        {
            // Ignores the call when nothing is selected or the row lies outside the snapshot.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count)
                model.Connect(shown[list.SelectedIndex]);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            refresh.Start();
            // The search starts by itself only when no server is connected and no scan is already
            // running, so reopening the form does not restart a scan.
            if (model.Server == null && !model.Scanning) model.Search(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            refresh.Stop();
            base.OnFormClosed(e);
        }

        void Refresh_()
        {
            status.Text = model.Status;
            info.Text = model.ScanInfo;
            search.Enabled = !model.Scanning;
            search.Text = model.Scanning
                ? L10n.T("Suche läuft …") : L10n.T("Netzwerk durchsuchen");

            // The list is rebuilt only when the found servers or the connected one differ from
            // the snapshot, compared by OntimeServer equality. This keeps the user's selection
            // from being cleared every 400 ms; the connected server gets a check mark.
            if (!model.Found.SequenceEqual(shown) || !Equals(model.Server, marked))
            {
                shown = model.Found.ToList();
                marked = model.Server;
                list.Items.Clear();
                foreach (OntimeServer s in shown)
                    list.Items.Add(s.Label + (s.Equals(model.Server) ? "  \u2713" : ""));
            }
        }
    }
}

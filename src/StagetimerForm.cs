/*
 * Edits the room ID, API key and server of a StagetimerClient and connects or disconnects it. The
 * text boxes start from the client's values but are copied back only when Verbinden is clicked, so
 * typing alone changes nothing. While the window is shown, a 400 ms timer mirrors the client's
 * Status into the status label.
 */
using System;
using System.Windows.Forms;

namespace Timeroverlay
{
    /// <summary>Connect to a stagetimer.io room.</summary>
    class StagetimerForm : Form
    {
        readonly StagetimerClient model;
        readonly Label status = UI.Text("");
        readonly Timer refresh = new Timer { Interval = 400 };

        public StagetimerForm(StagetimerClient model)
        {
            this.model = model;
            TextBox room = new TextBox { Width = 300, Text = model.RoomID };
            // The key is masked on screen.
            TextBox key = new TextBox { Width = 300, Text = model.ApiKey,
                                        UseSystemPasswordChar = true };
            TextBox server = new TextBox { Width = 300, Text = model.Server };

            // Two columns, with labels on the left and inputs on the right; the hint goes under
            // the server box in row 3.
            TableLayoutPanel form = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
            form.Controls.Add(UI.Text("Raum-ID"), 0, 0); form.Controls.Add(room, 1, 0);
            form.Controls.Add(UI.Text("API-Key"), 0, 1); form.Controls.Add(key, 1, 1);
            form.Controls.Add(UI.Text("Server"), 0, 2); form.Controls.Add(server, 1, 2);
            form.Controls.Add(UI.Text("leer = stagetimer.io (Cloud) · Desktop-App: IP:Port", true), 1, 3);

            FlowLayoutPanel content = UI.Column(
                UI.Title("Stagetimer"),
                UI.Text("Zeigt den Timer und die Nachricht eines Stagetimer-Raums im Timer-Fenster. Raum-ID und API-Key finden Sie in Stagetimer im Controller unter „API“.", small: true),
                status,
                form,
                UI.Row(UI.Button("Trennen und ausblenden", () => model.Disconnect()),
                       UI.Button("Verbinden", () =>
                       {
                           // All three values are stored before Connect runs, so the connection
                           // uses exactly what is typed.
                           model.RoomID = room.Text; model.ApiKey = key.Text;
                           model.Server = server.Text; model.Connect();
                       }),
                       UI.Button("Fertig", Close)));
            UI.Setup(this, "Stagetimer", content);

            // Only the status line is polled; the text boxes are never overwritten after opening.
            refresh.Tick += (s, e) => status.Text = model.Status;
            status.Text = model.Status;
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); refresh.Start(); }
        protected override void OnFormClosed(FormClosedEventArgs e)
        { refresh.Stop(); base.OnFormClosed(e); }
    }
}

/*
 * A modal choice among several timer labels, with one radio button each. OK stores the checked
 * index in Choice and Cancel leaves it at −1; Enter and Escape trigger those two buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Timeroverlay
{
    /// <summary>Asks which timer to show when several are on the network.</summary>
    class ChooserForm : Form
    {
        /// <summary>
        /// Index of the chosen label; it stays −1 unless OK is clicked.
        /// </summary>
        public int Choice = -1;

        public ChooserForm(List<string> labels, int preselected)
        {
            List<RadioButton> radios = labels.Select(l => new RadioButton
            {
                Text = l,
                AutoSize = true,
                Margin = new Padding(3, 4, 3, 4),
            }).ToList();
            // The preselection is clamped into range: 5 with three labels checks the last one, and
            // −1 checks the first.
            radios[Math.Max(0, Math.Min(preselected, radios.Count - 1))].Checked = true;

            Button ok = UI.Button("Anzeigen", () =>
            {
                // Radio buttons in one panel exclude each other, so exactly one is checked here.
                Choice = radios.FindIndex(r => r.Checked);
                DialogResult = DialogResult.OK;
                Close();
            });
            Button cancel = UI.Button("Abbrechen", () =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            });
            FlowLayoutPanel content = UI.Column(
                UI.Title("Timer gefunden"),
                UI.Text("Welcher Timer soll im Timer-Fenster angezeigt werden?"),
                UI.Column(radios.Cast<Control>().ToArray()),
                UI.Row(ok, cancel));
            UI.Setup(this, "FENVAVIA.EU Timeroverlay", content);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}

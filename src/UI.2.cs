/*
 * Builds the auto-sizing WinForms pieces of the dialogs: stacking panels, localized labels,
 * buttons and preference-bound checkboxes. Setup turns a form into a fixed, topmost, auto-sized
 * dialog around one content control. Texts are passed through L10n.T here, so callers give
 * untranslated strings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Timeroverlay
{
    internal static class UI
    {
        public const int Wide = 520;

        public static Font BaseFont => SystemFonts.MessageBoxFont;

        public static FlowLayoutPanel Column(params Control[] items)
        {
            var p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0)
            };
            // Null items are dropped, so callers can pass optional controls inline.
            p.Controls.AddRange(items.Where(c => c != null).ToArray());
            return p;
        }

        public static FlowLayoutPanel Row(params Control[] items)
        {
            // A Column turned horizontal, with small vertical margins.
            var p = Column(items);
            p.FlowDirection = FlowDirection.LeftToRight;
            p.Margin = new Padding(0, 2, 0, 2);
            return p;
        }

        public static Label Text(string text, bool small = false, int width = Wide)
        {
            // A MaximumSize height of 0 limits only the width, so long text wraps at width and
            // grows downward.
            var l = new Label
            {
                Text = L10n.T(text), AutoSize = true, MaximumSize = new Size(width, 0),
                Margin = new Padding(3, 4, 3, 4)
            };
            if (small)
            {
                l.ForeColor = SystemColors.GrayText;
                l.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 0.92f);
            }
            return l;
        }

        public static Label Title(string text)
        {
            var l = Text(text, width: Wide);
            l.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 1.50f, FontStyle.Bold);
            return l;
        }

        public static Button Button(string text, Action click)
        {
            var b = new Button
            {
                Text = L10n.T(text), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 2, 6, 2), UseVisualStyleBackColor = true
            };
            b.Click += (s, e) =>
            {
                // Exceptions from click actions are swallowed so a failing action doesn't reach
                // the message loop.
                try { click(); }
                catch (Exception) { }
            };
            return b;
        }

        public static CheckBox Check(string text, string pref, bool def, Action changed = null, bool invert = false)
        {
            // With invert set, the box shows the opposite of the stored bool: a stored true with
            // invert set appears unchecked, and checking the box stores false.
            var c = new CheckBox
            {
                Text = L10n.T(text), AutoSize = true,
                Checked = Prefs.GetBool(pref, def) != invert, Margin = new Padding(3)
            };
            c.CheckedChanged += (s, e) =>
            {
                // Saves on every change, then runs the optional callback.
                Prefs.Set(pref, c.Checked != invert);
                if (changed != null) changed();
            };
            return c;
        }

        public static GroupBox Group(string title, Control content)
        {
            var g = new GroupBox
            {
                Text = L10n.T(title), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 8), Margin = new Padding(3, 6, 3, 6)
            };
            // A GroupBox doesn't lay out its children, so the content is placed by hand about 1.4
            // line heights down, below the caption.
            content.Location = new Point(10, (int)(BaseFont.Height * 1.4));
            g.Controls.Add(content);
            return g;
        }

        public static void Setup(Form f, string title, Control content)
        {
            f.Text = L10n.T(title);
            f.Font = BaseFont;
            // Sizes come from the font and AutoSize rather than from form scaling.
            f.AutoScaleMode = AutoScaleMode.None;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(14);
            content.Location = new Point(14, 14);
            f.Controls.Add(content);
        }
    }
}

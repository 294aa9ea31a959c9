/*
 * Builds the controls, fonts and dialog frame that every settings window here shares. Column and
 * Row stack controls in auto-sizing flow panels. Text, Title, Button, Check and Group make
 * translated pieces with uniform spacing. Setup then turns a Form into a fixed, auto-sizing dialog
 * around one content panel. Check ties a checkbox straight to a stored preference, so callers pass
 * only a key and a default. Brand and EuLogo draw the signature line with a small painted flag
 * that opens the homepage when clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Timeroverlay
{
    /// <summary>Small helpers for building the app's windows.</summary>
    static class UI
    {
        /// <summary>
        /// Default wrap width in pixels for labels, and the width of wide controls such as the
        /// server list.
        /// </summary>
        public const int Wide = 520;

        /// <summary>
        /// Shared base font; the small and title fonts are scaled from it, and Setup gives it to
        /// every dialog.
        /// </summary>
        public static Font BaseFont => SystemFonts.MessageBoxFont;

        public const string Homepage = "https://fenvavia.eu/";

        /// <summary>A column that grows both ways.</summary>
        public static FlowLayoutPanel Column(params Control[] items)
        {
            // AutoSize with GrowAndShrink makes the panel fit its children exactly. WrapContents
            // false keeps all items in one line instead of breaking into a second column.
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            // Null entries are dropped, so callers can pass an optional control as null.
            panel.Controls.AddRange(items.Where(c => c != null).ToArray());
            return panel;
        }

        public static FlowLayoutPanel Row(params Control[] items)
        {
            FlowLayoutPanel panel = Column(items);
            // Row reuses Column's setup, then flips the direction and adds 2 px above and below so
            // stacked rows don't touch.
            panel.FlowDirection = FlowDirection.LeftToRight;
            panel.Margin = new Padding(0, 2, 0, 2);
            return panel;
        }

        public static Label Text(string text, bool small = false, int width = Wide)
        {
            // A MaximumSize height of 0 means no height limit, so long text wraps at the given
            // width and grows downward.
            Label label = new Label
            {
                Text = L10n.T(text),
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new Padding(3, 4, 3, 4),
            };
            if (small)
            {
                label.ForeColor = SystemColors.GrayText;
                // Small text is 92 % of the base size, e.g. a 9 pt base gives about 8.3 pt.
                label.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 0.92f);
            }
            return label;
        }

        public static Label Title(string text)
        {
            Label label = Text(text);
            label.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 1.5f, FontStyle.Bold);
            return label;
        }

        /// <summary>The FENVAVIA.EU signature as the info windows print it:
        /// brand text, the EU logo small behind it as a link to the
        /// homepage, and the rest of the text behind that.  For any other
        /// text the given label is returned as it is.</summary>
        public static Control Brand(string text, Label look)
        {
            // Only text that starts with the brand prefix is split into pieces; anything else
            // returns the passed label unchanged.
            if (!text.StartsWith("FENVAVIA.EU")) return look;
            Font font = look.Font;
            float dpiY;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpiY = g.DpiY;
            // Converts the font size from points to screen pixels: a 9 pt font at 96 dpi gives 9 ×
            // 96 / 72 = 12 px.
            float pixel = font.SizeInPoints * dpiY / 72f;
            // The logo is 70 % of the text's pixel height and at least 6 px; with 12 px text it is
            // round(8.4) = 8 px high.
            int logoSide = Math.Max(6, (int)Math.Round(pixel * 0.7f));
            // Height of the letters above the baseline in pixels: the pixel size times the
            // family's ascent as a share of its em height.
            float cap = pixel * font.FontFamily.GetCellAscent(font.Style)
                        / font.FontFamily.GetEmHeight(font.Style);
            // Space before the logo and before the remaining text is a quarter of the pixel size,
            // e.g. 3 px for 12 px text.
            int gap = (int)Math.Round(pixel * 0.25f);
            Padding outer = look.Margin;

            Label first = new Label
            {
                Text = "FENVAVIA.EU",
                AutoSize = true,
                Font = font,
                ForeColor = look.ForeColor,
                Margin = new Padding(outer.Left, outer.Top, 0, outer.Bottom),
            };
            // The top margin is outer.Top plus the rounded ascent minus the logo height, so the
            // logo's bottom lines up with the text's baseline. With an ascent of 11 px and an 8 px
            // logo, it moves 3 px down.
            PictureBox euLogo = new PictureBox
            {
                Image = EuLogo(logoSide),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Margin = new Padding(
                    gap,
                    outer.Top + Math.Max(0, (int)Math.Round(cap) - logoSide), 0, 0),
                AccessibleName = "EU",
            };
            // One tooltip serves both the brand text and the logo; both get a hand cursor and open
            // the homepage on click.
            ToolTip tip = new ToolTip();
            foreach (Control c in new Control[] { first, euLogo })
            {
                c.Cursor = Cursors.Hand;
                c.Click += (s, e) => OpenHomepage();
                tip.SetToolTip(c, "fenvavia.eu");
            }
            // The remainder after the prefix, trimmed; if it is empty, the row holds only the
            // brand text and the logo.
            string rest = text.Substring("FENVAVIA.EU".Length).Trim();
            FlowLayoutPanel brand =
                rest.Length == 0
                    ? Row(first, euLogo)
                    : Row(first, euLogo,
                          new Label
                          {
                              Text = rest,
                              AutoSize = true,
                              Font = font,
                              ForeColor = look.ForeColor,
                              Margin = new Padding(gap, outer.Top, outer.Right,
                                                   outer.Bottom),
                          });
            // The inner labels already carry the given label's margins, so the row itself adds
            // none.
            brand.Margin = new Padding(0);
            return brand;
        }

        public static void OpenHomepage()
        {
            // UseShellExecute lets the shell open the address with the default handler. Any
            // failure is caught and ignored, so the click then does nothing.
            try
            {
                Process.Start(new ProcessStartInfo(Homepage)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The EU sign: twelve gold stars on an ultramarine field.</summary>
        public static Bitmap EuLogo(int height)
        {
            // Width is 1.5 times the height, e.g. 8 px high gives 12 px wide.
            int width = (int)Math.Round(height * 1.5);
            Bitmap image = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(image))
            using (SolidBrush blue = new SolidBrush(Color.FromArgb(0x00, 0x33, 0x99)))
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(0xFF, 0xCC, 0x00)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(blue, 0, 0, width, height);
                // Stars sit on a circle with a radius of a third of the height around the centre.
                // Each star's radius is height / 18, but at least 0.6 px, so an 8 px logo gives a
                // 2.67 px ring and 0.6 px stars.
                float cx = width / 2f, cy = height / 2f;
                float ring = height / 3f;
                float r = Math.Max(0.6f, height / 18f);
                for (int i = 0; i < 12; i++)
                {
                    // Star i sits at i × 30°, starting at the right of the circle; because screen
                    // y grows downward, the ring runs clockwise.
                    double a = 2 * Math.PI * i / 12;
                    float sx = cx + ring * (float)Math.Cos(a);
                    float sy = cy + ring * (float)Math.Sin(a);
                    PointF[] star = new PointF[10];
                    for (int j = 0; j < 10; j++)
                    {
                        // Ten points per star start at the top (−90°) and step 36°. Even points
                        // lie on radius r and odd ones on 0.382 r, which alternates tips and
                        // notches into a five-pointed star.
                        double t = -Math.PI / 2 + j * Math.PI / 5;
                        float radius = j % 2 == 0 ? r : r * 0.382f;
                        star[j] = new PointF(sx + radius * (float)Math.Cos(t),
                                             sy + radius * (float)Math.Sin(t));
                    }
                    g.FillPolygon(gold, star);
                }
            }
            return image;
        }

        public static Button Button(string text, Action click)
        {
            Button button = new Button
            {
                Text = L10n.T(text),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 2, 6, 2),
                UseVisualStyleBackColor = true,
            };
            // Any exception thrown by the action is caught and dropped, so a failing click leaves
            // the dialog as it was.
            button.Click += (s, e) =>
            {
                try { click(); } catch (Exception) { }
            };
            return button;
        }

        public static CheckBox Check(string text, string pref, bool def,
                                     Action changed = null, bool invert = false)
        {
            // The checked state is the stored value XOR invert. With invert true and a stored
            // false, the box starts checked, and checking it again stores false.
            CheckBox check = new CheckBox
            {
                Text = L10n.T(text),
                AutoSize = true,
                Checked = Prefs.GetBool(pref, def) != invert,
                Margin = new Padding(3, 3, 3, 3),
            };
            // The handler is attached after Checked is set, so building the box writes nothing.
            // Every later change saves first and then runs changed.
            check.CheckedChanged += (s, e) =>
            {
                Prefs.Set(pref, check.Checked != invert);
                if (changed != null) changed();
            };
            return check;
        }

        public static GroupBox Group(string title, Control content)
        {
            GroupBox box = new GroupBox
            {
                Text = L10n.T(title),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 8),
                Margin = new Padding(3, 6, 3, 6),
            };
            // GroupBox does not lay out its children, so the content is placed by hand: 10 px in
            // and 1.4 font heights down, to clear the caption. AutoSize then grows the box around
            // it.
            content.Location = new Point(10, (int)(BaseFont.Height * 1.4));
            box.Controls.Add(content);
            return box;
        }

        /// <summary>Brings a form to a uniform look: text font, layout, and
        /// a content area that grows with its text.</summary>
        public static void Setup(Form f, string title, Control content)
        {
            f.Text = L10n.T(title);
            f.Font = BaseFont;
            // AutoScaleMode None keeps all pixel sizes as written instead of rescaling them with
            // the font.
            f.AutoScaleMode = AutoScaleMode.None;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            // Keeps each dialog above other windows.
            f.TopMost = true;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(14);
            // Placed at 14,14 to match the 14 px padding; with AutoSize GrowAndShrink, the form
            // wraps the content plus that padding.
            content.Location = new Point(14, 14);
            f.Controls.Add(content);
        }
    }
}

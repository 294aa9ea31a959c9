/*
 * The always-on-top timer window. It paints the TimerDisplay that Controller hands in on every
 * tick: caption, time in the colour of its tone, messages and the progress bar, each part shown as
 * the settings say. A gear and a cross in the corners raise GearClicked and CloseClicked; the
 * window can be dragged anywhere and resized at every edge. Hotkeys are Ctrl+Alt+Shift plus a key
 * and arrive as WM_HOTKEY. Calls into user32 are guarded, so the window also runs where they are
 * missing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Timeroverlay
{
    /// <summary>
    /// Besides the current TimerDisplay, the form keeps only the state of a drag in progress; its
    /// bounds, opacity and sharing mode are read from Prefs, and its bounds are written back after
    /// each drag.
    /// </summary>
    class OverlayForm : Form
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Win32 modifier flags for RegisterHotKey. RegisterHotkey always sets all three, so a
        /// hotkey fires only while Ctrl, Alt and Shift are held together.
        /// </summary>
        private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4;
        /// <summary>
        /// WDA_NONE lets captures see the window. WDA_EXCLUDEFROMCAPTURE leaves it out of screen
        /// captures, screen sharing and recordings.
        /// </summary>
        private const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;
        /// <summary>
        /// Width in pixels of the band inside each client edge. A press there resizes the window; a
        /// press elsewhere moves it.
        /// </summary>
        private const int Edge = 8;
        /// <summary>
        /// Size used on first start and by ResetBounds.
        /// </summary>
        private static readonly Size InitialSize = new Size(420, 170);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        public event Action GearClicked;
        public event Action CloseClicked;
        public event Action DoubleClicked;
        public event Action<int> HotkeyPressed;

        /// <summary>The last display handed in by SetDisplay.</summary>
        public TimerDisplay Display { get; private set; }

        /// <summary>
        /// Wraps the form's own ContextMenuStrip, so the menu opens on a right-click anywhere in
        /// the window.
        /// </summary>
        public ContextMenuStrip OverlayMenu { get { return ContextMenuStrip; } set { ContextMenuStrip = value; } }

        // Drag or resize in progress: the grabbed edges (or none for a move), mouse and bounds at
        // the start.
        private AnchorStyles grab;
        private bool dragging;
        private Point grabMouse;
        private Rectangle grabBounds;

        /// <summary>
        /// Saved bounds are used only when they parse and still overlap the working area of some
        /// present screen. Bounds saved on a monitor that is now gone fall back to the default size
        /// at the top centre of the primary screen. The sharing mode needs a handle, so it is
        /// applied in OnHandleCreated.
        /// </summary>
        public OverlayForm()
        {
            Display = new TimerDisplay();
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            // The whole window is repainted on every SetDisplay and every drag step, so double
            // buffering keeps it from flickering.
            DoubleBuffered = true;
            // OnMouseMove also uses this minimum when it limits how far a resize can shrink the
            // window.
            MinimumSize = new Size(160, 70);
            Text = "Timeroverlay";
            Rectangle saved;
            if (TryParseBounds(Prefs.Get("overlayBounds", string.Empty), out saved)
                && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved)))
                Bounds = saved;
            else
            {
                Size = InitialSize;
                MoveTo(Screen.PrimaryScreen);
            }
            ApplyOpacity();
        }

        /// <summary>
        /// The window appears without taking focus from the app the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // SetWindowDisplayAffinity needs a window handle, so the stored sharing mode is first
            // applied here, once the handle exists.
            ApplySharing();
        }

        public void RegisterHotkey(int id, Keys key)
        {
            // The key goes in as its virtual-key code. Keys values without modifier bits are those
            // codes. Exceptions from the native call are swallowed.
            try { RegisterHotKey(Handle, id, MOD_CONTROL | MOD_ALT | MOD_SHIFT, (uint)key); }
            catch (Exception) { }
        }

        protected override void WndProc(ref Message m)
        {
            // For WM_HOTKEY, WParam carries the id passed to RegisterHotkey, so one handler can
            // tell the hotkeys apart. The message still goes on to base.WndProc.
            if (m.Msg == WM_HOTKEY && HotkeyPressed != null) HotkeyPressed(m.WParam.ToInt32());
            base.WndProc(ref m);
        }

        /// <summary>Keeps the size and puts the window at the top centre of the screen.</summary>
        public void MoveTo(Screen screen)
        {
            Rectangle area = screen.WorkingArea;
            // Size is clipped to the working area. A 420-wide window on a 400-wide area becomes
            // 400 wide, and its left edge is area.Left + (400 − 400) / 2 = area.Left.
            int w = Math.Min(Width, area.Width), h = Math.Min(Height, area.Height);
            Bounds = new Rectangle(area.Left + (area.Width - w) / 2, area.Top + 20, w, h);
        }

        public void SaveBounds()
        {
            Rectangle b = Bounds;
            // Stored as invariant digits in the form "x,y,w,h", for example "100,20,420,170",
            // which TryParseBounds reads back.
            Prefs.Set("overlayBounds", string.Join(",", new[] { b.X, b.Y, b.Width, b.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture))));
        }

        public void ResetBounds()
        {
            // An empty stored value fails TryParseBounds, so the next start also uses the default
            // placement.
            Prefs.Set("overlayBounds", string.Empty);
            Size = InitialSize;
            // Screen.FromRectangle picks the screen that the current bounds overlap most, so the
            // window stays on its monitor.
            MoveTo(Screen.FromRectangle(Bounds));
        }

        /// <summary>
        /// Accepts exactly four comma-separated integers. "1,2,3" and "a,2,3,4" are refused. A
        /// width or height of zero or less is also refused, even though r has already been set by
        /// then.
        /// </summary>
        private static bool TryParseBounds(string text, out Rectangle r)
        {
            r = Rectangle.Empty;
            int[] v = new int[4];
            string[] parts = text.Split(',');
            if (parts.Length != 4) return false;
            for (int i = 0; i < 4; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i])) return false;
            r = new Rectangle(v[0], v[1], v[2], v[3]);
            return v[2] > 0 && v[3] > 0;
        }

        public void KeepOnTop()
        {
            // The property is assigned only when it has been cleared, so repeated calls do nothing
            // while the window is topmost.
            if (!TopMost) TopMost = true;
        }

        public void ApplyOpacity()
        {
            // The stored percentage is clamped to 30..100 before it is turned into a fraction. 10
            // gives 0.3, 150 gives 1.0, and a missing value gives 0.9.
            Opacity = Math.Max(30, Math.Min(100, Prefs.GetInt("opacity", 90))) / 100.0;
        }

        /// <summary>Hidden from screen sharing and recordings unless showInSharing is set.</summary>
        public void ApplySharing()
        {
            // Exceptions from the native call are swallowed, so where the call fails the window
            // simply stays visible to captures.
            try { SetWindowDisplayAffinity(Handle, Prefs.GetBool("showInSharing", false) ? WDA_NONE : WDA_EXCLUDEFROMCAPTURE); }
            catch (Exception) { }
        }

        public void SetDisplay(TimerDisplay d)
        {
            // A null display is replaced with an empty one, so OnPaint can read every field
            // without checks.
            Display = d ?? new TimerDisplay();
            Invalidate();
        }

        private static Color ToneColor(Tone t)
        {
            // Any tone not listed here, such as Idle, is drawn grey.
            switch (t)
            {
                case Tone.Running: return Color.White;
                case Tone.Paused: return Color.Gold;
                case Tone.Overtime: return Color.Red;
                case Tone.Demo: return Color.OrangeRed;
                default: return Color.Gray;
            }
        }

        private static Color BarColor(BarTone t)
        {
            // Only Danger and Warning have their own colours; any other BarTone is drawn green.
            return t == BarTone.Danger ? Color.Red : t == BarTone.Warning ? Color.Orange : Color.LimeGreen;
        }

        private Rectangle GearBox { get { return new Rectangle(4, 4, 20, 20); } }
        /// <summary>
        /// Recomputed from ClientSize on every use, so the cross follows the right edge while the
        /// window is resized.
        /// </summary>
        private Rectangle CloseBox { get { return new Rectangle(ClientSize.Width - 24, 4, 20, 20); } }

        /// <summary>
        /// The layout takes space from both ends. The caption takes a line off the top, and the bar
        /// and messages take space off the bottom. The time then fills whatever is left between top
        /// and bottom.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            TimerDisplay d = Display;
            int w = ClientSize.Width, top = 4, bottom = ClientSize.Height - 4;
            // Small text scales with the client height: one fourteenth of it, but at least 7
            // points. A client 170 pixels high gives about 12.1 points.
            float small = Math.Max(7f, ClientSize.Height / 14f);
            using (Font glyph = new Font(FontFamily.GenericSansSerif, 10f))
            {
                TextRenderer.DrawText(g, "\u2699", glyph, GearBox, Color.DimGray);
                TextRenderer.DrawText(g, "\u2715", glyph, CloseBox, Color.DimGray);
            }
            using (Font f = new Font(FontFamily.GenericSansSerif, small))
            {
                int line = f.Height;
                if (Prefs.GetBool("showCaption", true) && d.Caption.Length > 0)
                {
                    // The caption leaves 28 pixels free on each side, so it does not run under the
                    // gear or the cross.
                    TextRenderer.DrawText(g, d.Caption, f, new Rectangle(28, top, w - 56, line), Color.Silver,
                                          TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                    top += line;
                }
                if (Prefs.GetBool("showBar", true) && d.Progress != null)
                {
                    // The bar is one twentieth of the client height, but at least 4 pixels; 170
                    // gives 8.
                    int barH = Math.Max(4, ClientSize.Height / 20);
                    bottom -= barH;
                    using (Brush back = new SolidBrush(Color.FromArgb(60, 60, 60)))
                    using (Brush fill = new SolidBrush(BarColor(d.BarTone)))
                    {
                        g.FillRectangle(back, 8, bottom, w - 16, barH);
                        // The fill is Progress times the inner width. Progress 0.25 with w = 420
                        // gives (420 − 16) × 0.25 = 101 pixels.
                        g.FillRectangle(fill, 8, bottom, (int)((w - 16) * d.Progress.Value), barH);
                    }
                    // Leaves a 4-pixel gap between the bar and the text above it.
                    bottom -= 4;
                }
                if (Prefs.GetBool("showMessages", true))
                {
                    // A blinking message is shown in the first half of every second only.
                    bool visible = !d.Blink || DateTime.Now.Millisecond < 500;
                    // Secondary is drawn first, just above the bar, and the message goes on the
                    // line above it. Empty entries take no line. While a blinking message is in
                    // its hidden half-second, its line is dropped too, so the time area grows for
                    // that moment.
                    foreach (string text in new[] { d.Secondary, visible ? d.Message : string.Empty }.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        bottom -= line;
                        TextRenderer.DrawText(g, text, f, new Rectangle(8, bottom, w - 16, line), Color.White,
                                              TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                    }
                }
            }
            // The time area is kept at least 10 pixels high, even when the caption and messages
            // leave less room.
            Rectangle area = new Rectangle(8, top, w - 16, Math.Max(10, bottom - top));
            // The time starts at 70 % of the area height, in pixels; an area 100 pixels high gives
            // 70.
            float size = area.Height * 0.7f;
            using (Font probe = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                // The time is scaled down until it fits the width.
                Size need = TextRenderer.MeasureText(g, d.Time, probe);
                // Scaled in proportion. Text that needs 500 pixels at size 70, in an area 400
                // wide, becomes 70 × 400 / 500 = 56.
                if (need.Width > area.Width) size *= (float)area.Width / need.Width;
            }
            // Never drawn smaller than 6 pixels.
            using (Font big = new Font(FontFamily.GenericSansSerif, Math.Max(6f, size), FontStyle.Bold, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, d.Time, big, area, ToneColor(d.Tone),
                                      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Returns a flag for every edge band the point lies in. (2,2) gives Left|Top, and a point
        /// in the middle gives None, which OnMouseMove treats as a move.
        /// </summary>
        private AnchorStyles EdgesAt(Point p)
        {
            AnchorStyles a = AnchorStyles.None;
            if (p.X < Edge) a |= AnchorStyles.Left;
            if (p.X >= ClientSize.Width - Edge) a |= AnchorStyles.Right;
            if (p.Y < Edge) a |= AnchorStyles.Top;
            if (p.Y >= ClientSize.Height - Edge) a |= AnchorStyles.Bottom;
            return a;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a single left press starts a drag. The second press of a double click is left
            // to OnMouseDoubleClick.
            if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
            if (GearBox.Contains(e.Location)) { if (GearClicked != null) GearClicked(); return; }
            if (CloseBox.Contains(e.Location)) { if (CloseClicked != null) CloseClicked(); return; }
            grab = EdgesAt(e.Location);
            dragging = true;
            // MousePosition is in screen coordinates, so the offsets stay correct while the window
            // moves under the cursor; e.Location would shift with the window.
            grabMouse = MousePosition;
            grabBounds = Bounds;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
            {
                AnchorStyles a = EdgesAt(e.Location);
                bool h = (a & (AnchorStyles.Left | AnchorStyles.Right)) != 0, v = (a & (AnchorStyles.Top | AnchorStyles.Bottom)) != 0;
                // The cursor shows what a press would do. Top-left and bottom-right corners get
                // the NW-SE arrows, the other corners NE-SW, the sides single-axis arrows, and the
                // inside the move cross.
                Cursor = h && v ? ((a == (AnchorStyles.Left | AnchorStyles.Top) || a == (AnchorStyles.Right | AnchorStyles.Bottom)) ? Cursors.SizeNWSE : Cursors.SizeNESW)
                       : h ? Cursors.SizeWE : v ? Cursors.SizeNS : Cursors.SizeAll;
                return;
            }
            int dx = MousePosition.X - grabMouse.X, dy = MousePosition.Y - grabMouse.Y;
            Rectangle b = grabBounds;
            // With no edge grabbed, the window moves by the mouse offset and keeps its size.
            if (grab == AnchorStyles.None) { Location = new Point(b.X + dx, b.Y + dy); return; }
            int left = b.Left, right = b.Right, topEdge = b.Top, bottomEdge = b.Bottom;
            // A grabbed edge follows the mouse but stops at the minimum size from the opposite
            // edge. With bounds 100..520, a left grab and dx = 400, left becomes min(500, 520 −
            // 160) = 360.
            if ((grab & AnchorStyles.Left) != 0) left = Math.Min(b.Left + dx, right - MinimumSize.Width);
            if ((grab & AnchorStyles.Right) != 0) right = Math.Max(b.Right + dx, left + MinimumSize.Width);
            if ((grab & AnchorStyles.Top) != 0) topEdge = Math.Min(b.Top + dy, bottomEdge - MinimumSize.Height);
            if ((grab & AnchorStyles.Bottom) != 0) bottomEdge = Math.Max(b.Bottom + dy, topEdge + MinimumSize.Height);
            Bounds = Rectangle.FromLTRB(left, topEdge, right, bottomEdge);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Bounds are stored once, when the drag ends, not on every move.
            if (dragging) { dragging = false; SaveBounds(); }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double clicks on the gear or the cross do not raise DoubleClicked.
            if (e.Button == MouseButtons.Left && !GearBox.Contains(e.Location) && !CloseBox.Contains(e.Location) && DoubleClicked != null)
                DoubleClicked();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The whole layout depends on the client size, so every resize repaints the whole
            // window.
            Invalidate();
        }

        /// <summary>Closing by the user only hides the window, through CloseClicked.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes, such as the title-bar close or Alt+F4, are cancelled. Closing
            // through Application.Exit or a Windows shutdown goes through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                if (CloseClicked != null) CloseClicked();
            }
            base.OnFormClosing(e);
        }
    }
}

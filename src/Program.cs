/*
 * Keeps a single instance through a named mutex; a second launch signals the first copy to show
 * its settings and exits. The first copy sets DPI awareness before any window exists, then runs a
 * Controller as the application context.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Timeroverlay
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            bool created;
            // created is false when another process owns the mutex; the using keeps it held until
            // Run returns.
            using (var mutex = new Mutex(true, "fenvavia-Timeroverlay", out created))
            {
                if (!created)
                {
                    Controller.SignalRunningInstance();
                    return;
                }
                // Per-monitor v2, or DPI-aware: without it WinForms drawing is upscaled (blurred)
                // and absolute coordinates become logical on a scaled display.
                try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
                catch (Exception) { try { SetProcessDPIAware(); } catch (Exception) { } }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Controller());
            }
        }
    }
}

// Test helpers: one GUI thread for all WinForms work, a fresh settings store per test, the
// stand-in servers from stubs/, and closing a Controller.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timeroverlay.Tests
{
    static class Gui
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static Gui()
        {
            // A single STA consumer thread runs queued actions one at a time in the order they
            // were added, so all WinForms objects from every test are created and used on the same
            // thread; being a background thread, it does not keep the test process alive.
            var t = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs a test body on the GUI thread after clearing all stored state.</summary>
        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Each test starts with the registry key and the file under local application data
            // removed.
            queue.Add(() =>
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\fenvavia\\Timeroverlay", false);
                    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenvavia-tmo", ".u"));
                    body();
                }
                catch (Exception e) { error = e; }
                finally
                {
                    // The open forms are copied first because disposing a form removes it from
                    // Application.OpenForms while the loop walks it.
                    foreach (Form f in new System.Collections.ArrayList(Application.OpenForms)) f.Dispose();
                    done.Set();
                }
            });
            // The caller blocks until the GUI thread has finished the body and the cleanup.
            done.Wait();
            // A failure is rethrown on the calling thread with the original exception as the inner
            // one.
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>Pumps messages until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> condition, int ms = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                // Messages are pumped between checks so timers and handlers on the current thread
                // keep running while it waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Quit(Controller c)
        {
            // Quit is non-public, so it is found and invoked through reflection.
            typeof(Controller).GetMethod("Quit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, null);
            c.Overlay.Dispose();
        }
    }

    /// <summary>A stand-in server from stubs/, on 127.0.0.1.</summary>
    sealed class Stub : IDisposable
    {
        readonly Process process;

        public Stub(string script, int port, string args = "")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            process = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", script) + " --port " + port + " " + args) { UseShellExecute = false });
            // The constructor retries a TCP connect until the port accepts or 5000 ms pass, and
            // fails the test otherwise.
            Assert.True(Gui.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 5000));
        }

        /// <summary>
        /// Any exception from Kill or WaitForExit is swallowed.
        /// </summary>
        public void Dispose() { try { process.Kill(); process.WaitForExit(); } catch (Exception) { } }
    }
}

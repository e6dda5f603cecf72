/*
 * Starts the tray application and allows only one running instance, held through a named mutex. A
 * second launch signals the named event CaptureEventName in the running instance and exits. The
 * first instance sends unhandled exceptions to an error log, sets DPI awareness and runs TrayApp's
 * message loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GSnap {
    internal static class Program {
        public const string CaptureEventName = "gsnap.CaptureRequest";

        [STAThread]
        static void Main() {
            bool mine;
            // The using block spans Application.Run, so the mutex stays owned for the whole
            // session and is released when the loop ends.
            using (new Mutex(true, "gsnap.SingleInstance", out mine)) {
                if (!mine) {
                    // Already running: tell it to capture.
                    try { EventWaitHandle.OpenExisting(CaptureEventName).Set(); }
                    catch { MessageBox.Show("gsnap is already running in the system tray.", "gsnap"); }
                    return;
                }

                Application.ThreadException += (s, e) => Log(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log(e.ExceptionObject as Exception);

                // Per-monitor V2 DPI awareness keeps the capture 1:1 on HiDPI screens.
                try { Native.SetProcessDpiAwarenessContext(Native.DPI_PER_MONITOR_AWARE_V2); }
                catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApp());
            }
        }

        public static void Log(Exception ex) {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gsnap");
                Directory.CreateDirectory(dir);
                // The "s" format gives a sortable timestamp. Any failure is swallowed so logging
                // can never throw from inside an exception handler.
                File.AppendAllText(Path.Combine(dir, "error.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            } catch {}
        }
    }
}

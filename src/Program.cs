/*
 * Starts the Windows Forms app: sets DPI awareness before any window exists, then runs MainForm on
 * an STA thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FrameTranslatePc {
    internal static class Program {
        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main() {
            EnableDpiAwareness();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Falls back to system-wide awareness only when the per-monitor call throws, such as when
        /// shcore.dll is missing; a returned error code is ignored.
        /// </summary>
        private static void EnableDpiAwareness() {
            try {
                // PROCESS_PER_MONITOR_DPI_AWARE
                SetProcessDpiAwareness(2);
            } catch {
                try {
                    SetProcessDPIAware();
                } catch {
                }
            }
        }
    }
}

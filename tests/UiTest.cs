/*
 * Gathers the helpers the UI tests share. It polls and pumps messages so forms can paint and
 * react, and finds controls depth-first by type and text. It calls protected event methods through
 * reflection to stand for mouse and keyboard input. The DeepLStandIn fixture runs a python3 script
 * on a free loopback port. Every wait goes through WaitFor, which processes messages on the
 * calling thread, so forms created by the test keep working while it waits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one settings file and one X display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrameTranslatePc
{
    internal static class UiTest
    {
        /// <summary>
        /// This is the settings path the tests expect SettingsStore to use, and the tests delete
        /// and read it directly.
        /// </summary>
        public static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FrameTranslatePc", "settings.ini");

        public static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms and processes pending messages between checks. After 30 seconds it
            // returns without error, so the caller's next assertion reports the timeout.
            while (!done() && watch.ElapsedMilliseconds < 30000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Waits a fixed time while messages are processed, for example so windows paint before
            // the screen is captured.
            WaitFor(() => watch.ElapsedMilliseconds >= milliseconds);
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // A null text matches any control of type T. Each child is checked before its own
                // descendants, so the first match in Controls order wins, and no match gives null.
                if (child is T && (text == null || child.Text == text))
                {
                    return (T)child;
                }
                T found = Find<T>(child, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            // If no button has this text, Find returns null and PerformClick throws, which fails
            // the test.
            Find<Button>(root, text).PerformClick();
        }

        /// <summary>
        /// Calls a protected event method, such as OnMouseDown, the way the message loop does.
        /// </summary>
        public static void Raise(Control control, string method, EventArgs args)
        {
            // NonPublic is needed because the On methods are protected, and GetMethod also finds
            // ones declared on base classes such as Control.
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        /// <summary>
        /// Presses the left button at the circle's centre, moves the pointer by (dx, dy) and
        /// releases it; (0, 0) is a plain click.
        /// </summary>
        public static void Drag(Form circle, int dx, int dy)
        {
            // 28 is half of the circle's 56-pixel size, so the press lands on its centre.
            Point start = new Point(circle.Left + 28, circle.Top + 28);
            Cursor.Position = start;
            Raise(circle, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 28, 28, 0));
            // OnMouseMove reads Cursor.Position rather than the event arguments, so the cursor is
            // moved before the call. With (-40, -30) the delta exceeds the drag size and the
            // circle follows it.
            Cursor.Position = new Point(start.X + dx, start.Y + dy);
            Raise(circle, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 28 + dx, 28 + dy, 0));
            Raise(circle, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 28 + dx, 28 + dy, 0));
            // Gives the selection overlay time to open after a click.
            Pump(100);
        }

        public static Form ShowForm(Rectangle bounds, Color color)
        {
            Form form = new Form();
            form.FormBorderStyle = FormBorderStyle.None;
            // A manual start position lets Bounds place the form at exact screen coordinates, and
            // TopMost keeps it above other windows for captures.
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
            form.BackColor = color;
            form.TopMost = true;
            form.Show();
            Pump(400);
            return form;
        }

        public static T OpenForm<T>() where T : Form
        {
            // SingleOrDefault gives null when no form of the type is open and throws when more
            // than one is.
            return Application.OpenForms.OfType<T>().SingleOrDefault();
        }
    }

    /// <summary>
    /// Runs stubs/deepl on a free loopback port for a test class and points the program at it.
    /// </summary>
    public sealed class DeepLStandIn : IDisposable
    {
        public const string Key = "stand-in-key";
        private readonly Process process;

        public DeepLStandIn()
        {
            // Binding to port 0 makes the system choose a free port, which is read and then
            // released for the script to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "deepl");
            // The script gets the port and the key it should accept, and the tests expect any
            // other key to be refused.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " " + Key) { UseShellExecute = false });
            // The connection and translation tests rely on the program reading this variable for
            // its DeepL endpoint.
            Environment.SetEnvironmentVariable("DEEPL_API_URL", "http://127.0.0.1:" + port + "/v2/translate");
            // Waits until a connection succeeds, which shows the script is listening. A refused
            // connection throws SocketException, and the loop keeps polling.
            UiTest.WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public void Dispose()
        {
            // Killing the process frees the port once the test class is done.
            process.Kill();
            process.Dispose();
        }
    }
}

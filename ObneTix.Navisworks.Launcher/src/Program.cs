/*
 * Takes a link passed as the first command-line argument, checks its path, and either shows a test
 * dialog or forwards the whole link by WM_COPYDATA to a top-level window whose title names
 * Navisworks and the requested version. If no such window exists, it starts Roamer.exe from the
 * standard install folder for that version, polls for its window and sends the link there. A named
 * mutex keeps a second launcher from doing any of this while one is running. Each step is appended
 * to a log file on the Desktop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObneTix.Navisworks.Launcher
{
    class Program
    {
        // Import native Windows API functions
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private const uint WM_COPYDATA = 0x004A;
        /// <summary>
        /// Both send sites put this value in dwData alongside the link.
        /// </summary>
        private const int ID_SWITCHBACK_COMMAND = 32811;

        // Creates a named mutex (only allows one Launcher instance to run at a time)
        private static Mutex mutex = new Mutex(true, "{ObneTixSyncLauncher-9F1AC367-6D59-4B42-99AA-3EF2D8E6544A}");

        [STAThread]
        static void Main(string[] args)
        {
            // With a zero timeout this does not block: while another process holds the named mutex
            // it returns false at once, so a second launcher logs and exits instead of queueing.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                try
                {
                    Log("Launcher started");
                    // Only args[0] is read; any further arguments are ignored.
                    if (args.Length > 0)
                    {
                        string uri = args[0];
                        Log($"Received URI: {uri}");

                        // Parse the URI to extract the version
                        UriParts parts = ParseUri(uri);
                        // Returning here still runs the finally below, so the mutex is released on
                        // this path too.
                        if (parts == null)
                        {
                            Log("Invalid URI format");
                            return;
                        }

                        // Handles the test URI without requiring Navisworks
                        if (parts.Action == "test")
                        {
                            MessageBox.Show("ObneTix Sync Launcher Test", "Test",
                                          MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        string version = parts.Version;
                        Log($"Navisworks version: {version}");

                        // Try to find the Navisworks window
                        IntPtr navisworksWindow = FindNavisworksWindow(version);

                        if (navisworksWindow != IntPtr.Zero)
                        {
                            Log("Navisworks window found");
                            SetForegroundWindow(navisworksWindow);
                            // WM_COPYDATA carries the command id and a UTF-16 copy of the whole
                            // URI, params included, which the system copies into the receiving
                            // process. SendMessage blocks until that window has processed the
                            // message.
                            var link = new COPYDATASTRUCT { dwData = (IntPtr)ID_SWITCHBACK_COMMAND, cbData = (uri.Length + 1) * 2, lpData = uri };
                            // The return value is ignored, and the full link is sent, not just
                            // Params.
                            SendMessage(navisworksWindow, WM_COPYDATA, IntPtr.Zero, ref link);
                            Log("Message sent to Navisworks");
                        }
                        else
                        {
                            // Navisworks is not running. Attempt to start it.
                            Log($"Navisworks window not found, attempting to launch version {version}");

                            // Main path for Navisworks installations; the version must fit in one
                            // folder name, so the path stays inside the Autodesk folder
                            string navisworksPath = $@"C:\Program Files\Autodesk\Navisworks Manage {version}\Roamer.exe";

                            // Short-circuit order means File.Exists is only asked about a path
                            // built from a single-segment version; failing either check shows the
                            // not-installed dialog.
                            if (version.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(navisworksPath))
                            {
                                try
                                {
                                    // Process.Start returns before the new window exists, which is
                                    // why the loop below polls.
                                    Process.Start(navisworksPath);
                                    Log($"Launched Navisworks {version}");

                                    // Wait for Navisworks window up to 20 seconds
                                    for (int i = 0; i < 10; i++)
                                    {
                                        // The first search happens only after the first 2000 ms
                                        // sleep; ten rounds give at most 20 seconds.
                                        Thread.Sleep(2000);
                                        navisworksWindow = FindNavisworksWindow(version);
                                        if (navisworksWindow != IntPtr.Zero)
                                        {
                                            var link = new COPYDATASTRUCT { dwData = (IntPtr)ID_SWITCHBACK_COMMAND, cbData = (uri.Length + 1) * 2, lpData = uri };
                                            SendMessage(navisworksWindow, WM_COPYDATA, IntPtr.Zero, ref link);
                                            Log("Message sent to newly launched Navisworks");
                                            // Breaking leaves navisworksWindow non-zero, so the
                                            // failure log below is skipped.
                                            break;
                                        }
                                    }

                                    // Reached with zero only after all ten searches missed; the
                                    // user gets no dialog, only a log entry.
                                    if (navisworksWindow == IntPtr.Zero)
                                    {
                                        Log("Failed to find Navisworks window after multiple attempts");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log($"Failed to launch Navisworks {version}: {ex.Message}");
                                    MessageBox.Show($"Failed to start Navisworks {version}. Error: {ex.Message}", "Error",
                                                  MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            else
                            {
                                Log($"Navisworks {version} not found at expected path");
                                MessageBox.Show($"Navisworks {version} not found. Please ensure it is installed.", "Error",
                                             MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    else
                    {
                        Log("No arguments provided");
                    }
                }
                finally
                {
                    // Runs on every exit after the mutex was acquired, including the early returns
                    // above.
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Log("Another instance is already running. Exiting.");
            }
        }

        // Attempts to find the main Navisworks window by its version number
        private static IntPtr FindNavisworksWindow(string version)
        {
            // With a zero parent, FindWindowEx walks top-level windows in Z order, starting after
            // this handle; zero starts at the first.
            IntPtr hwndAfter = IntPtr.Zero;

            while (true)
            {
                // Loop every window on the Desktop and retrieve its handle and title

                var hwndNext = FindWindowEx(IntPtr.Zero, hwndAfter, null, null);
                // A zero handle marks the end of the list, so the search ends with no match.
                if (hwndNext == IntPtr.Zero) break;

                StringBuilder title = new StringBuilder(256);
                // The buffer holds 255 characters plus the terminator, so longer titles are cut
                // before matching.
                GetWindowText(hwndNext, title, 256);
                string windowTitle = title.ToString();

                // Every top-level title is logged on every search, so each polling round adds a
                // full window list to the log.
                Log($"Found window: {windowTitle}");

                // Any title containing both "Navisworks" and the version qualifies, and the first
                // in enumeration order wins; an empty version matches any title containing
                // "Navisworks".
                if (windowTitle.Contains($"Autodesk Navisworks Manage {version}") ||
                    (windowTitle.Contains("Navisworks") && windowTitle.Contains(version)))
                {
                    Log($"Matching Navisworks window found: {windowTitle}");
                    return hwndNext;
                }

                hwndAfter = hwndNext;
            }

            return IntPtr.Zero;
        }

        // Splits the URI into three main components (version, action, and params)
        private static UriParts ParseUri(string uri)
        {
            try
            {
                // Expected format: {scheme}://switchback/navisworks/{version}/{action}[/{params}]
                var parts = uri.Split(new[] { "://" }, StringSplitOptions.None)[1].Split('/');
                // Segments after the fifth are dropped; Params is only the fifth segment, and its
                // query text, unlike the action's, is kept.
                if (parts.Length >= 4 && parts[0] == "switchback" && parts[1] == "navisworks")
                {
                    return new UriParts
                    {
                        Version = parts[2],
                        Action = parts[3].Split('?')[0],
                        Params = parts.Length > 4 ? parts[4] : null
                    };
                }
            }
            catch (Exception ex)
            {
                // Parse errors are only logged; the caller then sees null and reports an invalid
                // format.
                Log($"Error parsing URI: {ex.Message}");
            }

            return null;
        }

        // Log file area
        private static void Log(string message)
        {
            try
            {
                // The file sits on the current user's Desktop and is reopened and closed on every
                // call.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "launcher_log.txt");
                File.AppendAllText(logPath, $"{DateTime.Now}: {message}\n");
            }
            catch (Exception ex)
            {
                // A failed write never interrupts the launcher; the message only reaches the
                // console.
                Console.WriteLine($"Error writing to log: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The lParam of WM_COPYDATA: a number and the bytes that the receiving window gets a copy of.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        /// <summary>
        /// Counts bytes, including the terminating null, at two bytes per UTF-16 unit: a
        /// 3-character link gives (3 + 1) * 2 = 8.
        /// </summary>
        public int cbData;
        /// <summary>
        /// Marshalled as a pointer to a null-terminated UTF-16 buffer, which is the layout cbData
        /// is counted for.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpData;
    }

    /// <summary>
    /// Filled only by ParseUri; Params stays null when the link has no fifth segment.
    /// </summary>
    class UriParts
    {
        public string Version { get; set; }
        public string Action { get; set; }
        public string Params { get; set; }
    }
}

/*
 * Tests the launcher only through its log file and what a window received. One test opens an
 * xmessage window with the Navisworks title, runs the launcher with a switchback link, then checks
 * the log and uses xwininfo and xprop to read the bytes the window was given. The other test
 * checks that a malformed link is logged and goes no further.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ObneTix.Tests
{
    /// <summary>
    /// Runs the built launcher under Mono, as Windows would for a link, and reads its log from
    /// the Desktop folder of a fresh home. The forward path needs an X display (xvfb-run).
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// The launcher must find a window with exactly this title. The forward test opens one with
        /// it, and the log must name it.
        /// </summary>
        private const string NavisworksTitle = "Autodesk Navisworks Manage 2024";

        private static string RunLauncher(string link)
        {
            // A fresh home for each run, so the log read afterwards can only be this launcher's
            // own.
            string home = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            var start = new ProcessStartInfo("mono")
            {
                Arguments = $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObneTixNavisworksLauncher.exe")}\" \"{link}\"",
                UseShellExecute = false
            };
            // HOME and XDG_CONFIG_HOME point the user folders into the fresh home, so the Desktop
            // the log is read from is the one created above.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            using (var launcher = Process.Start(start))
            {
                // Waits at most 60 seconds and kills a launcher still running then. The log is
                // read either way.
                if (!launcher.WaitForExit(60000))
                {
                    launcher.Kill();
                }
            }
            return File.ReadAllText(Path.Combine(home, "Desktop", "launcher_log.txt"));
        }

        private static bool WindowExists()
        {
            var start = new ProcessStartInfo("xwininfo", $"-name \"{NavisworksTitle}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var probe = Process.Start(start))
            {
                // Both redirected streams are drained, so the probe can't block on a full pipe.
                probe.StandardOutput.ReadToEnd();
                probe.StandardError.ReadToEnd();
                probe.WaitForExit();
                // xwininfo exits with 0 only when a window with that name exists.
                return probe.ExitCode == 0;
            }
        }

        /// <summary>
        /// The bytes that the window was given a copy of, read as UTF-16 (empty when none).
        /// </summary>
        private static string ReceivedLink()
        {
            var start = new ProcessStartInfo("xprop", $"-name \"{NavisworksTitle}\" -f WM_COPYDATA 8x WM_COPYDATA")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var probe = Process.Start(start))
            {
                string output = probe.StandardOutput.ReadToEnd();
                probe.WaitForExit();
                // xprop prints the value after " = " as comma-separated hex bytes, which are
                // parsed one by one. Output with no " = " means the property is unset and gives no
                // bytes.
                var bytes = output.Contains(" = ") ? output.Substring(output.IndexOf(" = ") + 3).Split(',').Select(b => Convert.ToByte(b.Trim(), 16)).ToArray() : new byte[0];
                return Encoding.Unicode.GetString(bytes);
            }
        }

        [Fact]
        public void LinkIsForwardedToTheOpenNavisworksWindow()
        {
            using (var navisworks = Process.Start(new ProcessStartInfo("xmessage", $"-title \"{NavisworksTitle}\" model") { UseShellExecute = false }))
            {
                try
                {
                    // Polls up to 100 times at 100 ms, about ten seconds, until xmessage's window
                    // is up.
                    for (int i = 0; i < 100 && !WindowExists(); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    Assert.True(WindowExists(), "The window standing in for Navisworks did not open.");

                    string link = "obnetix://switchback/navisworks/2024/elementnavisguid?elementnavisguid=3f2a9c1e-0b7d-4c55-9e21-6a8d2f4b7c10";
                    string log = RunLauncher(link);

                    Assert.Contains("Navisworks version: 2024", log);
                    Assert.Contains("Matching Navisworks window found: " + NavisworksTitle, log);
                    Assert.Contains("Message sent to Navisworks", log);
                    // The window must have received the link as UTF-16 with a terminating null
                    // character after it.
                    Assert.Equal(link + "\0", ReceivedLink());
                }
                finally
                {
                    // The window is closed whether the test passed or failed, so it can't answer a
                    // later run.
                    if (!navisworks.HasExited)
                    {
                        navisworks.Kill();
                    }
                }
            }
        }

        [Fact]
        public void MalformedLinkIsOnlyLogged()
        {
            // A link without the switchback path: the launcher logs the error and stops before it
            // reads any version.
            string log = RunLauncher("obnetix://nothing");

            Assert.Contains("Invalid URI format", log);
            Assert.DoesNotContain("Navisworks version", log);
        }
    }
}

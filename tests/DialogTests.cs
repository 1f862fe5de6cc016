/*
 * Drives the setup's interactive mode through its message boxes. Each test starts
 * TaskCheckSetup.exe through SetupRun, and RunAnswering sends one key per expected box through
 * Answer, then reads the exit code with SetupRun.Exit. Answer finds the visible window named
 * "TaskCheck Setup", focuses it, presses the key and waits until that window is gone, so keys
 * reach the boxes in order. If the setup is still running after the keys, or a step throws, the
 * finally block kills it so no box outlives the test. The tests pair Return with exit code 0,
 * Escape with exit code 1, and then check what the setup left under Home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TaskCheckSetup.Tests
{
    /// <summary>
    /// Runs on a display and answers the setup's message boxes with xdotool as a user would.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void HelpShowsABoxAndChangesNothing()
        {
            using (SetupRun run = new SetupRun())
            {
                // One Return closes the help box, and neither the install nor the Start Menu
                // folder is created.
                Assert.Equal(0, RunAnswering(run, new[] { "--help" }, "Return"));
                Assert.False(Directory.Exists(run.InstallDir));
                Assert.False(Directory.Exists(run.StartMenuDir));

                Assert.Equal(0, run.Run("--silent"));
                // "/?" still only shows help when it comes with --uninstall, so the Start Menu
                // folder and the registry entry from the silent install stay.
                Assert.Equal(0, RunAnswering(run, new[] { "--uninstall", "/?" }, "Return"));
                Assert.True(Directory.Exists(run.StartMenuDir));
                Assert.True(File.Exists(run.EntryFile));
            }
        }

        [Fact]
        public void InstallWithDialogsAsksFirst()
        {
            using (SetupRun run = new SetupRun())
            {
                // Escape at the first box ends with 1 before anything is written, so the fresh
                // Home stays empty.
                Assert.Equal(1, RunAnswering(run, new string[0], "Escape"));
                Assert.Empty(Directory.GetFileSystemEntries(run.Home));

                // Two boxes are answered in turn; Answer waits for the first to close before
                // pressing the second key.
                Assert.Equal(0, RunAnswering(run, new string[0], "Return", "Return"));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "TaskCheckSetup.exe")));
                Assert.True(File.Exists(Path.Combine(run.StartMenuDir, "TaskCheck.lnk")));
                Assert.True(File.Exists(run.EntryFile));
            }
        }

        [Fact]
        public void UninstallWithDialogsAsksFirst()
        {
            using (SetupRun run = new SetupRun())
            {
                Assert.Equal(0, run.Run("--silent"));

                Assert.Equal(1, RunAnswering(run, new[] { "--uninstall" }, "Escape"));
                Assert.True(Directory.Exists(run.StartMenuDir));
                Assert.True(File.Exists(run.EntryFile));

                // The slash form of the switch is accepted as well, and uninstalling keeps the
                // installed files.
                Assert.Equal(0, RunAnswering(run, new[] { "/uninstall" }, "Return", "Return"));
                Assert.False(Directory.Exists(run.StartMenuDir));
                Assert.False(File.Exists(run.EntryFile));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "TaskCheckSetup.exe")));
            }
        }

        private static int RunAnswering(SetupRun run, string[] args, params string[] keys)
        {
            using (Process setup = run.Start(args))
            {
                try
                {
                    foreach (string key in keys)
                    {
                        Answer(key);
                    }
                    return SetupRun.Exit(setup);
                }
                finally
                {
                    if (!setup.HasExited)
                    {
                        // Kill(true) takes down the whole process tree started under mono, not
                        // only the first process.
                        setup.Kill(true);
                    }
                }
            }
        }

        /// <summary>
        /// Waits for a box of the setup, gives it the focus (there is no window manager to do so),
        /// presses the key, then waits until that box is gone, so that the next key goes to the
        /// next box.
        /// </summary>
        private static void Answer(string key)
        {
            // With --sync, xdotool blocks until a match shows; its output lists one window id per
            // line, and only the first is answered.
            string box = Xdotool("search", "--sync", "--onlyvisible", "--name", "TaskCheck Setup").Split('\n')[0];
            Xdotool("windowfocus", "--sync", box, "key", key);
            Stopwatch waited = Stopwatch.StartNew();
            // The box counts as closed once its id is no longer listed; the list is polled every
            // 100 ms for up to 30 seconds.
            while (Xdotool("search", "--onlyvisible", "--name", "TaskCheck Setup").Contains(box))
            {
                if (waited.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException("The box stayed open after " + key + ".");
                }
                Thread.Sleep(100);
            }
        }

        private static string Xdotool(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
            using (Process xdotool = Process.Start(info))
            {
                // The synced search is the call that can wait for long, so a 30-second timeout
                // here means no box appeared.
                if (!xdotool.WaitForExit(30000))
                {
                    xdotool.Kill(true);
                    throw new TimeoutException("No box of the setup showed.");
                }
                // Trim drops the trailing newline, so a single id compares as it is.
                return xdotool.StandardOutput.ReadToEnd().Trim();
            }
        }
    }
}

/*
 * Runs the setup without dialogs through SetupRun, using the switches /VerySilent, --silent and
 * --quiet, and checks the files, the stub's shortcut text and Mono's registry values it leaves
 * under a fresh Home. Shortcuts are read as the stub's "Key=value" lines ending in "\r\n", so most
 * assertions include that ending to pin the whole value. The tests cover a first install, a
 * reinstall over edited files, the redirection files taskcheck_home.txt and
 * taskcheck_install_dir.txt, uninstall and a failing install. Each test disposes its Home and Temp
 * folders at the end.
 */
using System;
using System.IO;
using Xunit;

namespace TaskCheckSetup.Tests
{
    public class SilentTests
    {
        [Fact]
        public void SilentInstallWritesPackageLinksAndUninstallEntry()
        {
            using (SetupRun run = new SetupRun())
            {
                Assert.Equal(0, run.Run("/VerySilent"));

                string install = run.InstallDir;
                string icon = Path.Combine(install, "assets", "taskcheck.ico");
                Assert.True(File.Exists(icon));
                Assert.True(File.Exists(Path.Combine(install, "site", "TaskCheck", "index.html")));
                Assert.True(File.Exists(Path.Combine(install, "data", "readme.txt")));
                Assert.True(File.Exists(Path.Combine(install, "TaskCheckSetup.exe")));

                string gui = run.StartMenuFile("TaskCheck.lnk");
                // The "\r\n" after the path makes sure the value ends there, so a longer path does
                // not pass.
                Assert.Contains("Target=" + Path.Combine(install, "TaskCheckGUI.exe") + "\r\n", gui);
                Assert.Contains("Arguments=--home \"" + install + "\"\r\n", gui);
                Assert.Contains("WorkingDirectory=" + install + "\r\n", gui);
                // The GUI shortcut uses icon index 0 in the package's icon file.
                Assert.Contains("IconLocation=" + icon + ",0\r\n", gui);
                string check = run.StartMenuFile("Pruefung starten.lnk");
                Assert.Contains("Target=" + Path.Combine(install, "TaskCheck.exe") + "\r\n", check);
                // The check shortcut's switches are fixed, and --home is followed by the install
                // folder in quotes.
                Assert.Contains("Arguments=--interval 71 --jitter-seconds 7 --fixed-interval --render-every 10 --limit-processes 120 --max-hotspots 999 --home \"" + install + "\"\r\n", check);
                Assert.Contains("WorkingDirectory=" + install + "\r\n", check);

                Assert.Contains("URL=" + new Uri(Path.Combine(install, "site", "TaskCheck", "index.html")).AbsoluteUri + "\r\n", run.StartMenuFile("Lokale Auswertung.url"));
                // The website link puts IconFile right after its URL line.
                Assert.Contains("URL=https://software.example/TaskCheck/\r\nIconFile=" + icon, run.StartMenuFile("Webseite.url"));

                // These values come from values.xml in Mono's registry folder; the uninstall
                // command quotes the exe path and adds --uninstall.
                Assert.Equal("\"" + Path.Combine(install, "TaskCheckSetup.exe") + "\" --uninstall", run.Entry("UninstallString"));
                Assert.Equal(install, run.Entry("TaskCheckHome"));
            }
        }

        [Fact]
        public void ReinstallKeepsDataFilesAndReplacesOtherPackageFiles()
        {
            using (SetupRun run = new SetupRun())
            {
                Assert.Equal(0, run.Run("--silent"));
                string data = Path.Combine(run.InstallDir, "data", "readme.txt");
                string page = Path.Combine(run.InstallDir, "site", "TaskCheck", "index.html");
                // The package page is read before editing it, so the reinstall can be checked
                // against the original content.
                string packagePage = File.ReadAllText(page);
                File.WriteAllText(data, "measured");
                File.WriteAllText(page, "edited");

                // After the reinstall, the edited data file keeps "measured", while the edited
                // page gets the package content back.
                Assert.Equal(0, run.Run("--quiet"));

                Assert.Equal("measured", File.ReadAllText(data));
                Assert.Equal(packagePage, File.ReadAllText(page));
            }
        }

        [Fact]
        public void HomeFileMovesWorkingDataOnlyWhenItNamesAnExistingFolder()
        {
            using (SetupRun run = new SetupRun())
            {
                string home = Path.Combine(run.Home, "Mein Arbeitsordner");
                Directory.CreateDirectory(home);
                Directory.CreateDirectory(Path.Combine(run.InstallDir, "backups"));
                // The home path is written with leading spaces, quotes and a trailing "\r\n", so
                // the setup must trim and unquote it before checking that the folder exists.
                File.WriteAllText(Path.Combine(run.InstallDir, "taskcheck_home.txt"), "  \"" + home + "\"\r\n");
                string[] logs = { "taskcheck_live.log", "taskcheck_monitor.pid", "taskcheck_crash.log", "install_render.log" };
                foreach (string log in logs)
                {
                    File.WriteAllText(Path.Combine(run.InstallDir, log), "old");
                }

                Assert.Equal(0, run.Run("--silent"));

                // With a valid home, the data, site and backups folders and the planted log and
                // pid files are gone from InstallDir, and the shortcuts point at the home folder.
                foreach (string d in new[] { "data", "site", "backups" })
                {
                    Assert.False(Directory.Exists(Path.Combine(run.InstallDir, d)), d);
                }
                foreach (string log in logs)
                {
                    Assert.False(File.Exists(Path.Combine(run.InstallDir, log)), log);
                }
                string gui = run.StartMenuFile("TaskCheck.lnk");
                Assert.Contains("Arguments=--home \"" + home + "\"\r\n", gui);
                Assert.Contains("WorkingDirectory=" + home + "\r\n", gui);
                // The space in "Mein Arbeitsordner" must appear as %20 in the local page URL.
                Assert.Contains("URL=file://" + home.Replace(" ", "%20") + "/site/TaskCheck/index.html", run.StartMenuFile("Lokale Auswertung.url"));

                // A home that is not an existing folder falls back to InstallDir, whose data stays.
                File.WriteAllText(Path.Combine(run.InstallDir, "taskcheck_home.txt"), Path.Combine(run.Home, "fehlt"));
                // The path "fehlt" was never created, so the reinstall puts back data/readme.txt
                // in InstallDir and the links use InstallDir again.
                Assert.Equal(0, run.Run("--silent"));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "data", "readme.txt")));
                Assert.Contains("Arguments=--home \"" + run.InstallDir + "\"\r\n", run.StartMenuFile("TaskCheck.lnk"));

                // A home that names InstallDir with a trailing separator is InstallDir too.
                File.WriteAllText(Path.Combine(run.InstallDir, "taskcheck_home.txt"), run.InstallDir + Path.DirectorySeparatorChar);
                // A trailing separator must not make InstallDir look like a different folder, so
                // its data is kept.
                Assert.Equal(0, run.Run("--silent"));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "data", "readme.txt")));
            }
        }

        [Fact]
        public void InstallDirFileMovesLinkTargetsButNotTheIcon()
        {
            using (SetupRun run = new SetupRun())
            {
                string programs = Path.Combine(run.Home, "Programme", "TaskCheck");
                Directory.CreateDirectory(run.InstallDir);
                // The quoted target folder is never created; the setup still points the link
                // targets into it.
                File.WriteAllText(Path.Combine(run.InstallDir, "taskcheck_install_dir.txt"), "\"" + programs + "\"");

                Assert.Equal(0, run.Run("--silent"));

                string gui = run.StartMenuFile("TaskCheck.lnk");
                Assert.Contains("Target=" + Path.Combine(programs, "TaskCheckGUI.exe") + "\r\n", gui);
                // The icon keeps coming from InstallDir's assets, not from the redirected folder.
                Assert.Contains("IconLocation=" + Path.Combine(run.InstallDir, "assets", "taskcheck.ico") + ",0\r\n", gui);
                Assert.Contains("Target=" + Path.Combine(programs, "TaskCheck.exe") + "\r\n", run.StartMenuFile("Pruefung starten.lnk"));
            }
        }

        [Fact]
        public void SilentUninstallRemovesStartMenuAndEntryAndKeepsInstallDir()
        {
            using (SetupRun run = new SetupRun())
            {
                Assert.Equal(0, run.Run("--silent"));

                // Uninstall wins over install whatever the order of the options.
                Assert.Equal(0, run.Run("--silent", "--uninstall"));

                // With --uninstall after --silent, the Start Menu folder and the registry entry
                // are removed, while the installed setup and its data file stay.
                Assert.False(Directory.Exists(run.StartMenuDir));
                Assert.False(File.Exists(run.EntryFile));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "TaskCheckSetup.exe")));
                Assert.True(File.Exists(Path.Combine(run.InstallDir, "data", "readme.txt")));
                // A second uninstall, with the switches in the other order and nothing left to
                // remove, still ends with 0.
                Assert.Equal(0, run.Run("--uninstall", "--silent"));
            }
        }

        [Fact]
        public void FailureExitsWithTwoAndWritesErrorLog()
        {
            using (SetupRun run = new SetupRun())
            {
                // The parent folder exists, but InstallDir is a plain file, so the setup cannot
                // create the folder it needs.
                Directory.CreateDirectory(Path.GetDirectoryName(run.InstallDir));
                File.WriteAllText(run.InstallDir, "no folder");

                // Exit code 2 marks a failed run, unlike 1 for a declined dialog.
                Assert.Equal(2, run.Run("--silent"));

                // The log is found in Temp because SetupRun points TMPDIR there for the setup.
                Assert.Contains("Exception", File.ReadAllText(Path.Combine(run.Temp, "TaskCheckSetup-error.log")));
            }
        }
    }
}

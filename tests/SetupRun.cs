using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TaskCheckSetup.Tests
{
    /// <summary>
    /// Runs the built TaskCheckSetup.exe under mono as a user would, with its own HOME and TMPDIR,
    /// and names the places where Mono puts what the setup writes.
    /// </summary>
    internal sealed class SetupRun : IDisposable
    {
        private static readonly string Exe = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "TaskCheckSetup.exe"));

        public readonly string Home = Directory.CreateTempSubdirectory("taskcheck-home").FullName;
        public readonly string Temp = Directory.CreateTempSubdirectory("taskcheck-tmp").FullName;

        public string InstallDir
        {
            get { return Path.Combine(Home, ".local", "share", "ZensatraSoftware", "TaskCheck"); }
        }

        public string StartMenuDir
        {
            get { return Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "ZensatraSoftware", "TaskCheck"); }
        }

        public string EntryFile
        {
            get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "taskcheck", "values.xml"); }
        }

        public Process Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { UseShellExecute = false };
            info.ArgumentList.Add(Exe);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["HOME"] = Home;
            info.Environment["TMPDIR"] = Temp;
            // Mono would take these over HOME for LocalApplicationData and ApplicationData.
            info.Environment.Remove("XDG_DATA_HOME");
            info.Environment.Remove("XDG_CONFIG_HOME");
            return Process.Start(info);
        }

        public int Run(params string[] args)
        {
            using (Process setup = Start(args))
            {
                return Exit(setup);
            }
        }

        /// <summary>
        /// Waits a bounded time for the setup to end and kills it when it does not.
        /// </summary>
        public static int Exit(Process setup)
        {
            if (!setup.WaitForExit(60000))
            {
                setup.Kill(true);
                throw new TimeoutException("TaskCheckSetup.exe did not end.");
            }
            return setup.ExitCode;
        }

        public string StartMenuFile(string name)
        {
            return File.ReadAllText(Path.Combine(StartMenuDir, name));
        }

        public string Entry(string name)
        {
            return XDocument.Load(EntryFile).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
        }

        public void Dispose()
        {
            Directory.Delete(Home, true);
            Directory.Delete(Temp, true);
        }
    }
}

/*
 * Installs or removes a per-user application without administrator rights. Main reads the
 * switches, asks for consent unless silent, then runs Install or Uninstall and maps success,
 * cancel and failure to exit codes 0, 1 and 2. Install unpacks an embedded zip into a folder under
 * local application data, clears leftover working files there, copies the running setup next to
 * it, writes Start menu shortcuts and registers an uninstall entry in the current user's registry
 * hive. Two optional text files in the install folder redirect the working-data folder and the
 * shortcut targets, and the properties that read them fall back to the install folder. Uninstall
 * removes only the Start menu folder and the registry entry, so installed files and working data
 * stay on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TaskCheckSetup
{
    internal static partial class Program
    {
        private const string AppName = "TaskCheck";
        private const string Publisher = "ZensatraSoftware";
        private const string Version = "1.0.0";
        private const string PublicUrl = "https://software.example/TaskCheck/";
        /// <summary>
        /// Text file in InstallDir whose trimmed content becomes ProjectHome, but only when it
        /// names a folder that exists.
        /// </summary>
        private const string HomeFile = "taskcheck_home.txt";
        /// <summary>
        /// Text file in InstallDir whose trimmed content becomes the folder of the shortcut
        /// targets; unlike HomeFile, the folder is not checked for existence.
        /// </summary>
        private const string InstallDirFile = "taskcheck_install_dir.txt";

        /// <summary>
        /// Recomputed on every read as LocalApplicationData\&lt;Publisher&gt;\TaskCheck; every
        /// extracted file, the setup copy and the registry values derive from it.
        /// </summary>
        private static string InstallDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Publisher,
                    AppName);
            }
        }

        /// <summary>
        /// The per-user Start menu folder for the app; Uninstall deletes this whole folder
        /// recursively, so anything else placed inside it is lost too.
        /// </summary>
        private static string StartMenuDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs", Publisher, AppName);
            }
        }

        /// <summary>
        /// Re-reads HomeFile on every access, so its value can change within one run, for example
        /// once ExtractPayload has unpacked that file. Surrounding whitespace and quotes are
        /// stripped, so a content of "D:\Work" yields D:\Work. A missing, blank or unreadable file,
        /// or one naming a folder that doesn't exist, falls back to InstallDir.
        /// </summary>
        private static string ProjectHome
        {
            get
            {
                string homeFile = Path.Combine(InstallDir, HomeFile);
                try
                {
                    if (File.Exists(homeFile))
                    {
                        string home = File.ReadAllText(homeFile).Trim().Trim('"');
                        if (!string.IsNullOrWhiteSpace(home) && Directory.Exists(home))
                        {
                            return home;
                        }
                    }
                }
                catch
                {
                    // Fall back to the installation directory below.
                }
                return InstallDir;
            }
        }

        /// <summary>
        /// Same trimming as ProjectHome, but any non-blank content is used as it stands; it only
        /// decides where CreateShortcuts points the two .lnk targets.
        /// </summary>
        private static string ShortcutInstallDir
        {
            get
            {
                string installDirFile = Path.Combine(InstallDir, InstallDirFile);
                try
                {
                    if (File.Exists(installDirFile))
                    {
                        string install = File.ReadAllText(installDirFile).Trim().Trim('"');
                        if (!string.IsNullOrWhiteSpace(install))
                        {
                            return install;
                        }
                    }
                }
                catch
                {
                    // Fall back to the default installation directory below.
                }
                return InstallDir;
            }
        }

        /// <summary>
        /// The message boxes and the COM shell-link object used by CreateShortcut run on this
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = false;
            bool uninstall = false;
            // Switches are matched case-insensitively and in any order, and unknown ones are
            // ignored; a help switch returns 0 at once, before any install or uninstall work.
            foreach (string arg in args)
            {
                string lower = arg.ToLowerInvariant();
                if (lower == "--help" || lower == "-h" || lower == "/?")
                {
                    MessageBox.Show(
                        "TaskCheckSetup.exe [--silent|--quiet|/silent|/quiet]\n" +
                        "TaskCheckSetup.exe --uninstall [--silent]\n\n" +
                        "Installationsziel:\n" + InstallDir,
                        "TaskCheck Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                if (lower == "--uninstall" || lower == "/uninstall")
                {
                    uninstall = true;
                }
                if (lower == "--silent" || lower == "--quiet" || lower == "/silent" || lower == "/quiet" || lower == "/verysilent")
                {
                    silent = true;
                }
            }

            try
            {
                // The uninstall prompt shows ProjectHome because that data is deliberately left on
                // disk.
                if (uninstall)
                {
                    if (!silent)
                    {
                        DialogResult consent = MessageBox.Show(
                            "TaskCheck wird aus Startmenue und Windows-Programmliste entfernt.\n\nLokale Messdaten bleiben im Arbeitsordner erhalten:\n" + ProjectHome,
                            "TaskCheck Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                        if (consent != DialogResult.OK)
                        {
                            // Cancelling returns 1 before anything on disk or in the registry has
                            // changed.
                            return 1;
                        }
                    }
                    Uninstall();
                    if (!silent)
                    {
                        MessageBox.Show(
                            "TaskCheck wurde aus Startmenue und Programmliste entfernt. Lokale Messdaten wurden nicht geloescht.",
                            "TaskCheck Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                if (!silent)
                {
                    DialogResult consent = MessageBox.Show(
                        "TaskCheck wird pro Benutzer installiert oder aktualisiert:\n\n" + InstallDir,
                        "TaskCheck Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (consent != DialogResult.OK)
                    {
                        return 1;
                    }
                }

                Install();
                if (!silent)
                {
                    MessageBox.Show(
                        "TaskCheck wurde installiert:\n\n" + InstallDir + "\n\nArbeitsdaten:\n" + ProjectHome,
                        "TaskCheck Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    MessageBox.Show(ex.ToString(), "TaskCheck Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // The temp-folder log is written even in silent mode, where it is the only record
                // of the failure; an error while writing it is swallowed so exit code 2 is still
                // returned.
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "TaskCheckSetup-error.log"), ex.ToString());
                }
                catch
                {
                    // The message box above is the primary error channel.
                }
                return 2;
            }
        }

        /// <summary>
        /// Order matters: the folders must exist before extraction. Extraction runs before cleanup
        /// so that a home file shipped in the payload already counts. CopySelf runs before
        /// RegisterUninstall so the registered uninstall command points at an existing copy. The
        /// shortcuts read ProjectHome and ShortcutInstallDir only after the payload is in place.
        /// </summary>
        private static void Install()
        {
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(StartMenuDir);
            ExtractPayload();
            CleanupInstallDirWorkingCopies();
            CopySelf();
            CreateShortcuts();
            RegisterUninstall();
        }

        /// <summary>
        /// Removes working data left in InstallDir, but only when ProjectHome points to a different
        /// folder. For example, with the home at D:\Work, InstallDir\data, site and backups are
        /// deleted. Because this runs after ExtractPayload, any content just unpacked into those
        /// folders is removed as well.
        /// </summary>
        private static void CleanupInstallDirWorkingCopies()
        {
            string home = ProjectHome;
            // When the home is the installation folder, these folders are the live working data
            // and must stay. Both paths are compared as full paths without a trailing separator,
            // ignoring case, so that another spelling of the same folder still matches.
            if (string.Equals(Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(InstallDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The three folders are deleted recursively together with everything inside them;
            // missing ones are skipped.
            string[] dirs = { "data", "site", "backups" };
            foreach (string d in dirs)
            {
                string path = Path.Combine(InstallDir, d);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            string[] files = { "taskcheck_live.log", "taskcheck_monitor.pid", "taskcheck_crash.log", "install_render.log" };
            foreach (string f in files)
            {
                string path = Path.Combine(InstallDir, f);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Unpacks the embedded resource named exactly "TaskCheckPayload.zip" into InstallDir. A
        /// missing resource throws, which Main turns into exit code 2.
        /// </summary>
        private static void ExtractPayload()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream payload = assembly.GetManifestResourceStream("TaskCheckPayload.zip"))
            {
                if (payload == null)
                {
                    throw new InvalidOperationException("Payload nicht gefunden.");
                }
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Zip names use '/', so "data/settings.json" becomes
                        // InstallDir\data\settings.json on Windows.
                        string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Entries with an empty or blank name are skipped.
                        if (String.IsNullOrWhiteSpace(relative)) continue;
                        string destination = Path.Combine(InstallDir, relative);
                        // An entry whose name ends in '/' is a directory entry and only creates
                        // the folder.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        else
                        {
                            // Never overwrite user working data, even when a new package is installed.
                            if (relative.StartsWith("data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(destination))
                            {
                                continue;
                            }
                            // Parent folders are created for each file because an archive need not
                            // contain separate directory entries.
                            string parent = Path.GetDirectoryName(destination);
                            if (!String.IsNullOrEmpty(parent))
                            {
                                Directory.CreateDirectory(parent);
                            }
                            // Every file outside data is overwritten on reinstall, so files
                            // replaced by the user there are reset to the packaged version.
                            entry.ExtractToFile(destination, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places a copy of the running setup in InstallDir so the registered uninstall commands
        /// still work after the downloaded setup is gone; when already running from that copy, the
        /// copy step is skipped.
        /// </summary>
        private static void CopySelf()
        {
            string source = Application.ExecutablePath;
            string destination = Path.Combine(InstallDir, "TaskCheckSetup.exe");
            if (!String.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, destination, true);
            }
        }

        /// <summary>
        /// Writes two .lnk shortcuts and two .url shortcuts into StartMenuDir. The two environment
        /// variables are set only for this process and do not touch the user's stored environment.
        /// The home path is wrapped in quotes so a path with spaces stays one argument. The icon
        /// always comes from InstallDir, while the shortcut targets come from ShortcutInstallDir.
        /// </summary>
        private static void CreateShortcuts()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EnvironmentVariableTarget.Process);
            string iconPath = Path.Combine(InstallDir, "assets", "taskcheck.ico");
            string home = ProjectHome;
            string argsBase = "--home \"" + home + "\"";
            string installDir = ShortcutInstallDir;
            CreateShortcut(Path.Combine(StartMenuDir, "TaskCheck.lnk"), Path.Combine(installDir, "TaskCheckGUI.exe"), argsBase, home, iconPath);
            CreateShortcut(Path.Combine(StartMenuDir, "Pruefung starten.lnk"), Path.Combine(installDir, "TaskCheck.exe"), "--interval 71 --jitter-seconds 7 --fixed-interval --render-every 10 --limit-processes 120 --max-hotspots 999 --home \"" + home + "\"", home, iconPath);
            CreateUrl(Path.Combine(StartMenuDir, "Lokale Auswertung.url"), new Uri(Path.Combine(home, "site", AppName, "index.html")).AbsoluteUri, iconPath);
            CreateUrl(Path.Combine(StartMenuDir, "Webseite.url"), PublicUrl, iconPath);
        }

        /// <summary>
        /// An existing shortcut is deleted first, so every install rewrites target, arguments and
        /// icon. A null working directory falls back to the target's folder. The icon is set only
        /// when the .ico file exists.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string arguments, string workingDirectory, string iconPath)
        {
            if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
            // The cast asks the COM shell-link object for its IShellLinkW interface.
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(targetPath);
            link.SetArguments(arguments ?? "");
            link.SetWorkingDirectory(workingDirectory ?? Path.GetDirectoryName(targetPath));
            if (File.Exists(iconPath))
            {
                link.SetIconLocation(iconPath, 0);
            }
            // The same object is cast again to IPersistFile, whose Save writes the .lnk file to
            // disk.
            IPersistFile file = (IPersistFile)link;
            file.Save(shortcutPath, true);
        }

        /// <summary>
        /// Writes an internet shortcut in INI format, overwriting any existing file; the IconFile
        /// and IconIndex lines are added only when the icon exists.
        /// </summary>
        private static void CreateUrl(string path, string url, string iconPath)
        {
            string iconLines = (File.Exists(iconPath)) ? ("IconFile=" + iconPath + "\r\nIconIndex=0\r\n") : "";
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + url + "\r\n" + iconLines);
        }

        /// <summary>
        /// Fills the entry that the Windows installed-programs list reads for the current user.
        /// CreateSubKey opens an existing key or creates one, so a reinstall overwrites the same
        /// values. NoModify and NoRepair set to 1 leave only the uninstall action. TaskCheckHome
        /// records the working folder that was in use at install time.
        /// </summary>
        private static void RegisterUninstall()
        {
            string appPath = Path.Combine(InstallDir, "TaskCheckSetup.exe");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskCheck"))
            {
                // A null key ends registration silently, without an error reaching Main.
                if (key == null) return;
                key.SetValue("DisplayName", AppName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", Version, RegistryValueKind.String);
                key.SetValue("Publisher", Publisher, RegistryValueKind.String);
                key.SetValue("InstallLocation", InstallDir, RegistryValueKind.String);
                key.SetValue("DisplayIcon", Path.Combine(InstallDir, "assets", "taskcheck.ico"), RegistryValueKind.String);
                key.SetValue("URLInfoAbout", PublicUrl, RegistryValueKind.String);
                key.SetValue("TaskCheckHome", ProjectHome, RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + appPath + "\" --uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", "\"" + appPath + "\" --uninstall --silent", RegistryValueKind.String);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Passing false makes a missing registry key no error, so running uninstall twice still
        /// succeeds. InstallDir and ProjectHome are left untouched.
        /// </summary>
        private static void Uninstall()
        {
            if (Directory.Exists(StartMenuDir))
            {
                Directory.Delete(StartMenuDir, true);
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskCheck", false);
        }

        /// <summary>
        /// COM calls methods by their position in the vtable, so every member must stay declared in
        /// this exact order, including the ones never called.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath(IntPtr pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription(IntPtr pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory(IntPtr pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments(IntPtr pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation(IntPtr pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// GetClassID belongs to the base interface and must stay first because interop
        /// declarations list inherited methods before their own; only Save is used, to write the
        /// shortcut file.
        /// </summary>
        [ComImport]
        [Guid("0000010b-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPersistFile
        {
            void GetClassID(out Guid pClassID);
            void IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, bool fRemember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
        }
    }
}

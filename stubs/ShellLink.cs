// Stand-in for the Windows shell's link object (src/ShellLink.cs), which Mono cannot create
// because it has no COM. Off Windows the build compiles this class instead. It keeps what
// CreateShortcut sets and Save writes it to the shortcut file as plain text lines; members that
// the setup never calls throw NotSupportedException.
using System;
using System.IO;

namespace TaskCheckSetup
{
    internal static partial class Program
    {
        /// <summary>
        /// Only Save writes anything; the four setters just keep their value and check nothing.
        /// </summary>
        private class ShellLink : IShellLinkW, IPersistFile
        {
            private string path = "";
            private string arguments = "";
            private string workingDirectory = "";
            private string iconPath = "";
            private int iconIndex;

            public void SetPath(string pszFile)
            {
                path = pszFile;
            }

            public void SetArguments(string pszArgs)
            {
                arguments = pszArgs;
            }

            public void SetWorkingDirectory(string pszDir)
            {
                workingDirectory = pszDir;
            }

            public void SetIconLocation(string pszIconPath, int iIcon)
            {
                iconPath = pszIconPath;
                iconIndex = iIcon;
            }

            /// <summary>
            /// fRemember is ignored and the file is overwritten as plain text, unlike the Windows
            /// link object, which writes the binary shell link format and, when fRemember is true,
            /// makes the saved file its current file.
            /// </summary>
            public void Save(string pszFileName, bool fRemember)
            {
                File.WriteAllText(pszFileName,
                    "Target=" + path + "\r\n" +
                    "Arguments=" + arguments + "\r\n" +
                    "WorkingDirectory=" + workingDirectory + "\r\n" +
                    "IconLocation=" + iconPath + "," + iconIndex + "\r\n");
            }

            public void GetPath(IntPtr pszFile, int cchMaxPath, IntPtr pfd, uint fFlags)
            {
                throw new NotSupportedException();
            }

            public void GetIDList(out IntPtr ppidl)
            {
                throw new NotSupportedException();
            }

            public void SetIDList(IntPtr pidl)
            {
                throw new NotSupportedException();
            }

            public void GetDescription(IntPtr pszName, int cchMaxName)
            {
                throw new NotSupportedException();
            }

            public void SetDescription(string pszName)
            {
                throw new NotSupportedException();
            }

            public void GetWorkingDirectory(IntPtr pszDir, int cchMaxPath)
            {
                throw new NotSupportedException();
            }

            public void GetArguments(IntPtr pszArgs, int cchMaxPath)
            {
                throw new NotSupportedException();
            }

            public void GetHotkey(out short pwHotkey)
            {
                throw new NotSupportedException();
            }

            public void SetHotkey(short wHotkey)
            {
                throw new NotSupportedException();
            }

            public void GetShowCmd(out int piShowCmd)
            {
                throw new NotSupportedException();
            }

            public void SetShowCmd(int iShowCmd)
            {
                throw new NotSupportedException();
            }

            public void GetIconLocation(IntPtr pszIconPath, int cchIconPath, out int piIcon)
            {
                throw new NotSupportedException();
            }

            public void SetRelativePath(string pszPathRel, uint dwReserved)
            {
                throw new NotSupportedException();
            }

            public void Resolve(IntPtr hwnd, uint fFlags)
            {
                throw new NotSupportedException();
            }

            public void GetClassID(out Guid pClassID)
            {
                throw new NotSupportedException();
            }

            public void IsDirty()
            {
                throw new NotSupportedException();
            }

            public void Load(string pszFileName, uint dwMode)
            {
                throw new NotSupportedException();
            }

            public void SaveCompleted(string pszFileName)
            {
                throw new NotSupportedException();
            }

            public void GetCurFile(out string ppszFileName)
            {
                throw new NotSupportedException();
            }
        }
    }
}

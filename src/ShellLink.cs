using System.Runtime.InteropServices;

namespace TaskCheckSetup
{
    internal static partial class Program
    {
        /// <summary>
        /// The Windows shell's link object. CreateShortcut uses it through IShellLinkW and
        /// IPersistFile.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}

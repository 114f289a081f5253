// Replaces the maker's NativeWrappers: kernel32's CreateFile and the known folders.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NativeWrappers
{
    public static class Kernel32
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    }

    public enum KnownFolder
    {
        Downloads
    }

    public static class KnownFolders
    {
        public static bool TryGetPath(KnownFolder folder, out string path)
        {
            // Joins the profile folder and the enum name rather than asking the shell, so a moved
            // Downloads folder gives false.
            var candidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
            path = Directory.Exists(candidate) ? candidate : string.Empty;
            return path.Length > 0;
        }
    }
}

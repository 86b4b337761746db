/*
 * Resolves the user's Downloads folder once, at type initialization. When the Shell call fails or
 * returns a blank path, it falls back to the Downloads subfolder of the user profile.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ExplorateurPlus
{
    // Known-folder Shell resolution for the common Downloads destination.
    internal static class WindowsFolders
    {
        /// <summary>
        /// This field must stay declared before Downloads: static fields initialize in textual
        /// order, and ResolveDownloads may return this value.
        /// </summary>
        internal static readonly string LegacyDownloads = CopyEngine.Normalize(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        internal static readonly string Downloads = ResolveDownloads();

        [DllImport("shell32.dll", ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

        private static string ResolveDownloads()
        {
            // FOLDERID_Downloads, KF_FLAG_DONT_VERIFY; redirected locations stay complete paths.
            Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr raw = IntPtr.Zero;
            // The Shell allocates the returned string. The finally frees it on every path, and
            // FreeCoTaskMem ignores the zero pointer left by a failed call.
            try
            {
                if (SHGetKnownFolderPath(ref id, 0x4000, IntPtr.Zero, out raw) >= 0)
                {
                    string path = Marshal.PtrToStringUni(raw);
                    if (!string.IsNullOrWhiteSpace(path)) return CopyEngine.Normalize(path);
                }
                return LegacyDownloads;
            }
            finally { Marshal.FreeCoTaskMem(raw); }
        }
    }
}

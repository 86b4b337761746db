using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;

namespace ExplorateurPlus
{
    /// <summary>What the recycle bin holds on all drives. The default value is "not known".</summary>
    internal struct RecycleBinState
    {
        internal readonly bool Known;
        internal readonly long Bytes;
        internal readonly long Items;

        internal RecycleBinState(long bytes, long items) { Known = true; Bytes = bytes; Items = items; }
    }

    /// <summary>The Windows recycle bin of the current user, through the shell.</summary>
    internal static class RecycleBin
    {
        const int CsidlBitBucket = 0x0a;
        const uint SeeMaskInvokeIdList = 0x0000000C;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string rootPath, IntPtr info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr owner, string rootPath, uint flags);

        [DllImport("shell32.dll")]
        static extern int SHGetSpecialFolderLocation(IntPtr owner, int folder, out IntPtr idList);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ShellExecuteEx(ref ShellExecuteInfo info);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ShellExecuteInfo
        {
            public int Size;
            public uint Mask;
            public IntPtr Owner;
            public string Verb;
            public string File;
            public string Parameters;
            public string Directory;
            public int Show;
            public IntPtr Instance;
            public IntPtr IdList;
            public string Class;
            public IntPtr ClassKey;
            public uint HotKey;
            public IntPtr IconOrMonitor;
            public IntPtr Process;
        }

        /// <summary>The user's recycle-bin folder on each ready fixed drive ($Recycle.Bin\SID).</summary>
        internal static IEnumerable<string> UserFolders()
        {
            string sid;
            using (var identity = WindowsIdentity.GetCurrent()) sid = identity.User == null ? null : identity.User.Value;
            if (sid == null) yield break;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string folder = null;
                try
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                        folder = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (folder != null && Directory.Exists(folder)) yield return folder;
            }
        }

        /// <summary>Size and item count over all drives; a failed query gives the unknown state.</summary>
        internal static RecycleBinState Read()
        {
            // SHQUERYRBINFO: a DWORD size then two 64-bit counts, packed on 32-bit Windows and
            // aligned on 8 bytes on 64-bit Windows.
            int offset = IntPtr.Size == 8 ? 8 : 4;
            IntPtr info = Marshal.AllocHGlobal(offset + 16);
            try
            {
                Marshal.WriteInt32(info, offset + 16);
                if (SHQueryRecycleBin(null, info) != 0) return new RecycleBinState();
                return new RecycleBinState(Marshal.ReadInt64(info, offset), Marshal.ReadInt64(info, offset + 8));
            }
            finally { Marshal.FreeHGlobal(info); }
        }

        internal static void Open()
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true }).Dispose();
        }

        /// <summary>Empties the bin of every drive; the shell asks for confirmation and shows the progress.</summary>
        internal static void EmptyAll(Window owner)
        {
            // A refusal at the shell's question, or an empty bin, ends here without a message.
            SHEmptyRecycleBin(Handle(owner), null, 0);
        }

        /// <summary>Opens the shell's properties sheet of the recycle bin.</summary>
        internal static void ShowProperties(Window owner)
        {
            IntPtr idList;
            int result = SHGetSpecialFolderLocation(IntPtr.Zero, CsidlBitBucket, out idList);
            if (result != 0) throw new Win32Exception(result);
            try
            {
                var info = new ShellExecuteInfo
                {
                    Size = Marshal.SizeOf(typeof(ShellExecuteInfo)),
                    Mask = SeeMaskInvokeIdList,
                    Owner = Handle(owner),
                    Verb = "properties",
                    IdList = idList,
                    Show = 1
                };
                if (!ShellExecuteEx(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Marshal.FreeCoTaskMem(idList); }
        }

        static IntPtr Handle(Window owner)
        {
            return owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
        }
    }
}

/*
 * Finds a 64-bit VLC 3 installation and loads its libraries, then creates one shared libvlc
 * instance for playback code. InstallDirectory collects candidate folders from the registry and
 * the Program Files default, and accepts the first with both DLLs, a plugins folder, an x64 PE
 * header and file major version 3. The Instance getter loads the libraries by full path with the
 * install folder as the DLL search directory, then calls libvlc_new. After that, the DllImport
 * declarations in Native bind to the modules that are already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    /// <summary>
    /// Loads the installed 64 bit VLC 3 runtime from its own installation
    /// directory. Nothing is copied into, or resolved through, the PATH.
    /// </summary>
    public static class VlcRuntime
    {
        public const string Windows = "Windows";
        public const string Vlc = "VLC";
        public const string DownloadPage = "https://www.videolan.org/vlc/";
        /// <summary>
        /// Handle from libvlc_new; zero until the first successful Instance call, then reused for
        /// the life of the process.
        /// </summary>
        private static IntPtr instance;
        private static bool loadAttempted;
        /// <summary>
        /// Message of a failed load; while it is set after an attempt, later Instance calls rethrow
        /// it without retrying.
        /// </summary>
        private static string loadError;

        public static string Normalize(string engine)
        {
            // Any value other than a case-insensitive match for VLC, including null, maps to
            // Windows.
            return string.Equals(engine, Vlc, StringComparison.OrdinalIgnoreCase) ? Vlc : Windows;
        }

        public static string InstallDirectory()
        {
            var candidates = new List<string>();
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                try
                {
                    // Registry access errors only skip that root; the Program Files default is
                    // still tried.
                    using (var sub = root.OpenSubKey(@"SOFTWARE\VideoLAN\VLC"))
                    {
                        var directory = (sub == null ? null : sub.GetValue("InstallDir")) as string;
                        // Trims surrounding quotes so a value stored as a quoted path still
                        // combines into valid file paths.
                        if (!string.IsNullOrWhiteSpace(directory)) candidates.Add(directory.Trim().Trim('"'));
                    }
                }
                catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", Vlc));
            // HKLM, then HKCU, then the default folder are tried in order; duplicates are compared
            // case-insensitively, and the first folder passing every check wins.
            foreach (var directory in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    var library = Path.Combine(directory, "libvlc.dll");
                    if (!File.Exists(library) || !File.Exists(Path.Combine(directory, "libvlccore.dll")) || !Directory.Exists(Path.Combine(directory, "plugins"))) continue;
                    // Rejects a 32-bit build, which a 64-bit process could not load.
                    if (!Is64Bit(library)) continue;
                    var version = FileVersionInfo.GetVersionInfo(library);
                    if (version.FileMajorPart != 3) continue;
                    return directory;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            return null;
        }

        /// <summary>
        /// Once loaded this is true without disk access; otherwise each call probes the registry
        /// and disk again.
        /// </summary>
        public static bool Available { get { return instance != IntPtr.Zero || InstallDirectory() != null; } }
        public static string InstalledVersion()
        {
            var directory = InstallDirectory();
            try { return directory == null ? null : FileVersionInfo.GetVersionInfo(Path.Combine(directory, "libvlc.dll")).ProductVersion; }
            catch (IOException) { return null; }
        }
        private static bool Is64Bit(string file)
        {
            using (var input = File.OpenRead(file))
            using (var reader = new BinaryReader(input))
            {
                if (input.Length < 64 || reader.ReadUInt16() != 0x5A4D) return false; // MZ
                // Offset 60 of the DOS header holds the file offset of the PE header.
                input.Position = 60;
                var offset = reader.ReadInt32();
                // Six bytes must remain: the 4-byte signature and then the 2-byte machine field.
                if (offset <= 0 || offset + 6 > input.Length) return false;
                input.Position = offset;
                if (reader.ReadUInt32() != 0x00004550) return false; // PE
                return reader.ReadUInt16() == 0x8664; // x64
            }
        }
        public static IntPtr Instance
        {
            get
            {
                if (instance != IntPtr.Zero) return instance;
                // A missing-install failure resets loadAttempted below, so a later call searches
                // again; a load or startup failure keeps loadError and fails fast.
                if (loadAttempted && loadError != null) throw new InvalidOperationException(loadError);
                loadAttempted = true;
                var directory = InstallDirectory();
                if (directory == null)
                {
                    loadError = L10n.T("VLC 64 bits (version 3) n’est pas installé sur ce PC.");
                    loadAttempted = false;
                    throw new InvalidOperationException(loadError);
                }
                // Points the DLL search at the install folder so the dependencies of the VLC DLLs
                // resolve there; the finally block restores the default search order.
                Native.SetDllDirectory(directory);
                try
                {
                    // libvlccore is loaded before libvlc, each by full path.
                    if (Native.LoadLibrary(Path.Combine(directory, "libvlccore.dll")) == IntPtr.Zero ||
                        Native.LoadLibrary(Path.Combine(directory, "libvlc.dll")) == IntPtr.Zero)
                    {
                        loadError = L10n.T("Chargement de VLC impossible : ") + directory;
                        throw new InvalidOperationException(loadError);
                    }
                }
                finally { Native.SetDllDirectory(null); }
                var options = new[] { "--no-video-title-show", "--no-osd", "--no-snapshot-preview", "--no-stats", "--quiet", "--no-media-library", "--no-sub-autodetect-file" };
                // libvlc_new takes ANSI C strings, so each option is copied to unmanaged memory
                // and freed once the call returns.
                var pointers = options.Select(a => Marshal.StringToHGlobalAnsi(a)).ToArray();
                try { instance = Native.libvlc_new(pointers.Length, pointers); }
                finally { foreach (var pointer in pointers) Marshal.FreeHGlobal(pointer); }
                if (instance == IntPtr.Zero) { loadError = L10n.T("VLC n’a pas pu démarrer."); throw new InvalidOperationException(loadError); }
                return instance;
            }
        }

        internal static byte[] Utf8(string text)
        {
            // The trailing NUL lets the byte array be passed as a C string to
            // libvlc_media_new_path, libvlc_media_new_location and libvlc_media_add_option.
            return Encoding.UTF8.GetBytes(text + "\0");
        }

        /// <summary>
        /// Cdecl entry points of libvlc; byte[] parameters expect the NUL-terminated UTF-8 produced
        /// by Utf8.
        /// </summary>
        internal static class Native
        {
            private const CallingConvention C = CallingConvention.Cdecl;
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetDllDirectory(string path);
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] public static extern IntPtr LoadLibrary(string path);
            [DllImport("libvlc", CallingConvention = C)] public static extern IntPtr libvlc_new(int argc, IntPtr[] argv);
            [DllImport("libvlc", CallingConvention = C)] public static extern IntPtr libvlc_media_new_path(IntPtr instance, byte[] path);
            [DllImport("libvlc", CallingConvention = C)] public static extern IntPtr libvlc_media_new_location(IntPtr instance, byte[] location);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_add_option(IntPtr media, byte[] option);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_release(IntPtr media);
            [DllImport("libvlc", CallingConvention = C)] public static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_player_release(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_player_set_hwnd(IntPtr player, IntPtr hwnd);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_media_player_play(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_player_set_pause(IntPtr player, int pause);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_player_stop(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern long libvlc_media_player_get_time(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_media_player_set_time(IntPtr player, long milliseconds);
            [DllImport("libvlc", CallingConvention = C)] public static extern long libvlc_media_player_get_length(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_media_player_get_state(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_media_player_set_rate(IntPtr player, float rate);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_audio_set_volume(IntPtr player, int volume);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_audio_get_volume(IntPtr player);
            [DllImport("libvlc", CallingConvention = C)] public static extern int libvlc_video_get_size(IntPtr player, uint number, out uint width, out uint height);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_video_set_key_input(IntPtr player, uint on);
            [DllImport("libvlc", CallingConvention = C)] public static extern void libvlc_video_set_mouse_input(IntPtr player, uint on);
        }
    }
}

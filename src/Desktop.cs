using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExplorateurPlus
{
    /// <summary>What the main window shows and does with one item of the file system.</summary>
    internal static class Desktop
    {
        /// <summary>The name shown for an item: its last part, or the whole path for a root.</summary>
        internal static string BaseName(string path)
        {
            string trimmed = (path ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? path : name;
        }

        /// <summary>The bytes an item holds (a folder: all its files, as FolderSizes measures them); -1 when it no longer exists.</summary>
        internal static long DisplaySize(string path)
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            return Directory.Exists(path) ? FolderSizes.Measure(path, System.Threading.CancellationToken.None).Bytes : -1;
        }

        /// <summary>The full path when the item lies on a drive of this PC; null on the network.</summary>
        internal static string MachinePath(string path)
        {
            string host;
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || NetworkPath.TryHost(path, out host)) return null;
            try
            {
                string full = Path.GetFullPath(path);
                return new DriveInfo(Path.GetPathRoot(full)).DriveType == DriveType.Network ? null : full;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException) { return null; }
        }

        /// <summary>Gives the item at path the new name, in the same folder.</summary>
        internal static void Rename(string path, string name)
        {
            PropertyEditor.ValidateName(name);
            string target = Path.Combine(Path.GetDirectoryName(path), name);
            if (Directory.Exists(path))
            {
                // A folder whose name only changes case passes through a free name first.
                if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase))
                {
                    string step = path + "." + Guid.NewGuid().ToString("N");
                    Directory.Move(path, step);
                    Directory.Move(step, target);
                }
                else Directory.Move(path, target);
            }
            else File.Move(path, target);
        }
    }

    internal static class DesktopContextMenu
    {
        /// <summary>The attributes of the item (a folder's through FlaggedFolderStore); none when they cannot be read.</summary>
        internal static FileAttributes GetAttributes(string path)
        {
            try { return Directory.Exists(path) ? FlaggedFolderStore.Get(path) : File.GetAttributes(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { return 0; }
        }
    }

    /// <summary>
    /// The attributes (read-only, offline…) of the folders already asked about, kept so that
    /// menus do not ask the disk again; dropped when an operation may have changed them.
    /// </summary>
    internal static class FlaggedFolderStore
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FileAttributes> Flags =
            new System.Collections.Concurrent.ConcurrentDictionary<string, FileAttributes>(StringComparer.OrdinalIgnoreCase);

        internal static FileAttributes Get(string folder) { return Flags.GetOrAdd(folder.Length > 3 ? folder.TrimEnd('\\') : folder, File.GetAttributes); }

        internal static void Invalidate() { Flags.Clear(); }
    }

    internal static class DesktopFolderCustomization
    {
        /// <summary>
        /// After a folder was renamed: the icon entries of its desktop.ini that named a file under
        /// the old path now name it under the new one, and the folder icons are read again.
        /// </summary>
        internal static void RenameIconFolder(string oldPath, string newPath)
        {
            string ini = Path.Combine(newPath, "desktop.ini");
            try
            {
                if (!File.Exists(ini)) return;
                string prefix = oldPath.TrimEnd('\\') + "\\";
                string[] lines = File.ReadAllLines(ini, Encoding.Default);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    int equal = lines[i].IndexOf('=');
                    if (equal < 0) continue;
                    string key = lines[i].Substring(0, equal).Trim();
                    if (!key.Equals("IconResource", StringComparison.OrdinalIgnoreCase) && !key.Equals("IconFile", StringComparison.OrdinalIgnoreCase)) continue;
                    string value = lines[i].Substring(equal + 1).Trim();
                    if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    lines[i] = lines[i].Substring(0, equal + 1) + newPath.TrimEnd('\\') + "\\" + value.Substring(prefix.Length);
                    changed = true;
                }
                if (changed)
                {
                    FileAttributes attributes = File.GetAttributes(ini);
                    File.SetAttributes(ini, FileAttributes.Normal);
                    File.WriteAllLines(ini, lines, Encoding.Default);
                    File.SetAttributes(ini, attributes);
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            finally { ThumbnailService.RefreshFolderIcons(); }
        }
    }

    /// <summary>
    /// The folders renamed or moved during the session, kept in memory and written once, at
    /// closing, to the moves log of the data folder.
    /// </summary>
    internal static class DesktopFolderSyncStore
    {
        private static readonly object Gate = new object();
        private static readonly List<string> Pending = new List<string>();

        internal static string LogPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "deplacements.log"); } }

        internal static void Move(string oldPath, string newPath)
        {
            lock (Gate) Pending.Add(DateTime.Now.ToString("s") + "\t" + oldPath + "\t" + newPath);
        }

        /// <summary>Appends the moves of the session to the log, then forgets them.</summary>
        internal static void EmitDeferredSyncCopy()
        {
            string[] lines;
            lock (Gate) { lines = Pending.ToArray(); Pending.Clear(); }
            if (lines.Length == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllLines(LogPath, lines, new UTF8Encoding(false));
        }
    }

    /// <summary>Which items a view leaves out: hidden system items and the program's own work files.</summary>
    internal sealed class DesktopItemPermissions
    {
        internal enum Surface { Pane }
        internal const Surface Pane = Surface.Pane;
        private readonly Surface surface;

        internal DesktopItemPermissions(Surface surface) { this.surface = surface; }

        internal bool ShouldHide(FileSystemInfo item)
        {
            const FileAttributes hiddenSystem = FileAttributes.Hidden | FileAttributes.System;
            return (item.Attributes & hiddenSystem) == hiddenSystem || OperationFiles.IsInternal(item.FullName);
        }
    }
}

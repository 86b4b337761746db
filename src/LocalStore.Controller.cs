using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>The writes of the preferences that the main window's controller makes.</summary>
    public sealed partial class LocalStore
    {
        /// <summary>
        /// Whether network places are registered: searches then ask whether they take part.
        /// </summary>
        internal bool IsNetworkUnlocked { get { return Read().NetworkLocations.Count > 0; } }

        /// <summary>
        /// A session write (tabs, window placement). The edit runs on the calling thread, since it
        /// may read the window; the returned task carries any failure.
        /// </summary>
        internal Task UpdateAsync(Action<Preferences> edit)
        {
            try { UpdateSession(edit); return Task.FromResult(0); }
            catch (Exception ex) { var failed = new TaskCompletionSource<int>(); failed.SetException(ex); return failed.Task; }
        }

        /// <summary>Writes the preferences file once more with its current values.</summary>
        internal void Save() { UpdateSession(p => { }); }

        /// <summary>Stores whether a pinned path is a "file" or a "directory".</summary>
        internal void UpdateKind(string path, string kind) { Update(p => p.Get(path).Kind = kind); }

        /// <summary>
        /// Settings follow a renamed item. A path given with a trailing backslash, or a folder,
        /// takes what lies below it along. False when the preferences could not be written.
        /// </summary>
        internal bool ReplaceForRename(string oldPath, string newPath)
        {
            string source = oldPath.TrimEnd('\\'), destination = newPath.TrimEnd('\\');
            bool descendants = oldPath.EndsWith("\\", StringComparison.Ordinal) || Directory.Exists(destination);
            try { Update(p => p.Relocate(source, destination, true, descendants)); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Settings, pins and tabs follow a moved folder and its content. True when the quick
        /// access list changed, so the sidebar is rebuilt.
        /// </summary>
        internal bool MovePathReferences(string from, string to)
        {
            bool changed = false;
            Update(p =>
            {
                var before = p.QuickAccess.ToList();
                p.Relocate(from, to, true, true);
                changed = !before.SequenceEqual(p.QuickAccess, StringComparer.OrdinalIgnoreCase);
            });
            return changed;
        }

        /// <summary>
        /// Whether a move involves a remote (FTP) drive. For each side on such a drive, its drive
        /// and the remote path ("/dir/name") are given; the other side gets null.
        /// </summary>
        internal bool PathReferenceTransfer(string from, string to, FtpDrive[] drives,
            out FtpDrive fromDrive, out string fromRemote, out FtpDrive toDrive, out string toRemote)
        {
            fromDrive = DriveOf(from, drives, out fromRemote);
            toDrive = DriveOf(to, drives, out toRemote);
            return fromDrive != null || toDrive != null;
        }

        static FtpDrive DriveOf(string path, FtpDrive[] drives, out string remote)
        {
            remote = null;
            if (string.IsNullOrEmpty(path) || drives == null) return null;
            foreach (var drive in drives)
            {
                string root = drive.Letter + "\\";
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(path, drive.Letter, StringComparison.OrdinalIgnoreCase)) continue;
                remote = "/" + (path.Length > root.Length ? path.Substring(root.Length).Replace('\\', '/') : "");
                return drive;
            }
            return null;
        }
    }
}

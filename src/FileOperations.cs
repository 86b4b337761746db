using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// The file work of the transfer panel (copy and move with its filters, exclusions and
    /// conflict choices) and of the archive menus. The exclusion text holds full paths separated
    /// by semicolons or lines; an excluded folder leaves out everything under it.
    /// </summary>
    internal static partial class FileOperations
    {
        /// <summary>A file name typed by the user, with the characters Windows refuses replaced.</summary>
        internal static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            char[] invalid = Path.GetInvalidFileNameChars();
            string safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return safe.TrimEnd('.', ' ');
        }

        /// <summary>
        /// The selected items, with every folder that holds an excluded path replaced by its own
        /// children (again and again), so that only what is not excluded remains.
        /// </summary>
        internal static IEnumerable<string> ExpandDirectory(string[] sources, string excluded)
        {
            HashSet<string> exclusions = Exclusions(excluded);
            var pending = new Stack<string>(Enumerable.Reverse(sources));
            while (pending.Count > 0)
            {
                string path = CopyEngine.Normalize(pending.Pop());
                if (IsExcluded(path, exclusions)) continue;
                if (Directory.Exists(path) && exclusions.Any(item => Inside(item, path)))
                {
                    foreach (string child in Directory.EnumerateFileSystemEntries(path).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)) pending.Push(child);
                    continue;
                }
                yield return path;
            }
        }

        /// <summary>The number of files that a transfer of the sources goes through.</summary>
        internal static Task<int> CountFilesAsync(string[] sources, string excluded, CancellationToken token)
        {
            return Task.Run(() => Walk(sources, Exclusions(excluded), token).Count(item => !item.Folder), token);
        }

        /// <summary>
        /// Copies the files of the sources into destination, keeping their folders (or all side by
        /// side when flatten is set, or only the folders when foldersOnly is set). A file is taken
        /// when its name holds nameText, it matches one of the filter's patterns (*.jpg;*.png)
        /// and, with criteria 1, its size lies between minSize and maxSize MB (0: no bound) or,
        /// with criteria 2, between minK and maxK KB. An existing file is kept (ifExists 0), kept
        /// beside a numbered copy (1), replaced (2) or replaced when older (3); an incremental copy
        /// skips the files already there with the same size and date; a file inside a protected
        /// folder is never replaced. Copies into the sources' own folder, and duplicates, always
        /// take a numbered name. clearArchive clears the Archive attribute of each copied source;
        /// directMove only concerns a move, so a copy leaves it unread.
        /// </summary>
        internal static CopyReport CopyDirectContents(string[] sources, string destination, bool sameFolder, int total, string nameText, string filter,
            int criteria, int minSize, int maxSize, int minK, int maxK, int ifExists, string excluded, bool incremental,
            Dictionary<string, int> protectedFolders, bool flatten, bool clearArchive, bool foldersOnly, bool directMove, bool duplicateInPlace,
            IProgress<CopyProgress> progress, CancellationToken token)
        {
            Regex patterns = Patterns(filter);
            Func<FileInfo, bool> accepts = file =>
                (string.IsNullOrWhiteSpace(nameText) || file.Name.IndexOf(nameText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                && (patterns == null || patterns.IsMatch(file.Name))
                && (criteria != 1 || Within(file.Length, minSize, maxSize, 1L << 20))
                && (criteria != 2 || Within(file.Length, minK, maxK, 1L << 10));
            bool numbered = sameFolder || duplicateInPlace;
            return Transfer(sources, destination, Exclusions(excluded), total, accepts, numbered ? 1 : ifExists, incremental && !numbered, protectedFolders, flatten, foldersOnly,
                false, numbered, file => { if (clearArchive) File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.Archive); }, progress, token);
        }

        /// <summary>
        /// Moves the files of the sources that match the filter into destination, keeping their
        /// folders; conflict chooses as in CopyDirectContents. A file moves by rename on the same
        /// volume, otherwise it is copied then removed. Emptied source folders are removed.
        /// </summary>
        internal static CopyReport MoveDirectContents(string[] sources, string destination, string excluded, int conflict, string filter,
            IProgress<CopyProgress> progress, CancellationToken token)
        {
            Regex patterns = Patterns(filter);
            return Transfer(sources, destination, Exclusions(excluded), 0, file => patterns == null || patterns.IsMatch(file.Name), conflict, false,
                null, false, false, true, false, null, progress, token);
        }

        private sealed class WalkItem { internal string Path, Relative; internal bool Folder; }

        private static CopyReport Transfer(string[] sources, string destination, HashSet<string> exclusions, int total, Func<FileInfo, bool> accepts,
            int ifExists, bool incremental, Dictionary<string, int> protectedFolders, bool flatten, bool foldersOnly, bool move, bool duplicateRoots, Action<string> afterCopy, IProgress<CopyProgress> progress, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            int copied = 0, replaced = 0, skipped = 0, failed = 0, processed = 0;
            var errors = new List<string>();
            var folders = new List<string>();
            List<WalkItem> items = Walk(sources, exclusions, token).ToList();
            if (total <= 0) total = items.Count(item => !item.Folder);
            string[] guarded = (protectedFolders ?? new Dictionary<string, int>()).Keys.Select(CopyEngine.Normalize).ToArray();
            // A duplicated item takes a numbered name, and what a duplicated folder holds follows it.
            var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (WalkItem item in items)
            {
                token.ThrowIfCancellationRequested();
                int cut = item.Relative.IndexOf(Path.DirectorySeparatorChar);
                string rootName = cut < 0 ? item.Relative : item.Relative.Substring(0, cut), renamed;
                if (cut < 0 && duplicateRoots && item.Folder && Directory.Exists(Path.Combine(destination, rootName)))
                    roots[rootName] = Path.GetFileName(Numbered(Path.Combine(destination, rootName)));
                string relative = roots.TryGetValue(rootName, out renamed) ? renamed + item.Relative.Substring(rootName.Length) : item.Relative;
                string target = Path.Combine(destination, flatten ? Path.GetFileName(relative) : relative);
                if (item.Folder)
                {
                    if (move) folders.Add(item.Path);
                    if (!flatten) Directory.CreateDirectory(target);
                    continue;
                }
                if (foldersOnly) continue;
                var file = new FileInfo(item.Path);
                try
                {
                    if (!accepts(file)) { skipped++; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    var existing = new FileInfo(target);
                    if (existing.Exists)
                    {
                        bool same = existing.Length == file.Length && existing.LastWriteTimeUtc == file.LastWriteTimeUtc;
                        bool keep = incremental && same || ifExists == 0 || ifExists == 3 && existing.LastWriteTimeUtc >= file.LastWriteTimeUtc
                            || (ifExists >= 2 && guarded.Any(folder => Inside(target, folder)));
                        if (keep) { skipped++; continue; }
                        if (ifExists == 1) target = Numbered(target);
                    }
                    bool replacing = File.Exists(target);
                    if (move && !replacing && string.Equals(Path.GetPathRoot(item.Path), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
                        File.Move(item.Path, target);
                    else
                    {
                        CopyFile(item.Path, target, token);
                        if (move) File.Delete(item.Path);
                    }
                    if (afterCopy != null) afterCopy(item.Path);
                    if (replacing) replaced++; else copied++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    failed++; errors.Add(item.Path + " : " + ex.Message);
                }
                finally
                {
                    processed++;
                    if (progress != null) progress.Report(new CopyProgress { TotalFiles = total, Processed = processed, Copied = copied + replaced, Skipped = skipped, Failed = failed, Source = item.Path, Destination = target, BytesPerSecond = 0 });
                }
            }
            foreach (string folder in folders.OrderByDescending(path => path.Length))
            {
                try { if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return CopyReport.For(copied, replaced, skipped, failed, total, watch.Elapsed.TotalSeconds, string.Join(Environment.NewLine, errors));
        }

        /// <summary>The files and folders under the sources, parents first, links and exclusions left out.</summary>
        private static IEnumerable<WalkItem> Walk(string[] sources, HashSet<string> exclusions, CancellationToken token)
        {
            foreach (string source in sources)
            {
                string root = CopyEngine.Normalize(source);
                var pending = new Stack<WalkItem>();
                pending.Push(new WalkItem { Path = root, Relative = Path.GetFileName(root), Folder = Directory.Exists(root) });
                while (pending.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    WalkItem item = pending.Pop();
                    if (IsExcluded(item.Path, exclusions)) continue;
                    if (!File.Exists(item.Path) && !Directory.Exists(item.Path)) continue;
                    if ((File.GetAttributes(item.Path) & FileAttributes.ReparsePoint) != 0) continue;
                    yield return item;
                    if (!item.Folder) continue;
                    foreach (string child in Directory.EnumerateFileSystemEntries(item.Path).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase))
                        pending.Push(new WalkItem { Path = child, Relative = Path.Combine(item.Relative, Path.GetFileName(child)), Folder = Directory.Exists(child) });
                }
            }
        }

        /// <summary>Copies through a temporary file beside the target, keeping the source's date.</summary>
        private static void CopyFile(string source, string target, CancellationToken token)
        {
            string temp = Path.Combine(Path.GetDirectoryName(target), "." + string.Format(CultureInfo.InvariantCulture, "explorateurplus-{0:N}.tmp", Guid.NewGuid()));
            try
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[1 << 20];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                }
                File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                temp = null;
            }
            finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>The first free name "name (2).ext", "name (3).ext"… beside path.</summary>
        internal static string Numbered(string path)
        {
            string folder = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
            for (int number = 2; ; number++)
            {
                string candidate = Path.Combine(folder, name + " (" + number.ToString(CultureInfo.InvariantCulture) + ")" + extension);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        private static bool Within(long length, int min, int max, long unit)
        {
            return length >= Math.Max(0, min) * unit && (max <= 0 || length <= max * unit);
        }

        /// <summary>The wildcard patterns of a filter text as one expression; null matches all.</summary>
        internal static Regex Patterns(string filter)
        {
            string[] parts = (filter ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.All(part => part == "*" || part == "*.*")) return null;
            return new Regex("^(" + string.Join("|", parts.Select(part => Regex.Escape(part).Replace(@"\*", ".*").Replace(@"\?", "."))) + ")$", RegexOptions.IgnoreCase);
        }

        internal static HashSet<string> Exclusions(string text)
        {
            return new HashSet<string>(SyncSafety.Entries(text).Select(CopyEngine.Normalize), StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsExcluded(string path, HashSet<string> exclusions)
        {
            return exclusions.Contains(path) || exclusions.Any(item => Inside(path, item));
        }

        /// <summary>Whether child lies under parent; the separator keeps C:\ab out of C:\a.</summary>
        internal static bool Inside(string child, string parent)
        {
            return child.StartsWith(parent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}

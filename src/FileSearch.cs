/*
 * Searches a folder tree for entries whose names match a text or wildcard query, and counts the
 * direct entries of single folders in the background with a short-lived cache. The public Find
 * overloads narrow down to FindItems, which walks directories depth-first with an explicit stack
 * and asks a predicate whether each entry belongs in the results. Entries that cannot be read are
 * counted in SearchResults.Inaccessible rather than stopping the walk. FindExcluding reuses the
 * same walk, then drops folders that hold no surviving file. FolderFileCounts pairs CountAsync
 * with Cached, so repeated requests within thirty seconds return the stored count without touching
 * the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ExplorateurPlus
{
    internal sealed partial class DuplicateMenuTarget
    {
        internal FileItem Item;
        internal System.Windows.Window Owner;
        internal Action<Action> UsePane;
        internal Action<bool> Clipboard;
        internal Action<bool> Remove;
        internal Action PropertiesChanged;
    }

    public sealed class SearchResults
    {
        public readonly List<FileItem> Items = new List<FileItem>();
        /// <summary>
        /// Counts skipped entries and unreadable directories, one for each failure.
        /// </summary>
        public int Inaccessible;
    }

    public static class FileSearch
    {
        /// <summary>
        /// Without '*' or '?' the query is a case-insensitive substring, so "rep" matches
        /// "Report.doc". With a wildcard the mask must cover the whole name.
        /// </summary>
        public static bool Matches(string name, string query)
        {
            return query.IndexOf('*') >= 0 || query.IndexOf('?') >= 0
                ? MatchesMask(name, query)
                : name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Greedy wildcard match that backtracks to the last '*'. For name "report.txt" and mask
        /// "*.txt", the star first consumes nothing. Each mismatch on '.' restarts one character
        /// further on, until n reaches the real dot and ".txt" matches to the end. Letters are
        /// compared case-insensitively.
        /// </summary>
        internal static bool MatchesMask(string name, string mask)
        {
            int n = 0, m = 0, star = -1, resume = 0;
            while (n < name.Length)
            {
                if (m < mask.Length && (mask[m] == '?' ||
                    char.ToUpperInvariant(mask[m]) == char.ToUpperInvariant(name[n])))
                {
                    n++;
                    m++;
                }
                else if (m < mask.Length && mask[m] == '*')
                {
                    // Remember where the star sits and where in the name it began, so a later
                    // mismatch can let the star swallow one more character.
                    star = m++;
                    resume = n;
                }
                else if (star >= 0)
                {
                    m = star + 1;
                    n = ++resume;
                }
                else return false;
            }
            while (m < mask.Length && mask[m] == '*') m++;
            return m == mask.Length;
        }

        public static SearchResults Find(string root, string query,
                                         CancellationToken token)
        {
            return Find(root, query, token, true);
        }

        internal static SearchResults Find(string root, string query,
                                           CancellationToken token,
                                           bool recursive)
        {
            return Find(root, (name, directory) => Matches(name, query),
                        token, recursive);
        }

        internal static HashSet<string> ParseExclusionPatterns(string query)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Patterns are separated by ';' and blank pieces are dropped. A piece starting with
            // '.' becomes "*" plus the normalized extension, so ".txt" turns into an extension
            // mask. A null query gives an empty set.
            foreach (string raw in (query ?? "").Split(';'))
            {
                var c = raw.Trim();
                if (c.Length == 0) continue;
                var ext = c.StartsWith(".", StringComparison.Ordinal)
                    ? FileExtensionColor.NormalizeExtension(c)
                    : null;
                result.Add(ext == null ? c : "*" + ext);
            }
            return result;
        }

        /// <summary>
        /// Returns every file that matches no pattern, together with the folders on the path to
        /// such a file. A folder left with no surviving file below it is removed.
        /// </summary>
        internal static SearchResults FindExcluding(
            string root, HashSet<string> patterns, CancellationToken token)
        {
            SearchResults result = Find(root, (name, directory) =>
            {
                // Folders always pass the filter here, so the walk still descends into them; the
                // pruning below decides which of them remain.
                if (directory) return true;
                foreach (string pattern in patterns)
                    if (Matches(name, pattern)) return false;
                return true;
            }, token, true);
            var foldersWithResults = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in result.Items)
            {
                token.ThrowIfCancellationRequested();
                if (item.IsDirectory) continue;
                string p = item.ParentPath;
                // Mark the file's parent and each ancestor. The loop stops at the first folder
                // that is already marked, because its ancestors were marked with it.
                while (p != null && foldersWithResults.Add(p))
                {
                    token.ThrowIfCancellationRequested();
                    p = Path.GetDirectoryName(p);
                }
            }
            result.Items.RemoveAll(item =>
            {
                token.ThrowIfCancellationRequested();
                return item.IsDirectory &&
                    !foldersWithResults.Contains(item.FullPath);
            });
            return result;
        }

        internal static SearchResults Find(string root,
                                           Func<string, bool, bool> matches,
                                           CancellationToken token,
                                           bool recursive)
        {
            return FindItems(root, (info, directory) => matches(info.Name, directory),
                token, recursive);
        }

        /// <summary>
        /// Walks depth-first because a Stack is used, and never adds the root itself. Cancellation
        /// throws OperationCanceledException between directories and between entries. With
        /// recursive false, only the root's direct entries are examined.
        /// </summary>
        internal static SearchResults FindItems(string root,
                                                Func<FileSystemInfo, bool, bool> matches,
                                                CancellationToken token,
                                                bool recursive)
        {
            var result = new SearchResults();
            var queue = new Stack<string>();
            queue.Push(root);
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    foreach (var info in new DirectoryInfo(queue.Pop()).EnumerateFileSystemInfos())
                    {
                        // Internal operation files are skipped silently and not counted as
                        // inaccessible.
                        if (OperationFiles.IsInternal(info.FullName)) continue;
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Reparse points such as links and junctions are neither followed nor
                            // listed. They count as inaccessible, which also keeps the walk from
                            // looping through a link that points back up the tree.
                            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                result.Inaccessible++;
                                continue;
                            }
                            bool directory = (info.Attributes & FileAttributes.Directory) != 0;
                            if (directory && recursive) queue.Push(info.FullName);
                            if (matches(info, directory))
                                result.Items.Add(new FileItem
                                {
                                    FullPath = info.FullName,
                                    Name = info.Name,
                                    IsDirectory = directory,
                                    IconColor = directory ? "#B68932" : "#7A8796",
                                    Length = directory ? 0 : ((FileInfo)info).Length,
                                    Modified = info.LastWriteTime,
                                    Created = info.CreationTime
                                });
                        }
                        catch (IOException) { result.Inaccessible++; }
                        catch (UnauthorizedAccessException) { result.Inaccessible++; }
                    }
                }
                catch (IOException) { result.Inaccessible++; }
                catch (UnauthorizedAccessException) { result.Inaccessible++; }
            }
            return result;
        }
    }

    internal static partial class FolderFileCounts
    {
        /// <summary>
        /// Enabled is set to true here, and nothing in this code reads it.
        /// </summary>
        internal static bool Enabled = true;
        private sealed class Entry
        {
            public FolderEntryCount Count;
            public DateTime Utc;
        }
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Entry>
            cache = new System.Collections.Concurrent.ConcurrentDictionary<string, Entry>(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries older than this are ignored by Cached but stay in the dictionary until
        /// overwritten or cleared.
        /// </summary>
        private static readonly TimeSpan lifetime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Trailing backslashes are trimmed, so "C:\Data\" and "C:\Data" share a cache entry.
        /// </summary>
        private static string Key(string path)
        { return (path ?? "").TrimEnd('\\'); }
        /// <summary>
        /// Returns the default value when the entry is missing or older than thirty seconds, and
        /// CountAsync then counts again.
        /// </summary>
        public static FolderEntryCount Cached(string path)
        {
            Entry value;
            return cache.TryGetValue(Key(path), out value) &&
                DateTime.UtcNow - value.Utc < lifetime
                ? value.Count : default(FolderEntryCount);
        }
        public static System.Threading.Tasks.Task<FolderEntryCount> CountAsync(
            string path, CancellationToken token)
        {
            FolderEntryCount cached = Cached(path);
            return cached.Known
                ? System.Threading.Tasks.Task.FromResult(cached)
                : System.Threading.Tasks.Task.Run(() =>
                {
                    FolderEntryCount count = Count(path, token);
                    // A cancelled count may be partial, so it is returned without being stored.
                    if (token.IsCancellationRequested) return count;
                    // The cache is bounded by clearing it completely once it holds more than 20000
                    // entries.
                    if (cache.Count > 20000) cache.Clear();
                    cache[Key(path)] = new Entry
                    {
                        Count = count,
                        Utc = DateTime.UtcNow
                    };
                    return count;
                });
        }
        /// <summary>
        /// Counts only the folder's direct children, not its subtree. Any listed access or path
        /// error yields a known count of zero, so a failing folder is cached and not retried until
        /// its entry expires.
        /// </summary>
        private static FolderEntryCount Count(string path, CancellationToken token)
        {
            var result = new FolderEntryCount { Known = true };
            try
            {
                foreach (FileSystemInfo info in new DirectoryInfo(path)
                    .EnumerateFileSystemInfos())
                {
                    if (token.IsCancellationRequested) return result;
                    if (!OperationFiles.IsInternal(info.FullName))
                    {
                        if ((info.Attributes & FileAttributes.Directory) != 0)
                            result.Folders++;
                        else result.Files++;
                    }
                }
                return result;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (ArgumentException) { }
            return new FolderEntryCount { Known = true };
        }
        /// <summary>
        /// Formats a count for display. For example, 9999 gives "9999", 12345 gives "12k" and
        /// 2500000 gives "2M". Zero and negative counts give null, meaning no label is shown.
        /// </summary>
        public static string Label(int count)
        {
            if (count <= 0) return null;
            if (count < 10000) return count.ToString();
            if (count < 1000000) return (count / 1000) + "k";
            return (count / 1000000) + "M";
        }
    }
}

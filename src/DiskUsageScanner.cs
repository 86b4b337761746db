using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ExplorateurPlus {
    /// <summary>
    /// Walks a drive or folder for the disk usage dialog: the tree of sizes (logical and on disk),
    /// the largest files and the totals per extension. Links are counted and never followed; a
    /// folder that cannot be listed is counted and left empty.
    /// </summary>
    internal static class DiskUsageScanner {
        internal const int LargestCount = 300;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetCompressedFileSizeW(string path, out uint high);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDiskFreeSpaceW(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

        sealed class Walk {
            internal readonly DiskUsageReport Report = new DiskUsageReport();
            internal readonly List<DiskUsageEntry> Files = new List<DiskUsageEntry>();
            internal readonly Dictionary<string, DiskUsageExtension> Types = new Dictionary<string, DiskUsageExtension>(StringComparer.OrdinalIgnoreCase);
            internal long Cluster;
            internal bool AllocationUnknown;
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        internal static DiskUsageReport Scan(string folder, IProgress<string> progress, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var root = new DirectoryInfo(folder);
            if (!root.Exists) throw new DirectoryNotFoundException(BackupUi.T("Dossier introuvable : ", "Folder not found: ") + folder);
            var walk = new Walk();
            walk.Cluster = ClusterSize(root.FullName);
            walk.AllocationUnknown = walk.Cluster <= 0;
            var top = new DiskUsageEntry { Name = root.FullName, Children = new List<DiskUsageEntry>(), Modified = root.LastWriteTime };
            // Folders are listed with an explicit stack: deep trees cannot overflow the call stack.
            var pending = new Stack<Tuple<DirectoryInfo, DiskUsageEntry>>();
            var listed = new List<DiskUsageEntry>();
            pending.Push(Tuple.Create(root, top));
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested();
                var current = pending.Pop();
                listed.Add(current.Item2);
                if (progress != null && walk.Clock.ElapsedMilliseconds >= 150) {
                    walk.Clock.Restart();
                    progress.Report(string.Format(BackupUi.T("Analyse en cours… {0:N0} fichiers · {1}", "Scanning… {0:N0} files · {1}"), walk.Files.Count, current.Item1.FullName));
                }
                FileSystemInfo[] entries;
                try { entries = current.Item1.GetFileSystemInfos(); }
                catch (UnauthorizedAccessException) { walk.Report.Unreadable++; continue; }
                catch (IOException) { walk.Report.Unreadable++; continue; }
                foreach (FileSystemInfo entry in entries) {
                    token.ThrowIfCancellationRequested();
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { walk.Report.SkippedLinks++; continue; }
                    var item = new DiskUsageEntry { Name = entry.Name, Parent = current.Item2, Modified = entry.LastWriteTime };
                    current.Item2.Children.Add(item);
                    var directory = entry as DirectoryInfo;
                    if (directory != null) {
                        item.Children = new List<DiskUsageEntry>();
                        pending.Push(Tuple.Create(directory, item));
                    } else AddFile(walk, (FileInfo)entry, item);
                }
            }
            // Listed parents come before their children, so totals are summed from the end.
            for (int index = listed.Count - 1; index >= 0; index--) {
                var item = listed[index];
                foreach (var child in item.Children) if (child.IsFolder) item.Add(child);
            }
            top.AllocationUnknown |= walk.AllocationUnknown;
            var report = walk.Report;
            report.Root = top;
            bool physical = report.Physical;
            top.Share = 1;
            foreach (var item in listed) {
                long weight = item.Weight(physical);
                item.Children.Sort((a, b) => b.Weight(physical).CompareTo(a.Weight(physical)));
                foreach (var child in item.Children) child.Share = weight <= 0 ? 0 : (double)child.Weight(physical) / weight;
            }
            long total = top.Weight(physical);
            report.Largest = walk.Files.OrderByDescending(file => file.Weight(physical)).ThenBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase).Take(LargestCount).ToArray();
            report.Extensions = walk.Types.Values.OrderByDescending(type => type.Weight(physical)).ThenBy(type => type.Key, StringComparer.OrdinalIgnoreCase).ToArray();
            for (int index = 0; index < report.Extensions.Length; index++) {
                var type = report.Extensions[index];
                type.Share = total <= 0 ? 0 : (double)type.Weight(physical) / total;
                type.Colour = DiskUsageMap.Colour(index);
            }
            return report;
        }

        static void AddFile(Walk walk, FileInfo file, DiskUsageEntry item) {
            item.Logical = file.Length;
            item.Files = 1;
            item.Extension = file.Extension.ToLowerInvariant();
            if (walk.AllocationUnknown) item.AllocationUnknown = true;
            else {
                long allocated = Allocated(file.FullName, walk.Cluster);
                if (allocated < 0) item.AllocationUnknown = walk.AllocationUnknown = true;
                else item.Allocated = allocated;
            }
            DiskUsageExtension type;
            if (!walk.Types.TryGetValue(item.Extension, out type)) {
                type = new DiskUsageExtension { Key = item.Extension, Extension = item.Extension.Length == 0 ? BackupUi.T("(sans extension)", "(no extension)") : item.Extension };
                walk.Types.Add(item.Extension, type);
            }
            item.FileType = type;
            type.Add(item);
            walk.Files.Add(item);
            // The parent's totals take the file now; subfolders are added once they are complete.
            item.Parent.Add(item);
        }

        /// <summary>
        /// Bytes per cluster of the volume holding path, or 0 when the system cannot tell.
        /// </summary>
        static long ClusterSize(string path) {
            try {
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return 0;
                if (!root.EndsWith("\\", StringComparison.Ordinal)) root += "\\";
                uint sectors, bytes, free, total;
                return GetDiskFreeSpaceW(root, out sectors, out bytes, out free, out total) ? (long)sectors * bytes : 0;
            }
            catch (DllNotFoundException) { return 0; }
            catch (EntryPointNotFoundException) { return 0; }
        }

        /// <summary>
        /// Size on disk: the stored (compressed or sparse) size rounded up to whole clusters, or -1
        /// when it cannot be read.
        /// </summary>
        static long Allocated(string path, long cluster) {
            uint high;
            uint low = GetCompressedFileSizeW(path, out high);
            if (low == uint.MaxValue && Marshal.GetLastWin32Error() != 0) return -1;
            long stored = ((long)high << 32) | low;
            return (stored + cluster - 1) / cluster * cluster;
        }
    }

    /// <summary>
    /// Entries of a scan whose name holds the searched text, ignoring case, or matches it as a
    /// mask with * and ?. The map highlights a tile when it is a match or holds one.
    /// </summary>
    internal sealed class DiskUsageSearch {
        readonly HashSet<DiskUsageEntry> marked = new HashSet<DiskUsageEntry>();

        /// <summary>Number of entries whose own name matches.</summary>
        internal int Count { get; private set; }

        internal static DiskUsageSearch Find(DiskUsageEntry root, string query, CancellationToken token) {
            var search = new DiskUsageSearch();
            string text = (query ?? "").Trim();
            if (text.Length == 0) return search;
            Func<string, bool> matches;
            if (text.IndexOfAny(new[] { '*', '?' }) >= 0) {
                var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(text).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                matches = name => pattern.IsMatch(name);
            } else matches = name => name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
            var pending = new Stack<DiskUsageEntry>();
            pending.Push(root);
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested();
                var entry = pending.Pop();
                // The root's name is its whole path, so only what lies under it is compared.
                if (entry.Parent != null && matches(entry.Name)) {
                    search.Count++;
                    for (var item = entry; item != null && search.marked.Add(item); item = item.Parent) { }
                }
                if (entry.Children != null) foreach (var child in entry.Children) pending.Push(child);
            }
            return search;
        }

        /// <summary>True when the entry matches or holds a match.</summary>
        internal bool Matches(DiskUsageEntry entry) { return entry != null && marked.Contains(entry); }

        /// <summary>True when one of folder's children from start to end (excluded) matches or holds a match.</summary>
        internal bool Matches(DiskUsageEntry folder, int start, int end) {
            if (folder == null || folder.Children == null) return false;
            for (int index = Math.Max(0, start); index < Math.Min(end, folder.Children.Count); index++)
                if (marked.Contains(folder.Children[index])) return true;
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>Captions of the duplicate search started from the Tools menu.</summary>
    internal static class DupStrings
    {
        internal static string Left { get { return BackupUi.T("Gauche", "Left"); } }
        internal static string Right { get { return BackupUi.T("Droite", "Right"); } }
        internal static string NoFolders { get { return BackupUi.T("Aucun onglet n’ouvre un dossier de ce PC ou d’un partage : ouvrez d’abord les dossiers à comparer.", "No tab shows a folder of this PC or of a share: open the folders to compare first."); } }
    }

    /// <summary>A file found by the duplicate scan, with the side of the tab it came from.</summary>
    internal sealed class DuplicateEntry
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Side { get; set; }
        public long Length { get; set; }
        public DateTime Modified { get; set; }
        public string Extension { get { return System.IO.Path.GetExtension(Name ?? "").ToLowerInvariant(); } }
        public string Folder { get { return System.IO.Path.GetDirectoryName(Path); } }
        public string Size { get { return Ui.FormatBytes(Length); } }
        public string ModifiedLabel { get { return Modified.ToString("dd/MM/yy HH:mm"); } }
        /// <summary>Number of the duplicate group the entry belongs to, from 1; 0 before grouping.</summary>
        public int Group { get; set; }
    }

    /// <summary>The files scanned in the tabs, with what was left out.</summary>
    internal sealed class DuplicateScanCollection
    {
        internal List<DuplicateEntry> Entries = new List<DuplicateEntry>();
        /// <summary>Tabs whose folder no longer exists.</summary>
        internal int OmittedRoots;
        /// <summary>Folders or files that could not be read.</summary>
        internal int SkippedItems;
    }

    /// <summary>The filters the result dialog offers, built from the scanned files.</summary>
    internal sealed class DuplicateFilterOptions
    {
        internal string[] ExtensionGroups = new string[0];
        internal string[] DateGroups = new string[0];
        internal string[] SizeRanges = new string[0];
        /// <summary>Whether files only count as duplicates when their sizes are equal too.</summary>
        internal bool SameByteSize;
    }

    public sealed partial class ExplorerController
    {
        /// <summary>Size limits of the size ranges, in bytes, with their captions.</summary>
        private static readonly long[] SizeLimits = { 1L << 20, 100L << 20, 1L << 30 };
        private DuplicateScanCollection lastDuplicateScan;

        /// <summary>
        /// Adds the files under path (and its subfolders if asked) that include accepts, whose
        /// extension is allowed (all with null), leaving out guarded items. Unreadable folders are
        /// counted in skipped; with allowLimited the scan goes on past them, otherwise it stops.
        /// </summary>
        private static void AddDuplicateFiles(string path, bool includeSubfolders, string sidePrefix, string[] allowedExtensions,
            List<DuplicateEntry> entries, Func<FileSystemInfo, bool> include, PathPolicy.DirectoryScanLimit skipped,
            Func<FileSystemInfo, bool> guarded, bool allowLimited)
        {
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                DirectoryInfo folder = pending.Pop();
                FileSystemInfo[] children;
                try { children = folder.GetFileSystemInfos(); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    skipped.SkippedItems++;
                    if (!allowLimited) return;
                    continue;
                }
                foreach (FileSystemInfo child in children)
                {
                    if (!include(child) || guarded(child)) continue;
                    var directory = child as DirectoryInfo;
                    if (directory != null) { if (includeSubfolders) pending.Push(directory); continue; }
                    var file = (FileInfo)child;
                    if (allowedExtensions != null && !allowedExtensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)) continue;
                    entries.Add(new DuplicateEntry { Path = file.FullName, Name = file.Name, Side = sidePrefix, Length = file.Length, Modified = file.LastWriteTime });
                }
            }
        }

        /// <summary>
        /// Drops the tabs whose folder no longer exists, then scans every tab with its subfolders
        /// off the window's thread.
        /// </summary>
        private Task<DuplicateScanCollection> PrepareDuplicateScanAsync(Window owner, ref DuplicateTab[] leftTabs, ref DuplicateTab[] rightTabs,
            string[] allowedExtensions, Func<DuplicateTab, bool, PathPolicy.DirectoryScanLimit, List<DuplicateEntry>, PathPolicy.DirectoryScanLimit> scan,
            PathPolicy.DirectoryScanLimit skippedRoots, PathPolicy.DirectoryScanLimit skippedDetails)
        {
            var collection = new DuplicateScanCollection();
            Func<DuplicateTab[], DuplicateTab[]> existing = tabs => tabs.Where(tab => Directory.Exists(tab.Path)).ToArray();
            DuplicateTab[] keptLeft = existing(leftTabs), keptRight = existing(rightTabs);
            collection.OmittedRoots = leftTabs.Length - keptLeft.Length + rightTabs.Length - keptRight.Length;
            leftTabs = keptLeft; rightTabs = keptRight;
            DuplicateTab[] all = keptLeft.Concat(keptRight).ToArray();
            Status(L10n.T("Recherche de doublons…"));
            return Task.Run(() =>
            {
                foreach (DuplicateTab tab in all)
                {
                    PathPolicy.DirectoryScanLimit limit = scan(tab, true, skippedDetails, collection.Entries);
                    if (limit != null && !ReferenceEquals(limit, skippedDetails)) collection.SkippedItems += limit.SkippedItems;
                }
                // The same file reached from two tabs counts once.
                collection.Entries = collection.Entries.GroupBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
                lastDuplicateScan = collection;
                return collection;
            });
        }

        private static IEnumerable<string> ExtensionGroups(List<DuplicateEntry> entries)
        {
            return entries.GroupBy(entry => entry.Extension).OrderByDescending(group => group.Count())
                .Select(group => (group.Key.Length == 0 ? BackupUi.T("(sans extension)", "(no extension)") : group.Key) + " (" + group.Count() + ")");
        }

        private static IEnumerable<string> DateGroups(List<DuplicateEntry> entries)
        {
            return entries.GroupBy(entry => entry.Modified.Year).OrderByDescending(group => group.Key)
                .Select(group => group.Key + " (" + group.Count() + ")");
        }

        private static IEnumerable<string> SizeRanges(List<DuplicateEntry> entries)
        {
            return entries.GroupBy(entry => SizeRange(entry.Length)).OrderBy(group => group.Key)
                .Select(group => SizeCaption(group.Key) + " (" + group.Count() + ")");
        }

        /// <summary>0: under 1 MB, 1: under 100 MB, 2: under 1 GB, 3: 1 GB and more.</summary>
        internal static int SizeRange(long length)
        {
            int range = 0;
            while (range < SizeLimits.Length && length >= SizeLimits[range]) range++;
            return range;
        }

        internal static string SizeCaption(int range)
        {
            return range == 0 ? "< " + Ui.FormatBytes(SizeLimits[0]) : range == SizeLimits.Length ? "≥ " + Ui.FormatBytes(SizeLimits[range - 1])
                : Ui.FormatBytes(SizeLimits[range - 1]) + " – " + Ui.FormatBytes(SizeLimits[range]);
        }

        /// <summary>Two files are duplicates by name when their names match, ignoring case.</summary>
        private static bool CompareDuplicates(DuplicateEntry first, DuplicateEntry second)
        {
            return string.Equals(first.Name, second.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Groups the scanned files (reusableEntries, or the last scan) by the criteria: "Nom"
        /// (file name) or "Contenu" (SHA-256 of files of equal size). With
        /// sameByteSize, name groups also require equal sizes. Only groups of two files or more
        /// are kept, numbered from 1; omitted is reported in the progress text.
        /// </summary>
        private Task<List<DuplicateEntry>> scanDatabaseDuplicatesAsync(string criteria, string title, List<DuplicateEntry> reusableEntries, int omitted,
            bool sameByteSize, bool ignoreCase = true, IProgress<string> progress = null, CancellationToken token = default(CancellationToken))
        {
            List<DuplicateEntry> source = reusableEntries ?? (lastDuplicateScan == null ? new List<DuplicateEntry>() : lastDuplicateScan.Entries);
            return Task.Run(() =>
            {
                StringComparer names = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
                IEnumerable<IGrouping<string, DuplicateEntry>> groups;
                if (criteria == "Contenu")
                {
                    var hashed = new List<Tuple<string, DuplicateEntry>>();
                    var candidates = source.GroupBy(entry => entry.Length).Where(group => group.Count() > 1).SelectMany(group => group).ToArray();
                    int done = 0;
                    using (var sha = SHA256.Create())
                        foreach (DuplicateEntry entry in candidates)
                        {
                            token.ThrowIfCancellationRequested();
                            if (progress != null) progress.Report(string.Format("{0} · {1}/{2}", title, ++done, candidates.Length));
                            try { using (var stream = File.OpenRead(entry.Path)) hashed.Add(Tuple.Create(entry.Length + ":" + Convert.ToBase64String(sha.ComputeHash(stream)), entry)); }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }
                        }
                    groups = hashed.GroupBy(pair => pair.Item1, pair => pair.Item2);
                }
                else groups = source.GroupBy(entry => sameByteSize ? entry.Name + "\n" + entry.Length : entry.Name, names);
                var result = new List<DuplicateEntry>();
                int number = 0;
                foreach (var group in groups.Where(group => group.Count() > 1).OrderBy(group => group.First().Name, names))
                {
                    token.ThrowIfCancellationRequested();
                    number++;
                    foreach (DuplicateEntry entry in group.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)) { entry.Group = number; result.Add(entry); }
                }
                if (progress != null) progress.Report(string.Format(BackupUi.T("{0} groupe(s) de doublons · {1} élément(s) non parcouru(s)", "{0} duplicate group(s) · {1} item(s) not scanned"), number, omitted));
                return result;
            }, token);
        }
    }
}

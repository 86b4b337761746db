using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// Sizes of folder contents, measured in the background and kept per folder until a change
    /// inside the folder invalidates them. RefreshSeconds is the delay before a changed folder is
    /// measured again; 0 turns the automatic refresh off.
    /// </summary>
    internal static class FolderSizes
    {
        internal const int DefaultRefreshSeconds = 3;
        internal const int MaximumRefreshSeconds = 3600;
        private const int CacheLimit = 20000;

        private static int refreshSeconds = DefaultRefreshSeconds;
        private static readonly ConcurrentDictionary<string, FolderSizeResult> cache =
            new ConcurrentDictionary<string, FolderSizeResult>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Task<FolderSizeResult>> running =
            new Dictionary<string, Task<FolderSizeResult>>(StringComparer.OrdinalIgnoreCase);

        internal static int RefreshSeconds
        {
            get { return refreshSeconds; }
            set { refreshSeconds = ClampRefreshSeconds(value); }
        }

        /// <summary>0 (off) to one hour; for example -5 gives 0 and 5000 gives 3600.</summary>
        internal static int ClampRefreshSeconds(int seconds)
        {
            return Math.Max(0, Math.Min(MaximumRefreshSeconds, seconds));
        }

        /// <summary>
        /// Trailing separators are dropped and keys compare without case, so "C:\Data\" and
        /// "c:\data" share one entry; a drive root keeps its separator.
        /// </summary>
        private static string Key(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string trimmed = path.TrimEnd('\\', '/');
            return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? trimmed + "\\" : trimmed;
        }

        /// <summary>The stored size of a folder, or null when it was never measured or has changed since.</summary>
        internal static FolderSizeResult Cached(string path)
        {
            FolderSizeResult result;
            return cache.TryGetValue(Key(path), out result) ? result : null;
        }

        internal static void Store(string path, FolderSizeResult result)
        {
            if (string.IsNullOrEmpty(path) || result == null) return;
            // The whole cache is dropped past its limit; folders are simply measured again later.
            if (cache.Count > CacheLimit) cache.Clear();
            cache[Key(path)] = result;
        }

        /// <summary>
        /// Forgets the size of path and of every folder above it, since a change inside a folder
        /// changes the size of each folder that contains it.
        /// </summary>
        internal static void InvalidateContaining(string path)
        {
            string current = Key(path);
            while (!string.IsNullOrEmpty(current))
            {
                FolderSizeResult ignored;
                cache.TryRemove(current, out ignored);
                string parent;
                try { parent = Path.GetDirectoryName(current); }
                catch (ArgumentException) { return; }
                if (string.IsNullOrEmpty(parent)) return;
                parent = Key(parent);
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) return;
                current = parent;
            }
        }

        /// <summary>
        /// Measures a listed folder. The batch and its size say where the row stands in the pane's
        /// pacing; the measurement itself does not depend on them.
        /// </summary>
        internal static FolderSizeResult Measure(FileItem row, int batch, int batchSize)
        {
            return Measure(row.FullPath, CancellationToken.None);
        }

        /// <summary>
        /// Adds up the length of every file under path. Junctions and symbolic links are not
        /// followed, so no file is counted twice; a folder or file that cannot be read marks the
        /// result Partial, and Bytes is then a lower bound.
        /// </summary>
        internal static FolderSizeResult Measure(string path, CancellationToken token)
        {
            var result = new FolderSizeResult();
            var pending = new Stack<DirectoryInfo>();
            try { pending.Push(new DirectoryInfo(path)); }
            catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is System.Security.SecurityException)
            {
                result.Partial = true;
                return result;
            }
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                DirectoryInfo folder = pending.Pop();
                try
                {
                    foreach (FileSystemInfo entry in folder.EnumerateFileSystemInfos())
                    {
                        if ((entry.Attributes & FileAttributes.Directory) != 0)
                        {
                            if ((entry.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push((DirectoryInfo)entry);
                        }
                        else if (!OperationFiles.IsInternal(entry.FullName))
                        {
                            try { result.Bytes += ((FileInfo)entry).Length; }
                            catch (IOException) { result.Partial = true; }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    result.Partial = true;
                }
            }
            return result;
        }

        /// <summary>
        /// The stored size when there is one, otherwise a background measurement that is stored
        /// when it completes. Requests for a folder already being measured share that measurement.
        /// </summary>
        internal static Task<FolderSizeResult> MeasureAsync(string path)
        {
            FolderSizeResult cached = Cached(path);
            if (cached != null) return Task.FromResult(cached);
            string key = Key(path);
            lock (running)
            {
                Task<FolderSizeResult> task;
                // A finished measurement whose entry is not removed yet is not shared: the size may
                // have been forgotten since.
                if (running.TryGetValue(key, out task) && !task.IsCompleted) return task;
                task = Task.Run(() =>
                {
                    FolderSizeResult result = Measure(path, CancellationToken.None);
                    Store(path, result);
                    return result;
                });
                running[key] = task;
                // Only this measurement's own entry is removed, even if it ends before the
                // continuation is attached.
                task.ContinueWith(done =>
                {
                    lock (running)
                    {
                        Task<FolderSizeResult> current;
                        if (running.TryGetValue(key, out current) && current == done) running.Remove(key);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
                return task;
            }
        }
    }
}

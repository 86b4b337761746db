using System;
using System.Threading;

namespace ExplorateurPlus
{
    // The counts that the pane measures in batches and keeps.
    internal static partial class FolderFileCounts
    {
        /// <summary>
        /// Counts the entries of a listed folder. The batch and its size say where the row stands
        /// in the pane's pacing; the count itself does not depend on them.
        /// </summary>
        internal static FolderEntryCount Measure(FileItem row, int batch, int batchSize)
        {
            return Count(row.FullPath, CancellationToken.None);
        }

        internal static void Store(string path, FolderEntryCount count)
        {
            if (cache.Count > 20000) cache.Clear();
            cache[Key(path)] = new Entry { Count = count, Utc = DateTime.UtcNow };
        }
    }
}

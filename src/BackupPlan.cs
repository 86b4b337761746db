using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>What a backup does with one entry. The comparison page shows one filter per value, in this order.</summary>
    public enum BackupAction { New, Replace, Unchanged, Excluded, Delete, CreateDirectory, DeleteDirectory }

    /// <summary>Length, write time and, when asked, content hash of a file at one moment.</summary>
    public sealed class BackupStamp
    {
        public long Length { get; set; }
        public DateTime ModifiedUtc { get; set; }
        /// <summary>Empty when the content was not read.</summary>
        public string Hash { get; set; }

        /// <summary>Null when no file stands at <paramref name="path"/>.</summary>
        public static BackupStamp Read(string path, bool hash, CancellationToken token)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            return new BackupStamp { Length = info.Length, ModifiedUtc = info.LastWriteTimeUtc, Hash = hash ? BackupPaths.HashFile(path, token) : "" };
        }

        /// <summary>The hash is compared only when this stamp has one.</summary>
        public bool Same(BackupStamp other)
        {
            return other != null && Length == other.Length && ModifiedUtc == other.ModifiedUtc && (string.IsNullOrEmpty(Hash) || Hash == other.Hash);
        }

        internal string Text { get { return Length + "/" + ModifiedUtc.Ticks + "/" + Hash; } }
    }

    /// <summary>One planned operation, with the stamps seen at comparison time.</summary>
    public sealed partial class BackupEntry
    {
        public string PairId { get; set; }
        public string Relative { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public BackupAction Action { get; set; }
        public BackupStamp BeforeSource { get; set; }
        public BackupStamp BeforeDestination { get; set; }
        public string Reason { get; set; }

        public string ActionText
        {
            get
            {
                switch (Action)
                {
                    case BackupAction.New: return BackupUi.T("Nouveau", "New");
                    case BackupAction.Replace: return BackupUi.T("Remplacement", "Replace");
                    case BackupAction.Unchanged: return BackupUi.T("Inchangé", "Unchanged");
                    case BackupAction.Excluded: return BackupUi.T("Exclu / conservé", "Excluded / kept");
                    case BackupAction.Delete: return BackupUi.T("Suppression", "Delete");
                    case BackupAction.CreateDirectory: return BackupUi.T("Dossier à créer", "Folder to create");
                    default: return BackupUi.T("Dossier à supprimer", "Folder to delete");
                }
            }
        }
    }

    /// <summary>The result of a comparison: what a run of this profile would do.</summary>
    public sealed partial class BackupPlan
    {
        public BackupProfile Profile { get; set; }
        public List<BackupEntry> Entries { get; } = new List<BackupEntry>();
        /// <summary>Links and cloud files that the scan skipped.</summary>
        public List<string> Notices { get; } = new List<string>();

        public int Copies { get { return Entries.Count(e => e.Action == BackupAction.New || e.Action == BackupAction.Replace); } }
        public long Bytes { get { return Entries.Where(e => e.Action == BackupAction.New || e.Action == BackupAction.Replace).Sum(e => e.BeforeSource.Length); } }
        public int Deletes { get { return Entries.Count(e => e.Action == BackupAction.Delete); } }

        /// <summary>
        /// Hash of every entry with its action and stamps: two comparisons have the same
        /// signature only when they would do the same work on the same files.
        /// </summary>
        public string Signature
        {
            get
            {
                return BackupPaths.HashText(string.Join("\n", Entries.Select(e => e.PairId + "|" + e.Relative + "|" + e.Action + "|" + (e.BeforeSource == null ? "" : e.BeforeSource.Text) + "|" + (e.BeforeDestination == null ? "" : e.BeforeDestination.Text))));
            }
        }
    }

    /// <summary>A progress report of a comparison or a run; written to XML for a scheduled run.</summary>
    public sealed class BackupProgress
    {
        public string Message { get; set; }
        /// <summary>False while the folders are scanned.</summary>
        public bool PlanReady { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        public int Copied { get; set; }
        public int Failed { get; set; }
        public long TotalBytes { get; set; }
        public long Transferred { get; set; }
        public double BytesPerSecond { get; set; }
        public double RemainingSeconds { get; set; }

        /// <summary>Share of the bytes copied, or of the files when there are no bytes to copy.</summary>
        public double Percent
        {
            get
            {
                double value = TotalBytes > 0 ? Transferred * 100.0 / TotalBytes : Total > 0 ? Done * 100.0 / Total : 0;
                return Math.Max(0, Math.Min(100, value));
            }
        }

        /// <summary>"1 h 05 min", "3 min 20 s" or "45 s".</summary>
        public static string FormatDuration(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            if (duration.TotalHours >= 1) return (int)duration.TotalHours + " h " + duration.Minutes.ToString("00", CultureInfo.InvariantCulture) + " min";
            if (duration.TotalMinutes >= 1) return duration.Minutes + " min " + duration.Seconds.ToString("00", CultureInfo.InvariantCulture) + " s";
            return duration.Seconds + " s";
        }
    }
}

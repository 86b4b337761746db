/*
 * Describes a file copy or move: a policy that decides whether an existing destination file is
 * replaced, a plan of entries, directories and notices, running progress figures, and the final
 * result. CopyResult gathers transferred entries, detailed outcomes and plain messages. Record
 * adds each outcome to both Details and Messages, and ReportEntries later drops messages whose
 * text already appears in a detail, so each line is listed once. Report puts the header summary
 * above those entry messages.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Input.StylusPlugIns;

namespace ExplorateurPlus
{
    /// <summary>
    /// What the copy does with a file that already exists at the destination. The conflict dialog
    /// names the choices None, Conditional and All; CopyPolicy.Allows reads Never and Always, which
    /// are the same values. Never comes first, so a default policy keeps existing files.
    /// </summary>
    public enum ReplacementMode { Never, Conditional, Always, None = Never, All = Always }

    /// <summary>How one line of the copy report ended; the report filters on it.</summary>
    public enum CopyOutcome { Information, Copied, Skipped, Error }

    public sealed class CopyPolicy
    {
        public ReplacementMode Mode;
        /// <summary>
        /// Because this defaults to true, a conditional policy with nothing else set replaces files
        /// only when the source is newer.
        /// </summary>
        public bool SourceNewer = true;
        public bool SourceLarger;
        public bool RequireAll;

        /// <summary>
        /// In conditional mode with no criterion enabled, nothing is replaced. Dates and sizes
        /// compare strictly, so equal dates do not count as newer. With both criteria enabled, an
        /// older but larger source is allowed unless RequireAll is set.
        /// </summary>
        public bool Allows(long sourceSize, DateTime sourceDate, long destinationSize, DateTime destinationDate)
        {
            if (Mode == ReplacementMode.Always) return true;
            if (Mode == ReplacementMode.Never) return false;
            bool newer = sourceDate > destinationDate, larger = sourceSize > destinationSize;
            if (!SourceNewer && !SourceLarger) return false;
            // RequireAll is strict: the source must satisfy every enabled criterion.
            if (RequireAll) return (!SourceNewer || newer) && (!SourceLarger || larger);
            // Without RequireAll, passing any one enabled criterion is enough.
            return SourceNewer && newer || SourceLarger && larger;
        }
    }

    public sealed class CopyEntry
    {
        public string Source, Destination;
        public long Length;
        public DateTime ModifiedUtc;
        internal bool RequireNewDestination;
    }

    public sealed class CopyPlan
    {
        public string Destination;
        public string[] Sources;
        public readonly List<CopyEntry> Files = new List<CopyEntry>();
        public readonly List<string> Directories = new List<string>();
        public readonly List<Tuple<string, string>> DirectoryPairs = new List<Tuple<string, string>>();
        public readonly List<string> Notices = new List<string>();
        public int Conflicts;
        public long TotalBytes;
    }

    public sealed class CopyProgress
    {
        public int TotalFiles, Processed, Copied, Skipped, Failed;
        public long TotalBytes, ProcessedBytes, TransferredBytes;
        public double BytesPerSecond;
        /// <summary>
        /// Progress is measured in bytes when a byte total is known, capped at 100; 50 of 200 bytes
        /// gives 25. Otherwise it is measured in files, and with no files it reports 100.
        /// </summary>
        public double Percent { get { if (TotalBytes > 0) return Math.Min(100, 100.0 * ProcessedBytes / TotalBytes); return TotalFiles <= 0 ? 100 : 100.0 * Processed / TotalFiles; } }
        public string Source = "", Destination = "";
    }

    public sealed class CopyReportEntry
    {
        public CopyOutcome Outcome;
        public string Source, Destination, Message;
        public bool Matches(string query)
        {
            // A blank or whitespace query matches every line.
            if (string.IsNullOrWhiteSpace(query)) return true;
            var paths = new[] { Source, Destination };
            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            const CompareOptions ignorePresentation = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            // Only the file names of the source and destination are searched, using the current
            // culture and ignoring case and accents, so "ete" matches "Été.txt".
            return paths.Where(p => !string.IsNullOrEmpty(p)).Any(p => compare.IndexOf(Path.GetFileName(p), query.Trim(), ignorePresentation) >= 0);
        }
    }

    public sealed class CopyResult
    {
        public int Copied, Skipped, Failed, DirectoriesCreated, Moved;
        public bool IsMove, Cancelled;
        public TimeSpan Duration;
        public DateTime? CompletedAtUtc;
        public readonly List<CopyEntry> Transferred = new List<CopyEntry>();
        public readonly List<CopyEntry> MovedEntries = new List<CopyEntry>();
        public readonly List<Tuple<string, string>> RemovedDirectories = new List<Tuple<string, string>>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<CopyReportEntry> Details = new List<CopyReportEntry>();
        public string[] Sources = new string[0];
        public string Destination;
        public CopyReportEntry[] ReportEntries()
        {
            // CopyEntry does not override equality, so an entry counts as moved only if that same
            // instance is in MovedEntries.
            var moved = new HashSet<CopyEntry>(MovedEntries);
            // The report lists transferred files first, then the detailed outcomes, then any
            // remaining plain messages.
            var entries = Transferred.Select(e => new CopyReportEntry { Outcome = CopyOutcome.Copied, Source = e.Source, Destination = e.Destination, Message = (moved.Contains(e) ? "Déplacé : " : "Copié : ") + e.Source + " → " + e.Destination }).ToList();
            entries.AddRange(Details);
            var detailedMessages = new HashSet<string>(Details.Select(e => e.Message));
            // Messages are dropped by exact text match against the detail messages, so a plain
            // message whose text equals a detail's text is hidden too.
            entries.AddRange(Messages.Where(m => !detailedMessages.Contains(m)).Select(m => new CopyReportEntry { Outcome = CopyOutcome.Information, Message = m }));
            return entries.ToArray();
        }
        public string ReportHeader()
        {
            // Only a move adds the extra first line, with its count and a note that sources of
            // skipped or failed files are kept.
            string prefix = IsMove ? "Déplacement : " + Moved + " fichier(s) déplacé(s). Les sources des fichiers ignorés ou en échec sont conservées.\r\n" : "";
            return prefix + string.Format("{0} copié(s) · {1} ignoré(s) · {2} erreur(s) · {3} dossier(s) créé(s)\r\n{4}\r\nDurée : {5:0.0} s",
                Copied, Skipped, Failed, DirectoriesCreated, Cancelled ? "Copie annulée. Les fichiers déjà copiés sont conservés." : "Opération terminée.", Duration.TotalSeconds);
        }
        /// <summary>
        /// After the header comes a blank line, then one line per report entry message.
        /// </summary>
        public string Report() { return ReportHeader() + "\r\n\r\n" + string.Join("\r\n", ReportEntries().Select(e => e.Message)); }
        internal void Record(CopyOutcome outcome, string source, string destination, string message)
        {
            Details.Add(new CopyReportEntry { Outcome = outcome, Source = source, Destination = destination, Message = message });
            // The duplicate message is filtered out again in ReportEntries, so the line is not
            // shown twice.
            Messages.Add(message);
        }
    }
}

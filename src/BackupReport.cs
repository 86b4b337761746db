using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>
    /// The report of a run or a restore, saved as Bilans\&lt;Id&gt;.xml in the store. State is empty
    /// while the run goes on, then Success, Partial, Failed or Cancelled.
    /// </summary>
    public sealed class BackupReport
    {
        public string Id { get; set; }
        public string ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string Mode { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime EndedUtc { get; set; }
        public bool Scheduled { get; set; }
        public string State { get; set; }
        /// <summary>Zero when the run was paused, so that the estimate does not learn from it.</summary>
        public double ExecutionSeconds { get; set; }
        public long PlannedWorkBytes { get; set; }
        public int PlannedOperations { get; set; }
        public List<BackupReportLine> Lines { get; set; }
        /// <summary>Set by the manager on the report of the scheduled run that is going on.</summary>
        [XmlIgnore] public bool IsActive { get; set; }

        public BackupReport() { Id = Guid.NewGuid().ToString("N"); Lines = new List<BackupReportLine>(); }

        public string DateText { get { return StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"); } }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case "Success": return BackupUi.T("Réussie", "Succeeded");
                    case "Partial": return BackupUi.T("Terminée avec erreurs", "Completed with errors");
                    case "Failed": return BackupUi.T("Échec", "Failed");
                    case "Cancelled": return BackupUi.T("Annulée", "Cancelled");
                    default: return IsActive ? BackupUi.T("En cours", "Running") : BackupUi.T("Interrompue", "Interrupted");
                }
            }
        }

        public string DurationText
        {
            get
            {
                if (EndedUtc != default(DateTime)) return BackupProgress.FormatDuration(EndedUtc - StartedUtc);
                return IsActive ? BackupProgress.FormatDuration(DateTime.UtcNow - StartedUtc) : "—";
            }
        }

        int Count(string outcome) { return Lines.Count(l => l.Outcome == outcome); }

        public string Summary
        {
            get
            {
                string text = string.Format(BackupUi.T("{0} copiés · {1} supprimés · {2} erreurs", "{0} copied · {1} deleted · {2} errors"), Count("Copied"), Count("Deleted"), Count("Error"));
                if (Count("Directory") > 0) text += " · " + string.Format(BackupUi.T("{0} dossiers", "{0} folders"), Count("Directory"));
                if (Count("Ignored") > 0) text += " · " + string.Format(BackupUi.T("{0} ignorés", "{0} ignored"), Count("Ignored"));
                return text;
            }
        }

        /// <summary>Shown as the last result of a profile.</summary>
        public string ResultText { get { return StateText + " · " + DateText + " · " + Summary; } }

        /// <summary>The whole report as text, for export.</summary>
        public string Text()
        {
            var text = new StringBuilder();
            text.AppendLine(ProfileName + " · " + DateText + " · " + StateText).AppendLine(Mode + (Scheduled ? " · " + BackupUi.T("Exécution planifiée", "Scheduled run") : ""));
            text.AppendLine(Summary + " · " + BackupUi.T("Durée : ", "Duration: ") + DurationText).AppendLine();
            foreach (BackupReportLine line in Lines) text.AppendLine(line.OutcomeText + " : " + line.Relative + " · " + line.Message + " · " + line.Destination);
            return text.ToString();
        }
    }

    /// <summary>One line of a report. Outcome is Copied, Deleted, Directory, Ignored or Error.</summary>
    public sealed class BackupReportLine
    {
        public string Source { get; set; }
        public string Destination { get; set; }
        public string Relative { get; set; }
        public string Outcome { get; set; }
        public string Message { get; set; }

        public string OutcomeText
        {
            get
            {
                switch (Outcome)
                {
                    case "Copied": return BackupUi.T("Copié", "Copied");
                    case "Deleted": return BackupUi.T("Supprimé", "Deleted");
                    case "Directory": return BackupUi.T("Dossier", "Folder");
                    case "Error": return BackupUi.T("Erreur", "Error");
                    default: return BackupUi.T("Ignoré", "Ignored");
                }
            }
        }
    }

    /// <summary>
    /// A file kept before it was replaced or deleted: version.xml beside its contenu.bin, in
    /// a folder rbdb-version-&lt;Id&gt; of the profile's version root.
    /// </summary>
    public sealed class BackupVersion
    {
        public string Id { get; set; }
        public string ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string PairId { get; set; }
        public string Relative { get; set; }
        /// <summary>The destination file that was archived.</summary>
        public string Original { get; set; }
        public DateTime ArchivedUtc { get; set; }
        public long Length { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string Payload { get; set; }
        public string Hash { get; set; }

        public string DateText { get { return ArchivedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"); } }
    }

    /// <summary>A remembered width of a column of the backup profiles list.</summary>
    public sealed class BackupColumnWidth
    {
        public string Column { get; set; }
        public double Width { get; set; }
    }
}

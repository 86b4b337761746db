using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace ExplorateurPlus
{
    public sealed partial class BackupManager
    {
        /// <summary>The scheduled run that the scheduler window last saw running, if any.</summary>
        private static volatile ScheduledBackupState followedRun;

        /// <summary>
        /// True while a scheduled backup, run by the scheduler's own process, was last seen
        /// writing its report.
        /// </summary>
        internal static bool HasReportWorker
        {
            get
            {
                var run = followedRun;
                if (run == null) return false;
                try { using (var process = Process.GetProcessById(run.ProcessId)) return !process.HasExited; }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Tells the user, before the main window closes, that a scheduled backup is still running
        /// in its own process: it goes on and writes its report after the window is gone. When
        /// the user confirms, the owner window is marked "close-after-backup-abort" so that its
        /// next Close goes through.
        /// </summary>
        internal Task ReportWorkToAdministrator()
        {
            var run = followedRun;
            Window owner = Window.Owner ?? Window;
            string profile = run == null ? "" : run.ProfileName;
            var answer = MessageBox.Show(owner, string.Format(BackupUi.T(
                "La sauvegarde planifiée « {0} » est en cours. Elle se poursuit dans le planificateur et écrit son rapport après la fermeture de Browser++. Fermer maintenant ?",
                "The scheduled backup “{0}” is running. It goes on in the scheduler and writes its report after Browser++ closes. Close now?"), profile),
                BackupUi.T("Sauvegarde en cours", "Backup running"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer == MessageBoxResult.Yes && Window.Owner != null) Window.Owner.Tag = "close-after-backup-abort";
            return Task.FromResult(0);
        }
    }
}

/*
 * Builds a one-line estimate of how long a backup plan will take. When the reports hold a
 * successful run of the same profile, it scales that run's time by the ratio of the two work
 * weights. Otherwise it uses the profile's MB/s setting plus a fixed cost per operation.
 */
using System;
using System.Linq;

namespace ExplorateurPlus
{
    // The estimate's text for the manager, apart so that a run needs no window code.
    public static partial class BackupEstimate
    {
        public static string Describe(BackupPlan plan, BackupReport[] reports)
        {
            int operations = Operations(plan);
            if (operations == 0) return BackupUi.T("Durée estimée : aucun transfert nécessaire", "Estimated time: no transfer required");
            long bytes = WorkBytes(plan);
            // Takes the first match in array order. Reports with ExecutionSeconds of zero, meaning
            // paused runs, are skipped here.
            BackupReport previous = reports.FirstOrDefault(r => r.ProfileId == plan.Profile.Id &&
                r.State == "Success" && r.ExecutionSeconds > 1 && r.PlannedOperations > 0);
            double seconds;
            string basis;
            if (previous != null)
            {
                // Max(1, …) keeps a zero weight from the old run from dividing by zero.
                seconds = previous.ExecutionSeconds * WorkWeight(bytes, operations) /
                    Math.Max(1, WorkWeight(previous.PlannedWorkBytes, previous.PlannedOperations));
                basis = BackupUi.T("dernière sauvegarde réussie", "last successful backup");
            }
            else
            {
                // For example, 100 MiB at 50 MB/s with 500 operations gives 2 s + 10 s = 12 s.
                seconds = bytes / (plan.Profile.EstimateMBps * 1048576.0) + operations * 0.02;
                basis = BackupUi.T("base réglable : ", "adjustable reference: ") + plan.Profile.EstimateMBps +
                    BackupUi.T(" Mo/s + coût par fichier", " MB/s + per-file overhead");
            }
            // The clamp keeps the value between 1 s and 365 days so that FromSeconds stays in
            // range.
            seconds = Math.Max(1, Math.Min(seconds, TimeSpan.FromDays(365).TotalSeconds));
            TimeSpan estimate = TimeSpan.FromSeconds(seconds);
            // For example, 3725 s gives "1 h 02 min", 90 s gives "2 min" (rounded up) and 45 s
            // gives "45 s".
            string duration = estimate.TotalHours >= 1 ?
                (int)estimate.TotalHours + " h " + estimate.Minutes.ToString("00") + " min" :
                estimate.TotalMinutes >= 1 ? Math.Ceiling(estimate.TotalMinutes) + " min" : Math.Ceiling(estimate.TotalSeconds) + " s";
            return BackupUi.T("Durée estimée : ~", "Estimated time: ~") + duration + " (" + basis +
                BackupUi.T(" ; indicative)", "; approximate)");
        }
    }
}

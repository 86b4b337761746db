using System;
using System.Linq;
using System.Security;
using System.Windows.Forms;

namespace ExplorateurPlus
{
    public static class BackupEstimate
    {
        internal static bool IsOperation(BackupEntry entry)
        { return entry.Action != BackupAction.Unchanged && entry.Action != BackupAction.Excluded; }
        public static int Operations(BackupPlan plan)
        { return plan.Entries.Count(IsOperation); }
        public static long WorkBytes(BackupPlan plan)
        { return plan.Entries.Sum(entry => WorkBytes(entry, plan.Profile)); }
        internal static long WorkBytes(BackupEntry entry, BackupProfile profile)
        {
            long value = 0;
            if (entry.Action == BackupAction.Copy || entry.Action == BackupAction.Replace)
            { value = entry.BeforeSource.Length * (profile.VerifyCopy ? 3L : 1L); }
            if (profile.KeepVersions && entry.BeforeDestination != null &&
                (entry.Action == BackupAction.Replace || entry.Action == BackupAction.Delete))
            { value += entry.BeforeDestination.Length; }
            return value;
        }
        internal static double WorkWeight(long bytes, int operations)
        { return bytes + operations * 1048576.0; }
        internal static double RemainingSeconds(double elapsed, double done, double total)
        {
            // Returns 0 under 2 s, before progress, or once finished.
            if (elapsed < 2 || done <= 0 || done >= total) return 0;
            // Linear extrapolation: 30 s elapsed at 25% done leaves 90 s.
            double value = elapsed * ((total - done) / done);
            TimeSpan maximal = TimeSpan.FromDays(365);
            return value > 0 && value < maximal.TotalSeconds ? value : 0;
        }
        public static string Describe(BackupPlan plan, BackupReport[] reports)
        {
            int operations = Operations(plan);
            if (operations == 0) return BackupUi.T("Durée estimée : aucun transfert nécessaire", "Estimated time: no transfer required");
            long bytes = WorkBytes(plan);
            // Takes the first matching report in array order, so the caller's ordering decides
            // which run counts as last.
            BackupReport previous = reports.FirstOrDefault(r => r.ProfileId == plan.Profile.Id &&
                r.State == "Success" && r.ExecutionSeconds > 1 && r.PlannedOperations > 0);
            double seconds;
            string basis;
            if (previous != null)
            {
                // Scales the previous run's time by the ratio of work weights; Math.Max(1, ...)
                // prevents a zero divisor when that run had no weight.
                seconds = previous.ExecutionSeconds * WorkWeight(bytes, operations) /
                    Math.Max(1, WorkWeight(previous.PlannedWorkBytes, previous.PlannedOperations));
                basis = BackupUi.T("dernière sauvegarde réussie", "last successful backup");
            }
            else
            {
                // Adds 0.02 s per operation.
                seconds = bytes / (plan.Profile.EstimateMBps * 1048576.0) + operations * 0.02;
                basis = BackupUi.T("base réglable : ", "adjustable reference: ") + plan.Profile.EstimateMBps +
                    BackupUi.T(" Mo/s + coût par fichier", " MB/s + per-file overhead");
            }
            // Clamped between 1 second and 365 days.
            seconds = Math.Max(1, Math.Min(seconds, TimeSpan.FromDays(365).TotalSeconds));
            TimeSpan estimate = TimeSpan.FromSeconds(seconds);
            string duration = estimate.TotalHours >= 1 ?
                (int)estimate.TotalHours + " h " + estimate.Minutes.ToString("00") + " min" :
                estimate.TotalMinutes >= 1 ? Math.Ceiling(estimate.TotalMinutes) + " min" : Math.Ceiling(estimate.TotalSeconds) + " s";
            return BackupUi.T("Durée estimée : ~", "Estimated time: ~") + duration + " (" + basis +
                BackupUi.T(" ; indicative)", "; approximate)");
        }
    }
}

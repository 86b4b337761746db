/*
 * Estimates the work of a backup plan by counting entries that are neither unchanged nor excluded,
 * summing per-entry bytes under the profile's settings, weighting each operation like 1 MiB, and
 * extrapolating remaining seconds from elapsed time and progress.
 */
using System;
using System.Linq;
using System.Security;
using System.Windows.Forms;

namespace ExplorateurPlus
{
    public static partial class BackupEstimate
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
            if (entry.Action == BackupAction.New || entry.Action == BackupAction.Replace)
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
            // Returns 0 until 2 seconds have passed, with no progress, or once finished.
            if (elapsed < 2 || done <= 0 || done >= total) return 0;
            // For example, 10 seconds elapsed at 25 of 100 gives 30 seconds.
            double value = elapsed * ((total - done) / done);
            TimeSpan maximal = TimeSpan.FromDays(365);
            return value > 0 && value < maximal.TotalSeconds ? value : 0;
        }
    }
}

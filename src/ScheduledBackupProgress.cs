using System;
using System.Diagnostics;
using System.IO;

namespace ExplorateurPlus
{
    /// <summary>
    /// Execution state of a backup launched by the scheduler.
    /// </summary>
    public sealed class ScheduledBackupState
    {
        public string ReportId { get; set; }
        public string ProfileName { get; set; }
        public DateTime StartedUtc { get; set; }
        public int ProcessId { get; set; }
        public DateTime ProcessStartedUtc { get; set; }
        public BackupProgress Progress { get; set; }
    }

    /// <summary>
    /// Publishes scheduler-process progress throttled to the UI process through a
    /// small XML file.
    /// </summary>
    internal sealed class ScheduledBackupProgress : IProgress<BackupProgress>, IDisposable
    {
        private readonly ScheduledBackupState state;
        private readonly string path;
        private readonly Stopwatch interval = Stopwatch.StartNew();
        private static string StatePath(BackupStore store) { return Path.Combine(store.Root, "sauvegarde-en-cours.xml"); }

        public ScheduledBackupProgress(BackupStore store, BackupReport report)
        {
            path = StatePath(store);
            using (var current = Process.GetCurrentProcess())
            {
                state = new ScheduledBackupState { ReportId = report.Id, ProfileName = report.ProfileName, StartedUtc = report.StartedUtc,
                    ProcessId = current.Id, ProcessStartedUtc = current.StartTime.ToUniversalTime() };
            }
        }

        public void Report(BackupProgress progress)
        {
            // Writes are throttled: a report within 400 ms of the last write is skipped unless it
            // is the first one or PlanReady changed. Reports at 0, 100 and 450 ms with the same
            // PlanReady write at 0 and 450 ms only.
            if (state.Progress != null && state.Progress.PlanReady == progress.PlanReady && interval.ElapsedMilliseconds < 400) return;
            state.Progress = progress; interval.Restart();
            // A failed write is dropped and the backup goes on; the next report that passes the
            // throttle tries again.
            try { BackupStore.Write(path, state); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static ScheduledBackupState Read(BackupStore store)
        {
            try
            {
                var state = BackupStore.Read<ScheduledBackupState>(StatePath(store));
                // A file with no progress yet is treated as no backup in progress.
                if (state.Progress == null) return null;
                // GetProcessById throws ArgumentException when no process has that id, which is
                // caught below as "no running backup".
                using (var process = Process.GetProcessById(state.ProcessId))
                    if (!process.HasExited && process.StartTime.ToUniversalTime() == state.ProcessStartedUtc) return state;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            // Every failure path lands here, so callers only ever get null or a state whose
            // process is still alive with the same start time.
            return null;
        }

        /// <summary>
        /// Deleting the file makes readers stop reporting a running backup; a failed delete is
        /// ignored.
        /// </summary>
        public void Dispose() { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}

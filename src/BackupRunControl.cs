using System;
using System.Diagnostics;
using System.Threading;

namespace ExplorateurPlus
{
    // Shared by worker tasks and the UI thread: a pause flag their file-copy loops poll,
    // backed by a volatile field and a ManualResetEventSlim.
    public sealed class BackupRunControl : IDisposable
    {
        public volatile bool WasPaused;   // sticky — set when the run was ever paused
        public bool Paused { get; private set; }
        public void Pause(bool value)
        {
            Paused = value;
            if (value) { WasPaused = true; ready.Reset(); }
            else ready.Set();
        }
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim(true);
        private long pausedTicks; // total time spent blocked in Wait()
        /// <summary>
        /// Timestamps are Stopwatch units, not TimeSpan ticks. Each waiting worker adds its own
        /// time, so two workers paused 3 s give 6 s.
        /// </summary>
        internal double PausedSeconds => Interlocked.Read(ref pausedTicks) / (double)Stopwatch.Frequency;

        // Blocks the worker while paused; a stop cancels the wait through the token.
        // pausedTicks times only the blocked wait — the fast check at entry is free.
        public void Wait(CancellationToken token)
        {
            if (!ready.Wait(0, token))
            {
                // The finally records elapsed time even when a stop cancels the wait.
                long start = Stopwatch.GetTimestamp();
                try { ready.Wait(token); }   // waits on the token → OperationCanceledException on stop
                finally { Interlocked.Add(ref pausedTicks, Stopwatch.GetTimestamp() - start); }
            }
            // A stop that lands as the workers resume still ends them here.
            token.ThrowIfCancellationRequested();
        }

        public void Dispose() { ready.Dispose(); }
    }
}

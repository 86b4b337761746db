/*
 * Periodically finds the process using the most CPU, resident memory or GPU and reports it as a
 * ProcessPeak. WatchAsync owns one sampler and loops: sample, report, wait, until cancelled or
 * until a sample reports that measurement is unavailable. CPU load needs two snapshots, so the
 * first CPU sample only stores a baseline and returns null; the GPU path likewise returns null
 * right after starting its counter. A null sample is not reported and is retried after one second.
 * Two shared ProcessPeak instances act as markers: Unavailable stops the watch, Idle means nothing
 * rose above zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    internal sealed class ProcessPeak
    {
        internal static readonly ProcessPeak Unavailable = new ProcessPeak(false);
        internal static readonly ProcessPeak Idle = new ProcessPeak(true);
        internal readonly bool Available;
        internal readonly int Pid;
        internal readonly string Name;
        internal readonly double Value;

        /// <summary>
        /// Leaves Pid at 0, which Describe reads as "no active process" for Idle.
        /// </summary>
        private ProcessPeak(bool available) { Available = available; }
        internal ProcessPeak(int pid, string name, double value) { Available = true; Pid = pid; Name = name; Value = value; }

        internal string Describe(string target)
        {
            if (!Available) return BackupUi.T("Mesure par processus indisponible.", "Per-process measurements unavailable.");
            if (Pid == 0) return BackupUi.T("Aucun processus actif sur ce relevé.", "No active process in this sample.");
            string consumer;
            if (target == "RAM") consumer = Ui.FormatBytes((long)Value) + BackupUi.T(" de RAM résidente", " resident RAM");
            else
            {
                // Loads below 0.01 print as "< 0.01 %" (current culture separator) so a small
                // nonzero load never reads as zero.
                consumer = Value < 0.01 ? "< " + 0.01.ToString("0.00", CultureInfo.CurrentCulture) + " %"
                    : Value.ToString("0.##", CultureInfo.CurrentCulture) + " %";
                if (target == "GPU") consumer += BackupUi.T(" sur le moteur GPU le plus actif", " on the busiest GPU engine");
            }
            return string.Format(CultureInfo.CurrentCulture, "{0} · PID {1} · {2}", Name, Pid, consumer);
        }
    }

    internal sealed class ProcessActivity : IDisposable
    {
        private readonly string target;
        private readonly GpuProcessCounter gpu;
        /// <summary>
        /// Snapshot and Stopwatch timestamp from the previous CPU sample; null until the first
        /// call.
        /// </summary>
        private Dictionary<int, CpuProcess> previousCpu;
        private long previousTimestamp;

        internal struct CpuProcess
        {
            internal readonly string Name;
            /// <summary>
            /// Process start time in UTC ticks; a differing value marks a PID that was reused by a
            /// new process.
            /// </summary>
            internal readonly long Started;
            internal readonly long CpuTicks;
            internal CpuProcess(string name, long started, long cpuTicks) { Name = name; Started = started; CpuTicks = cpuTicks; }
        }

        private ProcessActivity(string target)
        {
            this.target = target;
            if (target == "GPU") gpu = new GpuProcessCounter();
        }

        internal static async Task WatchAsync(string target, Func<int> interval, IProgress<ProcessPeak> progress, CancellationToken token)
        {
            // The using block disposes the sampler, and with it any GPU counter, whether the loop
            // ends by return or by cancellation.
            using (var sampler = new ProcessActivity(target))
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    ProcessPeak peak = sampler.Sample(token);
                    // Checked again after sampling so a result computed after cancellation is not
                    // reported.
                    token.ThrowIfCancellationRequested();
                    if (peak != null) { progress.Report(peak); if (!peak.Available) return; }
                    // A null sample waits one second instead of the user interval; the interval is
                    // re-read through the delegate on every round.
                    await Task.Delay(TimeSpan.FromSeconds(peak == null ? 1 : SystemTelemetry.ClampInterval(interval())), token).ConfigureAwait(false);
                }
        }

        private ProcessPeak Sample(CancellationToken token)
        {
            if (target == "CPU") return SampleCpu(token);
            if (target == "RAM") return SampleProcesses(token, null);
            if (gpu == null) return ProcessPeak.Unavailable;
            // Starting the counter returns null so the first GPU reading comes on the next round;
            // a failed start ends the watch.
            if (!gpu.Initialized)
                return gpu.Start() ? null : ProcessPeak.Unavailable;
            Dictionary<int, double> loads = gpu.Read();
            return loads == null ? ProcessPeak.Unavailable : SampleProcesses(token, loads);
        }

        private ProcessPeak SampleCpu(CancellationToken token)
        {
            long timestamp = Stopwatch.GetTimestamp();
            var current = new Dictionary<int, CpuProcess>();
            VisitProcesses(token, process => current[process.Id] = new CpuProcess(process.ProcessName, process.StartTime.ToUniversalTime().Ticks, process.TotalProcessorTime.Ticks));
            // Elapsed seconds are Stopwatch ticks divided by Stopwatch.Frequency.
            ProcessPeak peak = previousCpu == null ? null : RankCpu(previousCpu, current, (double)(timestamp - previousTimestamp) / Stopwatch.Frequency, Environment.ProcessorCount);
            previousCpu = current;
            previousTimestamp = timestamp;
            return peak;
        }

        internal static ProcessPeak RankCpu(IDictionary<int, CpuProcess> before, IDictionary<int, CpuProcess> after, double seconds, int logicalProcessors)
        {
            if (seconds <= 0 || logicalProcessors < 1) return ProcessPeak.Unavailable;
            // Capacity is in 100-nanosecond ticks across all logical processors, matching
            // TotalProcessorTime. Example: 2 s and 4 processors give 80,000,000; a process that
            // used 20,000,000 ticks scores 25 %.
            double capacity = seconds * 10_000_000 * logicalProcessors;
            bool measured = false;
            ProcessPeak best = ProcessPeak.Idle;
            foreach (KeyValuePair<int, CpuProcess> pair in after)
            {
                CpuProcess previous;
                // Skips PID 0 and below, processes absent from the earlier snapshot, and PIDs
                // whose start time changed; a negative delta is skipped too.
                if (pair.Key <= 0 || !before.TryGetValue(pair.Key, out previous) || previous.Started != pair.Value.Started) continue;
                long delta = pair.Value.CpuTicks - previous.CpuTicks;
                if (delta < 0) continue;
                measured = true;
                double load = Math.Min(100, 100.0 * delta / capacity);
                if (Better(best, pair.Key, load)) best = new ProcessPeak(pair.Key, pair.Value.Name, load);
            }
            // Unavailable when no process could be compared at all; Idle when some were compared
            // but all used zero.
            return measured ? best : ProcessPeak.Unavailable;
        }

        // RAM résidente ou charge GPU par moteur.
        private static ProcessPeak SampleProcesses(CancellationToken token, IDictionary<int, double> gpuLoads)
        {
            ProcessPeak best = ProcessPeak.Idle; bool measured = false;
            VisitProcesses(token, process => {
                double value;
                // RAM uses WorkingSet64 in bytes; for GPU, processes without an entry in the loads
                // are ignored and do not count as measured.
                if (gpuLoads == null) value = process.WorkingSet64;
                else if (!gpuLoads.TryGetValue(process.Id, out value)) return;
                if (Better(best, process.Id, value)) best = new ProcessPeak(process.Id, process.ProcessName, value);
                measured = true;
            });
            return measured ? best : ProcessPeak.Unavailable;
        }

        private static bool Better(ProcessPeak best, int pid, double value)
        {
            // Higher values win; equal values above zero go to the lower PID so the result does
            // not depend on enumeration order, and zero never replaces Idle.
            return value > best.Value || (value > 0 && value == best.Value && pid < best.Pid);
        }

        private static void VisitProcesses(CancellationToken token, Action<Process> visit)
        {
            Process[] processes = Process.GetProcesses();
            try
            {
                foreach (Process process in processes)
                {
                    token.ThrowIfCancellationRequested();
                    if (process.Id <= 0) continue;
                    // Reading a property of a process that has exited or is protected can throw;
                    // that process is skipped and the others are still visited.
                    try { visit(process); }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
        }

        public void Dispose()
        {
            // Only the GPU target creates a counter, so there is nothing else to release.
            if (gpu != null) gpu.Dispose();
        }
    }
}

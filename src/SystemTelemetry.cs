/*
 * Measures the machine's load and temperatures and feeds them to a window. A sensor snapshot
 * queries WMI providers in turn, keeping the first that returns any sensors and recording why the
 * others failed. It then adds GPU load from a process counter and a GPU temperature from Windows.
 * The telemetry loop runs on the thread pool: each round waits the interval and computes CPU usage
 * from two successive system time readings. It then posts the snapshot, memory state and history
 * points to the creator's synchronization context, which owns every write to shared state. Start
 * must come before any data arrives, and Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// One reading of the machine's sensors: the temperatures and loads that Libre or Open
    /// Hardware Monitor publish through WMI, the GPU load and temperature that Windows gives, and
    /// the reasons a sensor provider could not be read.
    /// </summary>
    public sealed class HardwareSnapshot
    {
        /// <summary>
        /// Order matters: OpenHardwareMonitor is queried only if LibreHardwareMonitor yields no
        /// sensors.
        /// </summary>
        internal static readonly string[] Providers = { "LibreHardwareMonitor", "OpenHardwareMonitor" };
        internal readonly List<HardwareReading> Readings = new List<HardwareReading>();
        internal readonly List<HardwareIssue> Issues = new List<HardwareIssue>();
        /// <summary>
        /// Both stay null when no counter or Windows reading gave a value.
        /// </summary>
        internal double? GpuUsage, GpuTemperature;

        /// <summary>
        /// The line of the CPU (cpu set, with usage) or of the GPU (gpu set): the load, then the
        /// hottest temperature of that target; a dash when nothing was measured.
        /// </summary>
        internal string Summary(double? usage, int interval, bool cpu, bool gpu)
        {
            string target = gpu ? "GPU" : "CPU";
            double? load = gpu ? GpuUsage : usage;
            // For the GPU, the Windows temperature wins over the sensors. For the CPU, the hottest
            // CPU sensor is used, and only the usage passed in counts as the load.
            double? temperature = gpu && GpuTemperature.HasValue ? GpuTemperature : Hottest(target);
            var parts = new List<string>();
            // The "0" format rounds, so a load of 37.6 shows as 38 %.
            if (load.HasValue) parts.Add(load.Value.ToString("0", CultureInfo.CurrentCulture) + " %");
            if (temperature.HasValue) parts.Add(HardwareReading.Temperature(temperature.Value));
            return target + " : " + (parts.Count == 0 ? "—" : string.Join(" · ", parts));
        }

        internal double? Hottest(string target)
        {
            var values = Readings.Where(r => r.Target == target && r.Kind == "Temperature").Select(r => r.Value).ToList();
            // Null rather than a value when the target has no temperature sensor.
            return values.Count == 0 ? (double?)null : values.Max();
        }

        /// <summary>Reads the sensors of every provider that answers; a missing provider is no issue.</summary>
        internal static HardwareSnapshot Read(GpuProcessCounter gpu)
        {
            var snapshot = new HardwareSnapshot();
            foreach (string provider in Providers)
            {
                try
                {
                    // Each provider lives in its own WMI namespace under root; the searcher is
                    // disposed once its results are read.
                    using (var searcher = new ManagementObjectSearcher(@"root\" + provider, "SELECT Name, SensorType, Parent, Value FROM Sensor"))
                        foreach (ManagementBaseObject sensor in searcher.Get())
                        {
                            // A null Parent becomes empty, which then matches neither target.
                            string parent = Convert.ToString(sensor["Parent"], CultureInfo.InvariantCulture) ?? "";
                            string kind = Convert.ToString(sensor["SensorType"], CultureInfo.InvariantCulture);
                            snapshot.Readings.Add(new HardwareReading
                            {
                                Name = Convert.ToString(sensor["Name"], CultureInfo.InvariantCulture), Kind = kind, Source = provider,
                                Target = parent.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0 ? "GPU" : parent.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 ? "CPU" : "",
                                Unit = kind == "Temperature" ? "°C" : kind == "Load" ? "%" : "", Value = Convert.ToDouble(sensor["Value"] ?? 0.0, CultureInfo.InvariantCulture)
                            });
                        }
                    // Stops at the first provider that produced readings, so readings never mix
                    // two providers.
                    if (snapshot.Readings.Count > 0) break;
                }
                catch (ManagementException ex)
                {
                    // A provider without its Sensor class, or one refused by access rights, is
                    // recorded with that reason. Other WMI errors are recorded as unavailable.
                    if (ex.ErrorCode == ManagementStatus.InvalidClass) snapshot.Issues.Add(new HardwareIssue { Provider = provider, Reason = HardwareIssueReason.InvalidClass });
                    else if (ex.ErrorCode == ManagementStatus.AccessDenied) snapshot.Issues.Add(new HardwareIssue { Provider = provider, Reason = HardwareIssueReason.AccessDenied });
                    // A provider that is not installed has no namespace: no issue.
                    else if (ex.ErrorCode != ManagementStatus.InvalidNamespace) snapshot.Issues.Add(new HardwareIssue { Provider = provider, Reason = HardwareIssueReason.Unavailable });
                }
                catch (Exception ex) when (ex is COMException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException) { snapshot.Issues.Add(new HardwareIssue { Provider = provider, Reason = HardwareIssueReason.Unavailable }); }
            }
            // GPU usage is read only from a counter that finished initializing; otherwise it stays
            // null.
            if (gpu != null && gpu.Initialized)
            {
                double? busiest;
                gpu.Read(out busiest);
                snapshot.GpuUsage = busiest;
            }
            // A missing library or entry point leaves the GPU temperature null; other exceptions
            // are not caught here.
            try { snapshot.GpuTemperature = WindowsGpuTemperature.Read(); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
            return snapshot;
        }
    }

    /// <summary>
    /// Samples the CPU, GPU and RAM load at the chosen interval for the system block of the main
    /// window: each round adds to the three histories and hands the usage and the sensors to the
    /// window, on the thread that created the telemetry.
    /// </summary>
    internal sealed class SystemTelemetry : IDisposable
    {
        internal const int DefaultInterval = 5;

        /// <summary>The physical memory in use, as the RAM line tells it.</summary>
        internal sealed class MemoryState
        {
            internal ulong Total, Available;
            /// <summary>
            /// Example: 16 GiB total with 4 GiB available gives a load of 75. A zero total gives 0
            /// instead of a division by zero.
            /// </summary>
            internal double Load { get { return Total == 0 ? 0 : 100.0 * (Total - Available) / Total; } }
            internal string Summary
            {
                get { return "RAM : " + Load.ToString("0", CultureInfo.CurrentCulture) + " % · " + Ui.FormatBytes((long)(Total - Available)) + " / " + Ui.FormatBytes((long)Total); }
            }
        }

        private readonly Action<double?, HardwareSnapshot> update;
        /// <summary>
        /// Every round's results are posted to this context, so all state writes and the update
        /// call happen on its thread.
        /// </summary>
        private readonly SynchronizationContext context;
        /// <summary>
        /// Starts with the object; the history points are stamped with the seconds since then.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private CancellationTokenSource running;
        private GpuProcessCounter gpu;
        /// <summary>
        /// volatile because Configure may write it while the loop thread reads it before each
        /// delay. A change applies from the next wait on.
        /// </summary>
        private volatile int interval = DefaultInterval;
        private HardwareSnapshot latest = new HardwareSnapshot();

        internal readonly CpuHistory History = new CpuHistory(), GpuHistory = new CpuHistory(), RamHistory = new CpuHistory();
        internal bool ShowCpu { get; private set; }
        internal bool ShowGpu { get; private set; }
        internal bool ShowRam { get; private set; }
        internal bool GpuAvailable { get; private set; }
        internal MemoryState Memory { get; private set; }
        internal int IntervalSeconds { get { return interval; } }

        internal SystemTelemetry(Action<double?, HardwareSnapshot> update, SynchronizationContext context)
        {
            this.update = update;
            this.context = context;
            // Every line is shown until Configure applies the preferences.
            ShowCpu = ShowGpu = ShowRam = true;
        }

        /// <summary>
        /// Zero or negative seconds fall back to 5, and anything above 15 is capped: 0 gives 5, 7
        /// stays 7, 30 gives 15.
        /// </summary>
        internal static int ClampInterval(int seconds) { return seconds <= 0 ? DefaultInterval : Math.Min(15, seconds); }

        internal void Configure(Preferences preferences)
        {
            interval = ClampInterval(preferences.SystemSamplingSeconds);
            ShowCpu = preferences.ShowCpuInfo; ShowGpu = preferences.ShowGpuInfo; ShowRam = preferences.ShowRamInfo;
        }

        internal string CpuDescription { get { return Describe(MachineInfo.Summary, "CPU"); } }
        internal string GpuDescription { get { return Describe(MachineInfo.Graphics, "GPU"); } }
        internal string RamDescription { get { MemoryState memory = Memory; return memory == null ? "" : memory.Summary; } }

        private string Describe(string machine, string target)
        {
            // Copies the reference once, so the readings and issues come from the same snapshot
            // even if a new one arrives.
            HardwareSnapshot snapshot = latest;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(machine)) lines.Add(machine);
            lines.AddRange(snapshot.Readings.Where(r => r.Target == target && r.Kind == "Temperature").Select(r => r.Name + " : " + r.Display));
            lines.AddRange(snapshot.Issues.Select(issue => issue.Description));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Starts the sampling rounds; a second call does nothing.</summary>
        internal void Start()
        {
            // Dispose clears running, so Start may run a fresh loop after it.
            if (running != null) return;
            running = new CancellationTokenSource();
            CancellationToken token = running.Token;
            Task.Run(() => RunAsync(token), token);
        }

        private async Task RunAsync(CancellationToken token)
        {
            var counter = new GpuProcessCounter();
            // The counter is kept only when Start reports success; a missing library leaves GPU
            // usage unmeasured.
            try { if (counter.Start()) gpu = counter; } catch (DllNotFoundException) { }
            // The first reading is only a baseline: usage needs two readings, so the first value
            // arrives after one interval.
            CpuTimes? before = ReadCpuTimes();
            while (!token.IsCancellationRequested)
            {
                // Cancellation ends the wait early and leaves the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(interval), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                CpuTimes? after = ReadCpuTimes();
                // If either reading failed, this round's usage is null; the next round still
                // starts from the latest reading.
                double? usage = before.HasValue && after.HasValue ? CpuTimes.Usage(before.Value, after.Value) : null;
                before = after;
                HardwareSnapshot snapshot = HardwareSnapshot.Read(gpu);
                MemoryState memory = ReadMemory();
                double seconds = clock.Elapsed.TotalSeconds;
                context.Post(delegate
                {
                    // A round posted just before cancellation is dropped rather than touching
                    // state after Dispose.
                    if (token.IsCancellationRequested) return;
                    latest = snapshot;
                    Memory = memory;
                    // The GPU counts as available only with a working counter and a usage value in
                    // this snapshot.
                    GpuAvailable = gpu != null && snapshot.GpuUsage.HasValue;
                    History.Add(seconds, usage);
                    GpuHistory.Add(seconds, snapshot.GpuUsage);
                    RamHistory.Add(seconds, memory == null ? (double?)null : memory.Load);
                    update(usage, snapshot);
                }, null);
            }
            // The counter is disposed once the loop has ended.
            counter.Dispose();
        }

        public void Dispose()
        {
            // Cancels without waiting: the loop ends at its current delay, and posted rounds see
            // the cancelled token.
            if (running == null) return;
            running.Cancel();
            running = null;
        }

        /// <summary>
        /// Mirrors the Win32 FILETIME: two 32-bit halves of a count of 100-nanosecond units. High 1
        /// and Low 5 combine to 4294967301.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTime { internal uint Low, High; internal ulong Value { get { return ((ulong)High << 32) | Low; } } }

        /// <summary>
        /// Mirrors MEMORYSTATUSEX field for field: two uints then seven ulongs, 64 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            internal uint Length, MemoryLoad;
            internal ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>The CPU's idle, kernel and user times; null where Windows does not give them.</summary>
        private static CpuTimes? ReadCpuTimes()
        {
            try
            {
                FileTime idle, kernel, user;
                // A false return from GetSystemTimes makes the round's usage null.
                if (!GetSystemTimes(out idle, out kernel, out user)) return null;
                // The kernel time includes the idle time, as CpuTimes.Usage expects.
                return new CpuTimes { Idle = idle.Value, Kernel = kernel.Value, User = user.Value };
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return null; }
        }

        internal static MemoryState ReadMemory()
        {
            try
            {
                // GlobalMemoryStatusEx requires Length to hold the structure's size before the
                // call.
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                // A failed call gives null, which the loop turns into a null RAM history point.
                return GlobalMemoryStatusEx(ref status) ? new MemoryState { Total = status.TotalPhys, Available = status.AvailPhys } : null;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return null; }
        }
    }
}

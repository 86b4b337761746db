/*
 * Samples per-process GPU engine utilization through the Windows PDH API. Start opens a query on
 * the wildcard GPU Engine utilization counter and takes a first sample. Each Read collects again,
 * copies the formatted counter array into unmanaged memory and passes every instance to Record.
 * Record parses the process id from each instance name, keeps that process's highest value and can
 * also sum loads per engine name. Dispose closes the query and zeroes both handles, so Initialized
 * then reports false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace ExplorateurPlus
{
    // Performance-counter snapshot of GPU engine utilization per process.
    internal sealed class GpuProcessCounter : IDisposable
    {
        const uint MoreData = 0x800007D2;
        const uint DoubleFormat = 0x00000200;
        const int MaximumBufferBytes = 16 * 1024 * 1024;
        IntPtr query, counter;
        internal bool Initialized { get { return counter != IntPtr.Zero; } }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern uint PdhOpenQueryW(string source, IntPtr userData, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll", ExactSpelling = true)] static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", ExactSpelling = true)] static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, out uint count, IntPtr buffer);
        [DllImport("pdh.dll", ExactSpelling = true)] static extern uint PdhCloseQuery(IntPtr query);

        internal bool Start()
        {
            if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0) return false;
            // The extra collect takes a baseline sample, because utilization is a rate counter
            // whose formatted value needs two samples.
            return PdhAddEnglishCounterW(query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out counter) == 0 && PdhCollectQueryData(query) == 0;
        }

        internal Dictionary<int, double> Read()
        {
            double? busiest;
            return Read(out busiest);
        }

        // Snapshot of per-process peaks; engine loads are summed per engine over every instance first.
        internal Dictionary<int, double> Read(out double? busiestEngine)
        {
            busiestEngine = null;
            // Null is returned on any PDH failure and also when no process instance is recorded.
            if (PdhCollectQueryData(query) != 0) return null;
            uint bytes = 0, count;
            // The first call passes no buffer only to learn the required size; anything but
            // MoreData, a zero size, or more than 16 MiB stops before allocating.
            if (PdhGetFormattedCounterArrayW(counter, DoubleFormat, ref bytes, out count, IntPtr.Zero) != MoreData || bytes == 0 || bytes > MaximumBufferBytes) return null;
            IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
            try
            {
                if (PdhGetFormattedCounterArrayW(counter, DoubleFormat, ref bytes, out count, buffer) != 0) return null;
                Dictionary<int, double> result = new Dictionary<int, double>();
                Dictionary<string, double> engines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                int itemSize = Marshal.SizeOf(typeof(CounterItem));
                // Rejects a reported item count that would read past the bytes PDH filled.
                if ((long)count > bytes / itemSize) return null;
                for (int i = 0; i < count; i++)
                {
                    CounterItem item = (CounterItem)Marshal.PtrToStructure(IntPtr.Add(buffer, i * itemSize), typeof(CounterItem));
                    Record(result, Marshal.PtrToStringUni(item.Name), item.Value.Status, item.Value.Number, engines);
                }
                busiestEngine = BusiestEngine(engines);
                return result.Count == 0 ? null : result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        internal static double? BusiestEngine(IDictionary<string, double> engines)
        {
            if (engines.Count == 0) return null;
            // Each value is an engine's load summed over processes, which can exceed 100, hence
            // the clamp.
            return Math.Min(100.0, engines.Values.Max());
        }

        // Keeps the highest clamped engine value for each numeric process id on this snapshot.
        internal static void Record(IDictionary<int, double> peaks, string instance, uint status, double value,
            IDictionary<string, double> engines = null)
        {
            // Only samples with status 0 or 1 and values from 0 to 100 count, and the instance
            // name must begin with pid_.
            if (status > 1 || double.IsNaN(value) || value < 0 || value > 100 || instance == null || !instance.StartsWith("pid_", StringComparison.OrdinalIgnoreCase)) return;
            int suffixStart = instance.IndexOf('_', 4), process;
            // For pid_1234_luid..., the next underscore is at index 8, so the id is the four
            // characters from index 4, giving 1234; NumberStyles.None rejects signs and spaces,
            // and an empty id or 0 is dropped.
            if (suffixStart <= 4 || !int.TryParse(instance.Substring(4, suffixStart - 4), NumberStyles.None, CultureInfo.InvariantCulture, out process) || process <= 0) return;
            // The engine key is everything after the id's underscore, so one engine used by
            // several processes accumulates into a single total.
            if (engines != null && instance.IndexOf("_eng_", suffixStart, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string engine = instance.Substring(suffixStart + 1);
                double accumulated;
                engines.TryGetValue(engine, out accumulated);
                engines[engine] = accumulated + value;
            }
            double current;
            // The maximum is kept per process rather than the sum, so engines at 30 and 50 give
            // 50.
            if (!peaks.TryGetValue(process, out current) || value > current) peaks[process] = value;
        }

        public void Dispose()
        {
            // Repeated calls do nothing because the handles are zeroed after closing.
            if (query == IntPtr.Zero) return;
            PdhCloseQuery(query);
            query = counter = IntPtr.Zero;
        }

        // PDH's wide item has a natural 8-byte alignment on x64 after the name and precedes double data.
        struct CounterItem { internal IntPtr Name; internal FormattedValue Value; }
        struct FormattedValue { internal uint Status; internal double Number; }
    }
}

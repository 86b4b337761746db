/*
 * Enumerates every graphics adapter through gdi32, then queries performance data for each of its
 * physical adapters and converts each temperature found. Read turns a missing gdi32 export into a
 * null result instead of an exception. Native buffers and the enumerated adapter handles are
 * released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace ExplorateurPlus
{
    // Reads temperatures already exposed by the OS and reports the hottest one.
    internal static class WindowsGpuTemperature
    {
        private const uint PhysicalAdapterCount = 0x1e, AdapterPerfData = 0x3e, MaxAdapters = 64;

        [StructLayout(LayoutKind.Sequential)]
        private struct AdapterList { internal uint Count; internal IntPtr Adapters; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Adapter
        {
            internal uint Handle, LuidLow;
            internal int LuidHigh;
            internal uint Sources;
            internal int PrecisePresentRegions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AdapterQuery { internal uint Handle, Type; internal IntPtr Data; internal uint Size; }

        [StructLayout(LayoutKind.Sequential)]
        private struct PerfData
        {
            internal uint PhysicalAdapterIndex;
            internal ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOc, MemoryBandwidth, PcieBandwidth;
            internal uint FanRpm, Power, Temperature;
            internal byte PowerStateOverride;
        }

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTEnumAdapters2(ref AdapterList adapters);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTQueryAdapterInfo(ref AdapterQuery query);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTCloseAdapter(ref uint handle);

        /// <summary>
        /// Values are tenths of a degree: 455 gives 45.5. A value of 0 or anything above 1500
        /// counts as no reading.
        /// </summary>
        internal static double? Celsius(uint tenths) { return tenths == 0 || tenths > 1500 ? (double?)null : tenths / 10.0; }

        internal static double? Read()
        {
            try { return ReadAdapters(); }
            catch (EntryPointNotFoundException) { return null; }
        }

        private static double? ReadAdapters()
        {
            AdapterList list = new AdapterList();
            // This first call, made with no buffer, only reports the adapter count. A count of
            // zero or one above 64 ends the read.
            if (D3DKMTEnumAdapters2(ref list) != 0 || list.Count == 0 || list.Count > MaxAdapters) return null;
            int adapterSize = Marshal.SizeOf(typeof(Adapter)), perfSize = Marshal.SizeOf(typeof(PerfData));
            uint capacity = list.Count;
            list.Adapters = Marshal.AllocHGlobal(adapterSize * (int)capacity);
            try
            {
                // The second call fills the buffer. The count can change between the two calls, so
                // only entries that fit the allocated capacity are read.
                if (D3DKMTEnumAdapters2(ref list) != 0) return null;
                int adapters = (int)Math.Min(list.Count, capacity);
                IntPtr data = IntPtr.Zero;
                try
                {
                    data = Marshal.AllocHGlobal(perfSize);
                    double? hottest = null;
                    for (int i = 0; i < adapters; i++)
                    {
                        // The handle is the first field of each Adapter entry. If the count query
                        // fails, one physical adapter is assumed. A negative count read back
                        // becomes a huge unsigned value and is skipped by the 64 limit.
                        uint handle = (uint)Marshal.ReadInt32(list.Adapters, i * adapterSize), physicalAdapters = 1;
                        if (Query(handle, PhysicalAdapterCount, data, 4)) physicalAdapters = (uint)Marshal.ReadInt32(data);
                        if (physicalAdapters > MaxAdapters) continue;
                        for (uint physical = 0; physical < physicalAdapters; physical++)
                        {
                            // The physical index is written into the shared buffer before each
                            // query, so the call reports on that physical adapter.
                            Marshal.StructureToPtr(new PerfData { PhysicalAdapterIndex = physical }, data, false);
                            if (!Query(handle, AdapterPerfData, data, perfSize)) continue;
                            double? temperature = Celsius(((PerfData)Marshal.PtrToStructure(data, typeof(PerfData))).Temperature);
                            if (temperature.HasValue && (!hottest.HasValue || temperature.Value > hottest.Value)) hottest = temperature;
                        }
                    }
                    return hottest;
                }
                finally
                {
                    if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                    // Each non-zero enumerated handle is closed here, including after an early
                    // return or an exception inside the scan.
                    for (int i = 0; i < adapters; i++)
                    {
                        uint handle = (uint)Marshal.ReadInt32(list.Adapters, i * adapterSize);
                        if (handle != 0) D3DKMTCloseAdapter(ref handle);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(list.Adapters); }
        }

        private static bool Query(uint handle, uint kind, IntPtr data, int size)
        {
            AdapterQuery query = new AdapterQuery { Handle = handle, Type = kind, Data = data, Size = (uint)size };
            return D3DKMTQueryAdapterInfo(ref query) == 0;
        }
    }
}

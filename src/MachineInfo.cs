/*
 * Builds a one-line hardware description for display: machine name, first processor, RAM and
 * graphics adapters, taken from WMI queries and the display-adapter class key in the registry.
 * Summary and Graphics share one lock and are each computed only on first access. Each source in
 * Read sits in its own try block, so a failing query drops only its own part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace ExplorateurPlus
{
    // CPU, RAM et carte graphique (détection dans la bulle du logo).
    static class MachineInfo
    {
        /// <summary>
        /// The single lock guards all three cached fields, so Summary and Graphics never query at
        /// the same time.
        /// </summary>
        private static readonly object gate = new object();
        private static string summary;
        private static string graphics;
        private static bool graphicsRead;

        private static string T(string fr, string en) { return BackupUi.T(fr, en); }

        /// <summary>Lecture Windows du CPU, RAM et carte graphique, mise en cache en sécurité.</summary>
        internal static string Summary
        {
            get
            {
                // Read never returns null, so the first caller computes it under the lock and
                // every later call returns the same string.
                lock (gate) return summary ?? (summary = Read());
            }
        }

        /// <summary>Nom de la première carte graphique, sans sa mémoire, mis en cache en sécurité.</summary>
        internal static string Graphics
        {
            get
            {
                lock (gate)
                {
                    if (!graphicsRead)
                    {
                        // The flag is set before querying, so an exception or a machine with no
                        // matching adapter leaves graphics null and is never retried.
                        graphicsRead = true;
                        try
                        {
                            var primary = GraphicsCards().FirstOrDefault();
                            if (primary != null)
                                graphics = primary.Substring(0, primary.LastIndexOf(" (", StringComparison.Ordinal) > 0 ? primary.LastIndexOf(" (", StringComparison.Ordinal) : primary.Length);
                        }
                        catch (Exception) { }
                    }
                    return graphics;
                }
            }
        }

        static string Read()
        {
            // The machine name is always the first part, even when every query below fails.
            var parts = new List<string> { Environment.MachineName };
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, MaxClockSpeed FROM Win32_Processor"))
                    foreach (ManagementObject cpu in searcher.Get())
                    {
                        var name = Clean(Convert.ToString(cpu["Name"], CultureInfo.InvariantCulture));
                        if (name.Length == 0) continue;
                        // MaxClockSpeed is in MHz, so 3600 adds " (3.60 GHz)", but only when the
                        // name does not already contain "GHz".
                        var mhz = Convert.ToDouble(cpu["MaxClockSpeed"] ?? 0, CultureInfo.InvariantCulture);
                        if (mhz > 0 && name.IndexOf("GHz", StringComparison.OrdinalIgnoreCase) < 0)
                            name += string.Format(CultureInfo.InvariantCulture, " ({0:0.00} GHz)", mhz / 1000.0);
                        parts.Add(name);
                        // Only the first processor with a non-empty name is reported.
                        break;
                    }
            }
            catch (Exception) { }
            try
            {
                double total = 0, usable = 0;
                // The module capacities are summed; for example, two modules of 8589934592 bytes
                // give "16.0 GB RAM".
                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                    foreach (ManagementObject mem in searcher.Get())
                        total += Convert.ToDouble(mem["Capacity"] ?? 0, CultureInfo.InvariantCulture);
                using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject system in searcher.Get())
                        usable = Convert.ToDouble(system["TotalPhysicalMemory"] ?? 0, CultureInfo.InvariantCulture);
                // With no module data, the OS-visible total is used for both figures.
                if (total <= 0) total = usable;
                if (total > 0)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, T("{0:0.0} Go de RAM", "{0:0.0} GB RAM"), total / 1073741824.0)
                        + (usable > 0 ? string.Format(CultureInfo.InvariantCulture, T(" ({0:0.0} Go utilisable)", " ({0:0.0} GB usable)"), usable / 1073741824.0) : ""));
            }
            catch (Exception) { }
            try
            {
                var gpu = GraphicsCards();
                if (gpu.Count > 0) parts.Add(string.Join(" + ", gpu));
            }
            catch (Exception) { }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Splitting on spaces and rejoining collapses runs of spaces and trims the ends; null
        /// becomes an empty string.
        /// </summary>
        static string Clean(string text) { return string.Join(" ", (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }

        static List<string> GraphicsCards()
        {
            var adapters = new List<Tuple<string, long>>();
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (key == null) return new List<string>();
                foreach (var name in key.GetSubKeyNames())
                {
                    // Only four-digit subkeys such as "0000" are read as adapter instances; other
                    // subkeys under the class key are skipped.
                    if (name.Length != 4 || !name.All(char.IsDigit)) continue;
                    try
                    {
                        using (var device = key.OpenSubKey(name))
                        {
                            if (device == null) continue;
                            var description = Clean(device.GetValue("DriverDesc") as string);
                            // Descriptions containing Microsoft, Virtual or Remote are skipped,
                            // which excludes software display adapters.
                            if (description.Length == 0 || description.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
                                || description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0
                                || description.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            var memory = 0L;
                            // The 64-bit value is preferred. A DWORD is read as unsigned, so an
                            // int of -1 becomes 4294967295, and binary values use 8 bytes as Int64
                            // or 4 to 7 bytes as UInt32.
                            var raw = device.GetValue("HardwareInformation.qwMemorySize") ?? device.GetValue("HardwareInformation.MemorySize");
                            if (raw is long) memory = (long)raw;
                            else if (raw is int) memory = unchecked((uint)(int)raw);
                            else if (raw is byte[] && ((byte[])raw).Length >= 4)
                            {
                                var bytes = (byte[])raw;
                                memory = bytes.Length >= 8 ? BitConverter.ToInt64(bytes, 0) : BitConverter.ToUInt32(bytes, 0);
                            }
                            // Adapters without a positive memory size are dropped entirely.
                            if (memory <= 0) continue;
                            // Les copies du même adaptateur sous Control\Video ont la même description.
                            if (!adapters.Any(a => a.Item1 == description)) adapters.Add(Tuple.Create(description, memory));
                        }
                    }
                    catch (Exception) { }
                }
            }
            // When any adapter has at least 2 GiB (2147483648 bytes), smaller adapters are hidden;
            // 512 MiB plus 8 GiB leaves only the 8 GiB card.
            if (adapters.Any(a => a.Item2 >= 0x80000000L))
                adapters = adapters.Where(f => f.Item2 >= 0x80000000L).ToList();
            // The size is rounded to whole gigabytes, so 8589934592 bytes gives " (8 GB)", and
            // Graphics later strips this suffix.
            return adapters.Select(f => f.Item1 + string.Format(CultureInfo.InvariantCulture, T(" ({0:0} Go)", " ({0:0} GB)"), f.Item2 / 1073741824.0)).ToList();
        }

    }
}

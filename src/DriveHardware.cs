/*
 * Maps each drive letter to a hardware description by joining three WMI sources. MSFT_Disk and
 * MSFT_PhysicalDisk in the Storage namespace give bus, media type and spindle speed by disk
 * number. Win32_DiskDrive gives manufacturer, model and serial, which are normalized by
 * DriveIdentity.Arrange. Two relationship classes then chain each disk to its partitions and each
 * partition to a lettered volume. Results are cached under a lock for five minutes, or until
 * Invalidate changes the generation. A WMI failure keeps whatever was gathered so far, and that
 * partial result is cached too.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// Device and bus identity from Windows Storage (MSFT_Disk / MSFT_PhysicalDisk) and CIM WMI.
    /// Brand/model normalization: <see cref="DriveIdentity"/>.
    /// </summary>
    public static class DriveHardware
    {
        // Win8+ / Server 2012+: Storage namespace (bus, spindle, RPM, etc.).
        // Machines that cannot resolve this namespace still get the CIM query below.
        private const string StorageScope = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// Media type and rotational speed of one physical device; the zero-valued default stands
        /// for no data.
        /// </summary>
        private struct PhysicalMedia
        {
            public StorageMedia Type;
            public uint SpindleRpm;
        }

        /// <summary>
        /// Bus and media for one disk number, joined from MSFT_Disk and MSFT_PhysicalDisk.
        /// </summary>
        private struct StorageDisk
        {
            public StorageBus Bus;
            public PhysicalMedia Media;
        }

        /// <summary>
        /// Drive-letter map, returned as the same instance to every caller until the next rebuild.
        /// </summary>
        private static Dictionary<string, DriveHardwareInfo> cached;
        /// <summary>
        /// Disk-number map built in the same pass as cached, so both always describe one snapshot.
        /// </summary>
        private static Dictionary<uint, DriveHardwareInfo> cachedByNumber;
        /// <summary>
        /// UTC time of the last rebuild, compared against the five-minute lifetime.
        /// </summary>
        private static DateTime readAt;
        private static readonly object gate = new object();
        /// <summary>
        /// Bumped by Invalidate without taking gate; Read compares it with cachedGeneration to
        /// decide whether the cache is stale.
        /// </summary>
        private static int generation;
        private static int cachedGeneration;

        internal static void Invalidate()
        {
            // The atomic increment lets any thread invalidate without waiting on a running
            // rebuild; the next Read then rebuilds even inside the five-minute window.
            Interlocked.Increment(ref generation);
        }

        private static ManagementObjectSearcher Query(string query, string scope = @"root\CIMV2")
        {
            // Every query waits at most two seconds; callers catch TimeoutException along with the
            // WMI and COM errors.
            return new ManagementObjectSearcher(
                scope,
                query,
                new EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(2),
                    ReturnImmediately = false
                });
        }

        private static Dictionary<string, PhysicalMedia> ReadPhysicalMedia()
        {
            // Case-insensitive keys, because MSFT_Disk.UniqueId is looked up here with the same
            // comparer.
            var byKey = new Dictionary<string, PhysicalMedia>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = Query("SELECT UniqueId, MediaType, SpindleSpeed FROM MSFT_PhysicalDisk", StorageScope))
                using (var objects = searcher.Get())
                {
                    foreach (ManagementObject device in objects)
                        using (device)
                        {
                            // Convert.ToString turns a null property into an empty string, so
                            // devices with no identifier are skipped rather than throwing.
                            var key = Convert.ToString(device["UniqueId"]).Trim();
                            if (key.Length == 0) continue;
                            // A null MediaType converts to 0, the enum's zero value.
                            var media = (StorageMedia)Convert.ToUInt16(device["MediaType"]);
                            // uint.MaxValue is stored as 0, so it reads the same as having no
                            // speed at all.
                            var rawRpm = Convert.ToUInt32(device["SpindleSpeed"]);
                            // An identifier shared by several devices is ambiguous: keep no media data for it.
                            byKey[key] = byKey.ContainsKey(key)
                                ? default(PhysicalMedia)
                                : new PhysicalMedia
                                {
                                    Type = media,
                                    SpindleRpm = rawRpm == uint.MaxValue ? 0u : rawRpm
                                };
                        }
                }
            }
            catch (ManagementException) { }
            catch (UnauthorizedAccessException) { }
            catch (COMException) { }
            catch (TimeoutException) { }
            // On any caught error, devices read before the failure are still returned.
            return byKey;
        }

        private static Dictionary<uint, StorageDisk> ReadStorageDisks()
        {
            var byNumber = new Dictionary<uint, StorageDisk>();
            // Media data is read first and joined to each disk through UniqueId.
            var media = ReadPhysicalMedia();
            try
            {
                using (var searcher = Query("SELECT Number, BusType, UniqueId FROM MSFT_Disk", StorageScope))
                using (var objects = searcher.Get())
                {
                    foreach (ManagementObject disk in objects)
                        using (disk)
                        {
                            // Number is the join key with Win32_DiskDrive.Index, so a disk without
                            // it cannot be matched and is dropped.
                            if (disk["Number"] == null) continue;
                            PhysicalMedia deviceMedia;
                            // When the identifier is absent or ambiguous, TryGetValue leaves
                            // deviceMedia at its zero-valued default.
                            media.TryGetValue(Convert.ToString(disk["UniqueId"]).Trim(), out deviceMedia);
                            // If two entries report the same Number, the later one overwrites the
                            // earlier.
                            byNumber[Convert.ToUInt32(disk["Number"])] = new StorageDisk
                            {
                                Bus = (StorageBus)Convert.ToUInt16(disk["BusType"]),
                                Media = deviceMedia
                            };
                        }
                }
            }
            catch (ManagementException) { }
            catch (UnauthorizedAccessException) { }
            catch (COMException) { }
            catch (TimeoutException) { }
            return byNumber;
        }

        private static StorageBus BusOf(ManagementObject disk, StorageBus bus)
        {
            // A bus reported by the Storage namespace always wins over the legacy InterfaceType.
            if (bus != StorageBus.Unknown)
                return bus;
            // Storage namespace unavailable: fall back to the interface Windows already reported.
            switch (Convert.ToString(disk["InterfaceType"]).ToUpperInvariant())
            {
                // Only USB and 1394 are recognized; any other interface string, or a null one read
                // as empty, gives Unknown.
                case "USB":  return StorageBus.Usb;
                case "1394": return StorageBus.FireWire;
            }
            return StorageBus.Unknown;
        }

        private static DriveConnection ConnectionOf(StorageBus bus)
        {
            // Only USB maps to Usb; ATA, RAID, SATA and NVMe map to Internal; FireWire, Unknown
            // and every other bus give Unknown.
            switch (bus)
            {
                case StorageBus.Usb:
                    return DriveConnection.Usb;
                case StorageBus.Ata:
                case StorageBus.Raid:
                case StorageBus.Sata:
                case StorageBus.Nvme:
                    return DriveConnection.Internal;
                default:
                    return DriveConnection.Unknown;
            }
        }

        // WMI relationship endpoints are Win32_DiskDrive references; identical instances
        // compare equal through their canonical relative paths.
        private static string PathKey(object path)
        {
            return new ManagementPath((string)path).RelativePath;
        }

        /// <summary>
        /// Returns a map from drive letter (e.g. "D:") to DriveHardwareInfo.
        /// </summary>
        public static Dictionary<string, DriveHardwareInfo> Read()
        {
            // Public entry point that discards the disk-number map.
            Dictionary<uint, DriveHardwareInfo> unused;
            return Read(out unused);
        }

        internal static Dictionary<string, DriveHardwareInfo> Read(out Dictionary<uint, DriveHardwareInfo> byNumber)
        {
            // The lock covers the whole rebuild, so concurrent callers wait and then receive the
            // freshly cached maps.
            lock (gate)
            {
                // The generation is captured before querying; if Invalidate runs mid-rebuild, the
                // older value is stored and the next call rebuilds again.
                var observedGeneration = Volatile.Read(ref generation);
                // A cache hit needs a prior build, no invalidation since, and an age under five
                // minutes.
                if (cached != null && cachedGeneration == observedGeneration && DateTime.UtcNow - readAt < TimeSpan.FromMinutes(5))
                {
                    byNumber = cachedByNumber;
                    return cached;
                }
                byNumber = new Dictionary<uint, DriveHardwareInfo>();

            // Case-insensitive so that "d:" and "D:" find the same entry.
            var result = new Dictionary<string, DriveHardwareInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Keyed by each disk's relative WMI path, later matched against the Antecedent of
                // partition relationships.
                var diskByPath = new Dictionary<string, DriveHardwareInfo>(StringComparer.OrdinalIgnoreCase);
                var storageByNumber = ReadStorageDisks();
                using (var searcher = Query("SELECT * FROM Win32_DiskDrive"))
                using (var disks = searcher.Get())
                    foreach (ManagementObject drive in disks)
                        using (drive)
                        {
                            // Some drivers return placeholders instead of empty values.
                            string mfr = Convert.ToString(drive["Manufacturer"]).Trim();
                            if (mfr.StartsWith("(") || mfr.IndexOf("standard", StringComparison.OrdinalIgnoreCase) >= 0
                                || mfr.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                                mfr = "";
                            // Arrange returns a new object carrying only identity fields; bus,
                            // media and link details are filled in below.
                            DriveHardwareInfo info = DriveIdentity.Arrange(new DriveHardwareInfo
                            {
                                Manufacturer = mfr,
                                Model = Convert.ToString(drive["Model"]).Trim(),
                                Serial = Convert.ToString(drive["SerialNumber"]).Trim()
                            });
                            // The zero-valued default covers both a missing Index and an Index
                            // with no Storage entry.
                            var disk = default(StorageDisk);
                            if (drive["Index"] != null)
                                storageByNumber.TryGetValue(Convert.ToUInt32(drive["Index"]), out disk);
                            info.Bus = BusOf(drive, disk.Bus);
                            info.Media = disk.Media.Type;
                            info.SpindleRpm = disk.Media.SpindleRpm;
                            info.Connection = ConnectionOf(info.Bus);
                            // The PCIe link is queried only for NVMe disks, identified by their
                            // PNP device ID.
                            if (info.Bus == StorageBus.Nvme)
                                info.PcieLink = PcieStorageLink.Read(Convert.ToString(drive["PNPDeviceID"]));
                            diskByPath[drive.Path.RelativePath] = info;
                            // Disks without an Index still take part in drive-letter mapping but
                            // are absent from byNumber.
                            if (drive["Index"] != null)
                                byNumber[Convert.ToUInt32(drive["Index"])] = info;
                        }
                // Partition relative path to the disk that holds it.
                var partToDisk = new Dictionary<string, DriveHardwareInfo>(StringComparer.OrdinalIgnoreCase);
                using (var searcher = Query("SELECT * FROM Win32_DiskDriveToDiskPartition"))
                using (var objects = searcher.Get())
                    foreach (ManagementObject o in objects)
                        using (o)
                        {
                            DriveHardwareInfo d;
                            // Antecedent is the disk and Dependent the partition; partitions of
                            // disks not seen above are ignored.
                            if (diskByPath.TryGetValue(PathKey(o["Antecedent"]), out d))
                                partToDisk[PathKey(o["Dependent"])] = d;
                        }
                using (var searcher = Query("SELECT * FROM Win32_LogicalDiskToPartition"))
                using (var objects = searcher.Get())
                    foreach (ManagementObject o in objects)
                        using (o)
                        {
                            DriveHardwareInfo d;
                            // Antecedent here is a partition; volumes on unmapped partitions are
                            // skipped.
                            if (!partToDisk.TryGetValue(PathKey(o["Antecedent"]), out d))
                                continue;
                            // Dependent is a Win32_LogicalDisk whose Name is the drive, e.g. "D:".
                            string dep = PathKey(o["Dependent"]);
                            // For Win32_LogicalDisk.DeviceID="D:", first is 27 and last is 30, so
                            // Substring(28, 2) yields "D:"; several letters on one disk share one
                            // info object.
                            int first = dep.IndexOf('"');
                            int last = dep.LastIndexOf('"');
                            if (first >= 0 && last > first)
                                result[dep.Substring(first + 1, last - first - 1)] = d;
                        }
            }
            catch (ManagementException) { } // WMI service unavailable
            catch (UnauthorizedAccessException) { }
            catch (COMException) { }
            catch (TimeoutException) { }
            // The result is cached even when it is empty after a WMI failure, so retries wait for
            // expiry or Invalidate.
            cached = result;
            cachedByNumber = byNumber;
            cachedGeneration = observedGeneration;
            readAt = DateTime.UtcNow;
            return cached;
            }
        }
    }
}

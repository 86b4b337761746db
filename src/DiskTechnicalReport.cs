/*
 * Gathers a snapshot of the disks and volumes on the calling thread and returns it as plain text
 * sections. It reads the disk maps first, then the hardware identities keyed by disk number. It
 * then writes one Section per disk and a final Volumes section built from DriveInfo, and sets the
 * summary counts and timestamp. Cancellation is checked after each of the two reads. A hardware
 * query failure other than cancellation only turns the identity lines into "Unavailable".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// What the disk technical report shows and exports: every physical disk with its identity,
    /// layout and partitions, then the volumes Windows mounts. Read gathers it once; the dialog
    /// and the PDF only print it.
    /// </summary>
    internal sealed class DiskTechnicalReport
    {
        /// <summary>
        /// A titled block of report text whose Lines keep the order in which Read adds them.
        /// </summary>
        internal sealed class Section
        {
            internal string Title;
            internal readonly List<string> Lines = new List<string>();
        }

        internal static string Title { get { return BackupUi.T("Rapport technique des disques", "Disk technical report"); } }

        /// <summary>
        /// Heading takes Title in the current language when the instance is created; Summary and
        /// GeneratedAt stay empty until Read fills them.
        /// </summary>
        internal string Heading = Title;
        internal string Summary = "";
        internal string GeneratedAt = "";
        internal readonly List<Section> Sections = new List<Section>();

        static string T(string french, string english) { return BackupUi.T(french, english); }

        /// <summary>A value Windows does not give reads "Non disponible", as the help says.</summary>
        static string Value(string text) { return string.IsNullOrWhiteSpace(text) ? T("Non disponible", "Unavailable") : text.Trim(); }

        /// <summary>
        /// Gives the formatted size followed by the exact byte count with current-culture
        /// separators; only the formatted part is clamped to long.MaxValue, while the exact count
        /// uses the full ulong.
        /// </summary>
        static string Bytes(ulong value) { return Ui.FormatBytes((long)Math.Min(value, (ulong)long.MaxValue)) + " (" + value.ToString("N0", CultureInfo.CurrentCulture) + T(" octets)", " bytes)"); }

        internal static DiskTechnicalReport Read(CancellationToken token)
        {
            List<DiskMap> disks = DiskLayout.Read(token, true);
            token.ThrowIfCancellationRequested();
            // The identity of each disk, by disk number. A failed hardware query marks it
            // unavailable rather than stopping the report.
            Dictionary<uint, DriveHardwareInfo> hardware = null;
            // The exception filter lets OperationCanceledException propagate; any other failure is
            // swallowed, and when hardware stays null every disk gets the single "Unavailable"
            // identity line.
            try { DriveHardware.Read(out hardware); } catch (Exception error) when (!(error is OperationCanceledException)) { }
            token.ThrowIfCancellationRequested();
            var report = new DiskTechnicalReport();
            // Counts non-unallocated slices across all disks for the summary.
            int partitions = 0;
            foreach (DiskMap disk in disks)
            {
                var section = new Section { Title = T("Disque ", "Disk ") + disk.Number + " · " + Value(disk.Model) };
                section.Lines.Add(T("Capacité : ", "Capacity: ") + Bytes(disk.Size));
                section.Lines.Add(T("Table de partitions : ", "Partition table: ") + Value(disk.Style));
                section.Lines.Add(T("Bus : ", "Bus: ") + disk.Bus + (disk.Virtual ? T(" · disque virtuel", " · virtual disk") : ""));
                // Sector sizes count as unknown only when both are zero; 512 and 4096 give
                // "Sectors: 512 bytes logical · 4096 bytes physical".
                section.Lines.Add(disk.LogicalSector > 0 || disk.PhysicalSector > 0 ? string.Format(T("Secteurs : {0} octets logiques · {1} octets physiques", "Sectors: {0} bytes logical · {1} bytes physical"), disk.LogicalSector, disk.PhysicalSector)
                    : T("Secteurs : ", "Sectors: ") + Value(null));
                // A negative health value means none was reported.
                section.Lines.Add(T("État de santé : ", "Health: ") + (disk.Health >= 0 ? Health(disk.Health) : Value(null)));
                if (disk.Offline || disk.ReadOnly)
                    section.Lines.Add(string.Join(" · ", new[] { disk.Offline ? T("Hors ligne", "Offline") : null, disk.ReadOnly ? T("Lecture seule", "Read-only") : null }.Where(text => text != null)));
                DriveHardwareInfo identity;
                // The non-negative check comes before the cast to uint, so a negative disk number
                // cannot wrap to a huge key.
                if (hardware != null && disk.Number >= 0 && hardware.TryGetValue((uint)disk.Number, out identity) && identity != null)
                {
                    section.Lines.Add(T("Fabricant : ", "Manufacturer: ") + Value(identity.Manufacturer) + (identity.BrandInferred ? T(" (déduit du modèle)", " (inferred from the model)") : ""));
                    section.Lines.Add(T("Numéro de série : ", "Serial number: ") + Value(identity.Serial));
                    section.Lines.Add(T("Support : ", "Media: ") + identity.Media + (identity.SpindleRpm > 0 ? " · " + identity.SpindleRpm + T(" tr/min", " rpm") : "") + " · " + T("Connexion : ", "Connection: ") + identity.Connection);
                    if (!string.IsNullOrWhiteSpace(identity.PcieLink)) section.Lines.Add(T("Lien PCIe : ", "PCIe link: ") + identity.PcieLink);
                }
                else section.Lines.Add(T("Fabricant, numéro de série et support : ", "Manufacturer, serial number and media: ") + Value(null));
                if (disk.Note.Length > 0) section.Lines.Add(disk.Note);
                // With a known layout the slices come from Slices; otherwise the raw partitions
                // are listed in offset order.
                foreach (DiskSlice part in disk.LayoutKnown ? disk.Slices() : disk.Partitions.OrderBy(p => p.Offset).ToList())
                {
                    if (!part.Unallocated) partitions++;
                    section.Lines.Add(Describe(part));
                }
                report.Sections.Add(section);
            }
            var volumes = new Section { Title = T("Volumes", "Volumes") };
            int ready = 0;
            // Lists every drive Windows reports, including ones that are not ready; only ready
            // drives count toward the summary.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string line = drive.Name + " · " + drive.DriveType;
                try
                {
                    if (drive.IsReady)
                    {
                        ready++;
                        line += " · " + (string.IsNullOrWhiteSpace(drive.VolumeLabel) ? T("sans nom", "unnamed") : drive.VolumeLabel) + " · " + drive.DriveFormat
                            + " · " + Ui.FormatBytes(drive.TotalSize) + T(" · libre ", " · free ") + Ui.FormatBytes(drive.TotalFreeSpace);
                    }
                    else line += T(" · non prêt", " · not ready");
                }
                catch (IOException error) { line += " · " + error.Message; }
                catch (UnauthorizedAccessException error) { line += " · " + error.Message; }
                volumes.Lines.Add(line);
            }
            report.Sections.Add(volumes);
            report.Summary = string.Format(T("{0} disque(s) · {1} partition(s) · {2} volume(s) prêt(s)", "{0} disk(s) · {1} partition(s) · {2} volume(s) ready"), disks.Count, partitions, ready);
            // Uses local time in the current culture's short date and time pattern.
            report.GeneratedAt = T("Généré le ", "Generated on ") + DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
            return report;
        }

        /// <summary>
        /// Builds one line joined by " · ". An unallocated slice gets only its label, offset, size
        /// and Kind. A partition also gets its number, letter, volume name, file system, free
        /// space, flags and access paths.
        /// </summary>
        static string Describe(DiskSlice part)
        {
            var parts = new List<string> { part.Unallocated ? part.Label : T("Partition ", "Partition ") + part.Number + (part.Letter != null ? " (" + part.Letter + ")" : "") + T(" · volume ", " · volume ") + Value(part.VolumeName) };
            parts.Add(T("début ", "offset ") + part.Offset.ToString("N0", CultureInfo.CurrentCulture));
            parts.Add(Bytes(part.Size));
            if (!part.Unallocated) parts.Add(T("système de fichiers ", "file system ") + Value(part.FileSystem));
            if (part.Kind.Length > 0) parts.Add(part.Kind);
            if (!part.Unallocated) parts.Add(T("libre ", "free ") + (part.FreeBytes.HasValue ? Ui.FormatBytes((long)Math.Min(part.FreeBytes.Value, (ulong)long.MaxValue)) : Value(null)));
            if (part.Boot) parts.Add(T("démarrage", "boot"));
            if (part.System) parts.Add(T("système", "system"));
            if (part.Hidden) parts.Add(T("cachée", "hidden"));
            if (part.ReadOnly) parts.Add(T("lecture seule", "read-only"));
            // A null AccessPaths counts as empty and blank paths are dropped; when none remain,
            // Value turns the empty join into "Unavailable".
            var paths = (part.AccessPaths ?? new string[0]).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
            if (!part.Unallocated) parts.Add(T("accès ", "access ") + Value(string.Join(" ; ", paths)));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Codes 0 to 2 get a name; any other code keeps its number, so 5 gives "Unknown (5)".
        /// </summary>
        static string Health(int status)
        {
            switch (status)
            {
                case 0: return T("Bon", "Healthy");
                case 1: return T("Avertissement", "Warning");
                case 2: return T("Défaillant", "Unhealthy");
                default: return T("Inconnu", "Unknown") + " (" + status + ")";
            }
        }
    }
}

/*
 * Builds extra tooltip lines for a drive from published manufacturer figures, chosen by exact,
 * upper-cased model and shown in French or English via BackupUi.T. It prints one transfer line,
 * then a rotation line when a speed is known, marked IntelliPower, or missing for a hard disk. A
 * spindle speed reported by Windows takes precedence over the table's value.
 */
using System;
using System.Globalization;
using System.Text;

namespace ExplorateurPlus
{
    internal static class DrivePerformance
    {
        // Manufacturer-published peak/sustained figures only.
        internal static string ToolTipDetails(DriveHardwareInfo hardware)
        {
            // A null drive yields an empty string rather than the "unavailable" line.
            if (hardware == null) return "";
            uint read = 0u, write = 0u, sustained = 0u, spindle = 0u;
            bool intelliPower = false;
            // Matches the model exactly after upper-casing; both the stripped form from
            // DriveIdentity.Arrange and the longer raw forms are listed.
            switch ((hardware.Model ?? "").ToUpperInvariant())
            {
                case "ST4000NE001":
                case "ST4000NE001-2MA101":
                    sustained = 220u; spindle = 7200u;
                    break;
                case "WD20EARX":
                case "WD20EARX-00AZ6B0":
                    sustained = 110u; intelliPower = true;
                    break;
                case "SDSSDH3 4T00":
                case "SDSSDH3-4T00":
                    read = 560u;
                    break;
                case "SSD 970 EVO PLUS 1TB":
                case "SAMSUNG SSD 970 EVO PLUS 1TB":
                    read = 3500u; write = 3300u;
                    break;
            }
            var text = new StringBuilder();
            // A sustained figure takes precedence over sequential ones, and a write figure is
            // shown only alongside a read figure.
            if (sustained > 0u)
                text.Append(BackupUi.T("\nDébit soutenu maximal constructeur : ",
                    "\nManufacturer’s maximum sustained transfer: ")).Append(Rate(sustained));
            else if (read > 0u)
            {
                text.Append(BackupUi.T("\nDébit séquentiel maximal constructeur : lecture ",
                    "\nManufacturer’s maximum sequential transfer: read ")).Append(Rate(read));
                if (write > 0u)
                    text.Append(BackupUi.T(" · écriture ", " · write ")).Append(Rate(write));
            }
            else
                text.Append(BackupUi.T("\nDébit de transfert : non disponible",
                    "\nTransfer rate: unavailable"));
            // Example: SpindleRpm 0 with model ST4000NE001 gives 7200 from the table, tagged
            // "(manufacturer)".
            uint rpm = hardware.SpindleRpm > 0u ? hardware.SpindleRpm : spindle;
            if (rpm > 0u)
            {
                text.Append(BackupUi.T("\nVitesse de rotation : ", "\nRotation speed: "))
                    .Append(rpm.ToString("N0", CultureInfo.CurrentCulture))
                    .Append(BackupUi.T(" tr/min", " rpm"));
                // The tag appears only when the speed came from the table rather than from
                // Windows.
                if (hardware.SpindleRpm == 0u)
                    text.Append(BackupUi.T(" (constructeur)", " (manufacturer)"));
            }
            else if (intelliPower)
                text.Append(BackupUi.T("\nVitesse de rotation : IntelliPower (tr/min non publié)",
                    "\nRotation speed: IntelliPower (rpm unpublished)"));
            else if (hardware.Media == StorageMedia.Hdd)
                text.Append(BackupUi.T("\nVitesse de rotation : non disponible",
                    "\nRotation speed: unavailable"));
            // Every part starts with a line break, so a non-empty result begins with one; a
            // non-HDD with no rotation data gets no rotation line.
            return text.ToString();
        }

        private static string Rate(uint value)
        {
            // Grouped with the current culture, e.g. 3500 becomes "3,500 MB/s" under en-US.
            return value.ToString("N0", CultureInfo.CurrentCulture) + BackupUi.T(" Mo/s", " MB/s");
        }
    }
}

/*
 * Normalizes the identity of a drive reported by Windows. It clears placeholder manufacturer
 * values and maps known spellings to one display brand. When no manufacturer remains, it infers
 * the brand from the model's prefix, then strips that brand prefix and a trailing "Disk
 * Device"-style suffix from the model. The result is a new object holding only manufacturer,
 * model, serial and whether the brand was inferred.
 */
using System;
using System.Text.RegularExpressions;

namespace ExplorateurPlus
{
    /// <summary>
    /// Normalizes hardware identity obtained from several drivers. We do not
    /// access the Internet: the brand is inferred from the model prefix when
    /// Windows reports placeholder or missing data.
    /// </summary>
    public static class DriveIdentity
    {
        /// <summary>
        /// Each row is a regular-expression fragment and its display brand; the loop walks rows in
        /// order, and the first model match ends the search.
        /// </summary>
        private static readonly string[,] brands =
        {
            { "Verbatim", "Verbatim" },
            { "SanDisk", "SanDisk" },
            { "Samsung", "Samsung" },
            { @"Western[ _-]*Digital|WDC", "Western Digital" },
            { "Seagate", "Seagate" },
            { "Kingston", "Kingston" },
            { "Crucial", "Crucial" },
            { "Micron", "Micron" },
            { "Toshiba", "Toshiba" },
            { "Kioxia", "Kioxia" },
            { "SK[ _-]*hynix", "SK hynix" },
            { "Intel", "Intel" },
            { "Corsair", "Corsair" },
            { "ADATA", "ADATA" },
            { "Transcend", "Transcend" },
            { "PNY", "PNY" },
            { "Sabrent", "Sabrent" },
            { "Lexar", "Lexar" }
        };

        public static DriveHardwareInfo Arrange(DriveHardwareInfo source)
        {
            string model = (source.Model ?? "").Trim();
            string manufacturer = (source.Manufacturer ?? "").Trim();
            // The same placeholder filter used by DriveHardware.Read, so direct callers get
            // identical cleaning.
            if (manufacturer.StartsWith("(") || manufacturer.IndexOf("standard",
                    StringComparison.OrdinalIgnoreCase) >= 0
                || manufacturer.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                manufacturer = "";

            string stripPrefix = null;
            bool inferred = false;
            for (int i = 0; i < brands.GetLength(0); i++)
            {
                string prefix = brands[i, 0];
                string brand = brands[i, 1];
                // Whole-string, case-insensitive match: "WDC" or "western digital" both become
                // "Western Digital"; the loop continues so the matching row's prefix is recorded
                // at the check below.
                if (manufacturer != "" && Regex.IsMatch(manufacturer, "^(?:" + prefix + ")$",
                    RegexOptions.IgnoreCase))
                    manufacturer = brand;
                // With no manufacturer, the model's start is tested, optionally after "ATA ":
                // "Samsung SSD 970 EVO Plus 1TB" matches the Samsung row, and the loop stops.
                if (manufacturer == "" && Regex.IsMatch(model, "^(?:ATA\\s+)?(?:" + prefix + @")\b",
                    RegexOptions.IgnoreCase))
                {
                    manufacturer = brand;
                    stripPrefix = prefix;
                    inferred = true;
                    break;
                }
                // Records the row of an explicitly reported brand so that prefix is also stripped
                // from the model; unrecognized manufacturers leave stripPrefix null.
                if (manufacturer == brand)
                    stripPrefix = prefix;
            }

            // Other common internal Serial ATA generation prefixes.
            if (manufacturer == ""
                && Regex.IsMatch(model, @"^(?:ATA\s+)?ST\d{3,}[A-Z0-9-]*\b", RegexOptions.IgnoreCase))
            {
                // These fallbacks set no stripPrefix, so "ST4000NE001-2MA101" gets Seagate and
                // keeps its model unchanged.
                manufacturer = "Seagate";
                inferred = true;
            }
            if (manufacturer == ""
                && Regex.IsMatch(model, @"^SD(?:SS|DSS)[A-Z0-9-]+\b", RegexOptions.IgnoreCase))
            {
                manufacturer = "SanDisk";
                inferred = true;
            }
            if (manufacturer == ""
                && Regex.IsMatch(model, @"^WD\d{2,}[A-Z0-9-]+\b", RegexOptions.IgnoreCase))
            {
                manufacturer = "Western Digital";
                inferred = true;
            }
            if (manufacturer == ""
                && Regex.IsMatch(model, @"^CT\d{3,}[A-Z0-9-]+\b", RegexOptions.IgnoreCase))
            {
                manufacturer = "Crucial";
                inferred = true;
            }

            // Example: "WDC WD20EARX-00AZ6B0" with an empty manufacturer loses "WDC " and becomes
            // "WD20EARX-00AZ6B0".
            if (stripPrefix != null)
                model = Regex.Replace(model, "^(?:ATA\\s+)?(?:" + stripPrefix + @")\b[ _-]*", "",
                    RegexOptions.IgnoreCase);

            // Removes endings such as " USB Device", " SCSI Disk Device" or " Disk Device", then
            // trims what remains.
            model = Regex.Replace(model, @"\s+(?:(?:USB|SCSI|ATA)\s+)?(?:Disk\s+)?Device$", "",
                RegexOptions.IgnoreCase).Trim();
            // The fallback is the untrimmed source model, which may itself be null.
            if (model == "")
                model = source.Model; // defensive: never remove a complete model

            // Bus, media, spindle and link fields stay at their defaults; DriveHardware.Read
            // assigns them afterwards.
            return new DriveHardwareInfo
            {
                Manufacturer = manufacturer,
                Model = model,
                Serial = source.Serial,
                BrandInferred = inferred
            };
        }
    }
}

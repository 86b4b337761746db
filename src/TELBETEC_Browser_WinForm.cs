/*
 * Plain data types that describe a local network snapshot: a format tag and version, a creation
 * time kept as text, an address range, an icon size and a list of devices. A separate record holds
 * a device's MAC, address, name and icon path. CreatedAt turns the stored creation text back into
 * a local DateTime.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Text;
using Encoding = System.Text.Encoding;
using System.Windows.Forms;
using ExplorateurPlus;

namespace ExplorateurPlus {
    public sealed class LocalNetworkName {
        public string Mac { get; set; }
        public string Address { get; set; }
        public string Name { get; set; }
        public string IconPath { get; set; }
    }

    public sealed class LocalNetworkSnapshot {
        public const string FormatName = "BraviNix-LAN";
        public string Format { get; set; }
        public int Version { get; set; }
        public string Created { get; set; }
        public string Network { get; set; }
        public string StartAddress { get; set; }
        public string EndAddress { get; set; }
        public bool Services { get; set; }
        public int IconSize { get; set; }
        public List<LocalNetworkDevice> Devices { get; set; }

        /// <summary>
        /// Format and Version get defaults, and Devices starts empty so devices can be added at
        /// once; the string fields stay null.
        /// </summary>
        public LocalNetworkSnapshot() {
            Format = FormatName;
            Version = 1;
            Devices = new List<LocalNetworkDevice>();
        }

        internal DateTime? CreatedAt {
            get {
                DateTime parsed;
                // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts correctly;
                // text with neither has Unspecified kind and is treated as UTC.
                if (!DateTime.TryParse(Created, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out parsed)) {
                    // Null or unparsable Created text yields null rather than an exception.
                    return null;
                }
                return parsed.ToLocalTime();
            }
        }
    }
}

/*
 * Holds the totals a disk scan builds: each entry and each file type carries allocated and logical
 * byte counts and a file count, with a flag marking an unknown allocation. Entries form a tree
 * through Parent and Children, and a report gathers the root, the largest entries and the file
 * types.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ExplorateurPlus {
    internal class DiskUsageTotals {
        internal bool AllocationUnknown;
        public long Allocated { get; internal set; }
        public long Logical { get; internal set; }
        public long Files { get; internal set; }
        /// <summary>
        /// A dash stands in for the size when any summed allocation was unknown.
        /// </summary>
        public string PhysicalSize => AllocationUnknown ? "—" : Ui.FormatBytes(Allocated);
        public string LogicalSize => Ui.FormatBytes(Logical);

        internal long Weight(bool physical) => physical ? Allocated : Logical;
        internal void Add(DiskUsageTotals entry) {
            Allocated += entry.Allocated; Logical += entry.Logical; Files += entry.Files;
            // One unknown allocation makes the whole sum unknown.
            AllocationUnknown |= entry.AllocationUnknown;
        }
    }

    internal sealed class DiskUsageEntry : DiskUsageTotals {
        internal string Extension;
        internal DiskUsageExtension FileType;
        internal DiskUsageEntry Parent;
        internal List<DiskUsageEntry> Children;
        public string Name { get; internal set; }
        public string DisplayName => IsFolder ? "▸  " + Name : Name;
        public double Share { get; internal set; }
        public System.DateTime Modified { get; internal set; }
        public string ModifiedLabel => Modified == System.DateTime.MinValue ? "" : Modified.ToString("g");
        /// <summary>
        /// An empty Children list still counts as a folder.
        /// </summary>
        internal bool IsFolder => Children != null;

        /// <summary>
        /// Climbs to the root and joins names with backslashes after trimming trailing ones from
        /// the root name, so root "C:\" with "Users" and "Docs" below gives "C:\Users\Docs".
        /// </summary>
        public string FullPath {
            get {
                var parts = new Stack<string>(); var item = this;
                while (item.Parent != null) { parts.Push(item.Name); item = item.Parent; }
                return parts.Count == 0 ? item.Name : item.Name.TrimEnd('\\') + "\\" + string.Join("\\", parts);
            }
        }
    }

    internal sealed class DiskUsageExtension : DiskUsageTotals {
        /// <summary>
        /// DiskUsageMap compares this with its highlighted extension.
        /// </summary>
        internal string Key;
        public string Extension { get; internal set; }
        public double Share { get; internal set; }
        public Brush Colour { get; internal set; }
    }

    internal sealed class DiskUsageReport {
        internal DiskUsageEntry Root;
        /// <summary>
        /// Needs Root set; true only when no allocation in the tree was unknown.
        /// </summary>
        internal bool Physical => !Root.AllocationUnknown;
        internal DiskUsageEntry[] Largest;
        internal DiskUsageExtension[] Extensions;
        internal long SkippedLinks, Unreadable;
    }
}

/*
 * Plain data holders for a zip job: the sources with their stamps, the destination, notices and
 * counts, plus a progress snapshot with entry, phase and percent.
 */
using System.Collections.Generic;

namespace ExplorateurPlus
{
    public sealed class ZipSource { public string Path, Name; public bool Directory; public BackupStamp Stamp; }

    public sealed class ZipPlan
    {
        public readonly List<ZipSource> Sources = new List<ZipSource>();
        public string Destination; public readonly List<string> Notices = new List<string>();
        public BackupStamp Before; public int Replacements;
    }

    public sealed class ZipProgress { public string Name; public double Percent; public string Phase; public int EntryIndex, EntryTotal; }
}

using System.IO.Compression;

namespace ExplorateurPlus
{
    public sealed partial class Preferences
    {
        /// <summary>The compression an archive is offered with first (Optimal unless the preferences file says otherwise).</summary>
        public CompressionLevel ArchiveCompressionLevel { get; set; }

        /// <summary>
        /// The colours, comments, kinds and folder views of copied items are given to their
        /// copies; the sources keep theirs.
        /// </summary>
        internal void CopyAnnotationsToDestination(CopyPlan plan)
        {
            foreach (CopyEntry entry in plan.Files) Relocate(entry.Source, entry.Destination, false, false);
            foreach (var pair in plan.DirectoryPairs) Relocate(pair.Item1, pair.Item2, false, false);
        }
    }
}

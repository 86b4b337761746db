namespace ExplorateurPlus
{
    /// <summary>Rules that bound how far a folder scan goes.</summary>
    internal static class PathPolicy
    {
        /// <summary>What a folder scan had to leave out: the folders it could not read.</summary>
        internal sealed class DirectoryScanLimit
        {
            internal int SkippedItems { get; set; }
        }
    }
}

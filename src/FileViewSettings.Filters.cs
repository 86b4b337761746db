using System.Collections.Generic;

namespace ExplorateurPlus
{
    // The named filters that a folder view keeps; a column profile carries their names and scopes.
    public sealed partial class FileViewSettings
    {
        List<ScopedFilter> scopedFilters = new List<ScopedFilter>();

        /// <summary>Never null: a view read without filters has an empty list.</summary>
        public List<ScopedFilter> ScopedFilters
        {
            get { return scopedFilters; }
            set { scopedFilters = value ?? new List<ScopedFilter>(); }
        }
    }

    /// <summary>A named filter expression of a folder view, and where it applies.</summary>
    public sealed class ScopedFilter
    {
        public string Name { get; set; }
        public string Scope { get; set; }
        public string Expression { get; set; }
    }
}

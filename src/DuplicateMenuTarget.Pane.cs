using System;

namespace ExplorateurPlus
{
    // The state that the file menu keeps on the item of a duplicate search.
    internal sealed partial class DuplicateMenuTarget
    {
        /// <summary>When the item was last copied or duplicated from its menu (UTC).</summary>
        internal DateTime ModifiedAt;
    }
}

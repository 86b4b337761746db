using System;

namespace ExplorateurPlus
{
    /// <summary>The sections of a skin file (SkinArchive), chosen one by one on import.</summary>
    [Flags]
    internal enum SkinSections
    {
        None = 0,
        Panels = 1,
        Tabs = 2,
        Folders = 4,
        QuickAccessGroups = 8,
        ColumnProfiles = 16,
        Clock = 32,
        Comments = 64
    }
}

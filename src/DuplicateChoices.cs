using System;

namespace ExplorateurPlus
{
    /// <summary>
    /// Root a duplicate was listed under. A path reached from both roots carries both flags.
    /// </summary>
    [Flags]
    internal enum DuplicateOrigin
    {
        First = 1,
        Second = 2
    }

    /// <summary>
    /// What the removal would do with a row; the values index the dialog's three preview counts.
    /// </summary>
    internal enum DuplicateDisposition
    {
        None,
        Remove,
        Keep
    }

    /// <summary>
    /// Rule for checking one file per group, in the order of the dialog's criterion list.
    /// </summary>
    internal enum DuplicateCriterion
    {
        Date,
        Bitrate,
        Resolution
    }
}

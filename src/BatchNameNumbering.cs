namespace ExplorateurPlus
{
    /// <summary>
    /// Numbering of a batch rename, in the order of the dialog's list: none, a numeric prefix
    /// before the transformed name, or the number alone between the prefix and the suffix.
    /// </summary>
    public enum BatchNameNumbering
    {
        None,
        Prefix,
        NumberOnly
    }
}

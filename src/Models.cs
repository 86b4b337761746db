using System;
using System.Collections.Generic;

namespace ExplorateurPlus;

public sealed class TabSessionSettings
{
    public string Name { get; set; }
    public bool Locked { get; set; }
    public string CurrentFolder { get; set; }
    public string[] SelectedPaths { get; set; }
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public string SearchQuery { get; set; }
    public bool SearchExcludesMatches { get; set; }

    /// <summary>
    /// Returns the normalized locked folder when the chosen path falls within it, else the path as
    /// given; unlocked tabs and blank folders pass through.
    /// </summary>
    internal string FolderToOpen(string path)
    {
        if (!Locked || string.IsNullOrWhiteSpace(CurrentFolder)) return path;
        // Malformed paths fall back unchanged.
        try
        {
            // Quotes and whitespace are stripped and variables expanded first, so pasted quoted
            // paths still match.
            string selected = CopyEngine.Normalize(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            string root = CopyEngine.Normalize(CurrentFolder);
            return FilePane.WithinLock(root, selected) ? root : path;
        }
        catch (ArgumentException) { return path; }
        catch (NotSupportedException) { return path; }
        catch (System.IO.PathTooLongException) { return path; }
    }
}

public sealed class PersonalValue
{
    public string Key { get; set; }
    public string Value { get; set; }
}

public sealed class PersonalItem
{
    public string Path { get; set; }
    public string Color { get; set; }
    public string Kind { get; set; }
    public List<PersonalValue> Values { get; set; }

    public PersonalItem() { Values = new List<PersonalValue>(); }
}

public sealed class RecentSearch
{
    public string Pattern { get; set; }
    public DateTime UsedUtc { get; set; }
}

/// <summary>
/// A named group of the sidebar's Quick Access. Paths holds pinned paths only (Preferences keeps
/// QuickAccess as the master list), and a path belongs to at most one group.
/// </summary>
public sealed class QuickAccessGroup
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Color { get; set; }
    public bool Collapsed { get; set; }
    public List<string> Paths { get; set; }

    public QuickAccessGroup() { Paths = new List<string>(); }
}

/// <summary>
/// The direct files and subfolders of a folder. The default value, whose Known is false, means
/// "not counted yet".
/// </summary>
public struct FolderEntryCount
{
    public bool Known;
    public int Files;
    public int Folders;
}

/// <summary>
/// The measured size of a folder's content. Partial is set when some part could not be read, so
/// Bytes is a lower bound.
/// </summary>
public sealed class FolderSizeResult
{
    public long Bytes { get; set; }
    public bool Partial { get; set; }

    public string Describe()
    {
        return BackupUi.T("Taille du contenu : ", "Content size: ") + Ui.FormatBytes(Bytes)
            + (Partial ? BackupUi.T(" (partielle : certains éléments sont illisibles)", " (partial: some items could not be read)") : "");
    }
}

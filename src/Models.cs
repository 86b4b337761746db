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

/*
 * Covers how listed items sort, how comments and titles are cleaned and kept in a LocalStore, and
 * how folder entries are counted. Items from Item exist only in memory with a made-up path, and
 * only the store and count tests touch the temp folder, which Dispose removes if it was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExplorateurPlus;
using Xunit;

public class FileItemTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "ep-items-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// A comment goes in as System.Comment column data. Null sets no column data, while an empty
    /// string sets an empty comment.
    /// </summary>
    static FileItem Item(string name, bool directory = false, long length = 0, string comment = null)
    {
        var item = new FileItem { Name = name, FullPath = @"C:\d\" + name, IsDirectory = directory, Length = length };
        if (comment != null) item.SetColumnData(new Dictionary<string, string> { { "System.Comment", comment } });
        return item;
    }

    /// <summary>
    /// Sorts a copy with the comparer and returns only the names, so the expected order is compact.
    /// </summary>
    static string[] Sorted(IEnumerable<FileItem> items, string key, bool descending)
    {
        var comparer = new FileItemComparer(key, descending);
        var list = items.ToList();
        list.Sort((a, b) => comparer.Compare(a, b));
        return list.Select(i => i.Name).ToArray();
    }

    [Fact]
    public void ColumnSortKeepsFoldersFirstAndBreaksTiesByName()
    {
        var items = new[] { Item("c.txt", length: 10), Item("Zeta", true), Item("a.txt", length: 30), Item("b.txt", length: 10), Item("alpha", true) };
        // Folders come first in both directions, and alpha precedes Zeta, so names compare without
        // case. Descending by length gives a.txt (30), then b.txt and c.txt (both 10), whose tie
        // is broken by name ascending.
        Assert.Equal(new[] { "alpha", "Zeta", "a.txt", "b.txt", "c.txt" }, Sorted(items, "Length", true));
        // Ascending puts the two 10-byte files before the 30-byte file, with the folders still
        // first.
        Assert.Equal(new[] { "alpha", "Zeta", "b.txt", "c.txt", "a.txt" }, Sorted(items, "Length", false));
        // An unknown column key falls back to name order.
        Assert.Equal(new[] { "alpha", "Zeta", "a.txt", "b.txt", "c.txt" }, Sorted(items, "Inconnue", false));
    }

    [Fact]
    public void CommentsSortPricesFirstEurosBeforeDollarsAndBlanksLast()
    {
        var items = new[] { Item("blank", comment: ""), Item("text", comment: "à revoir"), Item("usd", comment: "$3"), Item("big", comment: "1 234,50 €"), Item("small", comment: "12,5€") };
        // Prices come first: 12,5€ before 1 234,50 € by amount, then $3 despite its smaller
        // amount, then plain text, then the blank.
        Assert.Equal(new[] { "small", "big", "usd", "text", "blank" }, Sorted(items, "System.Comment", false));
        // The blank comment stays last even in descending order.
        Assert.Equal("blank", Sorted(items, "System.Comment", true).Last());
        var rated = new[] { Item("ten", comment: null), Item("nine", comment: null) };
        rated[0].SetColumnData(new Dictionary<string, string> { { "System.Rating", "10" } });
        rated[1].SetColumnData(new Dictionary<string, string> { { "System.Rating", "9" } });
        // Ratings compare as numbers, so 9 comes before 10, where string order would put 10 first.
        Assert.Equal(new[] { "nine", "ten" }, Sorted(rated, "System.Rating", false));
    }

    [Fact]
    public void FolderCommentsAndTitlesAreKeptInTheStore()
    {
        Directory.CreateDirectory(folder);
        var store = new LocalStore(Path.Combine(folder, "preferences.xml"));
        string key = CopyEngine.Normalize(folder);
        // The comment is trimmed and CRLF becomes LF.
        Assert.False(ItemComments.Write(folder, " Vacances\r\n2024 ", store));
        // In a title, line breaks and the blank line collapse to single spaces.
        Assert.False(ItemComments.Write(folder, " Été\r\n\r\n 2024 ", store, ItemComments.TitleKey));
        PersonalItem item = store.Read().Find(folder);
        Assert.Equal("Vacances\n2024", ItemComments.AllPersonal(store.Read())[key]);
        Assert.Equal("Été 2024", item.Values.Single(v => v.Key == ItemComments.TitleKey).Value);
        // Label joins the comment's lines with a middle dot.
        Assert.Equal("Vacances · 2024", ItemComments.Label(ItemComments.Personal(item)));
        // Clearing both drops the item, which then holds nothing.
        ItemComments.Write(folder, "", store);
        // The item goes only once the title is cleared too.
        ItemComments.Write(folder, "", store, ItemComments.TitleKey);
        Assert.Null(store.Read().Find(folder));
        // Normalize cuts text longer than MaxLength down to exactly MaxLength.
        Assert.Equal(ItemComments.MaxLength, ItemComments.Normalize(new string('x', ItemComments.MaxLength + 5)).Length);
    }

    [Fact]
    public void CommentWrittenByTheProgramIsShownBeforeTheColumnIsReadAgain()
    {
        string path = Path.Combine(folder, "b.txt");
        // Get trims the value read from the column.
        Assert.Equal("vu", ItemComments.Get(path, "vu\r\n"));
        ItemComments.Notify(new Dictionary<string, string> { { path, "écrit" } });
        // After Notify, the value the program wrote wins over the older column value passed in.
        Assert.Equal("écrit", ItemComments.Get(path, "vu"));
    }

    [Fact]
    public async Task FolderCountsLeaveOutTheProgramsOwnFilesAndAreKept()
    {
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        // The .explorateurplus-*.tmp file is skipped, leaving a.txt and sub.
        File.WriteAllText(Path.Combine(folder, ".explorateurplus-" + Guid.NewGuid().ToString("N") + ".tmp"), "t");
        FolderEntryCount count = await FolderFileCounts.CountAsync(folder, CancellationToken.None);
        Assert.Equal(new[] { 1, 1 }, new[] { count.Files, count.Folders });
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        // The count is kept, so the file added since still reports 1.
        Assert.Equal(1, (await FolderFileCounts.CountAsync(folder, CancellationToken.None)).Files);
        // 0 gives no label, values below 10000 show as they are, 12345 gives 12k and 2 500 000
        // gives 2M, with no decimals.
        Assert.Equal(new[] { null, "9999", "12k", "2M" }, new[] { 0, 9999, 12345, 2500000 }.Select(FolderFileCounts.Label).ToArray());
    }
}

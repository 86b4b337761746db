/*
 * Exercises duplicate finding on a throwaway folder tree. Each test writes small files, runs
 * DuplicateSearch.Find, flattens its groups into rows, then checks the ranking, the removal plan
 * and the on-disk check made before anything is deleted. The expected groups show that Find's
 * third argument takes in subfolders and its fourth compares content rather than names.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The duplicate search tool: groups found by DuplicateSearch.Find, then the check of one file per
// group (DuplicateSelection.Rank) and the removal plan, as DuplicateSearchDialog joins them.
public class DuplicateSearchTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, so runs never share files.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-dup-" + Guid.NewGuid().ToString("N"));

    public DuplicateSearchTests() { Directory.CreateDirectory(root); }

    /// <summary>
    /// Recursive delete, because tests leave nested subfolders behind.
    /// </summary>
    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Creates the parent folders first so that nested paths such as sub/copie.txt work, and
    /// returns the full path for later timestamp changes or rewrites.
    /// </summary>
    string Make(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Turns each group into paths relative to under by cutting off its length plus one separator,
    /// so root/sub/copie.txt becomes sub/copie.txt. Every file must lie under that folder.
    /// </summary>
    static string[][] Groups(DuplicateResult result, string under)
    {
        return result.Groups.Select(group => group.Select(file => file.Item.FullPath.Substring(under.Length + 1)).ToArray()).ToArray();
    }

    /// <summary>
    /// Flattens all groups into one row list and passes each file's group index, which is the shape
    /// the ranking and plan methods take.
    /// </summary>
    static DuplicateRow[] Rows(DuplicateResult result)
    {
        return result.Groups.SelectMany((group, index) => group.Select(file => new DuplicateRow(file, index, null, null))).ToArray();
    }

    [Fact]
    public void FilesWithTheSameContentAreGroupedWhereverTheyStand()
    {
        Make("a.txt", "même contenu");
        Make(Path.Combine("sub", "copie.txt"), "même contenu");
        Make("b.txt", "autre contenu");
        Make("c.txt", "tout autre ok");
        Make("seul.txt", "x");

        // b.txt and c.txt both hold 13 characters but differ, so equal size alone does not group
        // them.
        DuplicateResult result = DuplicateSearch.Find(root, null, true, true, CancellationToken.None, null);

        // All five files are read, including the unmatched seul.txt.
        Assert.Equal(5, result.Examined);
        Assert.Equal(new[] { new[] { "a.txt", Path.Combine("sub", "copie.txt") } }, Groups(result, root));
    }

    [Fact]
    public void ByNameTheContentDoesNotMatterAndAMaskLimitsTheFiles()
    {
        Make("Photo.jpg", "1");
        Make(Path.Combine("sub", "photo.JPG"), "22");
        Make("notes.txt", "1");
        Make(Path.Combine("sub", "notes.txt"), "1");

        // Name matching ignores case, so Photo.jpg and photo.JPG pair up even though their
        // contents differ. The mask keeps the two notes.txt files out.
        DuplicateResult result = DuplicateSearch.Find(root, null, true, false, CancellationToken.None, null, "*.jpg; *.png");
        Assert.Equal(new[] { new[] { "Photo.jpg", Path.Combine("sub", "photo.JPG") } }, Groups(result, root));
        // Without subfolders, only Photo.jpg and notes.txt remain, and they share no name.
        Assert.Empty(DuplicateSearch.Find(root, null, false, false, CancellationToken.None, null).Groups);
    }

    [Fact]
    public void BetweenTwoFoldersOnlyGroupsWithAFileOnEachSideAreKept()
    {
        string left = Path.Combine(root, "left"), right = Path.Combine(root, "right");
        Make(Path.Combine("left", "a.txt"), "A");
        Make(Path.Combine("left", "a2.txt"), "A");
        Make(Path.Combine("left", "b.txt"), "BB");
        Make(Path.Combine("left", "b2.txt"), "BB");
        Make(Path.Combine("right", "b3.txt"), "BB");

        // The A pair lies only on the left, so it is dropped. The BB group keeps its two left
        // files and the one on the right.
        DuplicateResult result = DuplicateSearch.Find(left, right, true, true, CancellationToken.None, null);

        DuplicateFile[] group = Assert.Single(result.Groups);
        Assert.Equal(new[] { "b.txt", "b2.txt", "b3.txt" }, group.Select(f => f.Item.Name));
        Assert.Equal(DuplicateOrigin.Second, group[2].Origin);
        // A folder searched against itself lists each file once, from both sides.
        DuplicateResult same = DuplicateSearch.Find(left, left, true, true, CancellationToken.None, null);
        // Searching a folder against itself gives 4 examined files, not 8.
        Assert.Equal(4, same.Examined);
        Assert.All(same.Groups.SelectMany(g => g), f => Assert.Equal(DuplicateOrigin.First | DuplicateOrigin.Second, f.Origin));
    }

    [Fact]
    public void TheNewestCopyIsCheckedAndTheOthersArePlannedForRemoval()
    {
        // The three identical files get the oldest, middle and newest write times so that the Date
        // rule has a single winner.
        string old = Make("old.txt", "pareil"), recent = Make("recent.txt", "pareil"), middle = Make("middle.txt", "pareil");
        File.SetLastWriteTime(old, new DateTime(2020, 1, 1));
        File.SetLastWriteTime(middle, new DateTime(2021, 1, 1));
        File.SetLastWriteTime(recent, new DateTime(2022, 1, 1));
        DuplicateRow[] rows = Rows(DuplicateSearch.Find(root, null, false, true, CancellationToken.None, null));

        DuplicateRanking ranking = DuplicateSelection.Rank(rows, DuplicateCriterion.Date, CancellationToken.None);
        DuplicateRow best = Assert.Single(ranking.Selected);
        Assert.Equal(recent, best.Path);
        // Checking the winner, with true passed to Plan below, marks it as the copy to keep.
        best.Checked = true;

        // Unchecked rows are listed for removal, middle before old, and the checked row is kept.
        DuplicateRemovalPlan keep = DuplicateSelection.Plan(rows, true);
        Assert.Equal(new[] { middle, old }, keep.Remove.Select(r => r.Path));
        Assert.Equal(new[] { recent }, keep.Keep.Select(r => r.Path));
        // Passes because no file has changed since the search.
        DuplicateSelection.Validate(keep);
        // With the boxes marking files to delete, checking every copy empties the group.
        foreach (DuplicateRow row in rows) row.Checked = true;
        // With false, a checked box marks a file to delete, so checking all three removes the
        // whole group.
        Assert.Equal(1, DuplicateSelection.Plan(rows, false).WholeGroups);
        Assert.Empty(DuplicateSelection.Remaining(rows, new System.Collections.Generic.HashSet<DuplicateRow>(rows.Skip(1)), false));
    }

    [Fact]
    public void AGroupWithoutASingleWinnerOrOfTheWrongKindStaysUnchecked()
    {
        // Equal write times leave Date without a single winner. Plain text files give Bitrate and
        // Resolution nothing to compare, so each rule leaves the one group unresolved.
        string a = Make("a.txt", "pareil"), b = Make("b.txt", "pareil");
        File.SetLastWriteTime(a, new DateTime(2022, 1, 1));
        File.SetLastWriteTime(b, new DateTime(2022, 1, 1));
        DuplicateRow[] rows = Rows(DuplicateSearch.Find(root, null, false, true, CancellationToken.None, null));

        foreach (DuplicateCriterion rule in new[] { DuplicateCriterion.Date, DuplicateCriterion.Bitrate, DuplicateCriterion.Resolution })
        {
            DuplicateRanking ranking = DuplicateSelection.Rank(rows, rule, CancellationToken.None);
            Assert.Empty(ranking.Selected);
            Assert.Equal(1, ranking.Unresolved);
        }
    }

    [Fact]
    public void AFileChangedAfterTheSearchStopsTheRemoval()
    {
        string a = Make("a.txt", "pareil"), b = Make("b.txt", "pareil");
        DuplicateRow[] rows = Rows(DuplicateSearch.Find(root, null, false, true, CancellationToken.None, null));
        // a is checked to be kept, and b is then rewritten after the search.
        rows[0].Checked = true;
        File.WriteAllText(b, "changé");

        // Validate compares against the searched state and throws because b no longer matches.
        Assert.Throws<IOException>(() => DuplicateSelection.Validate(DuplicateSelection.Plan(rows, true)));
        // The throw comes before any deletion, so both files are still on disk.
        Assert.True(File.Exists(a) && File.Exists(b));
    }
}

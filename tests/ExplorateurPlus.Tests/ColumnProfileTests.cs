/*
 * Builds a small folder tree (tree, with a, a\a1 and b) and a preferences store that holds one
 * column profile, Musique, which adds an artist column and asks for large icons. The tests scan
 * the tree, apply the profile by name to the scanned folders and read each folder's saved view
 * back from the store. They then undo and redo through the batch that Apply returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The recursive application of a column profile, as FilePane.ColumnData.cs's ColumnProfileRun
// does it: ReadPlan (Scan), WriteProfiles (Apply), then undo and redo (Restore).
public class ColumnProfileTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-profile-" + Guid.NewGuid().ToString("N"));
    readonly LocalStore store;

    public ColumnProfileTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "tree", "a", "a1"));
        Directory.CreateDirectory(Path.Combine(root, "tree", "b"));
        store = new LocalStore(Path.Combine(root, "preferences.xml"));
        var profile = FileViewSettings.Default();
        profile.Columns.Add(new ColumnSetting { Key = "System.Music.Artist", Width = 150 });
        profile.DisplayMode = "Grandes icônes";
        store.Update(p => p.ColumnProfiles.Add(new ColumnProfile { Name = "Musique", View = profile }));
    }

    public void Dispose() { Directory.Delete(root, true); }

    FileViewSettings ViewOf(string path)
    {
        // Returns null when the folder has no saved view; SingleOrDefault throws on two entries
        // for one path, so the tests also catch a duplicate.
        return store.Read().DirectoryViews.Where(v => v.Path == path).Select(v => v.View).SingleOrDefault();
    }

    [Fact]
    public void TheProfileGoesToEveryFolderBelowAndComesOffAgain()
    {
        string tree = Path.Combine(root, "tree"), a = Path.Combine(tree, "a");
        var own = new FileViewSettings { DisplayMode = "Liste", Zoom = 150 };
        // Folder a starts with its own view, in list mode at zoom 150.
        store.Update(p => p.DirectoryViews.Add(new DirectoryViewSetting { Path = a, View = own }));

        // The scan lists the root itself and every folder below it.
        ColumnProfilePlan plan = ColumnProfileBatch.Scan(tree, CancellationToken.None);
        Assert.Equal(new[] { tree, a, Path.Combine(a, "a1"), Path.Combine(tree, "b") }.OrderBy(p => p),
            plan.Paths.OrderBy(p => p));
        // The profile is found by name even though the case differs.
        ColumnProfileBatch batch = ColumnProfileBatch.Apply(store, "musique", plan.Paths, CancellationToken.None);

        // The columns come from the profile; each folder keeps its own mode and zoom.
        FileViewSettings written = ViewOf(a);
        Assert.Contains(written.Columns, c => c.Key == "System.Music.Artist");
        Assert.Equal("Liste", written.DisplayMode);
        Assert.Equal(150, written.Zoom);
        // Folder b had no view and gets Détails, not the profile's Grandes icônes.
        Assert.Equal("Détails", ViewOf(Path.Combine(tree, "b")).DisplayMode);

        // true undoes: a goes back to its own view without columns, and b loses its entry.
        batch.Restore(store, true);
        Assert.Empty(ViewOf(a).Columns);
        Assert.Null(ViewOf(Path.Combine(tree, "b")));

        // false applies the profile again.
        batch.Restore(store, false);
        Assert.Contains(ViewOf(Path.Combine(tree, "b")).Columns, c => c.Key == "System.Music.Artist");
    }

    [Fact]
    public void LinksAreCountedAndNotWalked()
    {
        string tree = Path.Combine(root, "tree");
        string link = Path.Combine(tree, "link");
        // The link is made with ln -s, so this test needs a system that has ln.
        using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(tree, "a") + "\" \"" + link + "\""))
            ln.WaitForExit();

        ColumnProfilePlan plan = ColumnProfileBatch.Scan(tree, CancellationToken.None);
        // The four real folders are listed, and the link is only counted as skipped.
        Assert.Equal(4, plan.Paths.Count);
        Assert.Equal(1, plan.Skipped);
        Assert.DoesNotContain(plan.Paths, p => p.StartsWith(link, StringComparison.Ordinal));
    }

    [Fact]
    public void AMissingFolderOrProfileWritesNothing()
    {
        // A missing folder throws before anything is written.
        Assert.Throws<DirectoryNotFoundException>(() =>
            ColumnProfileBatch.Scan(Path.Combine(root, "gone"), CancellationToken.None));
        // An unknown profile name throws.
        Assert.Throws<ArgumentException>(() =>
            ColumnProfileBatch.Apply(store, "Photos", new[] { Path.Combine(root, "tree") }, CancellationToken.None));
        // After both failures the store holds no folder views.
        Assert.Empty(store.Read().DirectoryViews);
    }
}

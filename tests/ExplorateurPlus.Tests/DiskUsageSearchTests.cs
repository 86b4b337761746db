using System.Collections.Generic;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The search of the disk usage map over the tree a scan gives. DiskUsageScanner.Scan itself can't
// run under Mono (its extension totals carry a WPF Brush), so the tree is laid out as Scan lays it.
public class DiskUsageSearchTests
{
    static DiskUsageEntry Folder(DiskUsageEntry parent, string name)
    {
        var entry = new DiskUsageEntry { Name = name, Parent = parent, Children = new List<DiskUsageEntry>() };
        if (parent != null) parent.Children.Add(entry);
        return entry;
    }

    static DiskUsageEntry File(DiskUsageEntry parent, string name)
    {
        var entry = new DiskUsageEntry { Name = name, Parent = parent };
        parent.Children.Add(entry);
        return entry;
    }

    [Fact]
    public void AMatchMarksItselfAndEveryFolderAboveIt()
    {
        DiskUsageEntry root = Folder(null, "/data/photos");
        DiskUsageEntry trips = Folder(root, "Voyages"), work = Folder(root, "Travail");
        DiskUsageEntry rome = File(trips, "Rome.JPG"), notes = File(work, "notes.txt");
        File(work, "photos.txt");

        DiskUsageSearch byText = DiskUsageSearch.Find(root, " rome ", CancellationToken.None);
        Assert.Equal(1, byText.Count);
        Assert.True(byText.Matches(rome) && byText.Matches(trips) && byText.Matches(root));
        Assert.False(byText.Matches(work));
        // The root's name is its path: "photos" finds the file only.
        Assert.Equal(1, DiskUsageSearch.Find(root, "photos", CancellationToken.None).Count);

        DiskUsageSearch byMask = DiskUsageSearch.Find(root, "*.txt", CancellationToken.None);
        Assert.Equal(2, byMask.Count);
        Assert.True(byMask.Matches(root, 1, 2));
        Assert.False(byMask.Matches(root, 0, 1));
        Assert.Equal(0, DiskUsageSearch.Find(root, "not*.tx", CancellationToken.None).Count);
        Assert.False(byMask.Matches(notes.Parent, 5, 9));
    }
}

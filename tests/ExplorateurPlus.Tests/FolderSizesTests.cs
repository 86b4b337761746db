/*
 * Measures folder sizes on real files in a temp root, covering the cache kept by FolderSizes
 * across calls and a walk that does not follow symbolic links.
 */
using System;
using System.IO;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The folder sizes of the pane's detail mode: measured once, kept, and forgotten when a change
// inside a folder reaches it (FilePane.ColumnProfiles.cs's refresh calls InvalidateContaining).
public class FolderSizesTests : IDisposable
{
    /// <summary>
    /// A unique root keeps this test's entries apart in the cache that FolderSizes keeps across
    /// calls.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-sizes-" + Guid.NewGuid().ToString("N"));

    public FolderSizesTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Zero-filled files of the given length make every total exact.
    /// </summary>
    string Make(string relative, int length)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    [Fact]
    public void ASizeIsMeasuredOnceAndForgottenWhenSomethingInsideChanges()
    {
        string changed = Make(Path.Combine("docs", "deep", "a.bin"), 100);
        Make(Path.Combine("docs", "b.bin"), 20);
        Make(Path.Combine("music", "c.bin"), 7);
        string docs = Path.Combine(root, "docs"), music = Path.Combine(root, "music");

        // 100 bytes deep inside plus 20 bytes directly inside gives 120 for docs.
        FolderSizeResult measured = FolderSizes.MeasureAsync(docs).Result;
        Assert.Equal(120, measured.Bytes);
        Assert.False(measured.Partial);
        // A trailing separator reaches the same cache entry, so the same result object comes back.
        Assert.Same(measured, FolderSizes.MeasureAsync(docs + Path.DirectorySeparatorChar).Result);
        // Caching music gives a second entry, which shows that invalidation is selective.
        FolderSizes.MeasureAsync(music).Wait();

        File.WriteAllBytes(changed, new byte[300]);
        // Invalidating docs/deep clears its ancestor docs but not music, and the fresh measure
        // gives 300 + 20 = 320.
        FolderSizes.InvalidateContaining(Path.GetDirectoryName(changed));
        Assert.Null(FolderSizes.Cached(docs));
        Assert.NotNull(FolderSizes.Cached(music));
        Assert.Equal(320, FolderSizes.MeasureAsync(docs).Result.Bytes);
    }

    [Fact]
    public void ALinkIsNotFollowedSoNothingCountsTwice()
    {
        Make(Path.Combine("data", "a.bin"), 50);
        Make(Path.Combine("data", "sub", "b.bin"), 10);
        // Runs ln to create a link inside data/sub that points back to data. This needs ln on the
        // path.
        using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(root, "data") + "\" \"" + Path.Combine(root, "data", "sub", "loop") + "\""))
            ln.WaitForExit();

        FolderSizeResult result = FolderSizes.Measure(Path.Combine(root, "data"), CancellationToken.None);
        // The link is not followed, so the total is 50 + 10 = 60 with no loop.
        Assert.Equal(60, result.Bytes);
        Assert.False(result.Partial);
    }
}

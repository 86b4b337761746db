/*
 * Checks the path and filter helpers of BackupPaths, BackupProfile.Validate and the BackupEstimate
 * counts on plain paths under the temporary folder; only the hash test touches the disk. The path
 * tests use names that share a prefix with their root, so they tell a whole-name comparison apart
 * from a plain string prefix.
 */
using System;
using System.IO;
using ExplorateurPlus;
using Xunit;

public class BackupPathsTests
{
    static readonly string Base = Path.Combine(Path.GetTempPath(), "sauvegardes");

    [Fact]
    public void JoinAndRelativeStayInsideTheirRoot()
    {
        string root = Path.Combine(Base, "a");
        string joined = BackupPaths.Join(root, Path.Combine("b", "c.txt"));
        Assert.Equal(Path.Combine(root, "b", "c.txt"), joined);
        Assert.Equal(Path.Combine("b", "c.txt"), BackupPaths.Relative(joined, root));
        // A root given with a trailing separator is relative to itself as an empty string.
        Assert.Equal("", BackupPaths.Relative(root + Path.DirectorySeparatorChar, root));
        // ..\ab resolves to a sibling whose full path starts with the text of the root, and it is
        // still refused.
        Assert.Throws<ArgumentException>(() => BackupPaths.Join(root, Path.Combine("..", "ab")));
        // A rooted second part is refused rather than allowed to replace the root.
        Assert.Throws<ArgumentException>(() => BackupPaths.Join(root, Path.Combine(Base, "x")));
        Assert.Throws<ArgumentException>(() => BackupPaths.Relative(Path.Combine(Base, "ab"), root));
    }

    [Fact]
    public void WithinAndOverlapsCompareWholeNamesIgnoringCase()
    {
        string root = Path.Combine(Base, "Photos");
        // Case is ignored, so photos\2024 lies within Photos.
        Assert.True(BackupPaths.Within(Path.Combine(Base, "photos", "2024"), root));
        // Photos 2 starts with the same text but is another folder.
        Assert.False(BackupPaths.Within(Path.Combine(Base, "Photos 2"), root));
        Assert.True(BackupPaths.Overlaps(root, Path.Combine(root, "x")));
        Assert.False(BackupPaths.Overlaps(root, Path.Combine(Base, "Musique")));
        // Relative paths with backslashes are compared the same way.
        Assert.True(BackupPaths.Within("a\\b", "a"));
        // A drive or volume root counts as a root; a folder below it does not.
        Assert.True(BackupPaths.IsRoot(Path.GetPathRoot(Base)));
        Assert.False(BackupPaths.IsRoot(Base));
    }

    [Fact]
    public void FiltersMatchTheNameOrTheWholePath()
    {
        // Patterns are separated by semicolons.
        const string exclude = "*.tmp;~*;Thumbs.db";
        // A pattern without a separator matches the file name alone, ignoring case.
        Assert.True(BackupPaths.Excluded("dossier\\brouillon.TMP", exclude));
        Assert.True(BackupPaths.Excluded("~verrou.docx", exclude));
        Assert.False(BackupPaths.Excluded("dossier\\rapport.docx", exclude));
        // A pattern with a separator matches from the start of the relative path, and forward
        // slashes count as backslashes.
        Assert.True(BackupPaths.Excluded("cache/vignettes/1.jpg", "cache\\*"));
        // photos\cache is not under a top-level cache folder, so it is kept.
        Assert.False(BackupPaths.Excluded("photos\\cache", "cache\\*"));
        // Spaces around a pattern are ignored.
        Assert.True(BackupPaths.Included("a\\photo.jpg", "*.jpg; *.png"));
        Assert.False(BackupPaths.Included("a\\photo.gif", "*.jpg;*.png"));
        // A blank include list includes everything.
        Assert.True(BackupPaths.Included("a\\photo.gif", " "));
    }

    [Fact]
    public void HashesAreSha256InHex()
    {
        // This is the standard SHA-256 test vector for abc, in lower-case hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", BackupPaths.HashText("abc"));
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "abc");
            // File.WriteAllText writes UTF-8 without a byte order mark, so the file holds the same
            // three bytes as the text.
            Assert.Equal(BackupPaths.HashText("abc"), BackupPaths.HashFile(file, System.Threading.CancellationToken.None));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ValidateRejectsNestedFoldersAndNormalizesSubfolders()
    {
        var profile = new BackupProfile { KeepVersions = false };
        // The source has a trailing separator, and the two subfolders differ only by case and a
        // trailing separator.
        var pair = new BackupPair { Source = Path.Combine(Base, "docs") + Path.DirectorySeparatorChar, Destination = Path.Combine(Base, "copie") };
        pair.IncludedSubfolders.Add("Factures"); pair.IncludedSubfolders.Add("factures" + Path.DirectorySeparatorChar);
        profile.Pairs.Add(pair);
        profile.Validate();
        // Validate drops the trailing separator and keeps the first of the two subfolders.
        Assert.Equal(Path.Combine(Base, "docs"), pair.Source);
        Assert.Equal(new[] { "Factures" }, pair.IncludedSubfolders);

        // A destination inside the source is refused.
        pair.Destination = Path.Combine(Base, "docs", "copie");
        Assert.Throws<ArgumentException>(() => profile.Validate());
        // A drive root as destination is refused.
        pair.Destination = Path.GetPathRoot(Base);
        Assert.Throws<ArgumentException>(() => profile.Validate());
        pair.Destination = Path.Combine(Base, "copie");
        // A subfolder named .. is refused.
        pair.ExcludedSubfolders.Add("..");
        Assert.Throws<ArgumentException>(() => profile.Validate());
    }

    [Fact]
    public void EstimatedWorkCountsNewAndReplacedFilesAndTheVerification()
    {
        var profile = new BackupProfile { VerifyCopy = true, KeepVersions = true };
        var plan = new BackupPlan { Profile = profile };
        plan.Entries.Add(new BackupEntry { Action = BackupAction.New, BeforeSource = new BackupStamp { Length = 100 } });
        plan.Entries.Add(new BackupEntry { Action = BackupAction.Replace, BeforeSource = new BackupStamp { Length = 10 }, BeforeDestination = new BackupStamp { Length = 7 } });
        // An unchanged entry adds neither an operation nor bytes, however large it is.
        plan.Entries.Add(new BackupEntry { Action = BackupAction.Unchanged, BeforeSource = new BackupStamp { Length = 1000 } });
        Assert.Equal(2, BackupEstimate.Operations(plan));
        // New: 3 × 100; replaced: 3 × 10 plus 7 archived.
        Assert.Equal(337, BackupEstimate.WorkBytes(plan));
    }
}

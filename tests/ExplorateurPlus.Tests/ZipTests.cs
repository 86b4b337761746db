/*
 * Exercises zip archiving. ZipFiles.Plan snapshots the selection as entry names, counts the
 * entries that will replace existing ones and lists notices. ZipFiles.Create then writes the
 * archive, reports the compression and verification phases, and records the result in a
 * TransferJournal so it can be undone and redone. Create refuses if the archive or any source
 * changed since the plan. FileOperations builds quick archives beside the selection and verifies
 * archives, and ArchiveVolumes resolves name collisions and warns about free space. Paths are
 * written with backslashes and converted, so the same tests run on any platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class ZipTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-zip-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Turns the backslash paths used in the tests into the platform's separator under root.
    /// </summary>
    string At(string relative) { return Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)); }
    string Write(string relative, string text)
    {
        string path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }
    /// <summary>
    /// The journal keeps its history under a folder inside root, so Dispose removes it with
    /// everything else.
    /// </summary>
    TransferJournal Journal() { return new TransferJournal(TemporaryStorage.HistoryRoot(At("Donnees")), null, null); }
    /// <summary>
    /// Reads every entry into a name-to-text dictionary; directory entries read as empty text.
    /// </summary>
    static Dictionary<string, string> Entries(string archive)
    {
        using (ZipArchive zip = ZipFile.OpenRead(archive))
            return zip.Entries.ToDictionary(e => e.FullName, e => { using (var reader = new StreamReader(e.Open())) return reader.ReadToEnd(); });
    }

    /// <summary>
    /// root is created only when a test writes into it, hence the existence check.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void ZipMenuCompressesTheSelectionAndUndoRemovesTheArchive()
    {
        Write(@"w\A\a.txt", "aaa");
        Write(@"w\A\sub\b.txt", "bb");
        Write(@"w\c.txt", "c");
        string target = At(@"w\A.zip");
        // A selected folder becomes a prefix, with entries for the folder and its subfolders
        // ("A/", "A/sub/"). A selected file sits at the top, and names use forward slashes.
        ZipPlan plan = ZipFiles.Plan(new[] { At(@"w\A"), At(@"w\c.txt") }, target, CancellationToken.None);
        Assert.Equal(new[] { "A/", "A/a.txt", "A/sub/", "A/sub/b.txt", "c.txt" }, plan.Sources.Select(s => s.Name).ToArray());
        // The target does not exist yet, so no entry replaces anything.
        Assert.Equal(0, plan.Replacements);
        var phases = new List<string>();
        using (TransferJournal journal = Journal())
        {
            // SyncProgress calls back on the spot, whereas Progress<T> posts its callbacks, so the
            // phases list is complete by the time it is checked.
            ZipFiles.Create(plan, journal, new SyncProgress(p => phases.Add(p.Phase)), CancellationToken.None);
            Assert.Equal("bb", Entries(target)["A/sub/b.txt"]);
            Assert.Equal("c", Entries(target)["c.txt"]);
            Assert.Equal(new[] { "Compression", "Vérification" }, phases.Distinct().ToArray());
            // Rollback deletes the archive that Create made, and Replay writes it again with all
            // five entries.
            journal.Rollback();
            Assert.False(File.Exists(target));
            journal.Replay();
            Assert.Equal(5, Entries(target).Count);
        }
        // Only the archive remains in the folder; no temporary or extra archive is left behind.
        Assert.Equal(new[] { target }, Directory.GetFiles(At("w")).Where(p => p.EndsWith(".zip") || p.EndsWith(".tmp")).ToArray());
    }

    [Fact]
    public void AddingToAnArchiveReplacesSameNamedEntriesKeepsTheOthersAndUndoRestoresIt()
    {
        string target = At(@"w\old.zip");
        Directory.CreateDirectory(At("w"));
        using (ZipArchive zip = ZipFile.Open(target, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("c.txt").Open())) writer.Write("old c");
            using (var writer = new StreamWriter(zip.CreateEntry("keep.txt").Open())) writer.Write("kept");
        }
        // The raw bytes are kept to show that undo restores the archive byte for byte.
        byte[] before = File.ReadAllBytes(target);
        Write(@"w\c.txt", "new c");
        ZipPlan plan = ZipFiles.Plan(new[] { At(@"w\c.txt") }, target, CancellationToken.None);
        // c.txt already exists in the archive, so it counts as one replacement.
        Assert.Equal(1, plan.Replacements);
        using (TransferJournal journal = Journal())
        {
            ZipFiles.Create(plan, journal, null, CancellationToken.None);
            // The entry with the same name takes the new content, and keep.txt, which was not
            // selected, stays.
            Assert.Equal(new Dictionary<string, string> { { "c.txt", "new c" }, { "keep.txt", "kept" } }, Entries(target));
            journal.Rollback();
            Assert.Equal(before, File.ReadAllBytes(target));
        }
    }

    [Fact]
    public void PlanLeavesOutTheArchiveItselfAndCreateStopsWhenSomethingChanged()
    {
        Write(@"w\A\a.txt", "aaa");
        string inside = At(@"w\A\A.zip");
        // The target archive lies inside the folder being zipped.
        using (ZipArchive zip = ZipFile.Open(inside, ZipArchiveMode.Create)) zip.CreateEntry("x.txt");
        ZipPlan plan = ZipFiles.Plan(new[] { At(@"w\A") }, inside, CancellationToken.None);
        // Plan skips the archive itself and reports that in a single notice.
        Assert.DoesNotContain(plan.Sources, s => s.Name == "A/A.zip");
        Assert.Single(plan.Notices);
        // The archive changed after the plan: it stays as it was.
        File.SetLastWriteTimeUtc(inside, DateTime.UtcNow.AddHours(-1));
        byte[] archive = File.ReadAllBytes(inside);
        Assert.Throws<IOException>(() => ZipFiles.Create(plan, null, null, CancellationToken.None));
        Assert.Equal(archive, File.ReadAllBytes(inside));
        // A source changed after the plan.
        string target = At(@"w\new.zip");
        plan = ZipFiles.Plan(new[] { At(@"w\A\a.txt") }, target, CancellationToken.None);
        // The new text changes the source's length after planning.
        File.WriteAllText(At(@"w\A\a.txt"), "longer now");
        Assert.Throws<IOException>(() => ZipFiles.Create(plan, null, null, CancellationToken.None));
        // The refused archive leaves neither the archive nor a temporary file in w.
        Assert.False(File.Exists(target));
        Assert.Empty(Directory.GetFiles(At("w")));
        // A folder bearing the archive's name.
        Directory.CreateDirectory(At(@"w\B.zip"));
        // A folder named like the archive is refused at planning time, before anything is written.
        Assert.Throws<IOException>(() => ZipFiles.Plan(new[] { At(@"w\A") }, At(@"w\B.zip"), CancellationToken.None));
    }

    [Fact]
    public void ArchiveNamesFollowTheSelection()
    {
        Write(@"Photos\Été 2024\a.jpg", "a");
        Write(@"Photos\b.jpg", "b");
        // One folder gives its own name, one file gives its name without extension, several items
        // give the parent folder's name, and an empty selection gives "Archive.zip".
        Assert.Equal("Été 2024.zip", ZipFiles.DefaultName(new[] { At(@"Photos\Été 2024") }, null));
        Assert.Equal("b.zip", ZipFiles.DefaultName(new[] { At(@"Photos\b.jpg") }, false));
        Assert.Equal("Photos.zip", ZipFiles.DefaultName(new[] { At(@"Photos\b.jpg"), At(@"Photos\Été 2024") }, true));
        Assert.Equal("Archive.zip", ZipFiles.DefaultName(new string[0], null));
        // ArchiveDestination puts the default name in the given folder and gives null for an empty
        // selection.
        Assert.Equal(At(@"Photos\Été 2024.zip"), FileOperations.ArchiveDestination(new List<string> { At(@"Photos\Été 2024") }, At("Photos")));
        Assert.Null(FileOperations.ArchiveDestination(new List<string>(), At("Photos")));
        // SafeName trims spaces and the trailing dot and replaces "/" with "_"; a name of only
        // spaces becomes empty.
        Assert.Equal("a_b", FileOperations.SafeName(" a/b. "));
        Assert.Equal("", FileOperations.SafeName("  "));
    }

    [Fact]
    public void QuickArchiveIsWrittenBesideAndTakesAFreeName()
    {
        Write(@"w\A\a.txt", "aaa");
        Write(@"w\b.txt", "bb");
        var paths = new List<string> { At(@"w\A"), At(@"w\b.txt") };
        // Two items in w take the folder's name, so the archive is w.zip.
        string destination = FileOperations.ArchiveDestination(paths, At("w"));
        string created = FileOperations.CreateQuickArchive(paths, destination, CancellationToken.None, null, CopyPasteOptions.None, null);
        Assert.Equal(destination, ArchiveVolumes.ResolveExistingCollision(destination, created));
        // Quick archives also store the folder entry "A/", which reads as empty text.
        Assert.Equal(new Dictionary<string, string> { { "A/", "" }, { "A/a.txt", "aaa" }, { "b.txt", "bb" } }, Entries(destination));
        // A second archive beside the first takes the next free number.
        created = FileOperations.CreateQuickArchive(paths, destination, CancellationToken.None, null, CopyPasteOptions.None, null);
        // w.zip is taken, so the second archive becomes "w (2).zip".
        Assert.Equal(At(@"w\w (2).zip"), ArchiveVolumes.ResolveExistingCollision(destination, created));
        Assert.Equal(new[] { "w (2).zip", "w.zip" }, Directory.GetFiles(At("w")).Select(Path.GetFileName).OrderBy(n => n).Where(n => n.EndsWith(".zip") || n.EndsWith(".tmp")).ToArray());
    }

    [Fact]
    public void ProtectedArchiveCheckRefusesAMissingOrAlteredEntry()
    {
        Write(@"w\b.txt", "bb");
        string archive = FileOperations.CreateQuickArchive(new List<string> { At(@"w\b.txt") }, At(@"w\b.zip"), CancellationToken.None, null, CopyPasteOptions.Fast, null);
        // An expected entry whose values do not match the archive makes Verify throw IOException.
        var wrong = new List<Tuple<string, string, string>> { Tuple.Create("b.txt", "00", "00") };
        Assert.Throws<IOException>(() => FileOperations.Verify(archive, 1, wrong, true, CancellationToken.None, null, null));
        // An expected count of 2 for a one-entry archive is refused, and so is a name that is not
        // in the archive.
        Assert.Throws<IOException>(() => FileOperations.Verify(archive, 2, new List<Tuple<string, string, string>>(), false, CancellationToken.None, null, null));
        Assert.Throws<IOException>(() => FileOperations.Verify(archive, 1, new List<Tuple<string, string, string>> { Tuple.Create("c.txt", "", "") }, true, CancellationToken.None, null, null));
    }

    [Fact]
    public void VolumeWarningTellsWhenTheArchiveCannotFit()
    {
        Directory.CreateDirectory(root);
        // One byte fits and gives no warning, while long.MaxValue yields a message that mentions
        // free space ("libres").
        Assert.Null(ArchiveVolumes.Warning(At("a.zip"), 1));
        Assert.Contains("libres", ArchiveVolumes.Warning(At("a.zip"), long.MaxValue));
    }

    /// <summary>
    /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, so the reported phases
    /// can be checked right after Create.
    /// </summary>
    sealed class SyncProgress : IProgress<ZipProgress>
    {
        readonly Action<ZipProgress> report;
        internal SyncProgress(Action<ZipProgress> report) { this.report = report; }
        public void Report(ZipProgress value) { report(value); }
    }
}

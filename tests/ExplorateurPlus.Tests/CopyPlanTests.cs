/*
 * Drives CopyEngine from plan to result on real files under a temporary root, then TransferJournal
 * for undo and redo, and CopyPolicy for conflict choices. Plan turns sources and a destination
 * folder into files, folders and conflicts. ExecuteAsync carries out the plan as a copy or a move
 * and returns counts and report entries. Paths are written Windows-style and At converts them to
 * the platform's own form. Every file is dated Old unless a test needs it newer, and the conflict
 * and undo tests compare these dates.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExplorateurPlus;
using Xunit;

public class CopyPlanTests : IDisposable
{
    /// <summary>
    /// Fixed UTC dates one day apart let newer and older compare without depending on the clock.
    /// </summary>
    static readonly DateTime Old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static readonly DateTime New = Old.AddDays(1);

    readonly string root = Path.Combine(Path.GetTempPath(), "ep-copy-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Backslashes become the platform separator before the path is joined under root.
    /// </summary>
    string At(string relative) { return Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)); }
    string Write(string relative, string text, DateTime? modified = null)
    {
        string path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, modified ?? Old);
        return path;
    }
    // The journal as PasteOrMove makes it, under the history folder of the preferences.
    TransferJournal Journal() { return new TransferJournal(TemporaryStorage.HistoryRoot(At("Donnees")), null, null); }
    /// <summary>
    /// Runs a copy by default; a move, a journal and a direct move are opt-in.
    /// </summary>
    static Task<CopyResult> Run(CopyPlan plan, CopyPolicy policy, bool move = false, TransferJournal journal = null, bool directMove = false)
    {
        return CopyEngine.ExecuteAsync(plan, policy, null, CancellationToken.None, move, journal, directMove);
    }

    /// <summary>
    /// Dispose tolerates a root that a test never created.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public async Task PasteCopiesTheTreeWithItsDatesAndAnnotations()
    {
        string a = Write(@"src\A\a.txt", "aaa");
        Write(@"src\A\sub\b.txt", "bb");
        Directory.CreateDirectory(At("dest"));
        // Copying folder A into dest plans A and its contents below dest.
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"src\A") }, At("dest"), CancellationToken.None);
        Assert.Equal(0, plan.Conflicts);
        // The 5 bytes are aaa plus bb.
        Assert.Equal(5, plan.TotalBytes);
        // Folders to create are listed parent first.
        Assert.Equal(new[] { At(@"dest\A"), At(@"dest\A\sub") }, plan.Directories);
        CopyResult result = await Run(plan, new CopyPolicy());
        Assert.Equal("aaa", File.ReadAllText(At(@"dest\A\a.txt")));
        Assert.Equal("bb", File.ReadAllText(At(@"dest\A\sub\b.txt")));
        // The copy keeps the source's modification date.
        Assert.Equal(Old, File.GetLastWriteTimeUtc(At(@"dest\A\a.txt")));
        // Two files are copied, two folders created and none failed.
        Assert.Equal(new[] { 2, 2, 0 }, new[] { result.Copied, result.DirectoriesCreated, result.Failed });
        Assert.All(result.ReportEntries(), e => Assert.Equal(CopyOutcome.Copied, e.Outcome));
        // The report writes one line per file in the form Copié : source → destination.
        Assert.Contains("Copié : " + a + " → " + At(@"dest\A\a.txt"), result.Report());
        // The copy takes the source's colour; the source keeps its own.
        var preferences = new Preferences();
        preferences.Get(a).Color = "#123456";
        // Annotations are copied from each planned source to its destination.
        preferences.CopyAnnotationsToDestination(plan);
        Assert.Equal("#123456", preferences.Find(At(@"dest\A\a.txt")).Color);
        Assert.Equal("#123456", preferences.Find(a).Color);
    }

    [Fact]
    public async Task MoveRenamesTheFilesAndRemovesTheEmptiedSourceFolders()
    {
        string a = Write(@"src\A\a.txt", "aaa");
        Write(@"src\A\sub\b.txt", "bb");
        Directory.CreateDirectory(At("dest"));
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"src\A") }, At("dest"), CancellationToken.None);
        // A direct move renames the files instead of copying them.
        CopyResult result = await Run(plan, new CopyPolicy(), move: true, directMove: true);
        // The emptied source folders, A and A\sub, are removed.
        Assert.False(Directory.Exists(At(@"src\A")));
        Assert.Equal("bb", File.ReadAllText(At(@"dest\A\sub\b.txt")));
        // Direct moves count as moved, not as copied.
        Assert.Equal(new[] { 2, 0 }, new[] { result.Moved, result.Copied });
        Assert.Equal(2, result.RemovedDirectories.Count);
        Assert.Contains(result.ReportEntries(), e => e.Message == "Déplacé : " + a + " → " + At(@"dest\A\a.txt"));
    }

    [Fact]
    public async Task ConflictsFollowThePolicyAndMoveKeepsTheSkippedSources()
    {
        // newer.txt is newer at the source, and older.txt is newer at the destination.
        string newer = Write(@"src\newer.txt", "source", New);
        string older = Write(@"src\older.txt", "source", Old);
        Write(@"dest\newer.txt", "destination", Old);
        Write(@"dest\older.txt", "destination", New);
        CopyPlan plan = CopyEngine.Plan(new[] { newer, older }, At("dest"), CancellationToken.None);
        // Both files already exist at the destination.
        Assert.Equal(2, plan.Conflicts);
        // With SourceNewer ticked, only newer.txt is replaced.
        CopyResult result = await Run(plan, new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = true }, move: true);
        Assert.Equal("source", File.ReadAllText(At(@"dest\newer.txt")));
        Assert.Equal("destination", File.ReadAllText(At(@"dest\older.txt")));
        Assert.False(File.Exists(newer));
        // A skipped file's source stays in place, even in a move.
        Assert.True(File.Exists(older));
        // The replaced file counts once as copied and once as moved, and older.txt counts as
        // skipped.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { result.Copied, result.Moved, result.Skipped });
        CopyReportEntry[] entries = result.ReportEntries();
        Assert.Equal(new[] { CopyOutcome.Copied, CopyOutcome.Skipped }, entries.Select(e => e.Outcome).ToArray());
        Assert.Equal("Conservé à destination : " + At(@"dest\older.txt"), entries[1].Message);
        // The header counts only the moved file.
        Assert.StartsWith("Déplacement : 1 fichier(s) déplacé(s).", result.ReportHeader());
        // No stray temporary file is left beside the destination.
        Assert.Equal(2, Directory.GetFiles(At("dest")).Length);
    }

    [Fact]
    public async Task DuplicateInPlaceTakesTheFirstFreeNumberedName()
    {
        Write(@"f\a.txt", "a");
        // a (1).txt is already taken.
        Write(@"f\a (1).txt", "taken");
        // This name starts with a dot.
        Write(@"f\.gitignore", "g");
        // A suffix without # falls back to the default; a run of # pads the number.
        Assert.Equal(At(@"f\a (2).txt"), CopyEngine.Plan(new[] { At(@"f\a.txt") }, At("f"), CancellationToken.None, "copie").Files[0].Destination);
        // -## pads the number to 01; the copie suffix above has no # and so gave a (2).txt, the
        // first free name under the default pattern.
        Assert.Equal(At(@"f\a-01.txt"), CopyEngine.Plan(new[] { At(@"f\a.txt") }, At("f"), CancellationToken.None, "-##").Files[0].Destination);
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"f\a.txt"), At(@"f\.gitignore") }, At("f"), CancellationToken.None, " (#)");
        // .gitignore takes its number at the end of the whole name, as if it had no extension.
        Assert.Equal(new[] { At(@"f\a (2).txt"), At(@"f\.gitignore (1)") }, plan.Files.Select(f => f.Destination).ToArray());
        CopyResult result = await Run(plan, new CopyPolicy());
        Assert.Equal(2, result.Copied);
        Assert.Equal("a", File.ReadAllText(At(@"f\a (2).txt")));
    }

    [Fact]
    public void PlanRefusesWhatCannotBeCopied()
    {
        Write(@"src\A\a.txt", "a");
        // A file named A sits where a folder A would go.
        Write(@"src\B\A", "a file where the folder would go");
        Write(@"other\A\x.txt", "x");
        // The destination folder must exist.
        Assert.Throws<DirectoryNotFoundException>(() => CopyEngine.Plan(new[] { At(@"src\A") }, At("missing"), CancellationToken.None));
        // Every source must exist.
        Assert.Throws<FileNotFoundException>(() => CopyEngine.Plan(new[] { At(@"src\none.txt") }, At("src"), CancellationToken.None));
        // A folder cannot go into its own subfolder.
        Assert.Throws<IOException>(() => CopyEngine.Plan(new[] { At(@"src") }, At(@"src\A"), CancellationToken.None));
        // A file cannot be copied into the folder that holds it.
        Assert.Throws<IOException>(() => CopyEngine.Plan(new[] { At(@"src\A\a.txt") }, At(@"src\A"), CancellationToken.None));
        // Folder A cannot replace the file A.
        Assert.Throws<IOException>(() => CopyEngine.Plan(new[] { At(@"src\A") }, At(@"src\B"), CancellationToken.None));
        Directory.CreateDirectory(At("dest"));
        // Two sources with the same name would land on the same destination.
        Assert.Throws<IOException>(() => CopyEngine.Plan(new[] { At(@"src\A"), At(@"other\A") }, At("dest"), CancellationToken.None));
        // A selection inside another selected folder is copied once, with its folder.
        Assert.Equal(new[] { At(@"src\A") }, CopyEngine.Plan(new[] { At(@"src\A"), At(@"src\A\a.txt") }, At("dest"), CancellationToken.None).Sources);
    }

    [Fact]
    public async Task ChangedSourceFailsItsFileAndMoveKeepsTheFolderStillHoldingIt()
    {
        Write(@"src\A\a.txt", "aaa");
        string b = Write(@"src\A\b.txt", "bb");
        Directory.CreateDirectory(At("dest"));
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"src\A") }, At("dest"), CancellationToken.None);
        // b.txt changes between planning and running.
        File.WriteAllText(b, "changed");
        CopyResult result = await Run(plan, new CopyPolicy(), move: true);
        // a.txt is moved and b.txt fails.
        Assert.Equal(new[] { 1, 1 }, new[] { result.Moved, result.Failed });
        Assert.False(File.Exists(At(@"dest\A\b.txt")));
        // The failed file stays at its source, so folder A is not removed.
        Assert.True(File.Exists(b));
        Assert.Empty(result.RemovedDirectories);
        CopyReportEntry error = result.ReportEntries().Single(e => e.Outcome == CopyOutcome.Error);
        // Error lines start with ERREUR : followed by the source path.
        Assert.StartsWith("ERREUR : " + b + " → ", error.Message);
        // The destination holds no copy or temporary file for b.txt.
        Assert.Equal(new[] { At(@"dest\A\a.txt") }, Directory.GetFileSystemEntries(At(@"dest\A")));
    }

    [Fact]
    public async Task UndoPutsBackTheReplacedFileAndItsAnnotationsAndRedoDoesTheCopyAgain()
    {
        // The source is newer and will replace the original.
        string a = Write(@"src\A\a.txt", "new", New);
        Write(@"dest\A\a.txt", "original", Old);
        Write(@"src\A\sub\b.txt", "bb");
        var store = new LocalStore(At(@"Donnees\preferences.xml"));
        // The colour on the source is what the copy will take.
        store.Color(a, "#123456");
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"src\A") }, At("dest"), CancellationToken.None);
        using (TransferJournal journal = Journal())
        {
            // As PasteOrMove does: copy, then give the copies their annotations, snapshotting both sides.
            await Run(plan, new CopyPolicy { Mode = ReplacementMode.All }, journal: journal);
            // Snapshots of the annotations before and after copying let undo and redo swap them.
            var before = new TransferAnnotations(store.Read(), plan);
            store.Update(p => p.CopyAnnotationsToDestination(plan));
            var after = new TransferAnnotations(store.Read(), plan);
            Assert.True(journal.HasChanges);
            // The files are undone first, then the annotations go back to the before snapshot.
            await journal.UndoAsync();
            before.Restore(store, after);
            Assert.Equal("original", File.ReadAllText(At(@"dest\A\a.txt")));
            // The replaced file comes back with its old date.
            Assert.Equal(Old, File.GetLastWriteTimeUtc(At(@"dest\A\a.txt")));
            // The folder that the copy created is removed.
            Assert.False(Directory.Exists(At(@"dest\A\sub")));
            // The copy loses its annotation.
            Assert.Null(store.Read().Find(At(@"dest\A\a.txt")));
            // Redo repeats the copy and restores the after snapshot.
            await journal.RedoAsync();
            after.Restore(store, before);
            Assert.Equal("new", File.ReadAllText(At(@"dest\A\a.txt")));
            Assert.Equal("bb", File.ReadAllText(At(@"dest\A\sub\b.txt")));
            Assert.Equal("#123456", store.Read().Find(At(@"dest\A\a.txt")).Color);
        }
    }

    [Fact]
    public async Task UndoOfAMovePutsTheSourcesBackAndStopsWholeWhenAFileChanged()
    {
        Write(@"src\A\a.txt", "aaa");
        Write(@"src\A\b.txt", "bb");
        Directory.CreateDirectory(At("dest"));
        CopyPlan plan = CopyEngine.Plan(new[] { At(@"src\A") }, At("dest"), CancellationToken.None);
        using (TransferJournal journal = Journal())
        {
            await Run(plan, new CopyPolicy(), move: true, journal: journal);
            // A moved file that was edited since makes the whole rollback refuse.
            File.WriteAllText(At(@"dest\A\b.txt"), "edited since");
            Assert.Throws<IOException>(() => journal.Rollback());
            // Nothing was moved back: both files stay at the destination and the source folder is
            // still gone.
            Assert.True(File.Exists(At(@"dest\A\a.txt")) && File.Exists(At(@"dest\A\b.txt")));
            Assert.False(Directory.Exists(At(@"src\A")));
            // Once the content and date match again, the rollback goes through.
            File.WriteAllText(At(@"dest\A\b.txt"), "bb");
            File.SetLastWriteTimeUtc(At(@"dest\A\b.txt"), Old);
            journal.Rollback();
            Assert.Equal("aaa", File.ReadAllText(At(@"src\A\a.txt")));
            Assert.Equal("bb", File.ReadAllText(At(@"src\A\b.txt")));
            // The destination folder that the move created is removed.
            Assert.False(Directory.Exists(At(@"dest\A")));
        }
    }

    /// <summary>
    /// Allows takes the source length and date, then the destination's; the default policy keeps
    /// the destination even when the source is larger and newer.
    /// </summary>
    [Fact]
    public void DefaultPolicyKeepsAFileThatAppearedAtTheDestination()
    {
        // ExplorerController pastes with new CopyPolicy() when the plan found no conflict.
        Assert.False(new CopyPolicy().Allows(10, New, 1, Old));
    }

    /// <summary>
    /// All replaces even with a smaller and older source, and None refuses even with SourceLarger
    /// ticked.
    /// </summary>
    [Fact]
    public void ConflictDialogChoicesReplaceAlwaysOrNever()
    {
        // The dialog sets All or None; Allows reads them as Always and Never.
        Assert.True(new CopyPolicy { Mode = ReplacementMode.All }.Allows(1, Old, 10, New));
        Assert.False(new CopyPolicy { Mode = ReplacementMode.None, SourceLarger = true }.Allows(10, New, 1, Old));
    }

    [Fact]
    public void ConditionalReplacementFollowsTheTickedCriteria()
    {
        // Either criterion is enough, so a smaller but newer source replaces.
        var either = new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = true, SourceLarger = true };
        Assert.True(either.Allows(1, New, 10, Old));
        // Equal sizes and dates meet neither criterion.
        Assert.False(either.Allows(10, Old, 10, Old));
        // RequireAll needs both criteria: 1 byte against 10 fails, and 11 against 10 passes.
        var both = new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = true, SourceLarger = true, RequireAll = true };
        Assert.False(both.Allows(1, New, 10, Old));
        Assert.True(both.Allows(11, New, 10, Old));
        // With no criterion ticked, a conditional policy never replaces.
        Assert.False(new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = false }.Allows(11, New, 10, Old));
    }
}

/*
 * Tests TransferJournal, which records transfer steps under a history folder so that Rollback
 * undoes them and Replay redoes them. Each step carries the length and write time the file had,
 * and a file that differs at undo time makes Rollback throw IOException. Whatever was undone
 * before the failure is then redone, so the files end where the transfer left them. TryDirectMove
 * is also used without a journal, to show when a move is refused or left to a copy.
 */
using System;
using System.IO;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The undo and redo of a transfer: a file moved in one rename (TryDirectMove) and a file whose
// content was replaced (Prepare, then Committed), as the batch property edit records it.
public class TransferJournalTests : IDisposable
{
    /// <summary>
    /// A GUID-named root per test instance.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-journal-" + Guid.NewGuid().ToString("N"));

    public TransferJournalTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    string Make(string name, string text)
    {
        string path = Path.Combine(root, name);
        File.WriteAllText(path, text);
        // Whole seconds: Mono sets file times to the microsecond only, Windows to 100 ns.
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        return path;
    }

    /// <summary>
    /// Captures the source's current length and write time as the planned values a step is checked
    /// against.
    /// </summary>
    static CopyEntry Entry(string source, string destination)
    {
        var info = new FileInfo(source);
        return new CopyEntry { Source = source, Destination = destination, Length = info.Length, ModifiedUtc = info.LastWriteTimeUtc };
    }

    [Fact]
    public void AMoveAndAReplacementAreUndoneAndRedone()
    {
        string source = Make("a.txt", "moved"), moved = Path.Combine(root, "b.txt");
        string target = Make("c.txt", "old content"), staged = Make("c.new", "new content");
        using (var journal = new TransferJournal(Path.Combine(root, "history"), null, null))
        {
            Assert.True(TransferJournal.TryDirectMove(Entry(source, moved), journal, CancellationToken.None));
            // Prepare records the target before it is overwritten, which is what lets Rollback
            // bring back "old content". Committed must come after the copy, so the recorded step
            // matches the new file.
            TransferJournal.Pending record = journal.Prepare(new CopyEntry { Source = target, Destination = target }, staged, true, CancellationToken.None);
            File.Copy(staged, target, true);
            journal.Committed(record);

            // Rollback undoes both the move and the replacement, and Replay applies them again.
            journal.Rollback();
            Assert.Equal("moved", File.ReadAllText(source));
            Assert.False(File.Exists(moved));
            Assert.Equal("old content", File.ReadAllText(target));

            journal.Replay();
            Assert.Equal("moved", File.ReadAllText(moved));
            Assert.False(File.Exists(source));
            Assert.Equal("new content", File.ReadAllText(target));
        }
    }

    [Fact]
    public void AFileChangedSinceTheTransferStopsTheUndoAndTheStepsDoneArePutBack()
    {
        string first = Make("a.txt", "first"), second = Make("b.txt", "second");
        string firstMoved = Path.Combine(root, "a2.txt"), secondMoved = Path.Combine(root, "b2.txt");
        using (var journal = new TransferJournal(Path.Combine(root, "history"), null, null))
        {
            TransferJournal.TryDirectMove(Entry(first, firstMoved), journal, CancellationToken.None);
            TransferJournal.TryDirectMove(Entry(second, secondMoved), journal, CancellationToken.None);
            // Editing the moved file changes its length and write time, so undoing that move is
            // refused.
            File.AppendAllText(firstMoved, " edited");

            Assert.Throws<IOException>(() => journal.Rollback());
            Assert.True(File.Exists(firstMoved) && File.Exists(secondMoved));
            Assert.False(File.Exists(first) || File.Exists(second));
        }
    }

    [Fact]
    public void AMoveOntoATakenNameIsLeftToTheCopyAndAChangedSourceIsRefused()
    {
        string source = Make("a.txt", "a"), taken = Make("b.txt", "b");
        // The destination exists, so TryDirectMove returns false without overwriting it and leaves
        // the transfer to the copy path.
        Assert.False(TransferJournal.TryDirectMove(Entry(source, taken), null, CancellationToken.None));
        Assert.Equal("b", File.ReadAllText(taken));

        CopyEntry planned = Entry(source, Path.Combine(root, "c.txt"));
        // The source changed after Entry captured it, so TryDirectMove throws and neither moves
        // nor alters the file.
        File.AppendAllText(source, "more");
        Assert.Throws<IOException>(() => TransferJournal.TryDirectMove(planned, null, CancellationToken.None));
        Assert.Equal("amore", File.ReadAllText(source));
    }
}

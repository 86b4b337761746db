/*
 * Drives file-level undo and redo of a rename in a real temp folder. Each test does the move
 * itself (or leaves the files absent), records a HistoryAction with the old and new paths, and
 * then calls UndoFileAction and RedoFileAction. It checks the disk, the undo and redo flags and,
 * where a LocalStore is attached, the colour, comment and pin stored for the path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ExplorateurPlus;
using Xunit;

public class FileHistoryTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "eplus-history-" + Guid.NewGuid().ToString("N"));

    public FileHistoryTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public async Task RecordedRenameIsUndoneThenRedoneOnDisk()
    {
        string before = Path.Combine(folder, "a.txt"), after = Path.Combine(folder, "b.txt");
        File.WriteAllText(before, "x");
        // The test moves the file itself, because Add only records an action and does not carry it
        // out.
        File.Move(before, after);
        var history = new EditHistory();
        history.Add("renommage de a.txt", new HistoryAction("renommage", "renommage", "a.txt renommé en b.txt", new[] { before }, new[] { after }, false));
        Assert.True(history.CanUndo);
        Assert.Equal("renommage de a.txt", history.UndoLabel);

        // Undo moves b.txt back to a.txt, and Count reports the one path handled.
        HistoryAction undone = await history.UndoFileAction();
        Assert.Equal(1, undone.Count);
        Assert.True(File.Exists(before));
        Assert.False(File.Exists(after));
        Assert.False(history.CanUndo);
        Assert.True(history.CanRedo);

        await history.RedoFileAction();
        Assert.True(File.Exists(after));
        Assert.False(File.Exists(before));
        // The redo stack is empty after one redo, so a second call returns null.
        Assert.Null(await history.RedoFileAction());
    }

    [Fact]
    public async Task RenameUndoAndRedoTakeTheCommentColourAndPinAlong()
    {
        string before = Path.Combine(folder, "a.txt"), after = Path.Combine(folder, "b.txt");
        File.WriteAllText(before, "x");
        var store = new LocalStore(Path.Combine(folder, "preferences.xml"));
        // Gives the old path a colour, a personal comment and a quick-access pin before the
        // rename.
        store.Update(p => { p.Get(before).Color = "#D6534D"; ItemComments.SetPersonal(p, before, "note"); p.Pin(before); });
        // As RenameItemAsync: the disk, the store, then the history entry.
        File.Move(before, after);
        store.ReplaceForRename(before, after);
        var history = new EditHistory();
        // References ties the store to the entry, so undo and redo also move the stored
        // preferences between the two paths.
        history.Add("renommage de a.txt", new HistoryAction("renommage", "renommage", "", new[] { before }, new[] { after }, false) { References = store });

        await history.UndoFileAction();
        Preferences undone = store.Read();
        Assert.Equal(new object[] { "#D6534D", "note" }, new object[] { undone.Find(before).Color, ItemComments.Personal(undone.Find(before)) });
        Assert.Null(undone.Find(after));
        // Quick access holds normalized paths, so the expected value goes through
        // CopyEngine.Normalize.
        Assert.Equal(new[] { CopyEngine.Normalize(before) }, undone.QuickAccess);

        await history.RedoFileAction();
        Preferences redone = store.Read();
        Assert.Equal(new object[] { "#D6534D", "note" }, new object[] { redone.Find(after).Color, ItemComments.Personal(redone.Find(after)) });
        Assert.Null(redone.Find(before));
        Assert.Equal(new[] { CopyEngine.Normalize(after) }, redone.QuickAccess);
    }

    [Fact]
    public async Task FailedUndoKeepsTheActionToUndo()
    {
        string before = Path.Combine(folder, "a.txt"), after = Path.Combine(folder, "gone.txt");
        var history = new EditHistory();
        history.Add("renommage de a.txt", new HistoryAction("renommage", "renommage", "", new[] { before }, new[] { after }, false));
        // Neither path exists, so undo throws. The entry then stays undoable and nothing moves to
        // the redo stack.
        await Assert.ThrowsAsync<FileNotFoundException>(() => history.UndoFileAction());
        Assert.True(history.CanUndo);
        Assert.False(history.CanRedo);
    }
}

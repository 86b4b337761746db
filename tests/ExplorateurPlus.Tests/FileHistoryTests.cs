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
        File.Move(before, after);
        var history = new EditHistory();
        history.Add("renommage de a.txt", new HistoryAction("renommage", "renommage", "a.txt renommé en b.txt", new[] { before }, new[] { after }, false));
        Assert.True(history.CanUndo);
        Assert.Equal("renommage de a.txt", history.UndoLabel);

        HistoryAction undone = await history.UndoFileAction();
        Assert.Equal(1, undone.Count);
        Assert.True(File.Exists(before));
        Assert.False(File.Exists(after));
        Assert.False(history.CanUndo);
        Assert.True(history.CanRedo);

        await history.RedoFileAction();
        Assert.True(File.Exists(after));
        Assert.False(File.Exists(before));
        Assert.Null(await history.RedoFileAction());
    }

    [Fact]
    public async Task FailedUndoKeepsTheActionToUndo()
    {
        string before = Path.Combine(folder, "a.txt"), after = Path.Combine(folder, "gone.txt");
        var history = new EditHistory();
        history.Add("renommage de a.txt", new HistoryAction("renommage", "renommage", "", new[] { before }, new[] { after }, false));
        await Assert.ThrowsAsync<FileNotFoundException>(() => history.UndoFileAction());
        Assert.True(history.CanUndo);
        Assert.False(history.CanRedo);
    }
}

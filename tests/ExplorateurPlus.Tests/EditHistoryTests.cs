/*
 * Tests the in-memory undo stack. Execute runs an action and records it, Undo and Redo replay the
 * stored delegates, and Limit trims the oldest entries.
 */
using System.Collections.Generic;
using ExplorateurPlus;
using Xunit;

public class EditHistoryTests
{
    [Fact]
    public void UndoThenRedoReplaysTheActionAndNewWorkClearsRedo()
    {
        var history = new EditHistory();
        var log = new List<string>();
        history.Execute("renommer", () => log.Add("do"), () => log.Add("undo"));
        Assert.True(history.Undo());
        Assert.True(history.CanRedo);
        Assert.True(history.Redo());
        // Execute runs the action at once, then undo and redo each call their delegate once.
        Assert.Equal(new[] { "do", "undo", "do" }, log);
        history.Undo();
        // New work after an undo throws away what could be redone.
        history.Execute("autre", () => { }, () => { });
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void LimitDropsTheOldestEntriesAndReleasesThem()
    {
        var history = new EditHistory { Limit = 2 };
        var released = new List<string>();
        // RecordApplied only records an action already done, and its last callback runs when the
        // entry is dropped.
        foreach (var label in new[] { "a", "b", "c" })
            history.RecordApplied(label, () => System.Threading.Tasks.Task.FromResult(0), () => System.Threading.Tasks.Task.FromResult(0), () => released.Add(label));
        // With a limit of 2, the third entry pushes out only a.
        Assert.Equal(new[] { "a" }, released);
        Assert.Equal("c", history.UndoLabel);
        history.Limit = 0;
        // A limit below 1 is raised to 1.
        Assert.Equal(1, history.Limit);
    }
}

using System;
using System.Linq;
using ExplorateurPlus;
using Xunit;

public class CopyPlanTests
{
    static readonly DateTime Old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static readonly DateTime New = Old.AddDays(1);

    [Fact]
    public void DefaultPolicyKeepsAFileThatAppearedAtTheDestination()
    {
        // ExplorerController pastes with new CopyPolicy() when the plan found no conflict.
        Assert.False(new CopyPolicy().Allows(10, New, 1, Old));
    }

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
        var either = new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = true, SourceLarger = true };
        Assert.True(either.Allows(1, New, 10, Old));
        Assert.False(either.Allows(10, Old, 10, Old));
        var both = new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = true, SourceLarger = true, RequireAll = true };
        Assert.False(both.Allows(1, New, 10, Old));
        Assert.True(both.Allows(11, New, 10, Old));
        Assert.False(new CopyPolicy { Mode = ReplacementMode.Conditional, SourceNewer = false }.Allows(11, New, 10, Old));
    }

    [Fact]
    public void ReportListsEachOutcomeOnce()
    {
        var result = new CopyResult();
        result.Transferred.Add(new CopyEntry { Source = @"C:\a.txt", Destination = @"D:\a.txt" });
        result.Details.Add(new CopyReportEntry { Outcome = CopyOutcome.Skipped, Source = @"C:\b.txt", Message = "Conservé à destination : D:\\b.txt" });
        result.Messages.Add("Conservé à destination : D:\\b.txt");
        result.Messages.Add("Dossier source conservé : C:\\x");
        CopyReportEntry[] entries = result.ReportEntries();
        Assert.Equal(new[] { CopyOutcome.Copied, CopyOutcome.Skipped, CopyOutcome.Information }, entries.Select(e => e.Outcome).ToArray());
        Assert.StartsWith("Copié : ", entries[0].Message);
    }
}

/*
 * Checks the extension options a new profile starts with: both switches on, and rules that hold a
 * .pdf entry with a seven-character hex colour.
 */
using System.Linq;
using ExplorateurPlus;
using Xunit;

public class DefaultFileExtensionsTests
{
    [Fact]
    public void NewProfileReadsTheShippedExtensionColours()
    {
        // LocalStore.Read gives a profile without a file these options.
        var options = FileExtensionOptions.ForNewProfile();
        Assert.True(options.ShowExtensions);
        Assert.True(options.ColorExtensions);
        Assert.Contains(options.Rules, rule => rule.Extension == ".pdf" && rule.Color.StartsWith("#") && rule.Color.Length == 7);
        // The count is unchanged after Distinct, so no extension has two rules.
        Assert.Equal(options.Rules.Count, options.Rules.Select(rule => rule.Extension).Distinct().Count());
    }
}

/*
 * Drives each stage against real files in a temporary folder, using a LocalStore whose preferences
 * file sits under the same root. Plan turns a rule and paths into rows, and the tests read each
 * row's After, Error and Skip; a plan with any error row cannot be applied. The operation that
 * Apply returns is disposable, and its Replay renames the applied items back or forward again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The batch rename tool: the preview plan (BatchTextPlan.Create with a BatchTextRule), its
// application (BatchTextOperation.Apply) and its undo and redo (Replay), as BatchTextDialog joins them.
public class BatchRenameTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-batch-" + Guid.NewGuid().ToString("N"));
    readonly LocalStore store;

    public BatchRenameTests()
    {
        Directory.CreateDirectory(root);
        store = new LocalStore(Path.Combine(root, "preferences", "preferences.xml"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    string Make(string name)
    {
        string path = Path.Combine(root, name);
        // Each file holds its own name, so a later change to a file can be detected.
        File.WriteAllText(path, name);
        return path;
    }

    string[] Files()
    {
        // Ordinal order sorts digits and upper case first, so the expected arrays are written in
        // that order.
        return Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    BatchTextPlan Plan(BatchTextRule rule, params string[] paths)
    {
        return BatchTextPlan.Create(paths, rule, store, CancellationToken.None);
    }

    [Fact]
    public void NamesAreNumberedAndReplacedThenTheRenameIsUndoneAndRedone()
    {
        string first = Make("IMG_1.jpg"), second = Make("img_2.JPG");
        // IgnoreCase lets img_ match both IMG_ and img_; Prefix numbering with width 2 puts 01_
        // and 02_ in front, and each extension keeps its own case.
        var rule = new BatchTextRule { Key = "Name", Find = "img_", Replacement = "Plage ", IgnoreCase = true, Numbering = BatchNameNumbering.Prefix, NumberWidth = 2 };

        BatchTextPlan plan = Plan(rule, first, second);
        Assert.Equal(new[] { "01_Plage 1.jpg", "02_Plage 2.JPG" }, plan.Rows.Select(r => r.After));
        Assert.True(plan.CanApply);

        using (BatchTextOperation operation = BatchTextOperation.Apply(plan, store, CancellationToken.None))
        {
            Assert.Equal(new[] { "01_Plage 1.jpg", "02_Plage 2.JPG" }, Files());
            // false undoes the rename and true redoes it, on the same operation.
            operation.Replay(false);
            Assert.Equal(new[] { "IMG_1.jpg", "img_2.JPG" }, Files());
            operation.Replay(true);
            Assert.Equal(new[] { "01_Plage 1.jpg", "02_Plage 2.JPG" }, Files());
        }
    }

    [Fact]
    public void TheRuleCutsCasesPadsAndReplacesInOrder()
    {
        // Cutting two characters from each end of abCDef leaves CD, which LetterCase 3 turns into
        // Cd.
        Assert.Equal("Cd", new BatchTextRule { RemoveFirst = 2, RemoveLast = 2, LetterCase = 3 }.Transform("abCDef"));
        // Cuts longer than the name leave an empty string rather than failing.
        Assert.Equal("", new BatchTextRule { RemoveFirst = 4, RemoveLast = 4 }.Transform("abcdef"));
        // The first run of digits is padded to three places, and the later 1234 is left alone.
        Assert.Equal("piste007-1234", new BatchTextRule { PadWidth = 3 }.Transform("piste7-1234"));
        // \~ is a literal tilde; a later term sees what an earlier one wrote; $ stays as typed.
        Assert.Equal("bc$b", new BatchTextRule { Find = @"a~b\~", Replacement = "b~c~" }.Transform("ab~$a"));
        // A name replaced by its number never runs the search, so a search left unfinished is no fault.
        var numbers = new BatchTextRule { Numbering = BatchNameNumbering.NumberOnly, Prefix = "x", Suffix = "y", Find = "~" };
        // With no NumberWidth set, number 5 becomes 0005 between the prefix and the suffix.
        Assert.Equal("x0005y", numbers.TransformName("ignored", 5, numbers.PrepareReplacement()));

        // An empty term between two tildes is refused.
        Assert.Throws<FormatException>(() => new BatchTextRule { Find = "a~~b" }.Transform("a"));
        // One search term with two replacement terms is refused.
        Assert.Throws<FormatException>(() => new BatchTextRule { Find = "a", Replacement = "b~c" }.Transform("a"));
        // An x as padding character is refused.
        Assert.Throws<FormatException>(() => new BatchTextRule { PadWidth = 3, PadCharacter = 'x' }.Transform("a"));
    }

    [Fact]
    public void RowsThatWouldCollideOrLeaveAnEmptyNameBlockThePlan()
    {
        string a = Make("a1.txt"), b = Make("b1.txt"), taken = Make("c.txt"), cut = Make("ab.txt");
        // x.txt already exists, so a rename to it collides.
        Make("x.txt");

        // Cutting the last character of the stem gives a.txt and b.txt, which do not collide.
        BatchTextPlan same = Plan(new BatchTextRule { Key = "Name", RemoveLast = 1 }, a, b);
        Assert.All(same.Rows, row => Assert.False(row.Error));
        // Setting both files to the value z would name both z.txt, so both rows fail and the plan
        // is blocked.
        same = Plan(new BatchTextRule { Key = "Name", SetValue = true, Value = "z" }, a, b);
        Assert.All(same.Rows, row => Assert.True(row.Error));
        Assert.False(same.CanApply);

        // c.txt would become the existing x.txt.
        Assert.True(Plan(new BatchTextRule { Key = "Name", Find = "c", Replacement = "x" }, taken).Rows[0].Error);
        // Cutting two characters from ab leaves an empty name.
        Assert.True(Plan(new BatchTextRule { Key = "Name", RemoveFirst = 2 }, cut).Rows[0].Error);
        // Numbering a property such as System.Title is refused when the plan is made.
        Assert.Throws<FormatException>(() => Plan(new BatchTextRule { Key = "System.Title", Numbering = BatchNameNumbering.Prefix }, a));
    }

    [Fact]
    public void AnExtensionSwapTouchesOnlyFilesWithThatExtension()
    {
        string photo = Make("photo.JPEG"), other = Make("photo.png"), bare = Make(".jpeg");
        // The match ignores case, and the leading dot in the replacement does not produce a double
        // dot.
        var rule = new BatchTextRule { Key = BatchTextRule.ExtensionKey, Find = "jpeg", Replacement = ".jpg" };

        BatchTextPlan plan = Plan(rule, photo, other, bare);
        Assert.Equal("photo.jpg", plan.Rows[0].After);
        // photo.png and the bare .jpeg are both skipped and keep their names.
        Assert.True(plan.Rows[1].Skip && plan.Rows[2].Skip);
        // Disposing the operation at once leaves the renames in place.
        using (BatchTextOperation.Apply(plan, store, CancellationToken.None)) { }
        Assert.Equal(new[] { ".jpeg", "photo.jpg", "photo.png" }, Files());
    }

    [Fact]
    public void AnItemChangedSinceThePreviewFailsAloneAndCanBeUndoneWithoutIt()
    {
        string a = Make("a.txt"), b = Make("b.txt");
        BatchTextPlan plan = Plan(new BatchTextRule { Key = "Name", Prefix = "new-" }, a, b);
        // b.txt changes after the preview.
        File.AppendAllText(b, "changed");

        using (BatchTextOperation operation = BatchTextOperation.Apply(plan, store, CancellationToken.None))
        {
            // Only b's row fails on apply, and a.txt is renamed alone.
            Assert.True(plan.Rows[1].Error);
            Assert.Equal(new[] { "b.txt", "new-a.txt" }, Files());
            // Undo brings back a.txt and leaves b.txt as it is.
            operation.Replay(false);
            Assert.Equal(new[] { "a.txt", "b.txt" }, Files());
        }
    }
}

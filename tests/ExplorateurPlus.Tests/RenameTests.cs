/*
 * Tests RenameOperation.Apply against real files in a temporary folder. A rename moves the file
 * and carries the LocalStore entry kept under the old path over to the new path. It returns an
 * object whose Undo and Redo move the file and its entry back and forth. Names that Windows
 * refuses throw ArgumentException while the file is still in place. PropertyEditor.ValidateName is
 * held to a 255-character limit. xUnit builds a new instance for every test, so each test gets its
 * own folder, created in the constructor and deleted recursively in Dispose.
 */
using System;
using System.IO;
using ExplorateurPlus;
using Xunit;

// A rename from the pane or the properties dialog: RenameOperation and the name rules it checks.
public class RenameTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no hyphens, so every instance gets a folder
    /// that no other test uses.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-rename-" + Guid.NewGuid().ToString("N"));

    public RenameTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Writes a file directly under root and returns its full path, which later calls use as the
    /// rename source.
    /// </summary>
    string Make(string name, string text = "x")
    {
        string path = Path.Combine(root, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ARenameTakesTheItemsSettingsAlongAndCanBeUndoneAndRedone()
    {
        string before = Make("photo.jpg"), after = Path.Combine(root, "vacances.jpg");
        var store = new LocalStore(Path.Combine(root, "preferences.xml"));
        // The comment is stored under the old path before the rename, so the Find calls below show
        // whether the entry followed the file.
        store.Update(p => p.Get(before).Values.Add(new PersonalValue { Key = "System.Comment", Value = "plage" }));

        RenameOperation rename = RenameOperation.Apply(before, "vacances.jpg", store);
        Assert.True(File.Exists(after) && !File.Exists(before));
        // Find on the old path gives null, so the entry was moved and not copied.
        Assert.Null(store.Read().Find(before));
        Assert.Equal("plage", store.Read().Find(after).Values[0].Value);

        rename.Undo();
        Assert.True(File.Exists(before) && !File.Exists(after));
        Assert.Equal("plage", store.Read().Find(before).Values[0].Value);

        rename.Redo();
        Assert.True(File.Exists(after));
    }

    [Fact]
    public void ATakenNameOrAMissingItemIsRefusedAndACaseChangeIsNot()
    {
        string first = Make("a.txt", "first"), second = Make("b.txt", "second");

        // The two content checks that follow show that a refused rename onto a taken name leaves
        // both files exactly as they were.
        Assert.Throws<IOException>(() => RenameOperation.Apply(first, "b.txt", null));
        Assert.Equal("first", File.ReadAllText(first));
        Assert.Equal("second", File.ReadAllText(second));
        Assert.Throws<FileNotFoundException>(() => RenameOperation.Apply(Path.Combine(root, "none.txt"), "c.txt", null));

        // "a.txt" to "A.txt" differs only in case, and Apply must not take the source itself for a
        // taken target name.
        RenameOperation.Apply(first, "A.txt", null);
        // The ordinal sort puts "A.txt" before "b.txt" whatever the culture, because uppercase
        // letters have lower code points than lowercase ones.
        Assert.Equal(new[] { "A.txt", "b.txt" }, Array.ConvertAll(Directory.GetFiles(root), Path.GetFileName).OrderedOrdinal());
    }

    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("a/b")]
    [InlineData("nom ")]
    [InlineData("lpt1.txt")]
    [InlineData("nul .txt")]
    public void ANameWindowsRefusesIsRefusedBeforeAnythingMoves(string name)
    {
        // Each refused name is tried on a fresh doc.txt, and the file must still exist afterwards.
        // "nul .txt" shows that a reserved word stays refused when spaces come before the
        // extension.
        string path = Make("doc.txt");
        Assert.Throws<ArgumentException>(() => RenameOperation.Apply(path, name, null));
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void NamesUpTo255CharactersAndReservedWordsInsideANamePass()
    {
        // "console.txt" only contains a reserved word and ".gitignore" has nothing before its dot,
        // yet both pass.
        PropertyEditor.ValidateName("console.txt");
        PropertyEditor.ValidateName(".gitignore");
        PropertyEditor.ValidateName(new string('a', 255));
        Assert.Throws<ArgumentException>(() => PropertyEditor.ValidateName(new string('a', 256)));
    }
}

static class OrderExtensions
{
    /// <summary>
    /// Sorts in place and returns the same array, so the call can sit inside Assert.Equal.
    /// </summary>
    internal static string[] OrderedOrdinal(this string[] values)
    {
        Array.Sort(values, StringComparer.Ordinal);
        return values;
    }
}

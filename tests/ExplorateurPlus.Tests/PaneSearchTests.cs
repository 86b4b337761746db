/*
 * Builds a small file tree in a temporary folder for each test and runs the pane's searches over
 * it: masks and plain text through Find, exclusion patterns through FindExcluding, and ColumnQuery
 * conditions through FindItems with a predicate. ColumnQuery.Parse splits the typed text into
 * column conditions and leftover name text, and Matches checks one item, reading kept metadata
 * from a PanePreferences snapshot when one is given. Results are compared as ordinally sorted
 * names, so enumeration order never matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// The pane's search: names and masks, exclusions and the "colonne:valeur" conditions, as
// FilePane.SearchAsync hands them to FileSearch.
public class PaneSearchTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "ep-search-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh root folder.
    /// </summary>
    public PaneSearchTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Parent folders are created as needed. SetLength gives the file its size without writing any
    /// content, one byte by default.
    /// </summary>
    string Make(string relative, long length = 1)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var stream = File.Create(path)) stream.SetLength(length);
        return path;
    }

    static string[] Names(SearchResults found)
    {
        // Ordinal order keeps the expected arrays independent of the current culture.
        return found.Items.Select(item => item.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void AMaskFindsWholeNamesInEverySubfolderAndPlainTextFindsPartsOfNames()
    {
        Make("a.txt");
        Make(Path.Combine("notes", "b.TXT"));
        Make(Path.Combine("notes", "deep", "c.doc"));
        Make("x.txt.bak");

        // The mask matches regardless of case (b.TXT) and in subfolders, but only whole names:
        // x.txt.bak and c.doc are not found.
        Assert.Equal(new[] { "a.txt", "b.TXT" }, Names(FileSearch.Find(root, "*.txt", CancellationToken.None)));
        // The folder's own name matches too, and the root is never a result.
        Assert.Equal(new[] { "notes" }, Names(FileSearch.Find(root, "NOTE", CancellationToken.None)));
    }

    [Fact]
    public void ExclusionsDropMatchingFilesAndTheFoldersLeftWithoutAKeptFile()
    {
        Make("a.txt");
        Make(Path.Combine("keep", "inner", "b.txt"));
        Make(Path.Combine("junk", "c.TMP"));
        Make("d.bak");

        // Spaces are trimmed, empty entries skipped, and ".tmp" and ".TMP" count once, leaving the
        // two patterns .tmp and *.bak.
        var patterns = FileSearch.ParseExclusionPatterns(" .tmp ; ;*.bak;.TMP");
        Assert.Equal(2, patterns.Count);
        // d.bak and junk\c.TMP are dropped, and junk goes with them because it keeps no file. keep
        // and inner stay because they hold b.txt.
        Assert.Equal(new[] { "a.txt", "b.txt", "inner", "keep" },
            Names(FileSearch.FindExcluding(root, patterns, CancellationToken.None)));
    }

    [Fact]
    public void ColumnConditionsAndTheRemainingTextFilterTogether()
    {
        Make("rapport.txt", 2 * 1024 * 1024);
        Make("rapport-court.txt", 1024);
        Make("rapport.doc", 2 * 1024 * 1024);
        Make("autre.txt", 2 * 1024 * 1024);

        // "rapport" stays as name text. type=TXT matches .txt regardless of case, and "1,5Mo"
        // reads the comma as a decimal point. Only rapport.txt passes all three: rapport-court.txt
        // is 1 KB, rapport.doc has the wrong type and autre.txt lacks the name.
        ColumnQuery query = ColumnQuery.Parse("rapport type=TXT taille>1,5Mo");
        SearchResults found = FileSearch.FindItems(root, (info, directory) => query.Matches(info, directory, null),
            CancellationToken.None, true);
        Assert.Equal(new[] { "rapport.txt" }, Names(found));
    }

    [Fact]
    public void MetadataConditionsReadTheValuesKeptByTheProgram()
    {
        string tagged = Make("chanson.mp3");
        string slow = Make("lent.mp3");
        Make("vide.mp3");
        var store = new LocalStore(Path.Combine(root, "preferences.xml"));
        // Values are kept under property keys in the preferences file, not read from the MP3
        // files, which here are single bytes.
        store.Update(p =>
        {
            p.Get(tagged).Values.Add(new PersonalValue { Key = "System.Comment", Value = "Un TOTO ici" });
            p.Get(tagged).Values.Add(new PersonalValue { Key = "System.Media.Duration", Value = "3:30" });
            p.Get(slow).Values.Add(new PersonalValue { Key = "System.Media.Duration", Value = "2:59" });
        });
        PanePreferences personal = store.ReadPanePreferences();
        Func<string, string[]> search = text =>
        {
            ColumnQuery query = ColumnQuery.Parse(text);
            // Only .mp3 files are kept, so preferences.xml in the same folder never shows up in
            // the results.
            return Names(FileSearch.FindItems(root, (info, directory) => !directory && info.Extension == ".mp3" &&
                query.Matches(info, directory, personal), CancellationToken.None, true));
        };

        // The "notes" column reads the System.Comment value and matches "toto" inside "Un TOTO
        // ici" regardless of case.
        Assert.Equal(new[] { "chanson.mp3" }, search("notes:toto"));
        // Durations compare as times: 3:30 is at least 3:00, 2:59 is not, and an empty duration
        // does not qualify.
        Assert.Equal(new[] { "chanson.mp3" }, search("Durée>=3:00"));
        // A negated condition keeps the empty cells; "=" with no value keeps only them.
        Assert.Equal(new[] { "lent.mp3", "vide.mp3" }, search("commentaires!:toto"));
        // "duree" without the accent names the same column as "Durée".
        Assert.Equal(new[] { "vide.mp3" }, search("duree="));
        // ":*" keeps every item whose cell has a value, the opposite of "=" with nothing after it.
        Assert.Equal(new[] { "chanson.mp3", "lent.mp3" }, search("duree:*"));
    }

    [Fact]
    public void ADateValueIsAWholePeriod()
    {
        string early = Make("early.txt"), late = Make("late.txt"), next = Make("next.txt");
        // Local times set on both sides of the year boundary, so 23:00 on the last day tests the
        // end of the whole year.
        File.SetLastWriteTime(early, new DateTime(2023, 1, 1, 0, 0, 0));
        File.SetLastWriteTime(late, new DateTime(2023, 12, 31, 23, 0, 0));
        File.SetLastWriteTime(next, new DateTime(2024, 1, 1, 0, 0, 0));
        Func<string, string[]> search = text =>
        {
            ColumnQuery query = ColumnQuery.Parse(text);
            return Names(FileSearch.FindItems(root, (info, directory) => query.Matches(info, directory, null),
                CancellationToken.None, true));
        };

        // ">2023" means after the whole of 2023, so the file from 31 December 23:00 is left out.
        Assert.Equal(new[] { "next.txt" }, search("modifie>2023"));
        Assert.Equal(new[] { "early.txt", "late.txt" }, search("modifie=2023"));
        // A day given as dd/MM/yyyy covers that whole day.
        Assert.Equal(new[] { "late.txt" }, search("modifie:31/12/2023"));
        // A month given as MM/yyyy is a whole period too: before January 2024 takes both 2023
        // files.
        Assert.Equal(new[] { "early.txt", "late.txt" }, search("modifie<01/2024"));
    }

    [Fact]
    public void ATokenWithoutAKnownColumnStaysPartOfTheNameSearch()
    {
        // Null when no token names a known column, so the whole text stays a plain name search.
        Assert.Null(ColumnQuery.Parse("vacances"));
        Assert.Null(ColumnQuery.Parse("photo:2023"));

        // Unknown-column tokens are kept in NameText joined by single spaces. "titre" maps to
        // System.Title, and the quotes around "mon film" are removed while its inner space is
        // kept.
        ColumnQuery query = ColumnQuery.Parse("photo:2023 titre:\"mon film\" x");
        Assert.Equal("photo:2023 x", query.NameText);
        ColumnCondition condition = Assert.Single(query.Conditions);
        Assert.Equal("System.Title", condition.Column.Key);
        Assert.Equal(":", condition.Operator);
        Assert.Equal("mon film", condition.Value);
    }
}

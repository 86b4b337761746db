/*
 * Tests reading the general properties of a file and a folder, and parsing a typed date field as
 * the property editor shows it.
 */
using System;
using System.Globalization;
using System.IO;
using ExplorateurPlus;
using Xunit;

public class GeneralPropertiesTests
{
    [Fact]
    public void ReadsAFileAndAFolderAndRefusesAMissingPath()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ep-general-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string file = Path.Combine(folder, "note.txt");
            File.WriteAllText(file, "12345");
            var modified = new DateTime(2020, 5, 17, 10, 30, 0, DateTimeKind.Local);
            // The local time set here must come back unchanged as Modified.
            File.SetLastWriteTime(file, modified);
            GeneralProperties read = GeneralProperties.Read(file);
            Assert.Equal("note.txt", read.Name);
            Assert.False(read.IsDirectory);
            Assert.Equal(5, read.Length);
            Assert.Equal(modified, read.Modified);

            GeneralProperties directory = GeneralProperties.Read(folder);
            Assert.True(directory.IsDirectory);
            // A folder reports a length of 0.
            Assert.Equal(0, directory.Length);
            Assert.Equal(Path.GetFileName(folder), directory.Name);

            Assert.Throws<FileNotFoundException>(() => GeneralProperties.Read(Path.Combine(folder, "absent.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AnEditedDateIsReadDayFirstAsTheEditorShowsItUnderAMonthFirstCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A month-first culture would read 05/12 as May 12, yet the field must give 5 December;
        // finally restores the culture so other tests see the original.
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        try
        {
            var field = new DetailField { Key = "System.Photo.DateTaken", Type = 64, Value = "05/12/2026 10:30:00" };
            // The expected value is the local date turned into a UTC file time.
            Assert.Equal(new DateTime(2026, 12, 5, 10, 30, 0, DateTimeKind.Local).ToUniversalTime().ToFileTimeUtc(), NativeProperties.Parse(field).Long);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

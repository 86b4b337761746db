/*
 * Exercises LocalStore, which keeps the program's preferences in an XML file inside a temporary
 * folder. Most checks write through one LocalStore and read through a new one on the same file, so
 * values are shown to go through the file. Update and UpdateSession both change preferences, but
 * only Update clears the cached PanePreferences that ReadPanePreferences returns.
 * MovePathReferences and ReplaceForRename rewrite stored paths after a folder move or a rename,
 * and a LocalStore built with a second file reads that shared file until it writes its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExplorateurPlus;
using Xunit;

public class LocalStoreTests : IDisposable
{
    /// <summary>
    /// Dispose checks for the folder because a test may leave nothing written in it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "ep-store-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A method named File hides System.IO.File inside this class, so every File(...) here is this
    /// helper building a path in the test folder.
    /// </summary>
    string File(string name) { return Path.Combine(folder, name); }

    // The store compares paths the way Windows gives them; Normalize makes them full here too.
    static string P(string windowsPath) { return CopyEngine.Normalize(windowsPath); }

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SessionSavedAtClosingIsReadAtTheNextStart()
    {
        // SaveWindow writes the tabs through UpdateSession; the next start reads them with Read.
        var store = new LocalStore(File("preferences.xml"));
        store.UpdateSession(p =>
        {
            p.LeftTabs = new List<string> { @"C:\Photos", @"C:\Docs" };
            p.LeftTabSettings = new List<TabSessionSettings> { new TabSessionSettings { Name = "Photos", Locked = true, CurrentFolder = @"C:\Photos\2024", SelectedPaths = new[] { @"C:\Photos\2024\a.jpg" }, VerticalOffset = 120, SearchQuery = "*.jpg" }, new TabSessionSettings() };
            p.LeftSelectedTab = 1;
            p.RightPaneActive = true;
        });
        // A second LocalStore on the same file shows the session survives in the file, not only in
        // the object that wrote it.
        Preferences read = new LocalStore(File("preferences.xml")).Read();
        Assert.Equal(new[] { @"C:\Photos", @"C:\Docs" }, read.LeftTabs);
        TabSessionSettings photos = read.LeftTabSettings[0];
        // VerticalOffset is a double, so 120 comes back as 120.0 in the compared array.
        Assert.Equal(new object[] { "Photos", true, @"C:\Photos\2024", 120.0, "*.jpg" }, new object[] { photos.Name, photos.Locked, photos.CurrentFolder, photos.VerticalOffset, photos.SearchQuery });
        Assert.Equal(new[] { @"C:\Photos\2024\a.jpg" }, photos.SelectedPaths);
        Assert.Equal(1, read.LeftSelectedTab);
        Assert.True(read.RightPaneActive);
        // Right tabs were never set and come back as an empty list rather than null.
        Assert.Empty(read.RightTabs);
    }

    [Fact]
    public void DeviceNamesAndIconsOfTheNetworkGridAreReadBackByMac()
    {
        // The discovery dialog names a device and gives it an icon through the store; a later scan
        // finds both again by MAC address, even at another IP address.
        var store = new LocalStore(File("preferences.xml"));
        string icon = File("phone.ico");
        store.Update(p => LocalNetworkGrid.SetName(p.LocalNetworkNames, "AA-BB-CC-00-11-22", "10.0.0.20", "Téléphone"));
        // The icon is set with the MAC in lower case, yet it lands on the entry named with the
        // upper-case MAC, so MAC addresses are matched without regard to case.
        store.Update(p => LocalNetworkGrid.SetIcon(p.LocalNetworkNames, "aa-bb-cc-00-11-22", "10.0.0.20", icon));
        LocalNetworkName known = LocalNetworkGrid.FindName(new LocalStore(File("preferences.xml")).Read().LocalNetworkNames, "AA-BB-CC-00-11-22", "10.0.0.21");
        Assert.Equal(new[] { "Téléphone", icon }, new[] { known.Name, known.IconPath });
        // Removing the icon keeps the name.
        store.Update(p => LocalNetworkGrid.SetIcon(p.LocalNetworkNames, "AA-BB-CC-00-11-22", "10.0.0.20", ""));
        // Even an empty IP address still finds the device by its MAC alone.
        known = LocalNetworkGrid.FindName(new LocalStore(File("preferences.xml")).Read().LocalNetworkNames, "AA-BB-CC-00-11-22", "");
        Assert.Equal(new[] { "Téléphone", "" }, new[] { known.Name, known.IconPath });
    }

    [Fact]
    public void SecondInstanceStartsFromTheSharedFileAndWritesItsOwn()
    {
        // Program gives instance 2 its own file, read from the shared one until it is written.
        var shared = new LocalStore(File("preferences.xml"));
        shared.Update(p => p.Theme = "Sombre");
        var instance = new LocalStore(File("preferences-instance-2.xml"), File("preferences.xml"));
        Assert.Equal("Sombre", instance.Read().Theme);
        instance.Update(p => p.Theme = "Clair");
        Assert.Equal("Clair", instance.Read().Theme);
        // The instance's own write leaves the shared file's theme unchanged.
        Assert.Equal("Sombre", shared.Read().Theme);
        shared.Update(p => p.Theme = "Bleu");
        // Once the instance has its own file, later writes to the shared file no longer reach it.
        Assert.Equal("Clair", instance.Read().Theme);
    }

    [Fact]
    public void PaneReadsSeeEachWriteAndKeepTheirCacheAcrossSessionWrites()
    {
        var store = new LocalStore(File("preferences.xml"));
        store.Update(p => p.Theme = "Clair");
        PanePreferences before = store.ReadPanePreferences();
        store.UpdateSession(p => p.LeftSelectedTab = 3);
        // UpdateSession changes only session fields, so the cached PanePreferences object is
        // handed back as the same instance.
        Assert.Same(before, store.ReadPanePreferences());
        store.Color(folder, "#FF0000");
        // Color does drop the cache: the new folder colour is seen at once, looked up by the
        // normalized folder path.
        Assert.Equal("#FF0000", store.ReadPanePreferences().FolderColor(CopyEngine.Normalize(folder)));
    }

    [Fact]
    public void MovedFolderTakesItsPinsTabsAndSettingsAlong()
    {
        var store = new LocalStore(File("preferences.xml"));
        var view = new FileViewSettings { SortKey = "Length" };
        store.Update(p =>
        {
            // C:\Ab shares the text prefix "C:\A" but is not below it. It stays put after the
            // move, so matching is by path segment.
            p.Pin(@"C:\A"); p.Pin(@"C:\A\x"); p.Pin(@"C:\Ab");
            p.NameQuickAccessGroup(null, "Travail");
            p.AssignQuickAccessGroup(P(@"C:\A\x"), p.QuickAccessGroups[0].Id);
            p.LeftTabs = new List<string> { P(@"C:\A\x"), P(@"C:\A\y") };
            // The second tab is locked. After the move it keeps its old path C:\A\y, while the
            // unlocked first tab follows to D:\B\x.
            p.LeftTabSettings = new List<TabSessionSettings> { new TabSessionSettings(), new TabSessionSettings { Locked = true } };
            p.Get(@"C:\A\x").Color = "#00FF00";
            p.SaveDirectoryView(@"C:\A\x", view);
        });
        // True because pinned paths were rewritten. The return value tells the caller whether the
        // pinned list changed.
        Assert.True(store.MovePathReferences(P(@"C:\A"), P(@"D:\B")));
        Preferences read = store.Read();
        // Pins keep their order; only the moved prefix C:\A becomes D:\B.
        Assert.Equal(new[] { P(@"D:\B"), P(@"D:\B\x"), P(@"C:\Ab") }, read.QuickAccess);
        Assert.Equal(new[] { P(@"D:\B\x") }, read.QuickAccessGroups[0].Paths);
        Assert.Equal(new[] { P(@"D:\B\x"), P(@"C:\A\y") }, read.LeftTabs);
        // The old keys are gone rather than copied, so nothing is left under C:\A\x.
        Assert.Null(read.Find(@"C:\A\x"));
        Assert.Equal("#00FF00", read.Find(@"D:\B\x").Color);
        Assert.Null(read.FindDirectoryView(@"C:\A\x"));
        Assert.Equal("Length", read.FindDirectoryView(@"D:\B\x").SortKey);
        // Nothing pinned under the moved folder: the sidebar is not rebuilt.
        Assert.False(store.MovePathReferences(P(@"C:\Other"), P(@"D:\Other")));
    }

    [Fact]
    public void RenameTakesWhatLiesBelowOnlyForAFolder()
    {
        var store = new LocalStore(File("preferences.xml"));
        // Colours are set on a lone item C:\A and on the folder C:\F, each with a child below it.
        store.Update(p => { p.Get(@"C:\A").Color = "#1"; p.Get(@"C:\A\x").Color = "#2"; p.Get(@"C:\F").Color = "#3"; p.Get(@"C:\F\x").Color = "#4"; });
        // A file rename (no trailing backslash, no folder at the new name) moves the item alone;
        // a folder given with its backslash takes its content along.
        Assert.True(store.ReplaceForRename(@"C:\A", @"C:\B"));
        Assert.True(store.ReplaceForRename(@"C:\F\", @"C:\G\"));
        // ToDictionary throws on a repeated key, so this step also proves no two items share a
        // path after the renames.
        var colors = store.Read().Items.ToDictionary(i => i.Path, i => i.Color);
        // Stored paths have no trailing backslash: the folder renamed as "C:\G\" is keyed as C:\G,
        // with its child moved to C:\G\x.
        Assert.Equal(new Dictionary<string, string> { { P(@"C:\B"), "#1" }, { P(@"C:\A\x"), "#2" }, { P(@"C:\G"), "#3" }, { P(@"C:\G\x"), "#4" } }, colors);
    }
}

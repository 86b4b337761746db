/*
 * Tests SlideshowProfileStore, which keeps named slideshow profiles in a folder that every window
 * shares. Separate store instances over the same folder see each other's saves, and Find matches
 * names without regard to case. Save, Delete and Rename take the copy the caller last read and
 * refuse the change when the stored profile has moved on; the copy is identified by its name and
 * SavedAtUtc. SaveAsCurrent copies a profile's settings into the session preferences. The first
 * Read imports profiles from every preferences file in the folder, and it does so only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExplorateurPlus;
using Xunit;

public class SlideshowProfileStoreTests : IDisposable
{
    /// <summary>
    /// A GUID folder per test instance keeps the stores of different tests apart.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "profiles-" + Guid.NewGuid().ToString("N"));

    public SlideshowProfileStoreTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public void AProfileSavedInOneWindowIsLoadedInAnotherAndMadeTheDefault()
    {
        // Interval, Mp4ResolutionHeight and gallery Spacing are each read back from Preferences
        // below, to show that every one of them reaches the session.
        var saved = new SlideshowProfile { Name = "Soir", Interval = 7, Mp4ResolutionHeight = 720, GalleryAppearance = new SlideshowGalleryAppearance { Spacing = 4 } };
        // A null previous copy means a new profile, and Save reports success with true.
        Assert.True(new SlideshowProfileStore(folder).Save(saved, null));
        // A second store over the same folder stands for another window; "SOIR" finds "Soir"
        // because lookups ignore case.
        var read = SlideshowProfileStore.Find(new SlideshowProfileStore(folder).Read(), "SOIR");
        // The stamp that Save put on the object is the one persisted, and later saves use it to
        // recognise an up-to-date copy.
        Assert.Equal(saved.SavedAtUtc, read.SavedAtUtc);

        var settings = new LocalStore(Path.Combine(folder, "preferences.xml"));
        // Window bounds are set before the profile is applied, so the check on Width shows the
        // profile leaves them alone.
        settings.Update(preferences => preferences.SlideshowWindow = new SavedWindowBounds { Width = 640 });
        settings.UpdateSession(read.SaveAsCurrent);
        Preferences current = settings.Read();
        Assert.Equal(7, current.SlideshowIntervalSeconds);
        Assert.Equal(720, current.SlideshowMp4ResolutionHeight);
        Assert.Equal(4, current.SlideshowGalleryAppearance.Spacing);
        // The profile has no window placement: the current one stays.
        Assert.Equal(640, current.SlideshowWindow.Width);
    }

    [Fact]
    public void AWindowHoldingAnOutdatedCopyChangesNothingAndNamesStayUnique()
    {
        // Two stores over one folder behave like two open windows.
        var first = new SlideshowProfileStore(folder);
        var second = new SlideshowProfileStore(folder);
        var stale = new SlideshowProfile { Name = "Soir" };
        Assert.True(first.Save(stale, null));
        var fresh = SlideshowProfileStore.Find(second.Read(), "Soir");
        var again = new SlideshowProfile { Name = "Soir", Interval = 2 };
        // second passes the copy it just read, so its save succeeds and gives the profile a new
        // stamp.
        Assert.True(second.Save(again, fresh));
        // first still holds stale, whose stamp no longer matches the stored one, so the save is
        // refused.
        Assert.False(first.Save(new SlideshowProfile { Name = "Soir", Interval = 9 }, stale));
        // A new profile whose name is taken when case is ignored is refused as well.
        Assert.False(first.Save(new SlideshowProfile { Name = "soir" }, null));
        Assert.False(first.Delete(stale));
        Assert.False(first.Rename(stale, "Nuit"));

        Assert.True(second.Save(new SlideshowProfile { Name = "Matin" }, null));
        // Renaming onto another profile's name, case ignored, gives null; an outdated copy gives
        // false, as for stale above.
        Assert.Null(second.Rename(again, "MATIN"));
        // A rename that only changes the case of the profile's own name succeeds.
        Assert.True(second.Rename(again, "SOIR"));
        // A new object carrying only the name and again's stamp is enough to delete, so the other
        // fields play no part in matching.
        Assert.True(first.Delete(new SlideshowProfile { Name = "Soir", SavedAtUtc = again.SavedAtUtc }));
        Assert.Equal(new[] { "Matin" }, first.Read().Select(profile => profile.Name));
    }

    [Fact]
    public void TheFirstReadTakesOverTheProfilesOfEveryPreferencesFileOnce()
    {
        // Writes a profile list straight into one preferences file, where the import looks for
        // profiles.
        Action<string, SlideshowProfile[]> legacy = (file, profiles) =>
            new LocalStore(Path.Combine(folder, file)).Update(preferences => preferences.SlideshowProfiles = profiles.ToList());
        legacy("preferences.xml", new[] { new SlideshowProfile { Name = "Soir", Interval = 1 }, new SlideshowProfile { Name = "Soir (2)", Interval = 2 } });
        legacy("preferences-instance-2.xml", new[] { new SlideshowProfile { Name = "Soir", Interval = 1 },
            new SlideshowProfile { Name = "soir", Interval = 3 }, new SlideshowProfile { Name = " ", Interval = 4 } });

        // The identical "Soir" with Interval 1 comes in once, the different "soir" is kept under a
        // numbered name that does not clash with "Soir (2)", and the blank name is dropped.
        List<SlideshowProfile> imported = new SlideshowProfileStore(folder).Read();
        Assert.Equal(new[] { "Soir:1", "Soir (3):3", "Soir (2):2" }, imported.Select(profile => profile.Name + ":" + profile.Interval));

        // A profile added afterwards to preferences.xml is not imported: the count stays at 3
        // because the import ran once.
        legacy("preferences.xml", new[] { new SlideshowProfile { Name = "Tard" } });
        Assert.Equal(3, new SlideshowProfileStore(folder).Read().Count);
    }
}

/*
 * Covers four parts of the slideshow and its 3D gallery. These are handheld camera sway, gathering
 * picture paths from folders and from a pane's listing, slideshow preferences and plaque labels,
 * and appearance settings clamped into scene units that must survive XML serialization. The
 * file-based tests work in a GUID-named temporary folder that Dispose deletes; the others work
 * only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ExplorateurPlus;
using Xunit;

public class HandheldCameraMotionTests
{
    [Fact]
    public void ASeedReplaysTheSameSwaysAndLevelZeroHoldsStill()
    {
        // The third argument acts as the seed and the second as the sway level: the same seed must
        // replay the same pans, another seed must not, and level 0 gives none.
        var first = new HandheldCameraMotion(60, 6, 42);
        var again = new HandheldCameraMotion(60, 6, 42);
        var other = new HandheldCameraMotion(60, 6, 43);
        var still = new HandheldCameraMotion(60, 0, 42);
        // 600 samples, one every 0.1 s from 0 to 59.9 s.
        double[] times = Enumerable.Range(0, 600).Select(step => step * 0.1).ToArray();
        Func<HandheldCameraMotion, double[]> pans = motion => times.Select(time => motion.At(time).Pan).ToArray();
        Assert.Equal(pans(first), pans(again));
        Assert.NotEqual(pans(first), pans(other));
        Assert.Contains(pans(first), pan => pan != 0);
        Assert.All(pans(still), pan => Assert.Equal(0, pan));
        // Nothing moves before the first sway, which starts 0.12 s in at the earliest.
        Assert.Equal(0, first.At(0.1).Pan);
    }
}

public class SlideshowFilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "slideshow-files-" + Guid.NewGuid().ToString("N"));

    public SlideshowFilesTests()
    {
        // Ten files in the root and two subfolders; the text file and the video are there to be
        // left out of the picture scans.
        foreach (string file in new[] { "b.jpg", "a.png", "notes.txt", "clip.mp4", Path.Combine("Monet", "Nymphéas.jpg"), Path.Combine("Monet", "a.jpg"),
            Path.Combine("Monet", "Monet 2.jpg"), Path.Combine("Monet", "croquis.svg"), Path.Combine("Zola Emile", "c.gif"), Path.Combine("Zola Emile", "Emile Zola 3.gif") })
        {
            // The subfolder is created first, since WriteAllText does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
            File.WriteAllText(Path.Combine(root, file), "");
        }
    }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Records every progress report so the test can read the final count.
    /// </summary>
    sealed class Counts : IProgress<int> { internal readonly List<int> Seen = new List<int>(); public void Report(int value) { Seen.Add(value); } }

    // As FilePane.MenuState.cs's ScanSlideshowFolderAsync scans a folder for the slideshow.
    [Fact]
    public void AFolderGivesItsPicturesFolderByFolderFromTheChosenStart()
    {
        var counts = new Counts();
        string[] all = SlideshowFiles.FolderSequence(root, true, null, counts, false);
        // Root pictures come before the subfolders' pictures, and names sort without regard to
        // case: a, croquis, Monet 2, Nymphéas rather than capitals first.
        Assert.Equal(new[] { "a.png", "b.jpg", Path.Combine("Monet", "a.jpg"), Path.Combine("Monet", "croquis.svg"), Path.Combine("Monet", "Monet 2.jpg"),
            Path.Combine("Monet", "Nymphéas.jpg"), Path.Combine("Zola Emile", "c.gif"), Path.Combine("Zola Emile", "Emile Zola 3.gif") },
            all.Select(path => path.Substring(root.Length + 1)));
        // The last progress report equals the number of pictures found, 8.
        Assert.Equal(8, counts.Seen.Last());
        string[] chosen = SlideshowFiles.FolderSequence(root, true, Path.Combine(root, "Zola Emile", "c.gif"), null, true);
        // The pictures named like their subfolder go, with a number or the words turned round; the
        // sequence turns to begin at the chosen picture.
        Assert.Equal(new[] { Path.Combine("Zola Emile", "c.gif"), "a.png", "b.jpg", Path.Combine("Monet", "a.jpg"), Path.Combine("Monet", "croquis.svg"),
            Path.Combine("Monet", "Nymphéas.jpg") }, chosen.Select(path => path.Substring(root.Length + 1)));
        // With the second argument false, only the two root pictures are found.
        Assert.Equal(2, SlideshowFiles.FolderSequence(root, false, null, null, false).Length);
    }

    // As FilePane.FileMenu.cs hands the pane's listed images and videos to ShowLightbox.Show.
    [Fact]
    public void TheSlideshowKeepsThePathsOfTheKindAskedFor()
    {
        // Matches filters the listing as the pane does before handing it on.
        FileItem[] listed = new[] { "a.png", "b.jpg", "clip.mp4" }.Select(name => new FileItem { Name = name, FullPath = Path.Combine(root, name) })
            .Where(ShowLightbox.Matches).ToArray();
        var kind = ShowKind.Image;
        // Starting from b.jpg with Image asked for, the video is dropped and the order turns to
        // begin at b.jpg; the kind stays Image.
        Assert.Equal(new[] { "b.jpg", "a.png" }, ShowLightbox.Sequence(listed.Select(item => item.FullPath).ToArray(), listed[1], ref kind).Select(Path.GetFileName));
        Assert.Equal(ShowKind.Image, kind);
        // A kind that none of the paths has gives way to the start's.
        kind = ShowKind.Video;
        Assert.Equal(new[] { "a.png", "b.jpg" }, ShowLightbox.Sequence(new[] { listed[0].FullPath, listed[1].FullPath }, listed[0], ref kind).Select(Path.GetFileName));
        Assert.Equal(ShowKind.Image, kind);
    }

    // As FilePane.MenuActions.cs and FilePane.FileMenu.cs remember the slideshow choices in the
    // preferences.
    [Fact]
    public void TheSlideshowChoicesAreReadBackFromThePreferences()
    {
        // The preferences file lives inside the test folder, so Dispose removes it too.
        var store = new LocalStore(Path.Combine(root, "preferences.xml"));
        Assert.False(store.Read().SlideshowShowDirectoryPlaques);
        Assert.Equal(ShowKind.Image, store.Read().SlideShowKind);
        store.UpdateSession(p => p.SlideshowShowDirectoryPlaques = true);
        store.UpdateSession(p => p.SlideShowKind = ShowKind.Video);
        // A second store on the same file shows that UpdateSession wrote the values to disk.
        Preferences read = new LocalStore(Path.Combine(root, "preferences.xml")).Read();
        Assert.True(read.SlideshowShowDirectoryPlaques);
        Assert.Equal(ShowKind.Video, read.SlideShowKind);
    }

    [Fact]
    public void ThePlaqueNamesTheWorkAndTheFolderUnderTheRoot()
    {
        // The labels are the file name without its extension and the folder relative to the root.
        // A trailing separator on the root changes nothing, and a file outside the root gets an
        // empty folder label.
        Assert.Equal(Tuple.Create("Nymphéas", "Monet"), SlideshowFiles.ArtworkLabels(Path.Combine(root, "Monet", "Nymphéas.jpg"), root));
        Assert.Equal(Tuple.Create("b", ""), SlideshowFiles.ArtworkLabels(Path.Combine(root, "b.jpg"), root + Path.DirectorySeparatorChar));
        Assert.Equal(Tuple.Create("x", ""), SlideshowFiles.ArtworkLabels(Path.Combine(Path.GetTempPath(), "x.jpg"), root));
    }
}

public class GalleryAppearanceTests
{
    [Fact]
    public void TheSavedSettingsAreReadBackInSceneUnitsWithinTheirRanges()
    {
        // Each value is chosen to hit a bound or a unit change.
        var appearance = new SlideshowGalleryAppearance { Spacing = 5, ViewingDistance = 0.2, FrameWidthCm = 2, MotionBlurPercent = 35,
            CeilingHeight = double.NaN, ArtworkFloorHeight = 0.6, ImageScalePercent = 20, DimAmbientLevel = 12, ReliefDepthMm = 4,
            DepthOfFieldIntensity = 70, BackroomsHandheldSway = 80, ArtworkSpots = true, ManualStopSeconds = 1.5, HighDefinitionTextures = true };
        // Spacing 5 is capped at 3, ViewingDistance 0.2 is raised to 0.65, 2 cm becomes 0.02 and
        // 35 % becomes a 0.35 shutter.
        Assert.Equal(3, appearance.Gap);
        Assert.Equal(0.65, appearance.Distance);
        Assert.Equal(0.02, appearance.FrameWidth, 10);
        Assert.Equal(0.35, appearance.MotionBlurShutter, 10);
        // A NaN ceiling falls back to 3; ImageScale 20 is raised to 50, ambient level 12 is capped
        // at 9 and sway 80 at 49.
        Assert.Equal(3, appearance.Height);
        Assert.Equal(0.6, appearance.FloorLine);
        Assert.Equal(50, appearance.ImageScale);
        Assert.Equal(9, appearance.AmbientLevel);
        Assert.Equal(4, appearance.ReliefDepth);
        Assert.Equal(70, appearance.FocusIntensity);
        Assert.Equal(49, appearance.HandheldSway);
        Assert.True(appearance.HasArtworkSpots);
        Assert.Equal(1.5, appearance.StopDuration);
        // High-definition textures lift the decode limit to 4096. The static helpers map 0 to 100,
        // cap tilt at −80 and turn a NaN pan into 0.
        Assert.Equal(4096, appearance.SurfaceDecodeLimit);
        Assert.Equal(100, SlideshowGalleryAppearance.TextureScale(0));
        Assert.Equal(-80, SlideshowGalleryAppearance.ClampCameraTilt(-120));
        Assert.Equal(0, SlideshowGalleryAppearance.ClampCameraPan(double.NaN));
    }

    [Fact]
    public void CameraKeysKeepTheirStoredEasingThroughThePreferences()
    {
        var appearance = new SlideshowGalleryAppearance { CameraKeys = new[]
        {
            new GalleryCameraKey { Setting = GalleryCameraSetting.Dolly, Seconds = 2, Value = 40, Interpolation = GalleryKeyInterpolation.HoldEaseOut },
            new GalleryCameraKey { Setting = GalleryCameraSetting.Pan, Seconds = 4, Value = -15, Interpolation = GalleryKeyInterpolation.AutoBezier },
            new GalleryCameraKey { Setting = GalleryCameraSetting.Framing, Seconds = 6, Value = 1, Interpolation = GalleryKeyInterpolation.HoldEaseIn, ReturnsToFraming = true }
        } };
        var serializer = new XmlSerializer(typeof(SlideshowGalleryAppearance));
        var text = new StringWriter();
        serializer.Serialize(text, appearance);
        string xml = text.ToString();
        // The XML carries neither name, yet each key reads back with a stored easing: HoldEaseOut
        // as EaseOut, AutoBezier as EasyEase and HoldEaseIn as Hold.
        Assert.DoesNotContain("EasyEase", xml);
        Assert.DoesNotContain("GeneratedAtStop", xml);
        var read = (SlideshowGalleryAppearance)serializer.Deserialize(new StringReader(xml));
        Assert.Equal(new[] { GalleryKeyInterpolation.EaseOut, GalleryKeyInterpolation.EasyEase, GalleryKeyInterpolation.Hold },
            read.CameraKeys.Select(key => key.Interpolation).ToArray());
        Assert.Equal(new[] { false, false, true }, read.CameraKeys.Select(key => key.ReturnsToFraming));
        Assert.Equal(new[] { 40.0, -15, 1 }, read.CameraKeys.Select(key => key.Value));
    }
}

/*
 * Checks how GalleryCameraTimeline turns camera keys into values over a clip. Each test builds a
 * timeline from an appearance carrying CameraKeys, or passes keys later through SetKeys, and then
 * samples ValueAt or KeyControl at chosen seconds. Every timeline comes from the Timeline helper,
 * so all tests share one single-artwork layout and an unwalked route. The Key helper fills in
 * EasyEase and no return to framing unless a test asks otherwise.
 */
using System.Runtime.Serialization;
using System.Windows;
using ExplorateurPlus;
using Xunit;

public class GalleryCameraTimelineTests
{
    // The route's steps hold Vector3D (PresentationCore), which Mono cannot load, so the timeline gets a route
    // that has not walked: its length is 0 and the clip lasts the closing card plus 5 s, here 25 s.
    private static GalleryCameraTimeline Timeline(SlideshowGalleryAppearance appearance)
    {
        var layout = new GalleryLayout(new[] { new GalleryArtwork("/a/x.jpg", "x", "", "", new Size(1, 1),
            ArtworkSupport.Wall, false, false, 0) }, appearance);
        // GetUninitializedObject runs no constructor, so every field of the route holds its
        // default value.
        var route = (GalleryRoute)FormatterServices.GetUninitializedObject(typeof(GalleryRoute));
        return new GalleryCameraTimeline(layout, route, true, false, 1, 0, appearance, 0, 20, 1);
    }

    private static GalleryCameraKey Key(GalleryCameraSetting setting, double seconds, double value,
        GalleryKeyInterpolation interpolation = GalleryKeyInterpolation.EasyEase, bool returns = false)
    {
        return new GalleryCameraKey { Setting = setting, Seconds = seconds, Value = value, Interpolation = interpolation,
            ReturnsToFraming = returns };
    }

    [Fact]
    public void KeysLeadTheCameraFromItsSettingThroughEachKeyAndHoldTheLast()
    {
        var timeline = Timeline(new SlideshowGalleryAppearance { CameraPanDegrees = 10, CameraKeys = new[]
        {
            Key(GalleryCameraSetting.Pan, 4, 30, GalleryKeyInterpolation.Linear), Key(GalleryCameraSetting.Pan, 8, -10)
        } });
        Assert.Equal(10, timeline.ValueAt(GalleryCameraSetting.Pan, 0), 9);
        // Before the first key the track starts from the appearance's own setting: halfway to the
        // key at 4 gives 10 + 0.5 × 20 = 20.
        Assert.Equal(20, timeline.ValueAt(GalleryCameraSetting.Pan, 2), 9);
        // The Linear key at 4 makes the segment to 8 straight, so at 5, a quarter of the way, the
        // value is 30 + 0.25 × (−40) = 20.
        Assert.Equal(20, timeline.ValueAt(GalleryCameraSetting.Pan, 5), 9);
        Assert.Equal(-10, timeline.ValueAt(GalleryCameraSetting.Pan, 20), 9);
    }

    [Fact]
    public void EachKeysEasingShapesTheSegmentLeavingItWithinTheTracksRange()
    {
        var timeline = Timeline(new SlideshowGalleryAppearance { CameraKeys = new[]
        {
            Key(GalleryCameraSetting.Dolly, 0, 0, GalleryKeyInterpolation.EaseIn),
            Key(GalleryCameraSetting.Dolly, 2, 150, GalleryKeyInterpolation.EaseOut),
            Key(GalleryCameraSetting.Dolly, 4, 0, GalleryKeyInterpolation.Hold),
            Key(GalleryCameraSetting.Dolly, 6, 100),
            Key(GalleryCameraSetting.Dolly, 8, 0)
        } });
        Assert.Equal(62.5, timeline.ValueAt(GalleryCameraSetting.Dolly, 1), 9);
        // The key asks for 150, but the Dolly track reads 100 here; the ease-in rise at 1 and the
        // ease-out fall at 3 both give 62.5.
        Assert.Equal(100, timeline.ValueAt(GalleryCameraSetting.Dolly, 2), 9);
        Assert.Equal(62.5, timeline.ValueAt(GalleryCameraSetting.Dolly, 3), 9);
        // Hold keeps 0 right up to the next key and then jumps: 0 at 5.99, 100 at 6.
        Assert.Equal(0, timeline.ValueAt(GalleryCameraSetting.Dolly, 5.99), 9);
        Assert.Equal(100, timeline.ValueAt(GalleryCameraSetting.Dolly, 6), 9);
        // The key at 6 eases by 3f² − 2f³: f = 0.25 gives 0.15625, so the value is 100 − 15.625 =
        // 84.375.
        Assert.Equal(84.375, timeline.ValueAt(GalleryCameraSetting.Dolly, 6.5), 9);
    }

    [Fact]
    public void DistanceIsBoundedDarknessTakesWholeLevelsAndFramingSwitchesWithoutBlending()
    {
        var timeline = Timeline(new SlideshowGalleryAppearance { ViewingDistance = 2, DimAmbientLevel = 3, AutomaticFraming = true,
            CameraKeys = new[]
            {
                Key(GalleryCameraSetting.Distance, 4, 10), Key(GalleryCameraSetting.Darkness, 4, 8),
                Key(GalleryCameraSetting.Framing, 3, 0), Key(GalleryCameraSetting.Framing, 6, .2)
            } });
        // The key asks for 10, but Distance is bounded at 4.5: halfway from the setting 2 gives 2
        // + 0.5 × 2.5 = 3.25, and the bound holds after the key.
        Assert.Equal(3.25, timeline.ValueAt(GalleryCameraSetting.Distance, 2), 9);
        Assert.Equal(4.5, timeline.ValueAt(GalleryCameraSetting.Distance, 9), 9);
        // From level 3 toward 8, an eased 0.15625 at 1 gives 3.78, read as 4; halfway at 2 gives
        // 5.5, read as 6.
        Assert.Equal(4, timeline.ValueAt(GalleryCameraSetting.Darkness, 1));
        Assert.Equal(6, timeline.ValueAt(GalleryCameraSetting.Darkness, 2));
        // AutomaticFraming starts the track at 1. It stays at 1 until the key at 3, stays at 0
        // until 6, and the key of 0.2 reads as 1.
        Assert.Equal(1, timeline.ValueAt(GalleryCameraSetting.Framing, 2.9));
        Assert.Equal(0, timeline.ValueAt(GalleryCameraSetting.Framing, 5.9));
        Assert.Equal(1, timeline.ValueAt(GalleryCameraSetting.Framing, 6));
    }

    [Fact]
    public void KeysOutsideTheClipOrWithoutANumberAreDroppedAndTheLastOfATimeWins()
    {
        var timeline = Timeline(new SlideshowGalleryAppearance());
        timeline.SetKeys(new[]
        {
            null, Key(GalleryCameraSetting.Pan, 10, 0), Key(GalleryCameraSetting.Pan, -1, 50), Key(GalleryCameraSetting.Pan, 30, 50),
            Key(GalleryCameraSetting.Pan, 5, double.NaN), Key(GalleryCameraSetting.Pan, 6, double.PositiveInfinity),
            Key(GalleryCameraSetting.Pan, 2, 40), Key(GalleryCameraSetting.Pan, 2, -20)
        });
        // Only the keys at 10 (value 0) and at 2 (value −20) survive, so at 1 the value is halfway
        // from the default 0 to −20, and at 6 it is halfway back up.
        Assert.Equal(-10, timeline.ValueAt(GalleryCameraSetting.Pan, 1), 9);
        Assert.Equal(-20, timeline.ValueAt(GalleryCameraSetting.Pan, 2), 9);
        Assert.Equal(-10, timeline.ValueAt(GalleryCameraSetting.Pan, 6), 9);
        Assert.Equal(0, timeline.ValueAt(GalleryCameraSetting.Pan, 24), 9);
        // A null list clears every key.
        timeline.SetKeys(null);
        Assert.False(timeline.HasKeys(GalleryCameraSetting.Pan));
    }

    [Fact]
    public void AKeyThatReturnsToFramingHandsTheCameraBackAndTheNextKeyTakesItAgain()
    {
        var timeline = Timeline(new SlideshowGalleryAppearance { CameraKeys = new[]
        {
            Key(GalleryCameraSetting.Tilt, 2, 10, returns: true), Key(GalleryCameraSetting.Tilt, 5, -10)
        } });
        // KeyControl gives the share the keys, rather than framing, have over a setting; Pan has
        // no keys, so its share is 0.
        Assert.Equal(0, timeline.KeyControl(GalleryCameraSetting.Pan, 3));
        Assert.Equal(1, timeline.KeyControl(GalleryCameraSetting.Tilt, 1));
        // After the returning key at 2 the share falls away: half at 2.3 and none by 3.
        Assert.Equal(.5, timeline.KeyControl(GalleryCameraSetting.Tilt, 2.3), 9);
        Assert.Equal(0, timeline.KeyControl(GalleryCameraSetting.Tilt, 3));
        // The share climbs back ahead of the next key: half at 4.7 and whole at 5.
        Assert.Equal(.5, timeline.KeyControl(GalleryCameraSetting.Tilt, 4.7), 9);
        Assert.Equal(1, timeline.KeyControl(GalleryCameraSetting.Tilt, 5));
    }
}

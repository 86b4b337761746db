/*
 * Checks what BackroomsLayout builds from a BackroomsModel and a list of frame sizes: the room,
 * wall and offset each picture gets, how storeys join by stairs, how pairs stack, and how pinned
 * pictures begin and end the tour. Model fixes every option except seed, upper floors, two-level
 * pairs and ground count, so each test varies only what it checks. Frames supplies sizes that
 * differ by index. Most tests pass 0.3 and 3.0 after the frames; the ceiling test lowers the
 * second to 2.4 so that pairs stop fitting.
 */
using System;
using System.Linq;
using System.Windows;
using ExplorateurPlus;
using Xunit;

public class BackroomsLayoutTests
{
    /// <summary>
    /// Widths cycle through three values and heights through two, so bays get mixed sizes: with the
    /// defaults, frame 4 is 0.55 by 0.4 and frame 5 is 0.6 by 0.45.
    /// </summary>
    static Size[] Frames(int count, double width = 0.5, double height = 0.4)
    {
        return Enumerable.Range(0, count).Select(i => new Size(width + 0.05 * (i % 3), height + 0.05 * (i % 2))).ToArray();
    }

    /// <summary>
    /// RoomCount 6, StartingRoom 1 and no random areas or openings are fixed, so two calls with the
    /// same arguments describe the same house.
    /// </summary>
    static BackroomsModel Model(int seed = 1234, int upperFloors = 0, bool twoLevels = false, int ground = 0)
    {
        return new BackroomsModel { Seed = seed, RoomCount = 6, UpperFloors = upperFloors, TwoLevelArtworks = twoLevels,
            GroundArtworkCount = ground, RandomRoomArea = false, CreateOpenings = false, StartingRoom = 1 };
    }

    [Fact]
    public void EveryPictureHangsInABayOfAWallAndStoreysAreJoinedByStairs()
    {
        // One upper floor gives two floor roots and exactly one stair, whose ends are checked from
        // both sides.
        var layout = new BackroomsLayout(Model(upperFloors: 1), Frames(30), 0.3, 3.0);
        Assert.Equal(2, layout.FloorRoots.Length);
        var stair = Assert.Single(layout.Stairs);
        Assert.Equal(0, stair.Lower.Level);
        Assert.Equal(1, stair.Upper.Level);
        // Both rooms open a door on the wall the stair uses, and the lower room's link on that
        // wall names the upper room.
        Assert.True(stair.Lower.Doors[stair.LowerWall] && stair.Upper.Doors[stair.UpperWall]);
        Assert.Equal(stair.Upper.Index, stair.Lower.StairLinks[stair.LowerWall]);
        // The height between the two storeys must be 3.36 here, checked to six decimals.
        Assert.Equal(3.36, stair.Upper.Elevation - stair.Lower.Elevation, 6);
        // Every frame index from 0 to 29 gets exactly one mount, listed in index order.
        Assert.Equal(Enumerable.Range(0, 30), layout.Mounts.Select(mount => mount.Index));
        foreach (var room in layout.Rooms)
            for (int wall = 0; wall < 4; wall++)
            {
                // One cell per bay position: pairs share their offset and take the wider frame.
                var cells = room.Walls[wall].GroupBy(mount => mount.Offset)
                    .Select(cell => new { Center = cell.Key, Half = cell.Max(mount => mount.Width) / 2 }).OrderBy(cell => cell.Center).ToArray();
                foreach (var cell in cells)
                {
                    // A cell may reach the wall's end at plus or minus Perimeter but not go past
                    // it; the 1e-6 slack absorbs rounding.
                    Assert.True(Math.Abs(cell.Center) + cell.Half <= BackroomsLayout.Perimeter + 1e-6);
                    // A wall with a door keeps its middle free for it.
                    if (room.Doors[wall]) Assert.True(Math.Abs(cell.Center) - cell.Half >= 1 - 1e-6);
                }
                // Sorted by centre, each cell must start where the previous one ends or later:
                // centres 0.2 and 0.8 with half widths 0.25 give 0.55 against 0.45, which passes.
                for (int i = 1; i < cells.Length; i++)
                    Assert.True(cells[i].Center - cells[i].Half >= cells[i - 1].Center + cells[i - 1].Half - 1e-6);
            }
    }

    [Fact]
    public void TheSameSeedGivesTheSameHouseAndAnotherSeedAnotherOne()
    {
        // Each mount becomes room/wall/offset with three decimals, so two equal strings mean the
        // same placement for all 24 pictures.
        Func<int, string> plan = seed => string.Join(";", new BackroomsLayout(Model(seed), Frames(24), 0.3, 3.0).Mounts
            .Select(mount => mount.Room.Index + "/" + mount.Wall + "/" + mount.Offset.ToString("0.000")));
        Assert.Equal(plan(77), plan(77));
        Assert.NotEqual(plan(77), plan(78));
    }

    [Fact]
    public void PairsStackWithTheirGapAndFloorPicturesStandAlone()
    {
        var model = Model(twoLevels: true, ground: 3);
        var layout = new BackroomsLayout(model, Frames(16, 0.4, 0.3), 0.3, 3.0);
        var floor = layout.Mounts.Where(mount => mount.OnFloor).ToArray();
        // The expected count comes from GroundCountFor(16), not straight from the ground setting
        // of 3.
        Assert.Equal(model.GroundCountFor(16), floor.Length);
        // Floor pictures never take a partner.
        Assert.All(floor, mount => Assert.Null(mount.Partner));
        var pairs = layout.Mounts.Where(mount => mount.Partner != null).ToArray();
        Assert.NotEmpty(pairs);
        foreach (var mount in pairs)
        {
            // Partnership runs both ways.
            Assert.Same(mount, mount.Partner.Partner);
            var lower = mount.CenterHeight < mount.Partner.CenterHeight ? mount : mount.Partner;
            var upper = mount.Partner == lower ? mount : mount.Partner;
            // The gap between the lower frame's top edge and the upper frame's bottom edge must be
            // 0.28.
            Assert.Equal(0.28, upper.CenterHeight - upper.FrameHeight / 2 - (lower.CenterHeight + lower.FrameHeight / 2), 6);
            // The lower frame never hangs below ArtworkBottom.
            Assert.True(lower.CenterHeight - lower.FrameHeight / 2 >= layout.ArtworkBottom - 1e-6);
            // Only the upper picture of a pair carries the spot.
            Assert.True(upper.HasWallSpot && !lower.HasWallSpot);
        }
    }

    [Fact]
    public void ALowCeilingSplitsThePairsThatNoLongerFit()
    {
        var model = Model(twoLevels: true);
        Size[] frames = Frames(8, 0.5, 1.0);
        // With eight frames, Item1 counts the four possible pairs and Item2 counts the pairs that
        // fit: all four at 4.0 and none at 2.4, since each frame is 1.0 to 1.05 high.
        var roomy = BackroomsLayout.StackedPairs(model, frames, 4.0);
        var low = BackroomsLayout.StackedPairs(model, frames, 2.4);
        Assert.Equal(4, roomy.Item1);
        Assert.Equal(roomy.Item1, roomy.Item2);
        Assert.Equal(roomy.Item1, low.Item1);
        Assert.Equal(0, low.Item2);
        // A layout built at 2.4 therefore hangs every picture singly.
        Assert.DoesNotContain(new BackroomsLayout(model, frames, 0.3, 2.4).Mounts, mount => mount.Partner != null);
    }

    [Fact]
    public void RoomLimitsCountTheBaysAtTheChosenAndTheWidestSpacing()
    {
        var model = Model();
        model.RoomCount = 10;
        Size[] frames = Enumerable.Repeat(new Size(0.5, 0.4), 24).ToArray();
        // Three cells fit a 1.55 bay at 0.02 spacing (8 bays, 1 room); one at 1 m (24 bays, 3 rooms).
        Assert.Equal(Tuple.Create(1, 3), BackroomsLayout.RoomLimits(model, frames, 0.02, 3.0));
        // The house is cut to the upper limit of 3 rooms, although the model asks for 10.
        Assert.Equal(3, new BackroomsLayout(model, frames, 0.02, 3.0).Rooms.Length);
    }

    [Fact]
    public void PinnedPicturesOpenAndCloseTheTour()
    {
        var frames = Frames(20);
        // A place of -1 pins a picture to the start of the tour, 1 pins it to the end, and 0
        // leaves it free.
        var places = new int[20];
        places[0] = -1;
        places[19] = 1;
        var layout = new BackroomsLayout(Model(seed: 9), frames, 0.3, 3.0, null, null, 0, places);
        Assert.Equal(0, layout.FirstPinned);
        Assert.Equal(19, layout.LastPinned);
        // The first pinned picture hangs in the starting room, and the last one in the room that
        // FinalTourRoom gives for that start.
        Assert.Same(layout.Rooms[layout.StartingRoomIndex], layout.Mounts[0].Room);
        Assert.Equal(layout.FinalTourRoom(layout.StartingRoomIndex), layout.Mounts[19].Room.Index);
    }
}

/*
 * Lays out a gallery of picture frames over a house of rooms on one or more storeys. The
 * constructor first turns the pictures into slots (single, stacked pair, or standing on the
 * floor), packs the slot widths into bays no wider than BayWidth, and fixes the room count between
 * the limits those bays allow. Each storey then grows as a random tree of rooms on a 6-metre grid,
 * with a stairway joining the first rooms of consecutive storeys. Bays are dealt out evenly over
 * the rooms in tree order, and a Mount is made for every picture. Room sizes may then vary, and
 * windows or archways are cut, in that order. Every random choice comes from the model seed, so
 * the same inputs give the same layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    /// <summary>The Backrooms house arranged over storeys.</summary>
    internal sealed class BackroomsLayout
    {
        /// <summary>
        /// Half the side of an unresized room; room centres sit 2 * HalfRoom = 6 apart on a grid.
        /// </summary>
        internal const double HalfRoom = 3;
        internal const double DoorHalf = 0.88;
        /// <summary>
        /// Picture surfaces sit this far in from the wall line, so frames hang on the wall's face
        /// rather than inside it.
        /// </summary>
        internal const double WallHalfThickness = 0.065;
        /// <summary>
        /// Each wall half offers a bay from BayStart to Perimeter from the middle, one on each
        /// side, leaving the middle stretch from -1 to 1 free of pictures unless two bays are
        /// pulled together there.
        /// </summary>
        internal const double Perimeter = 2.55;
        /// <summary>
        /// The widest spacing RoomLimits considers; it yields the most bays, and so the largest
        /// room count.
        /// </summary>
        internal const double MaxSpacing = 1;
        private const double BayStart = 1;
        internal const double BayWidth = Perimeter - BayStart;
        /// <summary>
        /// Four walls with two halves each; section n lies on wall n / 2, and its parity picks the
        /// half.
        /// </summary>
        private const int BaysPerRoom = 8;
        /// <summary>
        /// Default lowest bottom of a wall picture.
        /// </summary>
        private const double StackBottom = 0.28;
        /// <summary>
        /// Minimum gap left under the ceiling above a stacked pair.
        /// </summary>
        private const double StackTopClearance = 0.3;
        /// <summary>
        /// Vertical gap between the two pictures of a pair.
        /// </summary>
        private const double StackGap = 0.28;

        internal readonly Room[] Rooms;
        internal readonly int StartingRoomIndex;
        /// <summary>
        /// Stays -1 unless places matches the pictures; then it holds the first picture marked -1.
        /// </summary>
        internal readonly int FirstPinned = -1;
        /// <summary>
        /// Stays -1 unless places matches the pictures; then it holds the last picture marked 1.
        /// </summary>
        internal readonly int LastPinned = -1;
        internal readonly int Seed;
        /// <summary>
        /// Index in Rooms of each storey's first room, which is also the room its stairways attach
        /// to.
        /// </summary>
        internal readonly int[] FloorRoots;
        /// <summary>
        /// One stairway per pair of consecutive storeys, from Stairs[0] between levels 0 and 1
        /// upward.
        /// </summary>
        internal readonly Stairway[] Stairs;
        /// <summary>
        /// Vertical distance between storeys: the ceiling height plus 0.36.
        /// </summary>
        private readonly double floorHeight;
        internal readonly double ArtworkBottom;
        internal readonly double Dado;
        private readonly double topClearance;
        private readonly double stackTop;
        internal readonly Mount[] Mounts;

        /// <summary>
        /// Splits count pictures into consecutive slots of one or two pictures, some standing on
        /// the floor. The slot counts always add up to count, and later code walks pictures with a
        /// running index on that basis. Its Random is seeded from the model seed mixed with a
        /// constant, so repeated calls give the same slots.
        /// </summary>
        internal static ArtworkSlot[] ArtworkSlots(BackroomsModel model, int count, ArtworkSupport[] supports = null, int[] places = null)
        {
            Random random = new Random((int)(model.Seed ^ 0x5C781));
            int groundCount = model.GroundCountFor(count);
            // Pinning counts only when places gives one entry per picture and at least one entry
            // is nonzero.
            bool pinned = (places != null && places.Length == count)
                && places.Any(place => place != 0);
            // With pins or stands, picture order must be kept, so slots are built in order;
            // otherwise the cheaper shuffled forms below are used.
            if (pinned || (supports != null && supports.Any(type => type != ArtworkSupport.Wall)))
            {
                // Only unpinned wall pictures may stand on the floor, and only
                // two neighbouring wall pictures may share a bay.
                Func<int, bool> onWall = i => supports == null || supports[i] == ArtworkSupport.Wall;
                IEnumerable<int> eligible = Enumerable.Range(0, count)
                    .Where(i => onWall(i) && (!pinned || places[i] == 0));
                // Fewer than groundCount pictures stand on the floor when fewer are eligible,
                // since Take stops at the end.
                HashSet<int> ground = new HashSet<int>(eligible
                    .OrderBy(_ => random.Next()).Take(groundCount));
                List<ArtworkSlot> slots = new List<ArtworkSlot>();
                for (int i = 0; i < count; )
                {
                    // A pair needs two-level hanging, a following picture, both pictures on the
                    // wall, and neither chosen for the floor.
                    bool pair = model.TwoLevelArtworks && i + 1 < count
                        && onWall(i) && onWall(i + 1)
                        && !ground.Contains(i) && !ground.Contains(i + 1);
                    slots.Add(new ArtworkSlot(pair ? 2 : 1, ground.Contains(i)));
                    i += pair ? 2 : 1;
                }
                return slots.ToArray();
            }
            if (!model.TwoLevelArtworks)
            {
                // Without pairs each picture is its own slot, and a random groundCount of them
                // stand on the floor.
                HashSet<int> ground = new HashSet<int>(Enumerable.Range(0, count)
                    .OrderBy(_ => random.Next()).Take(groundCount));
                return Enumerable.Range(0, count)
                    .Select(i => new ArtworkSlot(1, ground.Contains(i))).ToArray();
            }
            // Floor pictures first, the rest paired above the floor with an odd
            // one left single, all shuffled together.
            List<ArtworkSlot> choice = new List<ArtworkSlot>();
            choice.AddRange(Enumerable.Repeat(new ArtworkSlot(1, true), groundCount));
            // Example: count 7 with groundCount 2 gives high 5, so two floor singles, two pairs
            // and one wall single: five slots covering seven pictures.
            int high = count - groundCount;
            choice.AddRange(Enumerable.Repeat(new ArtworkSlot(2, false), high / 2));
            if (high % 2 != 0)
            {
                choice.Add(new ArtworkSlot(1, false));
            }
            return choice.OrderBy(_ => random.Next()).ToArray();
        }
        /// <summary>
        /// Breaks up pairs that hold one picture much taller than is usual for pairs, based on the
        /// heights of all paired frames.
        /// </summary>
        private static ArtworkSlot[] SplitTallPairs(ArtworkSlot[] slots, Size[] frames)
        {
            // Heights are gathered only from pairs; frame advances by each slot's count to stay on
            // the slot's first picture.
            List<double> heights = new List<double>();
            int frame = 0;
            foreach (ArtworkSlot slot in slots)
            {
                if (slot.Count == 2)
                {
                    heights.Add(frames[frame].Height);
                    heights.Add(frames[frame + 1].Height);
                }
                frame += slot.Count;
            }
            // A pair whose taller frame exceeds twice the median paired height
            // (plus the gap between them) hangs as two singles instead.
            if (heights.Count < 4)
            {
                // With fewer than two pairs there is no useful median, and the slots are returned
                // as given.
                return slots;
            }
            heights.Sort();
            // For an even number of heights this takes the lower of the two middle values.
            // Example: paired heights 0.4, 0.5, 0.6, 1.3 give small 0.5 and allowed 1.28, so the
            // pair holding 1.3 is split.
            double small = heights[(heights.Count - 1) / 2];
            double allowed = 2 * small + StackGap;
            List<ArtworkSlot> adjusted = new List<ArtworkSlot>();
            frame = 0;
            foreach (ArtworkSlot slot in slots)
            {
                if (slot.Count == 2
                    && Math.Max(frames[frame].Height, frames[frame + 1].Height) > allowed - 1e-6)
                {
                    // The two halves of a split pair both hang as wall singles, never on the
                    // floor.
                    adjusted.Add(new ArtworkSlot(1, false));
                    adjusted.Add(new ArtworkSlot(1, false));
                }
                else
                {
                    adjusted.Add(slot);
                }
                frame += slot.Count;
            }
            return adjusted.ToArray();
        }
        /// <summary>
        /// Slots after SplitTallPairs, with any pair that would not fit between the lowest bottom
        /// and the stack clearance under the ceiling split into two wall singles.
        /// </summary>
        private static ArtworkSlot[] FittingArtworkSlots(BackroomsModel model, Size[] frames, double ceilingHeight, ArtworkSupport[] supports, double floorLine, int[] places = null)
        {
            List<ArtworkSlot> slots = new List<ArtworkSlot>();
            // Stack places a pair from at least the lowest bottom and ends it StackTop below the
            // ceiling, so the two frame heights must fit in what is left after the gap. Example:
            // ceiling 2.8, bottom 0.28, stack top 0.3 give space 1.94, so two 1.0 frames are
            // split.
            double space = ceilingHeight - LowestBottom(model, floorLine) - StackTop(model) - StackGap;
            int frame = 0;
            foreach (ArtworkSlot slot in SplitTallPairs(ArtworkSlots(model, frames.Length, supports, places), frames))
            {
                if (slot.Count == 2 && frames[frame].Height + frames[frame + 1].Height > space)
                {
                    slots.Add(new ArtworkSlot(1, false));
                    slots.Add(new ArtworkSlot(1, false));
                }
                else
                {
                    slots.Add(slot);
                }
                frame += slot.Count;
            }
            return slots.ToArray();
        }
        // How many bays pair two pictures before and after fitting the pairs
        // under the ceiling.
        internal static Tuple<int,int> StackedPairs(BackroomsModel model, Size[] frames, double ceilingHeight, ArtworkSupport[] supports = null, double floorLine = 0)
        {
            // Without two-level hanging, or with fewer than two pictures, no pair can exist.
            if (model == null || !model.TwoLevelArtworks || frames == null || frames.Length < 2)
            {
                return Tuple.Create(0, 0);
            }
            // These counts are taken without places, so pinning does not change them.
            int stacked = SplitTallPairs(ArtworkSlots(model, frames.Length, supports), frames).Count(slot => slot.Count == 2);
            int paired = FittingArtworkSlots(model, frames, ceilingHeight, supports, floorLine).Count(slot => slot.Count == 2);
            return Tuple.Create(stacked, paired);
        }

        // Single wall pictures too tall to hang from the lowest bottom without
        // reaching the ceiling clearance.
        internal static int LowSingles(BackroomsModel model, Size[] frames, double ceilingHeight, ArtworkSupport[] supports = null, double floorLine = 0)
        {
            // A null model or frames list counts as no pictures at all.
            if (model == null || frames == null)
            {
                return 0;
            }
            // AddMount clamps a picture between the lowest bottom and the ceiling clearance, and
            // when both cannot hold the ceiling wins; this counts the single wall pictures for
            // which that happens.
            double low = LowestBottom(model, floorLine);
            // At the default StackBottom (with a small tolerance) nothing is counted; only a
            // bottom raised by a dado or a floor line counts.
            if (low <= 0.280001)
            {
                return 0;
            }
            int kept = 0, frame = 0;
            bool wall;
            foreach (ArtworkSlot slot in FittingArtworkSlots(model, frames, ceilingHeight, supports, floorLine))
            {
                // supports is indexed by picture, and frame is the slot's first picture.
                wall = supports == null || supports[frame] == ArtworkSupport.Wall;
                if (slot.Count == 1 && !slot.OnFloor
                    && wall && low + frames[frame].Height + SingleTop(model) > ceilingHeight + 1e-6)
                {
                    kept++;
                }
                frame += slot.Count;
            }
            return kept;
        }
        // A bay holding a pair is wide enough for its wider member; a single's
        // cell is its own picture.
        private static double[] SlotWidths(ArtworkSlot[] slots, Size[] frames)
        {
            int frame = 0;
            double[] widths = new double[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                widths[i] = frames[frame++].Width;
                if (slots[i].Count == 2)
                {
                    widths[i] = Math.Max(widths[i], frames[frame++].Width);
                }
            }
            return widths;
        }
        // Groups consecutive cells into bays of at most one bay width, and
        // returns how many cells each bay holds.
        private static List<int> PackBays(double[] widths, double spacing)
        {
            List<int> groups = new List<int>();
            double width = 0;
            int count = 0;
            foreach (double next in widths)
            {
                if (count > 0 && width + spacing + next > 1.550000001)
                {
                    groups.Add(count);
                    width = 0;
                    count = 0;
                }
                width += (count == 0 ? 0 : spacing) + next;
                count++;
            }
            if (count > 0)
            {
                groups.Add(count);
            }
            return groups;
        }
        /// <summary>
        /// Rounds up to whole rooms of BaysPerRoom bays, at least one: 17 bays need 3 rooms, and 0
        /// bays still give 1.
        /// </summary>
        private static int RoomCountForBays(int bays)
        {
            return Math.Max(1, (bays + BaysPerRoom - 1) / BaysPerRoom);
        }
        // The fewest and most rooms the bays need, at the given and at the
        // widest spacing; each floor has at least one room.
        internal static Tuple<int,int> RoomLimits(BackroomsModel model, Size[] frames, double spacing, double ceilingHeight, ArtworkSupport[] supports = null, double floorLine = 0)
        {
            // These limits are also computed without places.
            return RoomLimits(SlotWidths(FittingArtworkSlots(model, frames, ceilingHeight, supports, floorLine), frames), spacing, model.FloorCount);
        }
        private static Tuple<int,int> RoomLimits(double[] widths, double spacing, int floors)
        {
            // Wider spacing can only split bays further, so the count at MaxSpacing is at least
            // the count at spacing; both are raised to the floor count so each storey gets a room.
            int min = Math.Max(floors, RoomCountForBays(PackBays(widths, spacing).Count));
            int max = Math.Max(floors, RoomCountForBays(PackBays(widths, MaxSpacing).Count));
            return Tuple.Create(min, max);
        }


        /// <summary>
        /// The steps run in a fixed order: slots and widths, the room count, the storeys and
        /// stairways, then bays and mounts, and last the optional resizing and openings. Each step
        /// relies on the one before, and all of them draw from Randoms seeded by the model, so
        /// reordering the draws changes the layout.
        /// </summary>
        internal BackroomsLayout(BackroomsModel model, Size[] frames, double spacing, double ceilingHeight, string[] paths = null, ArtworkSupport[] supports = null, double floorLine = 0, int[] places = null)
        {
            // Pictures pinned to the start (-1) or the end (1) of the tour.
            if (places != null && places.Length == frames.Length)
            {
                FirstPinned = Array.IndexOf(places, -1);
                LastPinned = Array.LastIndexOf(places, 1);
            }
            Seed = model.Seed;
            ArtworkBottom = LowestBottom(model, floorLine);
            topClearance = SingleTop(model);
            stackTop = StackTop(model);
            Dado = DadoHeight(model.Decor, floorLine, ceilingHeight);
            // Only this call passes places, so pinned pictures keep their slot order here.
            ArtworkSlot[] slots = FittingArtworkSlots(model, frames, ceilingHeight, supports, floorLine, places);
            double[] widths = SlotWidths(slots, frames);
            Random random = new Random(model.Seed);
            List<Room> rooms = new List<Room>();
            floorHeight = ceilingHeight + 0.36;
            int floors = model.FloorCount;
            Tuple<int,int> limits = RoomLimits(widths, spacing, floors);
            // The model's room count is clamped into the limits; limits.Item1 rooms always give
            // enough bays for the groups packed at this spacing.
            int roomCount = Math.Max(limits.Item1, Math.Min(limits.Item2, model.RoomCount));
            FloorRoots = new int[floors];
            Stairs = new Stairway[floors - 1];
            Point floorCenter = new Point();
            for (int level = 0; level < floors; level++)
            {
                FloorRoots[level] = rooms.Count;
                // Rooms are spread as evenly as the count allows, lower storeys taking the
                // remainder: 7 rooms on 3 floors gives 3, 2 and 2.
                int count = roomCount / floors + (level < roomCount % floors ? 1 : 0);
                // The top storey has no exit and the ground storey no entry; -1 marks a missing
                // stair.
                int exitWall = level + 1 < floors ? StairWall(level) : -1;
                // A storey is entered through the wall opposite the one the lower storey leaves
                // by.
                int entryWall = level > 0 ? (StairWall(level - 1) + 2) % Directions.Length : -1;
                AddFloor(rooms, random, level, count, floorCenter, entryWall, exitWall);
                if (level > 0)
                {
                    // A stairway always joins the first rooms of the two storeys, each getting a
                    // door and a link to the other.
                    Room lower = rooms[FloorRoots[level - 1]];
                    Room upper = rooms[FloorRoots[level]];
                    Stairway flight = new Stairway(lower, upper, StairWall(level - 1));
                    lower.Doors[flight.LowerWall] = upper.Doors[flight.UpperWall] = true;
                    lower.StairLinks[flight.LowerWall] = upper.Index;
                    upper.StairLinks[flight.UpperWall] = lower.Index;
                    Stairs[level - 1] = flight;
                }
                if (exitWall >= 0)
                {
                    // The next storey's first room lies two cells along the exit direction. The
                    // cell between them is blocked on both storeys by AddFloor, since one storey's
                    // exit cell is the next storey's entry cell.
                    floorCenter += Directions[exitWall] * 12;
                }
            }
            Rooms = rooms.ToArray();
            StartingRoomIndex = model.StartIndex(Rooms.Length);
            List<int> groupWidths = PackBays(widths, spacing);
            // All rooms, storey by storey, each storey in depth-first tree order, so bays fill
            // rooms along the tour.
            Room[] occupied = FloorRoots.SelectMany(VisitRooms).ToArray();
            // When the first picture is pinned to the start, the starting room moves to the front,
            // so the first bay, and with it picture 0, lands there.
            if (FirstPinned == 0 && occupied.Length > 1)
                occupied = new Room[] { Rooms[StartingRoomIndex] }.Concat(occupied.Where(room => room.Index != StartingRoomIndex)).ToArray();
            int endRoom = FinalTourRoom(StartingRoomIndex);
            // Lingering applies only when the last picture itself is pinned to the end and the end
            // room is not already the first room.
            bool lingers = LastPinned == frames.Length - 1 && LastPinned > 0 && occupied.Length > 1 && endRoom != occupied[0].Index;
            if (lingers)
            {
                // The room where the tour ends is filled last.
                occupied = occupied.Where(room => room.Index != endRoom).Concat(new Room[] { Rooms[endRoom] }).ToArray();
            }
            // Bays are sorted by their section number before the random tie-break, so every room
            // receives one bay before any gets a second. Example: 3 rooms and 7 groups give 2 bays
            // to each room and a third to one random room. Only the per-room counts are used
            // afterwards.
            int[] bayRoom = Enumerable.Range(0, occupied.Length * BaysPerRoom)
                .OrderBy(bay => bay % BaysPerRoom).ThenBy(_ => random.Next())
                .Take(groupWidths.Count).Select(bay => bay / BaysPerRoom).ToArray();
            int[] occupancy = new int[occupied.Length];
            foreach (int room in bayRoom)
            {
                occupancy[room]++;
            }
            // With fewer groups than rooms the first room could get none, and then a pinned first
            // picture would miss it; one bay moves over from the room that got the first bay.
            if (groupWidths.Count > 0 && occupancy[0] == 0)
            {
                occupancy[bayRoom[0]]--;
                occupancy[0]++;
            }
            int lastOccupied = occupied.Length - 1;
            if (lingers && occupancy[lastOccupied] == 0)
            {
                // The donor is the last earlier room that can spare a bay; the first room keeps at
                // least one.
                int donor = Enumerable.Range(0, lastOccupied).Where(room => occupancy[room] > (room == 0 ? 1 : 0)).DefaultIfEmpty(-1).Last();
                if (donor >= 0)
                {
                    occupancy[donor]--;
                    occupancy[lastOccupied]++;
                }
            }
            Mounts = new Mount[frames.Length];
            // index counts pictures, frame counts slots, and bayIndex counts groups; each advances
            // at its own rate.
            int index = 0, bayIndex = 0, frame = 0;
            for (int ridx = 0; ridx < occupied.Length; ridx++)
            {
                Room room = occupied[ridx];
                // A room's sections are chosen at random but used in ascending order, so groups
                // keep their order within a room.
                int[] sections = Enumerable.Range(0, BaysPerRoom)
                    .OrderBy(_ => random.Next()).Take(occupancy[ridx]).OrderBy(section => section).ToArray();
                foreach (int n in sections)
                {
                    int width = groupWidths[bayIndex++];
                    double extent = spacing * (width - 1);
                    for (int k = 0; k < width; k++)
                    {
                        extent += widths[frame + k];
                    }
                    bool northSouth = n % 2 == 0;
                    int wall = n / 2;
                    // A bay starts at a random point in its half's free slack; a group wider than
                    // BayWidth gets negative slack and starts before the near end.
                    double near = northSouth ? -Perimeter : BayStart;
                    double offset = near + (BayWidth - extent) * random.NextDouble();
                    // On a wall without a door whose other half is also used, both groups are
                    // pushed against the middle, meeting spacing apart. Example: spacing 0.3 and
                    // extent 1.2 put the even half at -1.35 to -0.15 and the odd half from 0.15.
                    if (!room.Doors[wall] && Array.IndexOf(sections, northSouth ? n + 1 : n - 1) >= 0)
                    {
                        offset = northSouth ? -spacing / 2 - extent : spacing / 2;
                    }
                    for (int k = 0; k < width; k++)
                    {
                        ArtworkSlot slot = slots[frame];
                        double group = widths[frame++];
                        // A pair is centred in a cell as wide as its wider picture, so both
                        // pictures share one centre along the wall.
                        double center = offset + group / 2;
                        Mount first = AddMount(room, wall, index, center, frames[index], slot.OnFloor, ceilingHeight, ArtworkBottom);
                        if (supports != null)
                        {
                            // Only a slot's first picture takes a support; pairs are built only
                            // from wall pictures.
                            first.Support = supports[index];
                        }
                        index++;
                        if (slot.Count == 2)
                        {
                            // The upper picture of a pair never stands on the floor; Stack then
                            // replaces the heights set by AddMount.
                            Mount second = AddMount(room, wall, index, center, frames[index], false, ceilingHeight, ArtworkBottom);
                            index++;
                            Stack(first, second, ceilingHeight, ArtworkBottom, stackTop, floorLine > 0);
                        }
                        offset += group + spacing;
                    }
                }
            }

            // Resizing needs Mounts to be complete and must come before openings, which measure
            // the resized walls.
            if (model.VaryRoomArea)
            {
                VaryRoomSizes(model.Seed, paths);
            }

            if (model.HasOpenings)
            {
                PlaceOpenings(model.Seed, ceilingHeight);
            }
        }
        // A window or open archway in the widest free stretch of a wall,
        // clear of its door and of the pictures on both of its sides.
        private void PlaceOpenings(int seed, double height)
        {
            // Seeded from the model seed mixed with a constant, so openings stay the same from run
            // to run. Every draw comes before the final skip, keeping later walls' draws in step.
            Random random = new Random(seed ^ 0x71B647);
            foreach (Room room in Rooms)
            {
                for (int wall = 0; wall < room.Walls.Length; wall++)
                {
                    int other = room.Neighbors[wall];
                    // Walls with no neighbour (-1) are always handled.
                    if (other >= 0 && other < room.Index)
                    {
                        continue; // each shared wall cut once, from its lower-numbered room's
                    }
                    // Directions holds opposite walls two apart, so the neighbour sees this wall
                    // as mirrorWall.
                    int mirrorWall = (wall + 2) % 4;
                    List<Tuple<double, double>> blocked = new List<Tuple<double, double>>();
                    if (room.Doors[wall])
                    {
                        // The door keeps 1.18 clear on each side of the wall's middle.
                        blocked.Add(Tuple.Create(-1.18, 1.18));
                    }
                    BlockDisplays(blocked, room.Walls[wall], 1);
                    if (other >= 0)
                    {
                        // Along-wall offsets change sign when seen from the other side, hence the
                        // -1.
                        BlockDisplays(blocked, Rooms[other].Walls[mirrorWall], -1);
                    }
                    double ends = room.WallHalfLength(wall) - 0.4;
                    // A zero-width span at the end of the wall closes the last free stretch in the
                    // sweep below.
                    blocked.Add(Tuple.Create(ends, ends));
                    double start = -ends, bestStart = 0, bestEnd = 0;
                    // Spans are swept by start; each free stretch runs from the furthest end
                    // reached so far to the next span's start. Example: half length 3 gives ends
                    // 2.6; a 0.8-wide picture at -2 blocks -2.76 to -1.24, and the door blocks
                    // -1.18 to 1.18. The stretches are then 0.06 and 1.18 to 2.6, which is 1.42,
                    // too short for an opening.
                    foreach (Tuple<double, double> span in blocked.OrderBy(span => span.Item1))
                    {
                        double stretch = Math.Min(ends, span.Item1);
                        if (stretch - start > bestEnd - bestStart)
                        {
                            bestStart = start;
                            bestEnd = stretch;
                        }
                        start = Math.Max(start, span.Item2);
                    }
                    double best = bestEnd - bestStart;
                    // A free stretch needs at least 1.65 to take an opening.
                    if (best < 1.65)
                    {
                        continue;
                    }
                    // The width is between 1.7 and 2.25, but always leaves at least 0.28 of the
                    // stretch free.
                    double width = Math.Min(1.7 + 0.55 * random.NextDouble(),
                        best - 0.28);
                    double offset = (bestStart + bestEnd) / 2
                        + (random.NextDouble() - 0.5) * Math.Min(0.38, best - width - 0.2);
                    double sill = 0.82 + 0.14 * random.NextDouble();
                    // The top is at most 2.23 and stays 0.24 under the ceiling.
                    double top = Math.Min(height - 0.24, 2.23);
                    bool door = random.Next(2) == 1; // a window or an open doorway, chosen once
                    // Over a dado the sill is raised just above it, and the top is allowed up to
                    // 1.27 above the new sill. An opening under 0.5 tall is dropped.
                    if (Dado > 0 && sill < Dado + 0.08)
                    {
                        sill = Dado + 0.08;
                        top = Math.Min(height - 0.24, Math.Max(2.23, sill + 1.27));
                        if (top - sill < 0.5)
                        {
                            continue;
                        }
                    }
                    // The random choice made above is stored as Glazed.
                    WindowOpening opening = new WindowOpening(offset - width / 2, offset + width / 2, sill, top, door);
                    room.Openings[wall] = opening;
                    if (other >= 0)
                    {
                        // The wall seen from the neighbour's side.
                        Rooms[other].Openings[mirrorWall] = new WindowOpening(-opening.End, -opening.Start, sill, top, door);
                    }
                }
            }
        }
        // A picture on the wall blocks the stretch around it.
        private static void BlockDisplays(List<Tuple<double,double>> blocked, List<Mount> mounts, int orientation)
        {
            foreach (Mount mount in mounts)
            {
                // Each picture blocks its half width plus 0.36, and at least 0.54 on each side of
                // its centre.
                double half = Math.Max(0.54, mount.Width / 2 + 0.36);
                double center = orientation * mount.Offset;
                blocked.Add(Tuple.Create(center - half, center + half));
            }
        }
        // Rooms grow with the pictures they hold, weighted by the size of the
        // folders those pictures come from; sizes are set per grid row and column.
        private void VaryRoomSizes(int seed, string[] paths)
        {
            // Seeded from the model seed mixed with a constant, separate from the other layout
            // draws.
            Random random = new Random(seed ^ 0x24B52);
            double[] scores = new double[Rooms.Length];
            // Each mount adds the square root of the number of pictures sharing its folder, so
            // rooms showing large folders grow more. Without one path per mount, each mount adds
            // 1. Folders compare without case, and a missing folder counts as empty.
            if (paths != null && paths.Length == Mounts.Length)
            {
                ILookup<string, string> folderCounts = paths.Select(path => Path.GetDirectoryName(path) ?? "")
                    .ToLookup(folder => folder, StringComparer.OrdinalIgnoreCase);
                foreach (Mount mount in Mounts)
                {
                    scores[mount.Room.Index] += Math.Sqrt(folderCounts[Path.GetDirectoryName(paths[mount.Index]) ?? ""].Count());
                }
            }
            else
            {
                foreach (Mount mount in Mounts)
                {
                    scores[mount.Room.Index]++;
                }
            }
            // Scores are scaled by the largest one, but never by less than 1.
            double max = Math.Max(1, scores.Max());
            // Room centres lie on a 6-metre grid, so dividing by 6 gives each room's column or
            // row. Rooms on every storey that share a column or row share its size, so walls still
            // meet.
            var x = ResizeAxis(room => (int)(room.Center.X / 6), scores, max, random);
            var y = ResizeAxis(room => (int)(room.Center.Y / 6), scores, max, random);
            foreach (Room room in Rooms)
            {
                var span = x[(int)(room.Center.X / 6)];
                var depth = y[(int)(room.Center.Y / 6)];
                room.HalfWidth = span.Item2;
                room.HalfDepth = depth.Item2;
                room.Center = new Point(span.Item1, depth.Item1);
            }
        }

        private Dictionary<int,Tuple<double,double>> ResizeAxis(Func<Room, int> coordinate, double[] scores, double max, Random random)
        {
            var lines = Rooms.ToLookup(coordinate);
            var sizes = new Dictionary<int, Tuple<double,double>>();
            double end = 0, origin = 0;
            for (int i = lines.Min(group => group.Key); i <= lines.Max(group => group.Key); i++)
            {
                double score = lines[i].Select(room => scores[room.Index]).DefaultIfEmpty(0).Max() / max;
                double half = 3 + 0.4 * random.NextDouble() + 0.65 * score;
                sizes.Add(i, Tuple.Create(end + half, half));
                if (i == 0)
                {
                    origin = end + half;
                }
                end += 2 * half;
            }
            return sizes.ToDictionary(entry => entry.Key, entry => Tuple.Create(entry.Value.Item1 - origin, entry.Value.Item2));
        }

        /// <summary>
        /// Registers the mount in Mounts and on its room wall, starting from the default eye-line
        /// centre.
        /// </summary>
        private Mount AddMount(Room room, int wall, int index, double offset, Size frame, bool onFloor, double ceilingHeight, double lowest)
        {
            Mount mount = new Mount { Room = room, Wall = wall, Index = index, Offset = offset,
                Width = frame.Width, FrameHeight = frame.Height, OnFloor = onFloor };
            Mounts[index] = mount;
            // Kept above the lowest bottom and below the ceiling clearance.
            mount.CenterHeight = Math.Min(Math.Max(mount.CenterHeight, lowest + frame.Height / 2),
                ceilingHeight - topClearance - frame.Height / 2);
            room.Walls[wall].Add(mount);
            return mount;
        }

        /// <summary>
        /// Sets both pictures' heights so the pair, with StackGap between, fits the wall, and links
        /// the pair as partners.
        /// </summary>
        private static void Stack(Mount lower, Mount upper, double ceilingHeight, double lowest, double topClearance, bool fromFloorLine)
        {
            double span = lower.FrameHeight + upper.FrameHeight + StackGap;
            // Centred on the eye line where it fits, otherwise pushed down under
            // the ceiling clearance but never below the lowest bottom; from a
            // floor line the pair starts at the line itself.
            double start = fromFloorLine ? lowest
                : Math.Max(lowest, Math.Min(1.54 - span / 2, ceilingHeight - topClearance - span));
            lower.CenterHeight = start + lower.FrameHeight / 2;
            upper.CenterHeight = start + lower.FrameHeight + StackGap + upper.FrameHeight / 2;
            // The partner links let HasWallSpot give the spot only to the upper picture.
            lower.Partner = upper;
            upper.Partner = lower;
        }
        // The lowest a wall picture's bottom may hang: the floor line when
        // given, otherwise above the decor's dado or the baseboard.
        internal static double LowestBottom(BackroomsModel model, double floorLine)
        {
            if (floorLine > 0) return floorLine;
            int decor = model == null ? 0 : model.Decor;
            double dado = BackroomsScene.HungAboveDado(decor) ? BackroomsScene.DadoTop(decor) : 0;
            // Where pictures hang above the dado, the bottom sits its AboveDado margin over it,
            // never under StackBottom.
            return dado > 0 ? Math.Max(StackBottom, dado + BackroomsScene.AboveDado(decor)) : StackBottom;
        }

        /// <summary>
        /// Room left above a single picture: the decor's clearance, but at least 0.12.
        /// </summary>
        private static double SingleTop(BackroomsModel model)
        {
            return Math.Max(0.12, BackroomsScene.TopClearance(model == null ? 0 : model.Decor));
        }

        /// <summary>
        /// Room left above a pair: the decor's clearance, but at least StackTopClearance.
        /// </summary>
        private static double StackTop(BackroomsModel model)
        {
            return Math.Max(StackTopClearance, BackroomsScene.TopClearance(model == null ? 0 : model.Decor));
        }
        // With a floor line the dado follows it, within the room's height.
        internal static double DadoHeight(int decor, double floorLine, double ceilingHeight)
        {
            double full = BackroomsScene.DadoTop(decor);
            if (full <= 0 || floorLine <= 0)
            {
                return full;
            }
            // The dado stays below the floor line by the decor's margin, 0.7 below the ceiling at
            // most, and at least 0.3 high.
            return Math.Max(StackTopClearance, Math.Min(ceilingHeight - 0.7, floorLine - BackroomsScene.AboveDado(decor)));
        }
        // The wall the stair from a floor leaves by.
        private static int StairWall(int lowerLevel)
        {
            // Levels 0, 1, 2 and 3 leave by walls 2, 1, 0 and 3, and the pattern repeats every
            // four levels.
            return (2 + Directions.Length - lowerLevel) % Directions.Length;
        }
        /// <summary>
        /// Outward direction of each wall: 0 is +Y and 1 is +X, and walls w and (w + 2) % 4 face
        /// each other.
        /// </summary>
        internal static readonly Vector[] Directions =
        {
            new Vector(0, 1), new Vector(1, 0), new Vector(0, -1), new Vector(-1, 0)
        };

        /// <summary>
        /// Grows one storey as a random tree of rooms from the root at center until it has count
        /// rooms. Cells next to the root that hold stairs are kept empty.
        /// </summary>
        private void AddFloor(List<Room> rooms, Random random, int level, int count, Point center, int entryWall, int exitWall)
        {
            int first = rooms.Count, index;
            double elevation = level * floorHeight;
            Dictionary<Point, int> byCell = new Dictionary<Point, int> { { center, first } };
            HashSet<Point> blocked = new HashSet<Point>();
            if (entryWall >= 0)
            {
                blocked.Add(center + Directions[entryWall] * (HalfRoom * 2));
            }
            if (exitWall >= 0)
            {
                blocked.Add(center + Directions[exitWall] * (HalfRoom * 2));
            }
            rooms.Add(new Room { Center = center, Index = first, Level = level, Elevation = elevation });
            while (rooms.Count < first + count)
            {
                // Every free, unblocked cell next to any room of this storey is a candidate. A
                // cell next to several rooms is listed once per room, so it is picked more often.
                // The grid is unbounded, so the list is never empty.
                List<Tuple<int, int, Point>> candidates = new List<Tuple<int, int, Point>>();
                for (int n = first; n < rooms.Count; n++)
                {
                    for (int dir = 0; dir < 4; dir++)
                    {
                        Point slot = rooms[n].Center + Directions[dir] * (HalfRoom * 2);
                        if (!byCell.ContainsKey(slot) && !blocked.Contains(slot))
                        {
                            candidates.Add(Tuple.Create(n, dir, slot));
                        }
                    }
                }
                Tuple<int, int, Point> attach = candidates[random.Next(candidates.Count)];
                index = rooms.Count;
                byCell.Add(attach.Item3, index);
                Room child = new Room { Center = attach.Item3, Index = index, Level = level,
                    Elevation = elevation, Parent = attach.Item1 };
                rooms.Add(child);
                Room parent = rooms[attach.Item1];
                parent.Children.Add(index);
                // Parent and child get doors on facing walls.
                parent.Doors[attach.Item2] = true;
                child.Doors[(attach.Item2 + 2) % 4] = true;
            }
            // Neighbours are recorded once the floor is complete; some adjoining
            // rooms get an extra door between them.
            for (index = first; index < rooms.Count; index++)
            {
                Room room = rooms[index];
                for (int dir = 0; dir < 4; dir++)
                {
                    if (byCell.TryGetValue(room.Center + Directions[dir] * (HalfRoom * 2), out int neighbour))
                    {
                        room.Neighbors[dir] = neighbour;
                        // Only directions 0 and 1 are checked, so each adjoining pair gets one
                        // chance at a 0.24 extra door. Neighbours are looked up only within this
                        // storey.
                        if (dir < 2 && !room.Doors[dir] && random.NextDouble() < 0.24)
                        {
                            room.Doors[dir] = rooms[neighbour].Doors[(dir + 2) % 4] = true;
                        }
                    }
                }
            }
        }

        internal Room NearestRoom(GalleryPose pose)
        {
            Point spot = new Point(pose.X, pose.Z);
            // The storey comes from the pose's elevation, rounded and clamped to the existing
            // levels.
            int level = Math.Max(0, Math.Min(FloorRoots.Length - 1, (int)Math.Round(pose.Elevation / floorHeight)));
            // Clearance is positive inside a room and negative outside, so the highest value picks
            // the containing or the nearest room.
            return Rooms.Where(room => room.Level == level).OrderByDescending(room => room.Clearance(spot)).First();
        }
        internal sealed class Stairway
        {
            internal readonly Room Lower, Upper;
            internal readonly int LowerWall;
            internal int UpperWall => (LowerWall + 2) % Directions.Length;
            internal Stairway(Room lower, Room upper, int lowerWall)
            {
                Lower = lower; Upper = upper; LowerWall = lowerWall;
            }
            /// <summary>
            /// The stair meets each room at the middle of its stair wall.
            /// </summary>
            internal Point Bottom => Lower.AlongWall(LowerWall, 0, Lower.WallRadius(LowerWall));
            internal Point Top => Upper.AlongWall(UpperWall, 0, Upper.WallRadius(UpperWall));
        }
        internal sealed class Room
        {
            internal Point Center;
            internal readonly List<Mount>[] Walls = Enumerable.Range(0, 4).Select(_ => new List<Mount>()).ToArray();
            /// <summary>
            /// The room across each wall on the same storey, or -1.
            /// </summary>
            internal readonly int[] Neighbors = { -1, -1, -1, -1 };
            /// <summary>
            /// The room on another storey reached by stairs through each wall, or -1.
            /// </summary>
            internal readonly int[] StairLinks = { -1, -1, -1, -1 };
            internal readonly bool[] Doors = new bool[4];
            internal readonly WindowOpening[] Openings = new WindowOpening[4];
            /// <summary>
            /// Children and Parent form the storey's tree used for ordering bays and for the tour.
            /// </summary>
            internal readonly List<int> Children = new List<int>();
            internal double HalfWidth = HalfRoom, HalfDepth = HalfRoom;
            internal int Index;
            internal int Level;
            internal int Parent = -1;
            internal double Elevation;
            /// <summary>
            /// Even walls face along Y, so their distance from the centre is HalfDepth, and their
            /// length runs along HalfWidth.
            /// </summary>
            internal double WallRadius(int wall) { return wall % 2 == 0 ? HalfDepth : HalfWidth; }
            internal double WallHalfLength(int wall) { return wall % 2 == 0 ? HalfWidth : HalfDepth; }
            internal double Clearance(Point point)
            {
                // The distance to the nearer side in either axis, negative once the point lies
                // outside.
                return Math.Min(HalfWidth - Math.Abs(point.X - Center.X), HalfDepth - Math.Abs(point.Y - Center.Y));
            }
            internal Point AlongWall(int wall, double offset, double radius)
            {
                Vector outward = Directions[wall];
                // The offset runs along the wall, turned from the outward direction. For opposite
                // walls it points the opposite way, which is why shared walls are mirrored.
                return Center + outward * radius + new Vector(outward.Y, -outward.X) * offset;
            }
        }
        // A window or an open doorway cut through a wall.
        internal sealed class WindowOpening
        {
            internal readonly double Start, End; // along the wall
            internal readonly double Sill, Top;
            internal readonly bool Glazed;
            internal WindowOpening(double start, double end, double sill, double top, bool glazed)
            {
                Start = start; End = end; Sill = sill; Top = top; Glazed = glazed;
            }
        }

        internal sealed class Mount
        {
            internal const double DisplayDepth = 0.26;
            private const double FloorClearance = 0.001;
            internal Room Room;
            internal int Wall, Index;
            internal double Offset, Width, FrameHeight;
            internal double CenterHeight = 1.54;
            internal bool OnFloor;
            internal ArtworkSupport Support;
            /// <summary>
            /// Any support other than Wall puts the picture on a stand.
            /// </summary>
            internal bool OnSupport => Support != ArtworkSupport.Wall;
            internal static double SupportHeight(ArtworkSupport type)
            {
                switch (type)
                {
                    case ArtworkSupport.Sellette: return 1;
                    case ArtworkSupport.DisplayStand: return 1.03;
                    case ArtworkSupport.Plinth: return 0.55;
                    default: return 0.8;
                }
            }
            internal Mount Partner;
            /// <summary>
            /// Floor pictures have no wall spot, and of a pair only the upper picture has one.
            /// </summary>
            internal bool HasWallSpot => !OnFloor && (Partner == null || CenterHeight > Partner.CenterHeight);
            /// <summary>
            /// A floor picture's centre is half its height above a small clearance.
            /// </summary>
            internal double FloorCenter => FloorClearance + FrameHeight / 2;
            internal Point Position => Room.AlongWall(Wall, Offset, Room.WallRadius(Wall) - WallHalfThickness);
            // Centre of the picture in the scene.
            internal Point3D Center3D
            {
                get
                {
                    // Floor pictures lean from their foot, pictures on stands sit DisplayDepth out
                    // from the wall at the stand's height, and wall pictures hang at CenterHeight
                    // on the wall's face.
                    if (OnFloor) return FramePoint(0, FloorCenter, 0.036);
                    if (OnSupport) return WallPoint(0, SupportHeight(Support) + FrameHeight / 2, DisplayDepth);
                    Point p = Position;
                    return new Point3D(p.X, Room.Elevation + CenterHeight, p.Y);
                }
            }
            // A point at u metres along the wall, y metres up and d metres
            // back from the wall's surface.
            internal Point3D WallPoint(double u, double y, double d)
            {
                // Positive u moves against the offset direction, and d moves into the room; 0.008
                // keeps points just off the wall's face.
                Point p = Room.AlongWall(Wall, Offset - u, Room.WallRadius(Wall) - WallHalfThickness - 0.008 - d);
                return new Point3D(p.X, Room.Elevation + y, p.Y);
            }
            // Floor-standing pictures lean back against the wall by ten degrees.
            private static readonly double leanSin = Math.Sin(0.17453292519943295);
            private static readonly double leanCos = Math.Cos(0.17453292519943295);
            internal Point3D FramePoint(double u, double y, double d)
            {
                // Tilts a point of a floor picture about its foot: the top touches the wall and
                // the foot stands out. Example: a 1 m frame has its foot about 0.17 m from the
                // wall.
                double height = y - FloorClearance,
                    pivot = FloorClearance + height * leanCos + d * leanSin,
                    depth = (FrameHeight - height) * leanSin + d * leanCos;
                return WallPoint(u, pivot, depth);
            }
            // A plaque on the floor beside a floor-standing picture, turned
            // towards the middle of the wall.
            internal Point3D GroundPlaquePoint(double u, double y, double d)
            {
                // The plaque goes to the side of the frame nearer the wall's middle, 0.13 past its
                // edge, turned 12 degrees and 0.12 further out than the foot.
                double facing = Offset < 0 ? -1 : 1;
                double angle = facing * 12 * Math.PI / 180;
                return WallPoint(
                    facing * (Width / 2 + 0.13)
                        + u * Math.Cos(angle) + y * Math.Sin(angle),
                    0.003 + d,
                    FrameHeight * leanSin + 0.12 + u * Math.Sin(angle) - y * Math.Cos(angle));
            }
            internal double PitchFrom(Point3D eye)
            {
                Vector3D a = Center3D - eye;
                // The slope from the eye to a point just under the picture's centre, over a
                // horizontal distance of at least 0.1 so a close eye cannot divide by zero.
                return (a.Y - 0.035) / Math.Max(0.1, Math.Sqrt(a.X * a.X + a.Z * a.Z));
            }

            internal Point ViewFrom(double distance)
            {
                // A point distance into the room from the wall, in front of the picture.
                return Room.AlongWall(Wall, Offset, Room.WallRadius(Wall) - distance);
            }
        }
        /// <summary>
        /// Count pictures (1 or 2) that share one cell, and whether that cell stands on the floor.
        /// </summary>
        internal struct ArtworkSlot
        {
            internal readonly int Count;
            internal readonly bool OnFloor;
            internal ArtworkSlot(int count, bool onFloor)
            {
                Count = count; OnFloor = onFloor;
            }
        }

        // A room followed by the rooms reached through its children.
        private System.Collections.Generic.IEnumerable<Room> VisitRooms(int index)
        {
            // Pre-order depth-first walk of a room's subtree, the order bays fill rooms in.
            Room room = Rooms[index];
            yield return room;
            foreach (int child in room.Children)
            {
                foreach (Room visited in VisitRooms(child))
                {
                    yield return visited;
                }
            }
        }

        /// <summary>
        /// Walks from start, each time taking the last way on that does not go straight back. Stair
        /// links come last, so they win; then the parent; then the last child. The walk ends where
        /// no way is left, or after Rooms.Length + 1 steps.
        /// </summary>
        internal int FinalTourRoom(int start)
        {
            int current = start, previous = -1;
            for (int step = 0; step <= Rooms.Length; step++)
            {
                Room room = Rooms[current];
                int[] next = room.Children.Concat(new[] { room.Parent }).Concat(room.StairLinks).Where(index => index >= 0 && index != previous).ToArray();
                if (next.Length == 0)
                {
                    break;
                }
                previous = current;
                current = next[next.Length - 1];
            }
            return current;
        }
    }
}

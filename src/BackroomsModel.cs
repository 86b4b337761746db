/*
 * Holds the settings for one generated maze and turns its nullable or unbounded settings into
 * clamped values through internal read-only members. Generate builds a new settings object with a
 * seed taken from a fresh GUID's hash, and Named copies every setting, seed included, into a new
 * object under another name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExplorateurPlus
{
    public sealed class BackroomsModel
    {
        public string Name { get; set; }
        public int Seed { get; set; }
        public int RoomCount { get; set; }
        public int Decor { get; set; }
        /// <summary>Extra levels above ground, clamped to 0..3.</summary>
        public int UpperFloors { get; set; }
        /// <summary>Ground-floor image wall-slabs included in the generated maze.  The
        /// default is 0, that is, no artwork in the base level.</summary>
        public int GroundArtworkCount { get; set; }
        public bool TwoLevelArtworks { get; set; }
        public bool? RandomRoomArea { get; set; }
        /// <summary>Est-ce que l'objet detecte par l'IA dans les images est utilise</summary>
        public bool DetectObjects { get; set; }
        /// <summary>nil conserve le comportement historique avec portes ; false donne Inaccessible.</summary>
        public bool? CreateOpenings { get; set; }
        /// <summary>1..RoomCount.</summary>
        public int StartingRoom { get; set; }
        internal bool HasOpenings
        {
            // A null value counts as true, so openings are turned off only by an explicit false.
            get { return CreateOpenings ?? true; }
        }
        internal int StartIndex(int count)
        {
            // StartingRoom is 1-based and turned into a 0-based index capped at count - 1; for
            // example 5 with count 3 gives min(2, 4) = 2, and 0 or below gives 0. A count of 0
            // yields -1.
            return Math.Min(count - 1, Math.Max(1, StartingRoom) - 1);
        }
        internal bool VaryRoomArea
        {
            // As with openings, null means room areas vary.
            get { return RandomRoomArea ?? true; }
        }
        internal int GroundCountFor(int imageCount)
        {
            // Caps the ground artwork at half the images, rounded down, and never below zero; for
            // example 7 images with GroundArtworkCount 5 gives min(3, 5) = 3.
            return Math.Max(0, Math.Min(imageCount / 2, GroundArtworkCount));
        }
        internal int FloorCount
        {
            // Counts the ground floor plus 0 to 3 upper floors, so UpperFloors 5 gives 4 and -2
            // gives 1.
            get { return 1 + Math.Max(0, Math.Min(3, UpperFloors)); }
        }

        /// <summary>Image scale percentage, 100 by default, clamped to 50..200.</summary>
        public int? ImageScalePercent { get; set; }
        internal int ImageScale
        {
            get
            {
                const int lo = 50, hi = 200;
                // Null means 100; 300 is read as 200 and 20 as 50.
                int v = ImageScalePercent ?? 100;
                return Math.Max(lo, Math.Min(hi, v));
            }
        }

        /// <summary>
        /// Arguments are stored as given; clamping happens only when they are read through the
        /// internal members above.
        /// </summary>
        internal static BackroomsModel Generate(int rooms, int decor, int scale = 100, int upperFloors = 0, int groundArtworkCount = 0,
                                                bool twoLevelArtworks = false, bool randomRoomArea = true,
                                                bool detectObjects = false, bool createOpenings = true, int startingRoom = 1)
        {
            return new BackroomsModel
            {
                Seed = Guid.NewGuid().GetHashCode(),
                RoomCount = rooms, Decor = decor,
                ImageScalePercent = scale,
                UpperFloors = upperFloors, GroundArtworkCount = groundArtworkCount,
                TwoLevelArtworks = twoLevelArtworks, RandomRoomArea = randomRoomArea,
                DetectObjects = detectObjects,
                CreateOpenings = createOpenings,
                StartingRoom = startingRoom
            };
        }

        internal BackroomsModel Named(string name)
        {
            // Returns a new object and leaves this one unchanged.
            return new BackroomsModel { Name = name, Seed = Seed, RoomCount = RoomCount, Decor = Decor, ImageScalePercent = ImageScalePercent,
                UpperFloors = UpperFloors, GroundArtworkCount = GroundArtworkCount, TwoLevelArtworks = TwoLevelArtworks,
                RandomRoomArea = RandomRoomArea, DetectObjects = DetectObjects, CreateOpenings = CreateOpenings, StartingRoom = StartingRoom };
        }
    }
}

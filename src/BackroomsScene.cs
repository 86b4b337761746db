using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    /// <summary>
    /// Builds the Backrooms house that BackroomsLayout arranges: floors, ceilings, walls with their
    /// doors and openings, ceiling lamps and the stairs between storeys, in one of the decor styles.
    /// The style figures (dado, margins) are plain numbers, so the layout can read them without WPF.
    /// </summary>
    internal static class BackroomsScene
    {
        /// <summary>Lamp slots per room in the lights array.</summary>
        internal const int LampSlots = 5;
        private const double StepRise = 0.15;
        private const double DoorTop = 2.1;

        private sealed class Style
        {
            internal string French; // translated by L10n
            internal uint Wall, Dado, Floor, Ceiling, Skirting;
            internal double DadoTop, AboveDado, TopClearance;
            internal bool Tiles, Stripes, HungAboveDado;
        }

        private static readonly Style[] styles =
        {
            new Style { French = "Backrooms", Wall = 0xC9B96A, Floor = 0x8E7F4E, Ceiling = 0xD9D3B4, Skirting = 0x7A6B3C, Tiles = true, Stripes = true },
            new Style { French = "Béton sombre", Wall = 0x55534F, Floor = 0x3F3E3B, Ceiling = 0x5F5D59, Skirting = 0x34332F },
            new Style { French = "Cube blanc", Wall = 0xF4F4F2, Floor = 0xDEDCD7, Ceiling = 0xFAFAF8, Skirting = 0xE8E6E1 },
            new Style { French = "Salon bleu à dorures", Wall = 0x2E4A7D, Dado = 0x263F6B, Floor = 0x5A3B28, Ceiling = 0xEDE8DA, Skirting = 0xC9A445, DadoTop = 0.9, AboveDado = 0.1, TopClearance = 0.3 },
            new Style { French = "Salon bleu canard à verrière", Wall = 0x1F5E66, Floor = 0x5A3B28, Ceiling = 0xD6E6EA, Skirting = 0x17474D },
            new Style { French = "Salon noir à moulures", Wall = 0x1E1E20, Dado = 0x2A2A2D, Floor = 0x4A3426, Ceiling = 0xE6E2D8, Skirting = 0x3C3C40, DadoTop = 0.9, AboveDado = 0.1, TopClearance = 0.3, HungAboveDado = true },
            new Style { French = "Salon rouge à dorures", Wall = 0x7B1F24, Dado = 0x62181C, Floor = 0x4A3426, Ceiling = 0xEDE8DA, Skirting = 0xC9A445, DadoTop = 0.9, AboveDado = 0.1, TopClearance = 0.3, HungAboveDado = true }
        };

        internal static string[] StyleNames()
        {
            return styles.Select(style => L10n.T(style.French)).ToArray();
        }

        /// <summary>The style a model's decor number stands for, clamped to the known styles.</summary>
        internal static int StyleIndex(int decor) { return Math.Max(0, Math.Min(styles.Length - 1, decor)); }

        /// <summary>Top of the decor's dado (wainscot); 0 when the walls have none.</summary>
        internal static double DadoTop(int decor) { return styles[StyleIndex(decor)].DadoTop; }

        /// <summary>Margin kept between the dado and the bottom of a hung picture.</summary>
        internal static double AboveDado(int decor) { return styles[StyleIndex(decor)].AboveDado; }

        /// <summary>Whether pictures start above the dado on Auto (the black and the red salons).</summary>
        internal static bool HungAboveDado(int decor) { return styles[StyleIndex(decor)].HungAboveDado; }

        /// <summary>Room the decor's cornice needs above the pictures; 0 when it has none.</summary>
        internal static double TopClearance(int decor) { return styles[StyleIndex(decor)].TopClearance; }

        /// <summary>Ceiling lamps of a room, 2 to 5, the same for a room on every build.</summary>
        internal static int LampCount(int room) { return 2 + (int)((uint)(room * 7 + 3) % 4u); }

        /// <summary>Steps of a flight that rises (or falls) by the given height, 15 cm each at most.</summary>
        internal static double StepCount(double rise) { return Math.Max(1, Math.Ceiling(Math.Abs(rise) / StepRise - 1e-9)); }

        // The WPF materials and the slab texture are made on first use, so that the style figures
        // above can be read where WPF is not loaded.
        private static class Shared
        {
            internal static readonly Material LitLamp = MakeLitLamp();
            internal static readonly Material DarkLamp = Paint(0x6E6C62);
            internal static readonly ImageSource Slab = SlideshowGallery.ReadResource("Backrooms-dalle-surface.png");

            private static Material MakeLitLamp()
            {
                var group = new MaterialGroup();
                group.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(250, 248, 236))));
                group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(255, 252, 226))));
                group.Freeze();
                return group;
            }
        }

        /// <summary>Switches one ceiling lamp on or off.</summary>
        internal static void SetLight(GeometryModel3D light, bool lit)
        {
            Material material = lit ? Shared.LitLamp : Shared.DarkLamp;
            if (!ReferenceEquals(light.Material, material)) light.Material = light.BackMaterial = material;
        }

        /// <summary>
        /// The whole house. In plan view (the designs dialog) ceilings and lamps are left out and the
        /// artworks are marked. lights receives each room's lamps at room * 5 + k; the stairs go in
        /// stairs, unfrozen, so that the gallery can make them glow, and that group is part of the result.
        /// </summary>
        internal static Model3D Build(BackroomsLayout layout, int decor, double ceilingHeight, bool plan,
            GeometryModel3D[] lights, Model3DGroup stairs)
        {
            Style style = styles[StyleIndex(decor)];
            var house = new Model3DGroup();
            Material wall = Surface(style.Wall, style.Stripes ? 0.6 : 0, 1.2), floor = Surface(style.Floor, 0, 1),
                ceiling = Surface(style.Ceiling, style.Tiles ? 1 : 0, 0.6), skirting = Paint(style.Skirting),
                dado = style.DadoTop > 0 ? Paint(style.Dado) : null, glass = Glass(), steps = Paint(plan ? 0xD4A017 : style.Floor);
            double dadoTop = layout.Dado;
            foreach (BackroomsLayout.Room room in layout.Rooms)
            {
                double e = room.Elevation;
                double halfX = room.HalfWidth - BackroomsLayout.WallHalfThickness, halfZ = room.HalfDepth - BackroomsLayout.WallHalfThickness;
                Point c = room.Center;
                house.Children.Add(Horizontal(c, halfX, halfZ, e, floor));
                if (!plan) house.Children.Add(Horizontal(c, halfX, halfZ, e + ceilingHeight, ceiling));
                for (int side = 0; side < 4; side++)
                    AddWall(house, room, side, ceilingHeight, wall, skirting, dado, dadoTop, glass, layout);
                if (!plan && lights != null) AddLamps(room, ceilingHeight, lights);
            }
            var flights = stairs ?? new Model3DGroup();
            foreach (BackroomsLayout.Stairway stairway in layout.Stairs)
                AddStairs(flights, house, stairway, ceilingHeight, steps, wall);
            house.Children.Add(flights);
            if (plan) AddMarkers(house, layout);
            if (stairs == null) house.Freeze();
            return house;
        }

        private static Color ToColor(uint rgb) { return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb); }

        private static Material Paint(uint rgb) { return SlideshowGallery.Paint(ToColor(rgb)); }

        private static Material Glass()
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(70, 170, 200, 210))));
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 40));
            group.Freeze();
            return group;
        }

        /// <summary>
        /// A surface whose pattern repeats every tile metres (texture coordinates are in metres):
        /// faint wallpaper stripes, ceiling tiles, or the plain colour.
        /// </summary>
        private static Material Surface(uint rgb, double pattern, double tile)
        {
            Color color = ToColor(rgb);
            if (pattern <= 0) return Paint(rgb);
            var drawing = new DrawingGroup();
            using (DrawingContext context = drawing.Open())
            {
                context.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, 64, 64));
                var line = new SolidColorBrush(Color.FromArgb((byte)(pattern >= 1 ? 70 : 26), 0, 0, 0));
                if (pattern >= 1)
                {
                    // Ceiling tiles: the slab texture when there is one, with its grid.
                    if (Shared.Slab != null) context.DrawImage(Shared.Slab, new Rect(0, 0, 64, 64));
                    context.DrawRectangle(line, null, new Rect(0, 0, 64, 1.5));
                    context.DrawRectangle(line, null, new Rect(0, 0, 1.5, 64));
                }
                else
                    for (int stripe = 0; stripe < 4; stripe++)
                        context.DrawRectangle(line, null, new Rect(stripe * 16 + 6, 0, 3, 64));
            }
            var brush = new DrawingBrush(drawing) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, tile, tile), Stretch = Stretch.Fill };
            var material = new DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }

        /// <summary>A quad whose texture coordinates run in metres, width along the first edge.</summary>
        private static GeometryModel3D Quad(Point3D p0, Point3D p1, Point3D p2, Point3D p3, Material material,
            double width, double height, bool freeze = true)
        {
            return SlideshowGallery.Quad(p0, p1, p2, p3, material, 0, width, 0, height, freeze);
        }

        private static GeometryModel3D Horizontal(Point c, double halfX, double halfZ, double y, Material material)
        {
            return Quad(new Point3D(c.X - halfX, y, c.Y - halfZ), new Point3D(c.X + halfX, y, c.Y - halfZ),
                new Point3D(c.X + halfX, y, c.Y + halfZ), new Point3D(c.X - halfX, y, c.Y + halfZ), material, 2 * halfX, 2 * halfZ);
        }

        /// <summary>A rectangle on a room's wall face: u along the wall, y above the room's floor.</summary>
        private static GeometryModel3D WallPiece(BackroomsLayout.Room room, int side, double u0, double u1, double y0, double y1,
            Material material, double depth = 0)
        {
            double radius = room.WallRadius(side) - BackroomsLayout.WallHalfThickness - depth;
            Point a = room.AlongWall(side, u0, radius), b = room.AlongWall(side, u1, radius);
            double e = room.Elevation;
            return Quad(new Point3D(a.X, e + y1, a.Y), new Point3D(b.X, e + y1, b.Y), new Point3D(b.X, e + y0, b.Y),
                new Point3D(a.X, e + y0, a.Y), material, u1 - u0, y1 - y0);
        }

        private static void AddWall(Model3DGroup house, BackroomsLayout.Room room, int side, double height,
            Material wall, Material skirting, Material dado, double dadoTop, Material glass, BackroomsLayout layout)
        {
            double half = room.WallHalfLength(side) - BackroomsLayout.WallHalfThickness;
            // Holes in the wall: the door, and the window or archway.
            var holes = new List<Rect>();
            if (room.Doors[side])
                holes.Add(new Rect(-BackroomsLayout.DoorHalf, 0, 2 * BackroomsLayout.DoorHalf, Math.Min(DoorTop, height - .3)));
            BackroomsLayout.WindowOpening opening = room.Openings[side];
            if (opening != null)
            {
                double start = Math.Max(-half, opening.Start), end = Math.Min(half, opening.End);
                if (end > start)
                {
                    holes.Add(new Rect(start, opening.Sill, end - start, opening.Top - opening.Sill));
                    if (opening.Glazed) house.Children.Add(WallPiece(room, side, start, end, opening.Sill, opening.Top, glass, -BackroomsLayout.WallHalfThickness));
                    house.Children.Add(Sill(room, side, start, end, opening.Sill));
                }
            }
            // The wall is cut into vertical strips at every hole edge; each strip keeps the heights
            // no hole takes.
            var cuts = new SortedSet<double> { -half, half };
            foreach (Rect hole in holes) { cuts.Add(Math.Max(-half, hole.Left)); cuts.Add(Math.Min(half, hole.Right)); }
            double[] edges = cuts.ToArray();
            for (int i = 0; i + 1 < edges.Length; i++)
            {
                double u0 = edges[i], u1 = edges[i + 1], middle = (u0 + u1) / 2;
                if (u1 - u0 < 1e-6) continue;
                var spans = holes.Where(hole => hole.Left <= middle && hole.Right >= middle).OrderBy(hole => hole.Top).ToArray();
                double y = 0;
                foreach (Rect hole in spans)
                {
                    if (hole.Top > y) AddWallStrip(house, room, side, u0, u1, y, hole.Top, height, wall, skirting, dado, dadoTop);
                    y = Math.Max(y, hole.Bottom);
                }
                if (y < height) AddWallStrip(house, room, side, u0, u1, y, height, height, wall, skirting, dado, dadoTop);
            }
        }

        private static void AddWallStrip(Model3DGroup house, BackroomsLayout.Room room, int side, double u0, double u1,
            double y0, double y1, double height, Material wall, Material skirting, Material dado, double dadoTop)
        {
            if (y0 <= 0 && y1 > .1) house.Children.Add(WallPiece(room, side, u0, u1, 0, .1, skirting, .012));
            if (dado != null && dadoTop > 0 && y0 < dadoTop)
            {
                house.Children.Add(WallPiece(room, side, u0, u1, y0, Math.Min(y1, dadoTop), dado, .006));
                // The chair rail along the top of the dado.
                if (y1 > dadoTop) house.Children.Add(WallPiece(room, side, u0, u1, dadoTop - .03, dadoTop + .02, skirting, .018));
            }
            house.Children.Add(WallPiece(room, side, u0, u1, y0, y1, wall));
        }

        private static GeometryModel3D Sill(BackroomsLayout.Room room, int side, double u0, double u1, double y)
        {
            double radius = room.WallRadius(side);
            Point a = room.AlongWall(side, u0, radius - BackroomsLayout.WallHalfThickness),
                b = room.AlongWall(side, u1, radius - BackroomsLayout.WallHalfThickness),
                c = room.AlongWall(side, u1, radius + BackroomsLayout.WallHalfThickness),
                d = room.AlongWall(side, u0, radius + BackroomsLayout.WallHalfThickness);
            double level = room.Elevation + y;
            return Quad(new Point3D(a.X, level, a.Y), new Point3D(b.X, level, b.Y), new Point3D(c.X, level, c.Y),
                new Point3D(d.X, level, d.Y), Paint(0xD8D2C4), u1 - u0, .13);
        }

        private static readonly double[][] lampSpots =
        {
            new[] { 0.0, 0.0 }, new[] { -0.5, -0.5 }, new[] { 0.5, 0.5 }, new[] { -0.5, 0.5 }, new[] { 0.5, -0.5 }
        };

        private static void AddLamps(BackroomsLayout.Room room, double height, GeometryModel3D[] lights)
        {
            int count = Math.Min(LampSlots, LampCount(room.Index));
            double y = room.Elevation + height - .004;
            for (int k = 0; k < count; k++)
            {
                int slot = room.Index * LampSlots + k;
                if (slot >= lights.Length) break;
                // With one lamp it hangs in the middle; more lamps spread towards the corners.
                double x = room.Center.X + lampSpots[count == 1 ? 0 : k][0] * room.HalfWidth * (count <= 2 ? .9 : 1.1),
                    z = room.Center.Y + lampSpots[count == 1 ? 0 : k][1] * room.HalfDepth * (count <= 2 ? .9 : 1.1);
                var lamp = Quad(new Point3D(x - .3, y, z - .6), new Point3D(x + .3, y, z - .6), new Point3D(x + .3, y, z + .6),
                    new Point3D(x - .3, y, z + .6), Shared.LitLamp, .6, 1.2, false);
                lights[slot] = lamp;
            }
        }

        private static void AddStairs(Model3DGroup flights, Model3DGroup house, BackroomsLayout.Stairway stairway,
            double height, Material steps, Material wall)
        {
            Point bottom = stairway.Bottom, top = stairway.Top;
            Vector forward = top - bottom;
            double length = forward.Length;
            if (length < 1e-4) return;
            forward /= length;
            var across = new Vector(-forward.Y, forward.X) * BackroomsLayout.DoorHalf;
            double low = stairway.Lower.Elevation, rise = stairway.Upper.Elevation - low;
            int count = (int)StepCount(rise);
            Func<Point, double, Point3D> at = (p, y) => new Point3D(p.X, y, p.Y);
            for (int i = 0; i < count; i++)
            {
                Point front = bottom + forward * (length * i / count), back = bottom + forward * (length * (i + 1) / count);
                double below = low + rise * i / count, above = low + rise * (i + 1) / count;
                // The riser, then the tread, each across the whole width of the flight.
                flights.Children.Add(Quad(at(front - across, above), at(front + across, above), at(front + across, below),
                    at(front - across, below), steps, 2 * BackroomsLayout.DoorHalf, above - below, false));
                flights.Children.Add(Quad(at(front - across, above), at(back - across, above), at(back + across, above),
                    at(front + across, above), steps, length / count, 2 * BackroomsLayout.DoorHalf, false));
            }
            // The stairwell: two side walls from the lower floor up to the upper ceiling, its ceiling,
            // and the wall above the lower door up to that ceiling.
            double roof = stairway.Upper.Elevation + height;
            foreach (Vector side in new[] { across, -across })
                house.Children.Add(Quad(at(bottom + side, roof), at(top + side, roof), at(top + side, low), at(bottom + side, low), wall, length, roof - low));
            house.Children.Add(Quad(at(bottom - across, roof), at(top - across, roof), at(top + across, roof), at(bottom + across, roof), wall, length, 2 * BackroomsLayout.DoorHalf));
            house.Children.Add(Quad(at(bottom - across, roof), at(bottom + across, roof), at(bottom + across, low + height),
                at(bottom - across, low + height), wall, 2 * BackroomsLayout.DoorHalf, roof - low - height));
        }

        // Plan view: a dark mark for each hung artwork and a purple one for those on the floor.
        private static void AddMarkers(Model3DGroup house, BackroomsLayout layout)
        {
            Material hung = Paint(0x2B2B2B), ground = Paint(0x9B59D0);
            foreach (BackroomsLayout.Mount mount in layout.Mounts)
            {
                if (mount == null) continue;
                double bottom = mount.OnFloor ? .02 : mount.CenterHeight - mount.FrameHeight / 2;
                Point3D a = mount.WallPoint(-mount.Width / 2, bottom, .01), b = mount.WallPoint(mount.Width / 2, bottom, .01),
                    c = mount.WallPoint(mount.Width / 2, bottom + mount.FrameHeight, .01), d = mount.WallPoint(-mount.Width / 2, bottom + mount.FrameHeight, .01);
                house.Children.Add(Quad(d, c, b, a, mount.OnFloor ? ground : hung, 1, 1));
                if (mount.OnFloor)
                    house.Children.Add(Quad(mount.WallPoint(-mount.Width / 2, .01, .05), mount.WallPoint(mount.Width / 2, .01, .05),
                        mount.WallPoint(mount.Width / 2, .01, .5), mount.WallPoint(-mount.Width / 2, .01, .5), ground, 1, 1));
            }
        }
    }
}

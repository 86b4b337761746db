/*
 * Plans and renders a small set of blurred shadow figures that appear for short spans during a
 * gallery walk. Schedule deterministically turns a seed and a time window into one shadow per
 * shape, each with a start, duration, view-angle offset and travel direction. For a given pose,
 * Locate casts a ray along that offset through the layout's rooms to find the wall the shadow
 * lands on and where along it, sliding it with progress. Draw turns a shape index into a frozen
 * bitmap of that figure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus;

internal sealed class BackroomsShadow
{
    /// <summary>
    /// Schedule always returns exactly this many shadows when the window is non-empty, one for each
    /// shape index from 0 up to ShapeCount - 1.
    /// </summary>
    internal const int ShapeCount = 5;

    /// <summary>
    /// Start is measured from galleryStart, in the same unit as the times passed to Schedule.
    /// </summary>
    internal readonly double Start;
    internal readonly double Duration;
    /// <summary>
    /// Degrees added to the view angle in Locate; its sign always matches Direction.
    /// </summary>
    internal readonly double ViewOffset;
    internal readonly int Shape;
    /// <summary>
    /// Either -1 or +1; in Locate it chooses which way the shadow slides along the wall as progress
    /// advances.
    /// </summary>
    internal readonly int Direction;

    private BackroomsShadow(double start, double duration, double viewOffset, int shape, int direction)
    {
        Start = start;
        Duration = duration;
        ViewOffset = viewOffset;
        Shape = shape;
        Direction = direction;
    }

    /// <summary>
    /// The same seed and arguments always give the same schedule, because every random draw comes
    /// from one seeded Random in a fixed order. An empty or inverted gallery window gives an empty
    /// array.
    /// </summary>
    internal static BackroomsShadow[] Schedule(double clipDuration, double galleryStart, double galleryEnd, int seed)
    {
        if (galleryEnd <= galleryStart) return new BackroomsShadow[0];
        var random = new Random(unchecked(seed * 397 ^ 206621));
        int[] shapes = Enumerable.Range(0, ShapeCount).ToArray();
        // Fisher-Yates shuffle, so each shadow gets a different shape in a seed-dependent order.
        for (int i = shapes.Length - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            int value = shapes[i];
            shapes[i] = shapes[j];
            shapes[j] = value;
        }
        var values = new BackroomsShadow[ShapeCount];
        double globalStart = 0.0;
        double globalDrift = clipDuration / ShapeCount;
        // The clip is split into five equal slots starting at 0. If the gallery misses the first
        // slot or ends before the last slot starts, the gallery window itself is split instead.
        // Example: clip 50, gallery 5 to 45 keeps slots of 10, and the first slot is clamped to 5
        // to 10. A gallery from 12 to 30 uses five slots of 3.6 starting at 12.
        if (galleryStart >= globalDrift || galleryEnd <= (ShapeCount - 1) * globalDrift)
        {
            globalStart = galleryStart;
            globalDrift = (galleryEnd - galleryStart) / ShapeCount;
        }
        for (int number = 0; number < values.Length; number++)
        {
            double start = Math.Max(galleryStart, globalStart + number * globalDrift);
            double end = Math.Min(galleryEnd, globalStart + (number + 1) * globalDrift);
            // Between 0.48 and 0.78 long, but never more than half the slot.
            double duration = Math.Min((end - start) / 2.0, 0.48 + 0.30 * random.NextDouble());
            // Random placement that still keeps the whole shadow inside its slot.
            double begin = start + (end - start - duration) * random.NextDouble();
            int direction = random.Next(2) == 0 ? -1 : 1;
            values[number] = new BackroomsShadow(begin - galleryStart, duration,
                direction * (6.0 + 8.0 * random.NextDouble()), shapes[number], direction);
        }
        return values;
    }

    /// <summary>
    /// Follows a ray from the pose along its angle minus pan plus ViewOffset. When the ray leaves
    /// through a door it continues into the next room, until it hits solid wall. Returns false if
    /// no facing wall is found, if the hit falls inside an opening, or if the wall has less than
    /// 0.3 of usable length.
    /// </summary>
    internal bool Locate(BackroomsLayout layout, GalleryPose pose, double pan, double progress,
        out BackroomsLayout.Room surface, out int wall, out double offset)
    {
        var origin = new Point(pose.X, pose.Z);
        var room = layout.NearestRoom(pose);
        // Sine for X and cosine for Z, so angle 0 points along +Z.
        double angle = (pose.Angle - pan + ViewOffset) * Math.PI / 180.0;
        var ray = new Vector(Math.Sin(angle), Math.Cos(angle));
        surface = null;
        wall = 0;
        offset = 0.0;
        // Bounded by the room count so that door links forming a cycle cannot loop forever.
        for (int changes = 0; changes < layout.Rooms.Length; changes++)
        {
            double nearest = double.PositiveInfinity;
            for (int w = 0; w < 4; w++)
            {
                var outside = BackroomsLayout.Directions[w];
                double facing = Vector.Multiply(outside, ray);
                // Only walls the ray is moving toward can be hit.
                if (facing <= 1e-8) continue;
                // Distance along the ray to the wall's plane, from the room's WallRadius for that
                // side. The origin stays at the pose even after moving into another room.
                double distance = (room.WallRadius(w) - Vector.Multiply(outside, origin - room.Center)) / facing;
                if (distance >= 0.0 && distance < nearest)
                {
                    nearest = distance;
                    wall = w;
                }
            }
            if (double.IsInfinity(nearest)) return false;
            var normal = BackroomsLayout.Directions[wall];
            var tangent = new Vector(normal.Y, -normal.X);
            var hit = origin + nearest * ray;
            double lateral = Vector.Multiply(hit - room.Center, tangent);
            // A hit within 0.88 of the wall centre on a door wall passes through. The ray goes to
            // the neighbouring room, or to a stair link when there is no neighbour.
            if (room.Doors[wall] && Math.Abs(lateral) < 0.88)
            {
                int next = room.Neighbors[wall] >= 0 ? room.Neighbors[wall] : room.StairLinks[wall];
                if (next >= 0)
                {
                    room = layout.Rooms[next];
                    continue;
                }
            }
            // Keeps 0.48 clearance from the wall ends. Around a door, the span is limited to the
            // side of the door that was hit, also 0.48 clear of its 0.88 half-width.
            double limit = room.WallHalfLength(wall) - 0.48;
            double beginLimit = -limit, endLimit = limit;
            if (room.Doors[wall])
            {
                if (lateral < 0.0) endLimit = -(0.88 + 0.48);
                else beginLimit = 0.88 + 0.48;
            }
            var opening = room.Openings[wall];
            if (opening != null)
            {
                // An opening likewise limits the span to the side of it the hit lies on.
                if (lateral > opening.End) beginLimit = Math.Max(beginLimit, opening.End + 0.48);
                else if (lateral < opening.Start) endLimit = Math.Min(endLimit, opening.Start - 0.48);
                else return false;
            }
            if (endLimit - beginLimit < 0.3) return false;
            // Example: half-length 3 gives a limit of 2.52. With a door and a hit at lateral 1.5,
            // the span runs from 1.36 to 2.52, so length becomes 1.16. The start is centred on the
            // hit, then clamped to 1.36.
            double length = Math.Min(endLimit - beginLimit, Shape == 1 ? 0.80 : 1.65);
            double desired = Math.Max(beginLimit, Math.Min(endLimit - length, lateral - length / 2.0));
            // Moves across length as progress goes from 0 to 1, forward or reversed according to
            // Direction.
            offset = desired + length * (Direction > 0 ? progress : 1.0 - progress);
            surface = room;
            return true;
        }
        return false;
    }

    internal static BitmapSource Draw(int shape)
    {
        // Every figure is drawn on a 128 by 192 canvas with a 5-pixel Gaussian blur at half
        // opacity.
        var visual = new DrawingVisual { Effect = new System.Windows.Media.Effects.BlurEffect
        {
            Radius = 5.0, KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
        }, Opacity = 0.50 };
        var dark = new SolidColorBrush(Color.FromRgb(7, 8, 12));
        var halo = new SolidColorBrush(Color.FromArgb(80, 8, 9, 14));
        using (var ctx = visual.RenderOpen())
        {
            // Shape 0, and any index other than 1 to 4, falls through to the last branch.
            if (shape == 3)
            {
                ctx.DrawEllipse(halo, null, new Point(64, 86), 49, 62);
                ctx.DrawEllipse(dark, null, new Point(64, 73), 31, 31);
                var eye = new SolidColorBrush(Color.FromRgb(215, 223, 212));
                ctx.DrawEllipse(eye, null, new Point(53, 65), 4, 3.2);
                ctx.DrawEllipse(eye, null, new Point(75, 65), 4, 3.2);
                var mouth = new StreamGeometry();
                using (var mctx = mouth.Open())
                {
                    mctx.BeginFigure(new Point(47, 77), true, true);
                    mctx.QuadraticBezierTo(new Point(64, 91), new Point(81, 77), true, false);
                    mctx.QuadraticBezierTo(new Point(64, 104), new Point(47, 77), true, false);
                }
                ctx.DrawGeometry(eye, null, mouth);
            }
            else if (shape == 2)
            {
                ctx.DrawEllipse(halo, null, new Point(66, 94), 39, 67);
                Figure(ctx, dark, 59, 25, 77, 39, 78, 59, 91, 71, 100, 103, 91, 144, 82, 133,
                    67, 164, 64, 129, 44, 159, 44, 117, 24, 130, 34, 90, 43, 60, 44, 40);
            }
            else if (shape == 4)
            {
                ctx.DrawEllipse(dark, null, new Point(75, 34), 10, 13);
                Figure(ctx, dark, 68, 40, 79, 45, 70, 80, 75, 112, 103, 158, 95, 162, 65, 128,
                    57, 110, 52, 137, 29, 178, 21, 177, 42, 129, 45, 92, 48, 69);
                Figure(ctx, dark, 57, 55, 60, 68, 32, 89, 11, 125, 6, 122, 23, 81, 44, 64);
                Figure(ctx, dark, 69, 56, 76, 60, 91, 87, 118, 103, 121, 110, 86, 98, 63, 75);
            }
            else if (shape == 1)
            {
                ctx.DrawEllipse(halo, null, new Point(79, 93), 28, 62);
                ctx.DrawEllipse(dark, null, new Point(73, 35), 10, 14);
                Figure(ctx, dark, 68, 43, 82, 43, 91, 69, 90, 126, 84, 174, 76, 174, 74, 123,
                    68, 126, 62, 174, 55, 174, 56, 118, 59, 86, 51, 105, 46, 104, 49, 79, 57, 56);
            }
            else
            {
                ctx.DrawEllipse(dark, null, new Point(74, 34), 15, 17);
                Figure(ctx, dark, 57, 47, 76, 49, 84, 66, 100, 83, 118, 94, 109, 104, 87, 93,
                    73, 79, 69, 109, 95, 137, 113, 158, 104, 167, 80, 148, 57, 127, 48, 151,
                    26, 176, 15, 167, 37, 139, 43, 103, 49, 76, 35, 91, 13, 101, 9, 91, 26, 75, 42, 56);
            }
        }
        var bitmap = new RenderTargetBitmap(128, 192, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen so the bitmap can be shared and used from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Coordinates are x, y pairs. The first pair starts a closed, filled figure, and each later
    /// pair adds a straight edge.
    /// </summary>
    private static void Figure(DrawingContext ctx, Brush fill, params double[] coordinates)
    {
        var geometry = new StreamGeometry();
        using (var gctx = geometry.Open())
        {
            gctx.BeginFigure(new Point(coordinates[0], coordinates[1]), true, true);
            for (int i = 2; i < coordinates.Length; i += 2)
                gctx.LineTo(new Point(coordinates[i], coordinates[i + 1]), true, false);
        }
        ctx.DrawGeometry(fill, null, geometry);
    }
}

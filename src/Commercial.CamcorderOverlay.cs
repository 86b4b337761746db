/*
 * Draws a camcorder-style viewfinder over content: a rounded frame, four corner brackets, a red
 * dot with a REC timer, a right-aligned format label, a battery gauge and fixed grain specks. All
 * geometry is laid out in a 960 by 400 design space and scaled uniformly to fit. Update feeds it
 * elapsed seconds and progress, and it redraws only when those change. The battery shows the
 * remaining charge as one minus progress.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ExplorateurPlus
{
    internal sealed class CamcorderOverlay : FrameworkElement
    {
        private static readonly Pen edge = CreatePen(Color.FromArgb(230, 250, 250, 245), 1.65);
        private static readonly Pen outline = CreatePen(Color.FromArgb(160, 0, 0, 0), 4);
        private static readonly Brush amber = BrushOf(Color.FromRgb(255, 164, 64));
        private static readonly Brush red = BrushOf(Color.FromRgb(232, 29, 41));
        private static readonly Brush grain = BrushOf(Color.FromArgb(46, 236, 234, 224));
        private static readonly Brush labelShadow = BrushOf(Color.FromArgb(190, 0, 0, 0));
        private static readonly Typeface type = new Typeface("Consolas");
        /// <summary>
        /// Grain positions are generated once per process and shared by every instance, so the
        /// pattern does not move between frames.
        /// </summary>
        private static readonly Point[] specks = CreateSpecks();
        private readonly string format;
        /// <summary>
        /// charge starts full (1) so a new overlay shows a full battery before the first Update.
        /// </summary>
        private double seconds, charge = 1;

        internal CamcorderOverlay(string format)
        {
            this.format = format;
            IsHitTestVisible = false;
            ClipToBounds = true;
        }

        /// <summary>
        /// Clamps elapsed to at least 0 and progress to 0..1, then stores charge as 1 - progress.
        /// For example, progress 0.3 gives charge 0.7. Unchanged values skip InvalidateVisual to
        /// avoid needless redraws.
        /// </summary>
        internal void Update(double elapsed, double progress)
        {
            elapsed = Math.Max(0, elapsed); progress = Math.Max(0, Math.Min(1, progress));
            if (seconds == elapsed && charge == 1 - progress) return;
            seconds = elapsed; charge = 1 - progress; InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            // Uniform scale from the tighter axis. For example, 480 by 400 gives min(0.5, 1) =
            // 0.5, so the design width becomes 960 and the height 800, and every coordinate below
            // is in these scaled units.
            double scale = Math.Min(ActualWidth / 960, ActualHeight / 400);
            double width = ActualWidth / scale, height = ActualHeight / scale;
            dc.PushTransform(new ScaleTransform(scale, scale));
            Rect frame = new Rect(width * 0.05, height * 0.05, width * 0.9, height * 0.9);
            // Each shape is stroked twice: first with the wide translucent dark pen as an outline,
            // then with the thin light pen on top.
            dc.DrawRoundedRectangle(null, outline, frame, 9, 9);
            dc.DrawRoundedRectangle(null, edge, frame, 9, 9);
            double left = width * 0.1, right = width * 0.9, top = height * 0.1, bottom = height * 0.9;
            StreamGeometry corners = new StreamGeometry();
            using (StreamGeometryContext path = corners.Open())
            {
                // The sign arguments mirror one bracket shape into each corner, so the arms always
                // point inward.
                Corner(path, left, top, 1, 1); Corner(path, right, top, -1, 1);
                Corner(path, left, bottom, 1, -1); Corner(path, right, bottom, -1, -1);
            }
            dc.DrawGeometry(null, outline, corners); dc.DrawGeometry(null, edge, corners);
            double textTop = top + 16;
            // The dark circle is slightly larger and one unit lower than the red dot, giving it a
            // shadow.
            dc.DrawEllipse(labelShadow, null, new Point(left + 45, textTop + 13), 14, 14); dc.DrawEllipse(red, null, new Point(left + 45, textTop + 12), 12, 12);
            DrawLabel(dc, "REC " + SlideshowVideo.DurationText(Math.Floor(seconds)), amber, new Point(left + 64, textTop), 25, false);
            DrawLabel(dc, format, Brushes.White, new Point(right - 33, textTop + 3), 20, true);
            Rect battery = new Rect(left + 39, bottom - 36, 76, 21);
            dc.DrawRoundedRectangle(labelShadow, outline, battery, 2, 2); dc.DrawRoundedRectangle(null, edge, battery, 2, 2);
            dc.DrawRectangle(Brushes.White, null, new Rect(battery.Right + 1, battery.Y + 6, 4, battery.Height - 12));
            // The inner fill width is (76 - 6) * charge, so charge 0.5 fills 35 units; at zero
            // charge no fill is drawn.
            if (charge > 0) dc.DrawRectangle(Brushes.White, null, new Rect(battery.X + 3, battery.Y + 3, (battery.Width - 6) * charge, battery.Height - 6));
            // The small epsilon keeps floating error from rounding up: 0.07 * 100 is
            // 7.000000000000001, which shows 7 rather than 8. Any positive charge still shows at
            // least 1 %.
            int percentage = charge == 0 ? 0 : (int)Math.Ceiling(charge * 100 - .00000001);
            DrawLabel(dc, percentage + " %", Brushes.White, new Point(battery.Right + 13, battery.Y + 2), 16, false);
            foreach (Point grainPoint in specks)
                dc.DrawRectangle(grain, null, new Rect(grainPoint.X * width, grainPoint.Y * height, grainPoint.X < .35 ? 2 : 1, .8));
            dc.Pop();
        }

        /// <summary>
        /// Adds one open, unfilled bracket: a 75-unit arm along y, a quadratic bend of radius 14 at
        /// the corner point, and a 125-unit arm along x, with the signs choosing the direction.
        /// </summary>
        private static void Corner(StreamGeometryContext path, double x, double y, int horizontal, int vertical)
        {
            path.BeginFigure(new Point(x, y + vertical * 75), false, false); path.LineTo(new Point(x, y + vertical * 14), true, false);
            path.QuadraticBezierTo(new Point(x, y), new Point(x + horizontal * 14, y), true, false); path.LineTo(new Point(x + horizontal * 125, y), true, false);
        }

        private void DrawLabel(DrawingContext dc, string label, Brush brush, Point origin, double size, bool alignRight)
        {
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, type, size, brush, dpi);
            // For right alignment the origin is the text's right edge, so the measured width is
            // subtracted.
            if (alignRight) origin.X -= text.Width;
            FormattedText casing = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, type, size, labelShadow, dpi);
            // The shadow copy goes first, offset by (1, 2), so the coloured text is drawn over it.
            dc.DrawText(casing, origin + new Vector(1, 2)); dc.DrawText(text, origin);
        }

        private static Point[] CreateSpecks()
        {
            // Fixed seed, so the same 72 specks come out on every run.
            Random random = new Random(87); Point[] result = new Point[72];
            for (int k = 0; k < result.Length; k++) result[k] = new Point(random.NextDouble(), random.NextDouble());
            return result;
        }

        private static Brush BrushOf(Color color) { SolidColorBrush brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
        /// <summary>
        /// Frozen pens and brushes can be shared by all instances and render threads without
        /// copies.
        /// </summary>
        private static Pen CreatePen(Color color, double width) { Pen pen = new Pen(BrushOf(color), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; pen.Freeze(); return pen; }
    }
}

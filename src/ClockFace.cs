/*
 * Draws a square analogue-and-digital clock face in a 400-unit design space that is scaled to the
 * element's smaller side. OnRender normalizes the public Options, resolves local time from
 * FixedUtc or the current UTC time, and derives one ink brush from the configured colour. It then
 * lays out the seconds ring, the title, the locality, weather, weekday, seven-segment time, date
 * and name-day rows. The public fields are set from outside; the face reads them only when it
 * renders, so callers must invalidate it after changing any of them.
 */
using System;
using System.Linq;

namespace ExplorateurPlus
{
    public sealed class ClockFace : System.Windows.FrameworkElement
    {
        public ClockOptions Options = new ClockOptions();
        public bool English;
        /// <summary>
        /// When set, replaces the current UTC time as the instant shown; when null, each render
        /// reads DateTime.UtcNow.
        /// </summary>
        public System.Nullable<DateTime> FixedUtc;
        public ClockWeatherData Weather;
        /// <summary>
        /// Fallback text shown on the weather line only while Weather is null; if this is also
        /// null, a fixed "unavailable" message is used.
        /// </summary>
        public string WeatherState;
        public ClockFace()
        {
            Focusable = false;
            IsHitTestVisible = true;
        }
        /// <summary>
        /// Draws text centred horizontally within a box that starts at x and is width wide, with
        /// the culture chosen by English. Text longer than the box is cut with an ellipsis, and
        /// null is drawn as empty text.
        /// </summary>
        private void Text(System.Windows.Media.DrawingContext dc, string text, double size,
            double x, double y, double width, System.Windows.Media.Brush brush,
            bool bold = false, double height = 50)
        {
            var formatted = new System.Windows.Media.FormattedText(
                text ?? "", System.Globalization.CultureInfo.GetCultureInfo(English ? "en-US" : "fr-FR"),
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal,
                    bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    System.Windows.FontStretches.Normal), size, brush,
                System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = width, MaxTextHeight = height,
                TextAlignment = System.Windows.TextAlignment.Center,
                Trimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            dc.DrawText(formatted, new System.Windows.Point(x, y));
        }
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            base.OnRender(dc);
            // For a 300×200 element, side is 200, so the origin shifts by (50, 0) and the scale is
            // 0.5; every coordinate below is in 0–400 units.
            double side = Math.Min(ActualWidth, ActualHeight);
            // Returns before any transform is pushed, so the two Pops at the end stay balanced.
            if (side < 1) return;
            dc.PushTransform(new System.Windows.Media.TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2));
            dc.PushTransform(new System.Windows.Media.ScaleTransform(side / 400, side / 400));
            var o = Options.Normalized();
            var local = o.At(FixedUtc ?? DateTime.UtcNow);
            var background = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(o.Color);
            // Ink colour comes from the configured colour, adjusted against a black background
            // with 4.5 passed as the target. The dim brush is a 20%-opacity copy of it.
            var primary = new System.Windows.Media.SolidColorBrush(ContrastColors.AdjustInk(background, new ContrastColors.BackgroundRange(System.Windows.Media.Brushes.Black), 4.5));
            var dim = primary.Clone(); dim.Opacity = .2;
            dc.DrawEllipse(System.Windows.Media.Brushes.Black,
                new System.Windows.Media.Pen(primary, 3), new System.Windows.Point(200, 200), 196, 196);
            for (int i = 0; i < 60; i++)
            {
                // Tick 0 sits at 12 o'clock, and angles grow clockwise because screen y points
                // down. Every fifth tick starts further in (179 instead of 188) and is drawn
                // thicker.
                double a = i * Math.PI / 30 - Math.PI / 2;
                double inner = i % 5 == 0 ? 179 : 188;
                var p1 = new System.Windows.Point(200 + inner * Math.Cos(a), 200 + inner * Math.Sin(a));
                var p2 = new System.Windows.Point(200 + 193 * Math.Cos(a), 200 + 193 * Math.Sin(a));
                // Ticks up to and including the current second use full ink, so the ring fills as
                // the minute passes.
                dc.DrawLine(new System.Windows.Media.Pen(i <= local.Second ? primary : dim, i % 5 == 0 ? 3 : 1.2), p1, p2);
            }
            Text(dc, "Browser++", 12, 90, 48, 220, primary, true);
            // A weather city takes priority over the plain location, but only when weather is
            // enabled and a city is set.
            string locality = o.WeatherEnabled && o.HasWeatherCity ? o.WeatherCity : o.Location;
            if (o.ShowLocation) Text(dc,
                string.IsNullOrWhiteSpace(locality)
                    ? (English ? "LOCAL TIME" : "HEURE LOCALE")
                    : locality.ToUpper(System.Globalization.CultureInfo.GetCultureInfo(English ? "en-US" : "fr-FR")),
                16, 65, 76, 270, primary, true, 24);
            if (o.WeatherEnabled) Text(dc,
                Weather != null ? Weather.Summary(English) : WeatherState ?? (English ? "Weather unavailable" : "Météo indisponible"),
                12, 60, 98, 280, primary, false, 18);
            string[] d = English
                ? new[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" }
                : new[] { "LUN", "MAR", "MER", "JEU", "VEN", "SAM", "DIM" };
            // DayOfWeek counts from Sunday as 0, so Monday (1) maps to 0 and Sunday (0) maps to 6,
            // matching the Monday-first label array.
            int day = ((int)local.DayOfWeek + 6) % 7;
            for (int i = 0; i < 7; i++) Text(dc, d[i], 12, 59 + i * 40, o.WeatherEnabled ? 134 : 128, 40,
                i == day ? primary : dim, true);
            dc.DrawRoundedRectangle(primary, null, new System.Windows.Rect(38, 153, 324, 96), 16, 16);
            string time = o.TimeText(local);
            // Each digit advances 31 units and each colon 11. For "12:34" the width is 135, so the
            // scale is min(1.43, 2.15) = 1.43 and x starts at (400 − 193.05) / 2 ≈ 103.5. For
            // "12:34:56" the width is 208, the scale is 290/208 ≈ 1.394, and the time fills 290
            // units starting at 55.
            double unit = time.Sum(c => c == ':' ? 11.0 : 31.0);
            double scale = Math.Min(1.43, 290 / unit);
            double x = (400 - unit * scale) / 2;
            foreach (char c in time) { Digit(dc, c, x, 165, scale); x += (c == ':' ? 11 : 31) * scale; }
            // The AM/PM marker always uses en-US, whatever the display language.
            Text(dc, o.Use24Hour ? "24H" : local.ToString("tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
                o.WeatherEnabled ? 9 : 10, 153, o.WeatherEnabled ? 118 : 112, 94, primary, true);
            if (o.ShowDate) Text(dc, o.DateText(local, English), 22, 72, 261, 256, primary, true);
            // When a weather reading exists, a details line is added. The name-day rows then move
            // down and use smaller fonts, with the compact name list.
            bool extraLines = o.WeatherEnabled && Weather != null;
            if (extraLines) Text(dc, Weather.Details(English) + " · " + o.At(Weather.ValidUtc).ToString("HH:mm"),
                10, 70, 287, 260, primary, false, 34);
            if (o.ShowNameDay)
            {
                Text(dc, English ? "NAME DAY · FRENCH CALENDAR" : "FÊTE DU JOUR", extraLines ? 9 : 10,
                    70, extraLines ? 327 : 302, 260, primary, true);
                Text(dc, extraLines ? CompactNameDay(local) : SaintCalendar.For(local),
                    extraLines ? 11 : 13, extraLines ? 110 : 70, extraLines ? 345 : 321,
                    extraLines ? 180 : 260, primary, false, extraLines ? 28 : 50);
            }
            if (o.WeatherEnabled)
                Text(dc, "Open-Meteo", 8, 150, 379, 100, primary, false, 12);
            // Matches the translate and scale pushed at the start of the render.
            dc.Pop(); dc.Pop();
        }

        // Keeps each ecclesiastical name but removes its descriptive epithet in compact mode.
        private static string CompactNameDay(DateTime date)
        {
            // Splits the calendar text on '·' and trims each part. A part without a St-/Ste-
            // prefix is kept unchanged. Otherwise the prefix is removed and the text is cut at the
            // first match of each stop string in turn. For example, "St-Paul de la Croix" becomes
            // "Paul", and "Ste-Marie, vierge" becomes "Marie". A stop at index 0 is ignored, so
            // the name is never emptied.
            return string.Join(" · ", SaintCalendar.For(date).Split('·').Select(name =>
            {
                string value = name.Trim();
                if (!value.StartsWith("St-", StringComparison.Ordinal)
                    && !value.StartsWith("Ste-", StringComparison.Ordinal)) return value;
                value = value.Substring(value.IndexOf('-') + 1);
                foreach (var stop in new[] { " de ", " du ", " d’", " d'", " le ", " la ", "," })
                {
                    int index = value.IndexOf(stop, StringComparison.Ordinal);
                    if (index > 0) value = value.Substring(0, index);
                }
                return value;
            }));
        }
        /// <summary>
        /// Per-digit bit masks indexed by c − '0'; bit i selects polygons[i] in Digit.
        /// </summary>
        static readonly int[] Segments = { 0x3f, 6, 0x5b, 0x4f, 0x66, 0x6d, 0x7d, 7,
         0x7f,0x6f };
        /// <summary>
        /// Draws one glyph at (x, y) in a local 0–25 by 0–54 box, scaled uniformly. Lit segments
        /// are solid black on the ink panel, and unlit ones use 35-alpha black so the full figure
        /// shows faintly.
        /// </summary>
        static void Digit(System.Windows.Media.DrawingContext dc, char c, double x, double y, double scale)
        {
            dc.PushTransform(new System.Windows.Media.TranslateTransform(x, y));
            dc.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
            if (c == ':')
            {
                dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(3, 15, 4, 5));
                dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(3, 36, 4, 5));
            }
            else
            {
                int mask = Segments[c - '0'];
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(35, 0, 0, 0));
                var polygons = new[]
                {
                    new[]{new System.Windows.Point(4,0),new System.Windows.Point(24,0),new System.Windows.Point(21,4),new System.Windows.Point(7,4)},
                    new[]{new System.Windows.Point(25,1),new System.Windows.Point(25,26),new System.Windows.Point(21,23),new System.Windows.Point(21,6)},
                    new[]{new System.Windows.Point(25,28),new System.Windows.Point(25,53),new System.Windows.Point(21,49),new System.Windows.Point(21,31)},
                    new[]{new System.Windows.Point(4,54),new System.Windows.Point(24,54),new System.Windows.Point(21,50),new System.Windows.Point(7,50)},
                    new[]{new System.Windows.Point(3,28),new System.Windows.Point(7,31),new System.Windows.Point(7,49),new System.Windows.Point(3,53)},
                    new[]{new System.Windows.Point(3,1),new System.Windows.Point(7,6),new System.Windows.Point(7,23),new System.Windows.Point(3,26)},
                    new[]{new System.Windows.Point(4,27),new System.Windows.Point(7,25),new System.Windows.Point(21,25),new System.Windows.Point(24,27),new System.Windows.Point(21,29),new System.Windows.Point(7,29)}
                };
                for (int i = 0; i < polygons.Length; i++)
                {
                    var geometry = new System.Windows.Media.StreamGeometry();
                    using (var context = geometry.Open())
                    {
                        context.BeginFigure(polygons[i][0], true, true);
                        // The figure is filled and closed back to its first point, so each polygon
                        // lists its corners only once.
                        context.PolyLineTo(polygons[i].Skip(1).ToArray(), true, false);
                    }
                    dc.DrawGeometry((mask & (1 << i)) != 0 ? System.Windows.Media.Brushes.Black : brush, null, geometry);
                }
            }
            dc.Pop(); dc.Pop();
        }
    }
}

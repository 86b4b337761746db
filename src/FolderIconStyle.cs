/*
 * Renders 256-pixel folder images from vector shapes: a back panel, a gradient front panel and a
 * highlight line, coloured by a theme. On top it draws either one of eight built-in symbols or a
 * supplied image. Model picks a symbol and its matching theme by index, and FromIcon puts a
 * caller's image on a chosen theme. All shapes and colour strings are built once in the static
 * constructor and frozen for reuse.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal static class FolderIconStyle
    {
        private static readonly Geometry Back,
            Front, Edge;

        private static readonly Geometry[] Symbols;

        /// <summary>
        /// One row for each Theme value, in enum order. The columns are read as: 0 for the back
        /// panel and the front outline, 1 and 2 for the ends of the front gradient.
        /// </summary>
        private static readonly string[,] Colors;

        /// <summary>
        /// Freezing makes the parsed geometry read-only, so the shared static shapes can be drawn
        /// from any thread.
        /// </summary>
        private static Geometry Shape(string path)
        {
            Geometry result = Geometry.Parse(path);
            result.Freeze();
            return result;
        }
        private static Color ColorAt(Theme theme, int index)
        {
            return (Color)ColorConverter.ConvertFromString(
                Colors[(int)theme, index]);
        }

        /// <summary>
        /// Index must be 0 to 7, because ModelThemes and Symbols both hold eight entries at
        /// matching positions.
        /// </summary>
        internal static BitmapSource Model(int index)
        {
            return Render(index, null, ModelThemes[index]);
        }
        internal static BitmapSource FromIcon(BitmapSource icon, Theme theme = Theme.Blue)
        {
            return icon == null ? null : Render(-1, icon, theme);
        }
        private static readonly Theme[] ModelThemes = new Theme[]
        {
            Theme.Blue, Theme.Slate, Theme.Teal, Theme.Blue,
            Theme.Coral, Theme.Violet, Theme.Violet, Theme.Blue
        };
        /// <summary>
        /// A model of -1 selects the image branch, and only FromIcon passes it, always with a
        /// non-null icon.
        /// </summary>
        private static BitmapSource Render(int model, BitmapSource icon,
                                           Theme theme)
        {
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawGeometry(new SolidColorBrush(ColorAt(theme, 0)),
                    null, Back);
                var gradient = new LinearGradientBrush(ColorAt(theme, 1),
                    ColorAt(theme, 2), new Point(0, 0), new Point(.85, 1));
                context.DrawGeometry(gradient,
                    new System.Windows.Media.Pen(new SolidColorBrush(
                        ColorAt(theme, 0)), .8), Front);
                context.DrawGeometry(null,
                    new System.Windows.Media.Pen(new SolidColorBrush(
                        Color.FromArgb(120, 255, 255, 255)), 1), Edge);
                if (model >= 0)
                {
                    // The symbol is drawn first one unit lower in a translucent dark colour,
                    // giving a drop shadow beneath the light symbol.
                    var shadow = new TranslateTransform(0, 1);
                    context.PushTransform(shadow);
                    context.DrawGeometry(new SolidColorBrush(
                        Color.FromArgb(90, 11, 23, 51)), null, Symbols[model]);
                    context.Pop();
                    context.DrawGeometry(Brushes.WhiteSmoke, null, Symbols[model]);
                }
                else
                {
                    context.DrawRoundedRectangle(new SolidColorBrush(
                        Color.FromArgb(210, 248, 252, 255)), null,
                        new Rect(28, 41, 40, 39), 6, 6);
                    // Scales the image so its longer side is 33 units and centres it at (48,
                    // 60.5). For example, a 64 by 32 image becomes 33 by 16.5.
                    double scale = 33D / Math.Max(icon.PixelWidth,
                        icon.PixelHeight);
                    double width = icon.PixelWidth * scale;
                    double height = icon.PixelHeight * scale;
                    context.DrawImage(icon, new Rect(48 - width / 2,
                        60.5 - height / 2, width, height));
                }
            }

            // At 256 DPI, the 256 pixels cover 96 device-independent units, which matches the
            // roughly 0 to 96 coordinate space the shapes use.
            var target = new RenderTargetBitmap(256, 256, 256, 256,
                PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }

        static FolderIconStyle()
        {
            Back = Shape("M6,31 Q6,23 14,23 L31,23 Q35,23 38,27 L43,33 L81,33 Q90,33 90,42 L90,76 Q90,83 82,83 L14,83 Q6,83 6,75 Z");
            Front = Shape("M6,44 Q6,38 14,38 L84,38 Q90,38 90,44 L90,75 Q90,83 82,83 L14,83 Q6,83 6,75 Z");
            Edge = Shape("M12,40 L84,40");
            // Each "F0" path uses the even-odd fill rule, so its inner subpaths cut holes in the
            // outer outline.
            Symbols = new[]
            {
                Shape("F0 M30,47 L66,47 L66,69 L30,69 Z M34,51 L34,65 L62,65 L62,51 Z M46,69 L50,69 L50,74 L57,74 L57,77 L39,77 L39,74 L46,74 Z"),
                Shape("F0 M35,45 L53,45 L61,53 L61,76 L35,76 Z M40,51 L40,71 L56,71 L56,55 L51,55 L51,50 L40,50 Z M43,58 L53,58 L53,61 L43,61 Z M43,64 L53,64 L53,67 L43,67 Z"),
                Shape("M45,45 L51,45 L51,61 L57,55 L61,59 L48,72 L35,59 L39,55 L45,61 Z M32,73 L64,73 L64,77 L32,77 Z"),
                Shape("F0 M29,46 L67,46 L67,77 L29,77 Z M33,50 L33,73 L63,73 L63,50 Z M34,70 L43,59 L49,66 L55,58 L62,70 L62,73 L34,73 Z M54,54 A3,3 0 1 0 60,54 A3,3 0 1 0 54,54"),
                Shape("M43,49 L62,44 L62,67 Q62,72 56,73 Q50,74 50,69 Q50,64 57,63 L57,52 L48,54 L48,72 Q48,77 42,78 Q36,79 36,74 Q36,69 43,68 Z"),
                Shape("F0 M29,47 L67,47 L67,76 L29,76 Z M34,51 L34,55 L38,55 L38,51 Z M34,59 L34,64 L38,64 L38,59 Z M34,68 L34,72 L38,72 L38,68 Z M58,51 L58,55 L62,55 L62,51 Z M58,59 L58,64 L62,64 L62,59 Z M58,68 L58,72 L62,72 L62,68 Z M44,53 L44,70 L55,61.5 Z"),
                Shape("F0 M44,45 L52,45 L53,50 L57,52 L62,50 L66,57 L62,60 L62,64 L66,67 L62,74 L57,72 L53,74 L52,79 L44,79 L43,74 L39,72 L34,74 L30,67 L34,64 L34,60 L30,57 L34,50 L39,52 L43,50 Z M48,55 A7,7 0 1 0 48,69 A7,7 0 1 0 48,55 Z"),
                Shape("F0 M31,48 L65,48 L65,69 L72,74 L72,77 L24,77 L24,74 L31,69 Z M35,52 L35,68 L61,68 L61,52 Z M43,73 L53,73 L55,75 L41,75 Z")
            };
            Colors = new[,]
            {
                { "#0B559D", "#32BBF0", "#0561BA" },
                { "#374F6E", "#829FB9", "#3D5E81" },
                { "#076B63", "#31C8A7", "#087B74" },
                { "#9D4527", "#EF9950", "#B64176" },
                { "#5834A1", "#AC77EE", "#6538BD" },
                { "#A45913", "#F3B957", "#BC6517" }
            };
        }

        /// <summary>
        /// The numeric values index the rows of Colors, so members and rows must stay in the same
        /// order.
        /// </summary>
        internal enum Theme { Blue, Slate, Teal, Coral, Violet, Amber }
    }
}

/*
 * Supplies folder images. It loads an embedded base folder picture once, recolours it to a
 * requested tint with a bounded cache, and can overlay a preview picture on it. ConfigureDefault
 * records an optional user image file. Draw then returns that image instead of the tinted base
 * whenever the tint is the standard one and no preview is given. LoadImage reads icons or other
 * images from disk and returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal static class FolderIcon
    {
        private static readonly Lazy<BitmapSource> original =
            new Lazy<BitmapSource>(Load);
        private static readonly Dictionary<System.Windows.Media.Color, BitmapSource>
            colors = new Dictionary<System.Windows.Media.Color, BitmapSource>();
        private static string defaultPath = "";
        private static DateTime defaultStamp = DateTime.MinValue;
        private static BitmapSource defaultIcon;
        internal static ImageSource Standard { get { return original.Value; } }
        /// <summary>
        /// Loads the configured image and reports whether anything visible may have changed: a
        /// different path, an image that appeared or disappeared, or a new write time on the same
        /// file. Callers can therefore refresh icons after the file is edited in place. An empty
        /// path removes the custom default.
        /// </summary>
        internal static bool ConfigureDefault(string path)
        {
            path = (path ?? "").Trim();
            BitmapSource icon = path.Length == 0 ? null : LoadImage(path);
            DateTime stamp = DateTime.MinValue;
            try { if (icon != null) stamp = File.GetLastWriteTimeUtc(path); }
            catch (Exception) { }
            bool changed = !string.Equals(path, defaultPath, StringComparison.OrdinalIgnoreCase) ||
                (icon == null) != (defaultIcon == null) || stamp != defaultStamp;
            defaultPath = path;
            defaultStamp = stamp;
            defaultIcon = icon;
            return changed;
        }
        internal static BitmapSource LoadImage(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // For .ico files the widest frame is kept, converted to Bgra32 and frozen. The
                // stream is opened with sharing for reading, writing and deleting, so other
                // programs holding the file do not block the read.
                if (string.Equals(Path.GetExtension(path), ".ico",
                    StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.Read | FileShare.Write |
                        FileShare.Delete))
                    {
                        var decoder = BitmapDecoder.Create(stream,
                            BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad);
                        BitmapSource frame = null;
                        foreach (BitmapFrame item in decoder.Frames)
                            if (frame == null || item.PixelWidth > frame.PixelWidth)
                                frame = item;
                        if (frame == null) return null;
                        var result = new FormatConvertedBitmap(frame,
                            PixelFormats.Bgra32, null, 0);
                        result.Freeze();
                        return result;
                    }
                }
                return ThumbnailService.ReadImage(path);
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Runs once through the Lazy field. A missing resource throws here and again on every
        /// later access to the Lazy value.
        /// </summary>
        private static BitmapSource Load()
        {
            using (Stream stream = typeof(FolderIcon).Assembly
                .GetManifestResourceStream("folder.png"))
            {
                if (stream == null)
                    throw new InvalidDataException("L’icône de dossier est absente.");
                var frame = BitmapFrame.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var icon = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                icon.Freeze();
                return icon;
            }
        }
        /// <summary>
        /// Recolours the base image. Empty, unparsable or standard tints return it unchanged.
        /// Results are cached by the parsed colour, so "#fff" and "#FFFFFFFF" share one entry. The
        /// cache is emptied once it reaches 64 colours.
        /// </summary>
        private static BitmapSource BaseIcon(string tint)
        {
            BitmapSource icon = original.Value;
            if (string.IsNullOrWhiteSpace(tint)) return icon;
            if (tint.Equals("#B68932", StringComparison.OrdinalIgnoreCase)) return icon;
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(tint); }
            catch (FormatException) { return icon; }
            BitmapSource cached;
            if (colors.TryGetValue(color, out cached)) return cached;
            int stride = icon.PixelWidth * 4;
            var pixels = new byte[stride * icon.PixelHeight];
            icon.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Fully transparent pixels keep their colour bytes. Alpha is never changed, so the
                // shape's outline is preserved.
                if (pixels[i + 3] == 0) continue;
                // Bytes are in B, G, R, A order, so this weights red 3, green 6 and blue 1 out of
                // 10.
                int brightness = (pixels[i + 2] * 3 + pixels[i + 1] * 6 +
                    pixels[i]) / 10;
                pixels[i] = Tint(color.B, brightness);
                pixels[i + 1] = Tint(color.G, brightness);
                pixels[i + 2] = Tint(color.R, brightness);
            }
            cached = BitmapSource.Create(icon.PixelWidth, icon.PixelHeight, 96, 96,
                PixelFormats.Bgra32, null, pixels, stride);
            cached.Freeze();
            if (colors.Count >= 64) colors.Clear();
            colors[color] = cached;
            return cached;
        }
        private static bool IsStandardTint(string tint)
        {
            return string.IsNullOrWhiteSpace(tint) ||
                tint.Equals("#B68932", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Below brightness 180 the tint colour is darkened in proportion, so channel 200 at
        /// brightness 90 gives 100. From 180 up it is blended toward white, reaching halfway at
        /// 255: channel 100 gives 100 + 155*75/150 = 177.
        /// </summary>
        private static byte Tint(byte channel, int brightness)
        {
            return (byte)(brightness < 180
                ? channel * brightness / 180
                : channel + (255 - channel) * (brightness - 180) / 150);
        }
        /// <summary>
        /// With a preview, the image is drawn in a 100 by 100 space with a white rounded card whose
        /// top-left corner is at (23,40) and which measures 54 by 37. The preview is scaled to
        /// cover the card and is then clipped to it. A 200 by 100 preview uses scale max(0.27,
        /// 0.37) = 0.37, becomes 74 by 37, and starts at x = 23 + (54 - 74)/2 = 13.
        /// </summary>
        internal static ImageSource Draw(string tint,
                                         BitmapSource preview = null)
        {
            if (preview == null && defaultIcon != null && IsStandardTint(tint))
                return defaultIcon;
            BitmapSource icon = BaseIcon(tint);
            if (preview == null) return icon;
            var visual = new DrawingGroup();
            using (DrawingContext context = visual.Open())
            {
                context.DrawImage(icon, new Rect(0, 0, 100, 100));
                Rect paper = new Rect(23, 40, 54, 37);
                context.DrawRoundedRectangle(Brushes.White,
                    new System.Windows.Media.Pen(Brushes.White, 2), paper, 3, 3);
                context.PushClip(new RectangleGeometry(paper, 3, 3));
                double scale = Math.Max(paper.Width / preview.PixelWidth,
                    paper.Height / preview.PixelHeight);
                double width = preview.PixelWidth * scale;
                double height = preview.PixelHeight * scale;
                context.DrawImage(preview, new Rect(paper.X + (paper.Width - width) / 2,
                    paper.Y + (paper.Height - height) / 2, width, height));
                context.Pop();
            }
            var drawing = new DrawingImage(visual);
            drawing.Freeze();
            return drawing;
        }
    }
}

using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    /// <summary>SVG drawings in the slideshow, rasterised by the Svg package.</summary>
    internal static class SlideshowSvg
    {
        internal const int LongestSide = 2048;

        /// <summary>The drawing at up to 2048 pixels on its longest side, frozen.</summary>
        internal static Task<BitmapSource> LoadPreview(string path)
        {
            return Task.Run(() => Draw(path, LongestSide));
        }

        /// <summary>The drawing at longestSide pixels on its longest side, frozen.</summary>
        internal static BitmapSource Draw(string path, int longestSide)
        {
            var document = Svg.SvgDocument.Open<Svg.SvgDocument>(path);
            System.Drawing.SizeF size = document.GetDimensions();
            double width = size.Width > 0 ? size.Width : longestSide, height = size.Height > 0 ? size.Height : longestSide;
            double scale = longestSide / Math.Max(width, height);
            using (System.Drawing.Bitmap raster = document.Draw(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale))))
            using (var memory = new MemoryStream())
            {
                raster.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                var image = new BitmapImage();
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = memory; image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

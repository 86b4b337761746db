using System;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    /// <summary>The kinds of file the slideshow shows, by extension.</summary>
    internal static class SlideshowCatalog
    {
        private static readonly string[] images = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".dib", ".tif", ".tiff",
            ".webp", ".heic", ".heif", ".avif", ".ico", ".jxr", ".wdp" };
        private static readonly string[] vectors = { ".svg", ".svgz" };

        private static bool Has(string[] extensions, string name)
        {
            string extension = Path.GetExtension(name ?? "");
            return extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A raster picture (an archive entry name or a path).</summary>
        internal static bool IsImage(string name) { return Has(images, name); }

        /// <summary>A vector drawing, shown through SlideshowSvg.</summary>
        internal static bool IsVector(string name) { return Has(vectors, name); }
    }
}

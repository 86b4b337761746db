using System;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    /// <summary>The kinds of file the slideshow shows, by extension.</summary>
    internal static class SlideshowCatalog
    {
        private static readonly string[] vectors = { ".svg", ".svgz" };

        /// <summary>A raster picture (an archive entry name or a path): an image to MediaHints, vectors aside.</summary>
        internal static bool IsImage(string name) { return MediaHints.Kind(name ?? "") == "Image" && !IsVector(name); }

        /// <summary>A vector drawing, shown through SlideshowSvg.</summary>
        internal static bool IsVector(string name)
        {
            return vectors.Contains(Path.GetExtension(name ?? ""), StringComparer.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.Collections.Concurrent;

namespace ExplorateurPlus
{
    // What the file pane's menu asks of the image conversion.
    internal static partial class ImageConversion
    {
        // The sources being converted now, with the number of conversions of each.
        private static readonly ConcurrentDictionary<string, int> converting =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>An image the conversion reads.</summary>
        internal static bool IsImage(FileItem item)
        {
            return Supports(item);
        }

        /// <summary>True while a conversion reads this file.</summary>
        internal static bool IsConverting(string path)
        {
            int count;
            return !string.IsNullOrEmpty(path) && converting.TryGetValue(System.IO.Path.GetFullPath(path), out count) && count > 0;
        }

        private static void BeginConverting(string source)
        {
            converting.AddOrUpdate(source, 1, (key, count) => count + 1);
        }

        private static void EndConverting(string source)
        {
            int count;
            if (converting.AddOrUpdate(source, 0, (key, value) => value - 1) <= 0) converting.TryRemove(source, out count);
        }
    }
}

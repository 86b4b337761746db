using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExplorateurPlus
{
    /// <summary>The pictures a slideshow shows from a folder, and the labels of the directory plaque.</summary>
    internal static class SlideshowFiles
    {
        /// <summary>
        /// The sequence turned so that it begins at start (compared without regard to case); the
        /// pictures before it follow at the end. Unchanged when start is not in it.
        /// </summary>
        internal static string[] StartAt(string[] images, string start)
        {
            int index = string.IsNullOrEmpty(start) ? -1
                : Array.FindIndex(images, path => string.Equals(path, start, StringComparison.OrdinalIgnoreCase));
            return index <= 0 ? images : images.Skip(index).Concat(images.Take(index)).ToArray();
        }

        /// <summary>
        /// The pictures of a folder (SVG drawings included), and of its subfolders when asked, folder
        /// by folder in name order, reporting the count found as it goes. excludeNamesakes skips the
        /// pictures of a subfolder named like it, even with a number or the words in another order.
        /// </summary>
        internal static string[] FolderSequence(string folder, bool includeSubfolders, string start, IProgress<int> progress,
            bool excludeNamesakes)
        {
            var found = new List<string>();
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                string[] files, folders;
                try
                {
                    files = Directory.GetFiles(current);
                    folders = includeSubfolders ? Directory.GetDirectories(current) : new string[0];
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    continue;
                }
                string folderWords = excludeNamesakes && current != folder ? NameWords(Path.GetFileName(current)) : "";
                foreach (string file in files.Where(file => SlideshowCatalog.IsImage(file) || SlideshowCatalog.IsVector(file))
                    .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase))
                {
                    if (folderWords.Length > 0 && NameWords(Path.GetFileNameWithoutExtension(file)) == folderWords) continue;
                    found.Add(file);
                }
                if (progress != null) progress.Report(found.Count);
                // Pushed in reverse so that the subfolders are walked in name order.
                foreach (string child in folders.OrderByDescending(child => Path.GetFileName(child), StringComparer.CurrentCultureIgnoreCase))
                {
                    FileAttributes attributes;
                    try { attributes = File.GetAttributes(child); }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { continue; }
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    pending.Push(child);
                }
            }
            return StartAt(found.ToArray(), start);
        }

        /// <summary>The words of a name without its numbers, in lower case and sorted: "Dupont Jean 2" gives "dupont jean".</summary>
        static string NameWords(string name)
        {
            return string.Join(" ", Regex.Matches(name, @"\p{L}+").Cast<Match>()
                .Select(word => word.Value.ToLowerInvariant()).OrderBy(word => word, StringComparer.Ordinal));
        }

        /// <summary>
        /// The labels of the directory plaque for a picture under root: its title (the file name
        /// without extension) and its artist (the first folder under root that holds it; empty for a
        /// picture directly in root or outside it).
        /// </summary>
        internal static Tuple<string, string> ArtworkLabels(string path, string root)
        {
            string title = Path.GetFileNameWithoutExtension(path) ?? "";
            string artist = "";
            if (!string.IsNullOrEmpty(root))
            {
                string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                if (full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = full.Substring(folder.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (parts.Length > 1) artist = parts[0];
                }
            }
            return Tuple.Create(title, artist);
        }
    }
}

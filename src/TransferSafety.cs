using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    /// <summary>Checks that keep a transfer from writing into what it reads.</summary>
    internal static class SyncSafety
    {
        /// <summary>The paths of an exclusion text: separated by semicolons or lines, trimmed.</summary>
        internal static IEnumerable<string> Entries(string text)
        {
            return (text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).Where(path => path.Length > 0);
        }

        /// <summary>Whether the exclusion text names at least one path.</summary>
        internal static bool HasSelection(string text) { return Entries(text).Any(); }

        /// <summary>Whether the destination is one of the selected folders or lies inside one.</summary>
        internal static bool TransferIncludesDestination(string[] sources, string destination)
        {
            string target = CopyEngine.Normalize(destination);
            return sources.Select(CopyEngine.Normalize).Where(Directory.Exists)
                .Any(source => string.Equals(source, target, StringComparison.OrdinalIgnoreCase) || FileOperations.Inside(target, source));
        }
    }

    /// <summary>How the places of the file system relate to each other.</summary>
    internal static class PlatformPaths
    {
        /// <summary>Whether path is a drive root (C:\) or the root of a network share.</summary>
        internal static bool IsRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full = CopyEngine.Normalize(path);
            return string.Equals(full.TrimEnd('\\'), Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether every source lies directly in folder, so a copy there meets itself.</summary>
        internal static bool Equals(string[] sources, string folder)
        {
            string target = CopyEngine.Normalize(folder).TrimEnd('\\');
            return sources.Length > 0 && sources.All(source =>
                string.Equals((Path.GetDirectoryName(CopyEngine.Normalize(source)) ?? "").TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Lists of paths told apart from the selection.</summary>
    internal static class SpecialFiles
    {
        internal static class Path
        {
            /// <summary>Whether both lists name the same places, in any order.</summary>
            internal static bool Equals(IEnumerable<string> first, IEnumerable<string> second, StringComparer comparer)
            {
                var left = new HashSet<string>(first.Select(CopyEngine.Normalize), comparer);
                return left.SetEquals(second.Select(CopyEngine.Normalize));
            }
        }
    }
}

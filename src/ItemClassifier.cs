using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    /// <summary>One item of a folder, as the classifier saw it.</summary>
    internal sealed class ClassifiedItem
    {
        internal string Path { get; set; }
        /// <summary>A symbolic link, junction or shortcut (.lnk, .url): it names another item.</summary>
        internal bool IsLink { get; set; }
    }

    /// <summary>The items directly in a folder, classified; empty when the folder cannot be read.</summary>
    internal sealed class ClassifiedDirectory
    {
        internal List<ClassifiedItem> Items { get; private set; }
        internal ClassifiedDirectory() { Items = new List<ClassifiedItem>(); }
    }

    /// <summary>Tells files, folders and links apart, and which items a scan must not enter.</summary>
    internal static class ItemClassifier
    {
        private static readonly string[] ShortcutExtensions = { ".lnk", ".url" };
        private static readonly string[] GuardedNames = { "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Config.Msi" };

        /// <summary>"directory" or "file"; null when the item cannot be reached now.</summary>
        internal static string ClassifyIfAvailable(string path)
        {
            try
            {
                if (Directory.Exists(path)) return "directory";
                if (File.Exists(path)) return "file";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) { }
            return null;
        }

        internal static ClassifiedDirectory Classified(string path)
        {
            var result = new ClassifiedDirectory();
            try
            {
                foreach (FileSystemInfo item in new DirectoryInfo(path).EnumerateFileSystemInfos())
                    result.Items.Add(new ClassifiedItem
                    {
                        Path = item.FullName,
                        IsLink = (item.Attributes & FileAttributes.ReparsePoint) != 0
                            || ((item.Attributes & FileAttributes.Directory) == 0 && ShortcutExtensions.Contains(item.Extension, StringComparer.OrdinalIgnoreCase))
                    });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { }
            return result;
        }

        /// <summary>
        /// Whether a scan of root leaves the item out: links (which lead elsewhere), the recycle
        /// bin and the system's own folders, and the program's work files.
        /// </summary>
        internal static bool IsGuarded(string root, FileSystemInfo item)
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) return true;
            if (GuardedNames.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) return true;
            return OperationFiles.IsInternal(item.FullName);
        }
    }
}

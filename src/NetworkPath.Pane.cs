using System;
using System.Collections.Generic;
using System.IO;

namespace ExplorateurPlus
{
    // Folder tests and walks that the file pane needs.
    public static partial class NetworkPath
    {
        /// <summary>A drive root, a share or a share root: folders that cannot be pinned, moved or renamed.</summary>
        public static bool IsRootFolder(FileItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FullPath)) return false;
            if (item.IsNetworkShare || IsShareRoot(item.FullPath)) return true;
            try
            {
                string root = Path.GetPathRoot(item.FullPath);
                return !string.IsNullOrEmpty(root) && string.Equals(root.TrimEnd('\\'), item.FullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// The subfolders of root, or all the folders below it when recursive, leaving out links,
        /// junctions and folders that cannot be read. The walk stops when proceed returns false.
        /// </summary>
        public static IEnumerable<string> EnumerateDirectoriesWithoutReparsePoints(string root, bool recursive, Func<string, bool> proceed)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string folder = pending.Pop();
                string[] children;
                try { children = Directory.GetDirectories(folder); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                Array.Sort(children, StringComparer.OrdinalIgnoreCase);
                for (int i = children.Length - 1; i >= 0; i--)
                {
                    try { if ((File.GetAttributes(children[i]) & FileAttributes.ReparsePoint) != 0) children[i] = null; }
                    catch (IOException) { children[i] = null; }
                    catch (UnauthorizedAccessException) { children[i] = null; }
                    if (children[i] != null && recursive) pending.Push(children[i]);
                }
                foreach (string child in children)
                {
                    if (child == null) continue;
                    if (proceed != null && !proceed(child)) yield break;
                    yield return child;
                }
            }
        }
    }
}

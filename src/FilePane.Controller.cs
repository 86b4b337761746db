using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;

namespace ExplorateurPlus
{
    /// <summary>What the main window's controller asks of a pane.</summary>
    public sealed partial class FilePane
    {
        /// <summary>
        /// Whether a scan started from this pane goes on past folders it can only partly read,
        /// counting what it skips, rather than stopping there.
        /// </summary>
        internal bool AllowLimited { get; set; } = true;

        /// <summary>The folder the pane stands in, or the folder it is locked to.</summary>
        internal string CurrentGeneralPath { get { return CurrentPath ?? LockedPath; } }

        /// <summary>True while a rename or a comment is being typed in the list.</summary>
        internal bool HasPendingEdit { get { return renameEditor != null || commentEditor != null || savingComments; } }

        /// <summary>The selected rows.</summary>
        internal FileItem[] Selected { get { return Files.SelectedItems.Cast<FileItem>().ToArray(); } }

        /// <summary>Makes this pane the active one and gives the keyboard to its list.</summary>
        internal void FocusPane()
        {
            activated(this);
            Files.Focus();
        }

        /// <summary>
        /// Selects the row of a path already listed, alone, and brings it into view. Nothing
        /// happens when the path is not listed.
        /// </summary>
        internal void SelectKnownPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            FileItem item = Files.Items.OfType<FileItem>().FirstOrDefault(entry => string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;
            Files.SelectedItems.Clear();
            Files.SelectedItem = item;
            Files.ScrollIntoView(item);
        }

        /// <summary>Reloads the folder, then selects the given path in it.</summary>
        internal async Task RefreshAndSelectAsync(string path)
        {
            string folder = CurrentPath ?? LockedPath;
            if (folder == null) return;
            if (await NavigateAsync(folder, false)) SelectKnownPath(path);
        }

        /// <summary>
        /// Applies to the rows changes known without reading the disk again: moved or renamed
        /// paths (a row follows when its new place is still this folder, and leaves otherwise),
        /// removed paths with what they held, new column values and sizes by path. A move into
        /// this folder of an unlisted item, or reload, reads the folder again.
        /// </summary>
        internal void ApplyKnownChanges(IEnumerable<Tuple<string, string>> moves, IEnumerable<string> removed,
            Dictionary<string, Dictionary<string, string>> changes, Dictionary<string, long> lengths, bool reload)
        {
            Func<string, string, bool> same = (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            Func<string, string, bool> within = (path, root) => same(path, root) ||
                (path ?? "").StartsWith((root ?? "").TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            bool rowsChanged = false, read = reload;
            var lists = new List<List<FileItem>> { items };
            var shown = Files.ItemsSource as List<FileItem>;
            if (shown != null && !ReferenceEquals(shown, items)) lists.Add(shown);
            foreach (Tuple<string, string> move in moves ?? Enumerable.Empty<Tuple<string, string>>())
            {
                bool staysHere = CurrentPath != null && same(Path.GetDirectoryName(move.Item2.TrimEnd('\\')), CurrentPath);
                bool found = false;
                foreach (List<FileItem> list in lists)
                    foreach (FileItem item in list.ToArray())
                    {
                        if (!same(item.FullPath, move.Item1)) continue;
                        found = rowsChanged = true;
                        if (!staysHere) { list.Remove(item); continue; }
                        item.FullPath = move.Item2;
                        item.Name = Path.GetFileName(move.Item2.TrimEnd('\\'));
                        item.NotifyFileChanged();
                    }
                if (!found && staysHere) read = true;
            }
            string[] gone = (removed ?? Enumerable.Empty<string>()).Where(path => !string.IsNullOrEmpty(path)).ToArray();
            if (gone.Length > 0)
                foreach (List<FileItem> list in lists)
                    if (list.RemoveAll(item => gone.Any(path => within(item.FullPath, path))) > 0) rowsChanged = true;
            foreach (FileItem item in lists.SelectMany(list => list).Distinct())
            {
                Dictionary<string, string> values;
                if (changes != null && changes.TryGetValue(item.FullPath ?? "", out values)) item.SetColumnData(values);
                long length;
                if (lengths != null && lengths.TryGetValue(item.FullPath ?? "", out length) && item.Length != length)
                {
                    item.Length = length;
                    item.NotifyFileChanged();
                }
            }
            if (rowsChanged && Files.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(Files.ItemsSource).Refresh();
                UpdateCount();
            }
            if (read) Refresh();
        }
    }
}

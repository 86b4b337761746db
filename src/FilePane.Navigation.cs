using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    // Navigation, remembered positions, folder watching and search starts of the pane.
    public sealed partial class FilePane : Border
    {
        /// <summary>Opens a folder without waiting; remember puts the folder left on the back history.</summary>
        public void Navigate(string path, bool remember = true)
        {
            NavigateBackgroundAsync(path, remember);
        }

        public Task<bool> NavigateAsync(string path)
        {
            return NavigateAsync(path, true);
        }

        /// <summary>Goes back to the previous folder of the history.</summary>
        public void Back()
        {
            HandleFolderUp(this, null);
        }

        /// <summary>
        /// The key of the position shown now: the folder, or the folder and the query while a
        /// search is listed, so "C:\Docs" searched for "report" gives "C:\Docs|search:report".
        /// </summary>
        internal string LocationKey
        {
            get { return CurrentPath == null ? null : CurrentPath + (searching ? "|search:" + activeQuery : ""); }
        }

        /// <summary>Keeps the selection and the scroll position of the listing shown now.</summary>
        private void RememberLocation()
        {
            string key = LocationKey;
            if (key == null || Files.ItemsSource == null) return;
            ScrollViewer scroll = Descendant<ScrollViewer>(Files);
            locations[key] = new Location
            {
                Selected = Files.SelectedItems.Cast<FileItem>().Select(item => item.FullPath).ToArray(),
                X = scroll == null ? 0 : scroll.HorizontalOffset,
                Y = scroll == null ? 0 : scroll.VerticalOffset
            };
        }

        /// <summary>
        /// Puts back the position kept for the listing shown now once it is laid out. A child, the
        /// folder just left, is selected instead of the kept selection.
        /// </summary>
        private void RestoreLocation(string child)
        {
            string key = LocationKey;
            Location saved;
            if (key == null || !locations.TryGetValue(key, out saved)) saved = null;
            var restore = new LocationRestore
            {
                saved = saved, key = key, version = navigationVersion, queryVersion = searchVersion,
                owner = this, child = child
            };
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(restore.Restore));
        }

        /// <summary>A saved offset that is not a finite positive number restores to the top.</summary>
        private static double ValidOffset(double offset)
        {
            return double.IsNaN(offset) || double.IsInfinity(offset) || offset < 0 ? 0 : offset;
        }

        internal static T Descendant<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? Descendant<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        internal static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as T;
        }

        /// <summary>
        /// Watches the listed folder itself, not its subfolders. Returns false when the folder
        /// cannot be watched, a network host or a missing folder for example.
        /// </summary>
        private bool WatchFolder(string path)
        {
            string host;
            if (folderWatcher != null && string.Equals(folderWatcher.Path, path, StringComparison.OrdinalIgnoreCase)) return true;
            StopFolderWatch();
            if (string.IsNullOrEmpty(path) || NetworkPath.TryHost(path, out host) || !Directory.Exists(path)) return false;
            FileSystemWatcher watcher = null;
            try
            {
                watcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                var current = watcher;
                FileSystemEventHandler changed = (s, e) => QueueFolderRefresh(current);
                watcher.Created += changed;
                watcher.Deleted += changed;
                watcher.Changed += changed;
                watcher.Renamed += (s, e) => QueueFolderRefresh(current);
                watcher.Error += (s, e) => QueueFolderRefresh(current);
                watcher.EnableRaisingEvents = true;
                folderWatcher = watcher;
                watcher = null;
                return true;
            }
            catch (IOException) { return false; }
            catch (ArgumentException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { if (watcher != null) watcher.Dispose(); }
        }

        private void QueueFolderRefresh(FileSystemWatcher source)
        {
            // Events come on pool threads; a change restarts the timer, so a burst refreshes once.
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (folderWatcher != source || navigationCancellation != null) return;
                folderRefreshTimer.Stop();
                folderRefreshTimer.Start();
            }));
        }

        private void StopFolderWatch()
        {
            folderRefreshTimer.Stop();
            FileSystemWatcher watcher = folderWatcher;
            folderWatcher = null;
            if (watcher != null) watcher.Dispose();
        }

        /// <summary>Relists the folder after a change seen by the watcher.</summary>
        private async void RefreshChangedFolder()
        {
            folderRefreshTimer.Stop();
            if (CurrentPath == null || folderWatcher == null) return;
            // A search keeps its results; the folder is relisted once the search is left.
            if (searching) { refreshAfterSearch = true; return; }
            await NavigateAsync(CurrentPath, false, true);
        }

        /// <summary>The listing is not replaced while the user is working in it.</summary>
        private bool FolderRefreshBlocked()
        {
            return IsRenaming || commentEditor != null || dragging || Files.IsMouseCaptured
                || (Files.ContextMenu != null && Files.ContextMenu.IsOpen);
        }

        private async void StartSearch()
        {
            await SearchAsync(filter.Text);
        }

        /// <summary>Runs the listed search again, for example after a change of mode or folder.</summary>
        private void RefreshSearch(string exitedChild = null)
        {
            RefreshCurrentDirectory(exitedChild);
        }

        private void AddRecentSearchItems(ContextMenu menu, string[] patterns)
        {
            if (patterns.Length == 0)
            {
                menu.Items.Add(new MenuItem { Header = L10n.T("Aucune recherche récente"), IsEnabled = false });
                return;
            }
            foreach (string pattern in patterns)
            {
                string query = pattern;
                var item = new MenuItem { Header = query };
                L10n.KeepData(item);
                item.Click += (s, e) =>
                {
                    filter.Text = query;
                    filter.CaretIndex = query.Length;
                    StartSearch();
                };
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Scoped filters were saved for several folders: the view listeners, the tab that keeps
        /// this pane's view among them, read it again.
        /// </summary>
        private void NotifyFiltersChanged()
        {
            if (ViewChanged != null) ViewChanged();
        }
    }
}

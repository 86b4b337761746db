/*
 * Pane-level operations for the file list: the active border, the search button and its
 * cancellation, stopping background work, language refresh, the status-bar count line with byte
 * totals, refresh and upward navigation, and opening items. Search state is shared through fields:
 * searching, searchVersion, searchCancellation and refreshAfterSearch are set here and read by
 * ClearSearch, ResetSearch, Refresh and the count line. Opening a selected item either navigates
 * into a folder, shows images in the internal viewer, or hands the file to the shell, with a
 * confirmation first for program and shortcut extensions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed partial class FilePane : Border
    {
        public void SetActive(bool value) { BorderBrush = Ui.Brush(value ? "#087F78" : "#DFE6EE"); }

        public Task<bool> NavigateAsync(string path, bool remember)
        {
            return NavigateAsync(path, remember, false);
        }

        private void UpdateSearchButton()
        {
            // The single searchExcludesMatches flag drives the icon, its colour, the accessible
            // name and every help sentence, so all of them switch together.
            bool exclusion = searchExcludesMatches;
            searchButton.Content = CommandIcons.Create(
                exclusion ? "searchExclude" : "search",
                Ui.Brush(exclusion ? "#B91C28" : "#192C43"));
            string name = L10n.T(exclusion
                ? "Recherche d’exclusion" : "Recherche normale");
            string description = L10n.T(exclusion
                ? "Exclut les fichiers qui correspondent à l’un des motifs. Séparez les motifs par des points-virgules (ex. .mp3;.jpg;.png). Un dossier apparaît seulement s’il contient un fichier retenu, directement ou dans un sous-dossier."
                : "Affiche les fichiers et dossiers dont le nom correspond au motif, dans ce dossier et ses sous-dossiers.");
            string change = L10n.T(exclusion
                ? "Clic droit pour revenir à la recherche normale."
                : "Clic droit pour passer en recherche d’exclusion.");
            // Only exclusion mode adds the note that the pattern stays active across folder
            // changes.
            if (exclusion)
                description = description +
                    "\n" + L10n.T("Le motif reste actif quand vous changez de dossier. Échap ou × efface le filtre.");
            string help = description +
                "\n" + L10n.T("Clic gauche ou Entrée pour rechercher.") + " " + change;
            // The tooltip and the automation name and help text get the same strings, so screen
            // readers see what the tooltip shows.
            searchButton.ToolTip = Ui.HelpTip(name + "\n" + help, 350);
            AutomationProperties.SetName(searchButton, name);
            AutomationProperties.SetHelpText(searchButton, help);
        }

        private void SetSearchProgress(bool active)
        {
            SetLoadingStrip(searchProgress, active);
        }

        private static void SetLoadingStrip(ProgressBar strip, bool active)
        {
            // Indeterminate animation runs only while active; Collapsed rather than Hidden means
            // the strip takes no layout space when idle.
            strip.IsIndeterminate = active;
            strip.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearSearch()
        {
            // A no-op outside a search, so the item source and column data are not reset
            // needlessly.
            if (!searching) return;
            ResetSearch();
            // Puts the folder's own item list back in place of the search results, then reloads
            // column data and the count for it.
            Files.ItemsSource = items;
            RefreshColumnData(null, true);
            UpdateCount();
        }

        private void ResetSearch()
        {
            // Raising searchVersion lets any search work still running see that its results are
            // stale, in addition to the token cancellation.
            searchVersion++;
            if (searchCancellation != null) searchCancellation.Cancel();
            searching = false;
            searchInaccessible = 0;
            SetSearchProgress(false);
            // A folder refresh deferred during the search is restarted only when a watcher exists
            // and no navigation is in flight.
            if (refreshAfterSearch)
            {
                refreshAfterSearch = false;
                if (folderWatcher != null && navigationCancellation == null) folderRefreshTimer.Start();
            }
            UpdateSearchColumn(false);
        }

        public Task<bool> SearchAsync(string query)
        {
            return SearchAsync(query, true, null);
        }

        internal void ClearLockedNavigationNotice()
        {
            lockNoticeTimer.Stop();
            lockNotice.Visibility = Visibility.Collapsed;
        }

        public void CancelBackgroundWork()
        {
            // Tears down all of the pane's watchers, timers, pending rename, searches, navigation,
            // menus and view notifications.
            ClearLockedNavigationNotice();
            StopFolderWatch();
            StopFolderSizeWatch();
            CancelRename();
            // The unchecked block lets both version counters wrap instead of throwing if they
            // reach int.MaxValue in a checked build.
            unchecked { navigationVersion++; searchVersion++; }
            if (navigationCancellation != null) navigationCancellation.Cancel();
            if (searchCancellation != null) searchCancellation.Cancel();
            SetSearchProgress(false);
            tabLoadingProgress.Hide();
            if (recentSearchMenu != null) recentSearchMenu.IsOpen = false;
            // The menu reference is dropped after closing so a later call does not reuse the old
            // menu.
            recentSearchMenu = null;
            CancelColumnData();
            DetachViewNotifications();
        }

        public void RefreshLanguage()
        {
            UpdateSearchButton();
            foreach (var column in fileView.Columns)
            {
                var header = (GridViewColumnHeader)column.Header;
                // Passes the language other than the current one: "en" when the current language
                // is "fr", and "fr" otherwise.
                L10n.Tree(header, L10n.Language == "fr" ? "en" : "fr");
                RefreshColumnHeader(header);
            }
            // Path.GetFileName returns an empty string for a drive root, so the full path is shown
            // in that case.
            searchHint.Text = L10n.T("Rechercher dans : ") + (string.IsNullOrEmpty(Path.GetFileName(CurrentPath))
                ? CurrentPath : Path.GetFileName(CurrentPath));
            searchHint.ToolTip = searchHint.Text;
            Files.Items.Refresh();
            UpdateCount();
        }

        internal void ShowCopiedCount(int copied)
        {
            // The format depends on the copy count: exactly 1 uses the singular message, above 1
            // shows the copied count, and 0 shows the selection count.
            string selected = copied == 1 ? "{0} élément(s) · 1 élément copié"
                : copied > 1 ? "{0} élément(s) · {1} éléments copiés" : "{0} élément(s) · {1} sélectionné(s)";
            // While searching with nothing copied, result wording is used; for example 12 visible
            // rows with 3 selected gives "12 résultat(s) · 3 sélectionné(s)" in French.
            string visible = searching && copied == 0
                ? string.Format(BackupUi.T("{0} résultat(s) · {1} sélectionné(s)", "{0} result(s) · {1} selected"), Files.Items.Count, Files.SelectedItems.Count)
                : string.Format(L10n.T(selected), Files.Items.Count, copied > 0 ? copied : Files.SelectedItems.Count);
            string sizes = string.Format(BackupUi.T(" · Total {0} · Sélection {1}", " · Total {0} · Selected {1}"), Ui.FormatBytes(PaneFileBytes(Files.Items)), Ui.FormatBytes(PaneFileBytes(Files.SelectedItems)));
            string inaccessible = searchInaccessible > 0
                ? string.Format(BackupUi.T(" · {0} élément(s) non parcouru(s)", " · {0} item(s) not scanned"), searchInaccessible)
                : "";
            count.Text = visible + sizes + inaccessible;
        }

        private static long PaneFileBytes(System.Collections.IEnumerable rows)
        {
            long total = 0;
            foreach (FileItem item in rows.OfType<FileItem>())
            {
                // Folders and rows with zero or negative length add nothing to the total.
                if (item.IsDirectory || item.Length <= 0) continue;
                // Checked before adding so the sum saturates at long.MaxValue instead of
                // overflowing.
                if (item.Length > long.MaxValue - total) return long.MaxValue;
                total += item.Length;
            }
            return total;
        }

        private void UpdateCount()
        {
            RefreshPlaybackMarkers();
            ShowCopiedCount(0);
        }

        private void RefreshPlaybackMarkers()
        {
            // AudioPlayingPaths is optional; when unset no row is marked. Matching ignores case.
            var playing = new HashSet<string>(AudioPlayingPaths == null
                ? new string[0] : AudioPlayingPaths(), StringComparer.OrdinalIgnoreCase);
            foreach (FileItem f in Files.Items.Cast<FileItem>())
                f.IsPlaying = !f.IsDirectory && playing.Contains(f.FullPath);
        }

        public void Refresh()
        {
            // Clears both the thumbnail cache and the column metadata cache so the reload rebuilds
            // them.
            ThumbnailService.Clear();
            columnMetadataCache = new ColumnMetadataCache();
            // Falls back to LockedPath when no current path is set, and does nothing if both are
            // null.
            string path = CurrentPath ?? LockedPath;
            if (path == null) return;
            // During a search the search is rerun instead of navigating, so the results view stays
            // in place.
            if (searching)
            {
                RefreshSearch();
                return;
            }
            Navigate(path, false);
        }

        /// <summary>
        /// NetworkPath.Parent returns null at the top, in which case nothing happens.
        /// </summary>
        public void Up() { if (CurrentPath == null) return; string up = NetworkPath.Parent(CurrentPath); if (up != null) Navigate(up, true); }
        public string[] SelectedPaths() { return Files.SelectedItems.Cast<FileItem>().Select(f => f.FullPath).ToArray(); }

        internal string[] SelectedPathsInDisplayOrder()
        {
            // SelectedItems follows selection order; filtering Items through this set returns the
            // paths in on-screen order instead.
            var selected = new HashSet<FileItem>(Files.SelectedItems.Cast<FileItem>());
            return Files.Items.OfType<FileItem>()
                .Where(selected.Contains)
                .Select(item => item.FullPath)
                .ToArray();
        }

        public void OpenSelected()
        {
            // Only the primary selected item is opened, even when several rows are selected.
            FileItem item = Files.SelectedItem as FileItem;
            if (item == null) return;
            if (item.IsDirectory) { Navigate(item.FullPath, true); return; }
            if (ImageViewer.Handles(item) && !ImageViewer.UseWindowsViewer) { OpenViewer(item); return; }
            OpenFile(item.FullPath);
        }

        public void OpenViewer(FileItem item)
        {
            Window owner = Window.GetWindow(this);
            if (owner == null || item == null) return;
            if (StopAudio != null) StopAudio();
            // The viewer receives a list built from the rows visible at this moment.
            ImageViewer.Show(owner, Files.Items.Cast<FileItem>().ToList(), item.FullPath, new ImageViewerHost
            {
                OpenExternally = path => OpenFile(path, owner),
                PlayVideo = PlayRequested,
                Slideshow = SlideshowRequested,
                Delete = DeleteWithOwner,
                Status = status,
                Store = personalStore,
                Closed = path =>
                {
                    // On close, the last file shown is selected and scrolled to if it is still in
                    // the list, compared without case.
                    FileItem visible = Files.Items.Cast<FileItem>()
                        .FirstOrDefault(i => string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase));
                    if (visible == null) return;
                    Files.SelectedItems.Clear();
                    Files.SelectedItem = visible;
                    Files.ScrollIntoView(visible);
                }
            });
        }

        public void OpenFile(string path) { OpenFile(path, Window.GetWindow(this)); }

        internal Action<string> ExtensionColorRequested { get; set; }
        internal Func<string[], string, Task> DuplicateRequested { get; set; }

        private void OpenFile(string path, Window owner)
        {
            if (StopAudio != null) StopAudio();
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lower-cased first, so ".EXE" also triggers the confirmation.
            string[] dangerous = { ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".scr", ".lnk", ".url" };
            if (dangerous.Contains(extension))
            {
                string msg = L10n.T("Ouvrir ce programme ou raccourci ?\n\n") + path;
                // With no owner window the dialog is shown without an owner.
                MessageBoxResult answer = owner == null
                    ? MessageBox.Show(msg, L10n.T("Ouvrir"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : MessageBox.Show(owner, msg, L10n.T("Ouvrir"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes) return;
            }
            // Shell execution opens the file with its associated application; any failure is
            // reported through status instead of being thrown.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception error) { status.Invoke("Ouverture impossible : " + error.Message); }
        }

        internal ContextMenu DuplicateFileMenu(DuplicateMenuTarget target)
        {
            // The menu comes entirely from the fileMenuFactory delegate.
            return fileMenuFactory(target);
        }
    }
}

/*
 * Runs recursive searches from the pane's current folder and builds the pane's file context menu.
 * SearchAsync picks one of three search modes from the query and runs the search on a worker
 * thread. It drops results that a newer search or a folder change has made stale, using a version
 * counter and a cancellation source kept in fields across calls, then decorates, sorts and shows
 * the rest. RefreshCurrentDirectory and the filter box both go through SearchAsync.
 * InstallContextMenu builds handlers that act either on the pane's selection or on the single item
 * of a DuplicateMenuTarget, routing pane work through that target when one is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    public sealed partial class FilePane : Border
    {
        /// <summary>
        /// Re-runs the active query with remember set to false, so a refresh does not record the
        /// query again; exitedChild is handed on to RestoreLocation so that child can be located
        /// once results are shown.
        /// </summary>
        public async void RefreshCurrentDirectory(string exitedChild = null)
        {
            await SearchAsync(activeQuery, false, exitedChild);
        }

        public async Task<bool> SearchAsync(string query, bool remember = true, string exitedChild = null)
        {
            // With exclusion matching on, the query is read only as exclusion patterns and column
            // parsing is skipped; otherwise ColumnQuery.Parse may return null, and the plain text
            // search at the end of find is used.
            HashSet<string> exclusions = searchExcludesMatches ? FileSearch.ParseExclusionPatterns(query) : null;
            ColumnQuery columnQuery = exclusions == null ? ColumnQuery.Parse(query) : null;
            // An empty query, or exclusion mode that yields no patterns, clears the filter and the
            // search and counts as success rather than searching everything.
            if (string.IsNullOrWhiteSpace(query) || (exclusions != null && exclusions.Count == 0))
            {
                filter.Clear();
                ClearSearch();
                return true;
            }
            if (CurrentPath == null)
            {
                status("Ouvrez d’abord un dossier pour effectuer la recherche.");
                return false;
            }
            string unavailableShare;
            // A current path accepted by NetworkPath.TryHost is refused with a request to open a
            // shared folder first, and no search starts.
            if (NetworkPath.TryHost(CurrentPath, out unavailableShare))
            {
                status(L10n.T("Ouvrez un dossier partagé avant de rechercher."));
                return false;
            }

            // The location is only remembered when the list already has a source, so
            // RestoreLocation has something to return to.
            if (Files.ItemsSource != null)
            {
                RememberLocation();
            }
            // Cancelling the previous token lets an older search still running stop early; its
            // results would be discarded anyway by the version check.
            if (searchCancellation != null)
            {
                searchCancellation.Cancel();
            }
            CancellationTokenSource cancellation = new CancellationTokenSource();
            searchCancellation = cancellation;
            CancellationToken token = cancellation.Token;
            // Each call takes a new version number; when an older search finishes after a newer
            // one has started, its version no longer matches and it returns false without touching
            // the list.
            int version = ++searchVersion;
            // Root is captured so results can be dropped if the user navigates elsewhere while the
            // search runs.
            string root = CurrentPath;
            activeQuery = query;
            filter.Text = query;
            searching = true;
            searchInaccessible = 0;
            SetSearchProgress(true);
            // The time is taken on the calling thread before the work starts and stored with the
            // remembered query.
            DateTime usedUtc = DateTime.UtcNow;
            count.Text = L10n.T("Recherche dans les sous-dossiers… (Échap ou × pour arrêter)");
            try
            {
                // Everything in this delegate runs on the thread pool through Task.Run, including
                // the history write; failures to remember the query are swallowed so the search
                // itself still runs.
                Func<SearchResults> find = () =>
                {
                    if (remember)
                    {
                        try { personalStore.RememberSearch(query, usedUtc); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (InvalidOperationException) { }
                    }
                    if (columnQuery != null)
                    {
                        PanePreferences personal = null;
                        // If preferences cannot be read, personal stays null and is passed to
                        // Matches as is.
                        try { personal = personalStore.ReadPanePreferences(); }
                        catch (Exception) { }
                        return FileSearch.FindItems(root, (info, directory) =>
                            columnQuery.Matches(info, directory, personal), token, true);
                    }
                    else if (exclusions != null)
                    {
                        return FileSearch.FindExcluding(root, exclusions, token);
                    }
                    return FileSearch.Find(root, query, token);
                };
                SearchResults found = await Task.Run(find);
                // Example: search A gets version 4, search B then gets 5; when A completes, 4
                // differs from 5 and A returns false while B's results stand.
                if (version != searchVersion || root != CurrentPath)
                {
                    return false;
                }
                searchInaccessible = found.Inaccessible;
                UpdateSearchColumn(true);
                List<PersonalItem> searchPersonalItems = personalStore.Read().Items;
                Dictionary<string, string> iconColors = searchPersonalItems
                    .Where(i => !string.IsNullOrEmpty(i.Color))
                    .ToDictionary(i => i.Path, i => i.Color, StringComparer.OrdinalIgnoreCase);
                // Stored colours are keyed by path, ignoring case, and are applied only to folders
                // among the results.
                foreach (FileItem result in found.Items.Where(f => f.IsDirectory))
                {
                    string iconColor;
                    if (iconColors.TryGetValue(result.FullPath, out iconColor))
                    {
                        result.IconColor = iconColor;
                    }
                }
                // Folder comments are optional decoration; any error while reading or applying
                // them is ignored so the results are still shown.
                try
                {
                    PanePreferences searchPersonalValues = personalStore.ReadPanePreferences();
                    FilePane.ApplyFolderComments(found.Items, path => searchPersonalValues.PersonalValue(path, "System.Comment"));
                }
                catch (Exception) { }
                // Folders sort before files, then by name in the current culture ignoring case, so
                // a folder named zeta is listed above a file named alpha.
                Files.ItemsSource = found.Items.OrderByDescending(f => f.IsDirectory)
                    .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                RefreshColumnData(null, true);
                RestoreLocation(exitedChild);
                UpdateCount();
                status("Recherche terminée dans " + root);
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled search returns false without changing the status or count text.
                return false;
            }
            catch (Exception error)
            {
                // Only the latest search reports an error, so a superseded one cannot overwrite
                // the messages of the search that replaced it.
                if (version == searchVersion)
                {
                    count.Text = L10n.T("Recherche interrompue");
                    status("Recherche impossible : " + error.Message);
                }
                return false;
            }
            finally
            {
                // Only the search that still owns the field clears it and hides the progress
                // indicator; a superseded search must not hide the progress of the newer one. Each
                // call disposes its own source in every case.
                if (searchCancellation == cancellation)
                {
                    searchCancellation = null;
                    SetSearchProgress(false);
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Every text change starts a new remembered search, which cancels the one before it.
        /// </summary>
        private async void OnFilter(object sender, TextChangedEventArgs e)
        {
            await SearchAsync(filter.Text);
        }

        private async void HandleFolderUp(object sender, RoutedEventArgs e)
        {
            // History is popped only if navigation succeeded and the top entry is still the one
            // navigated to, since history may change while NavigateAsync is awaited.
            if (history.Count > 0)
            {
                string expected = history.Peek();
                if (await NavigateAsync(expected, false) && history.Count > 0 && history.Peek() == expected)
                {
                    history.Pop();
                }
            }
        }

        /// <summary>
        /// With a null target, handlers work on the pane's list selection, its window and its
        /// current folder; with a target, they use that target's single item and owner window
        /// instead.
        /// </summary>
        private ContextMenu InstallContextMenu(DuplicateMenuTarget target, Action copy, Action paste, Action move,
            LocalStore store, Action refreshAll, Action<string> pin, Action<string, string> renamedFolder, Action<string> unpin)
        {
            Func<FileItem[]> selection = () => target != null
                ? new[] { target.Item }
                : Files.SelectedItems.Cast<FileItem>().ToArray();
            Func<FileItem> focused = () => target != null ? target.Item : Files.SelectedItem as FileItem;
            Func<Window> owner = () => target != null ? target.Owner : Window.GetWindow(this);
            // Pane actions run directly for the pane's own menu, or are handed to target.UsePane
            // when a target is given.
            Action<Action> usePane = action =>
            {
                if (target == null)
                {
                    action();
                }
                else
                {
                    target.UsePane(action);
                }
            };
            ContextMenu menu = new ContextMenu();
            MenuItem openItem = menu.Item(L10n.T("Ouvrir"), (s, e) =>
            {
                if (target == null)
                {
                    OpenSelected();
                }
                else
                {
                    OpenFile(target.Item.FullPath, target.Owner);
                }
            });
            MenuItem explorerItem = menu.Item(L10n.T("Afficher dans l’explorateur"), (s, e) =>
            {
                FileItem item = focused();
                if (item == null)
                {
                    item = selection().FirstOrDefault();
                }
                // Fallback order: the focused item, then the first selected item, then the current
                // folder, the last only in the pane's own menu; with a target and no item nothing
                // opens.
                string path = item != null ? item.FullPath : target == null ? CurrentPath : null;
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                try
                {
                    // Files are passed with /select so the shell highlights them in their folder;
                    // folders are opened themselves. Example: a file at C:\a\b.txt gives
                    // /select,"C:\a\b.txt".
                    string arguments = item != null && !item.IsDirectory ? "/select,\"" + path + "\"" : "\"" + path + "\"";
                    Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
                }
                catch (Exception error)
                {
                    status(L10n.T("Ouverture impossible : ") + error.Message);
                }
            });
            MenuItem lightbox = null;
            bool lightboxOpening = false;
            Func<FileItem, Task> showLightbox = async item =>
            {
                // The opening flag stops a second open while the first is still awaited. The
                // lightbox only opens from the pane's own menu, with the detail view visible, and
                // only for a file.
                if (lightboxOpening || target != null || DetailView.Visibility != Visibility.Visible || item == null || item.IsDirectory)
                {
                    return;
                }
                lightboxOpening = true;
                // The menu item stays disabled while the lightbox opens, then is re-enabled from
                // the same detail view and file conditions.
                if (lightbox != null)
                {
                    lightbox.IsEnabled = false;
                }
                try
                {
                    await OpenLightboxItemAsync(item);
                }
                finally
                {
                    lightboxOpening = false;
                    if (lightbox != null && target == null)
                    {
                        lightbox.IsEnabled = DetailView.Visibility == Visibility.Visible && item != null && !item.IsDirectory;
                    }
                }
            };
            lightbox = menu.Item(L10n.T("Lightbox"), async (s, e) =>
            {
                FileItem item = focused();
                // A checked item acts as a toggle and closes the lightbox instead of opening
                // another.
                if (lightbox.IsChecked)
                {
                    CloseLightbox();
                    return;
                }
                await showLightbox(item);
            });
            MenuItem openWith = menu.Item(L10n.T("Ouvrir avec..."), (s, e) =>
            {
                FileItem item = focused();
                if (item == null || item.IsDirectory)
                {
                    return;
                }
                if (StopAudio != null)
                {
                    StopAudio();
                }
                try { OpenWith.Show(owner(), item.FullPath); }
                catch (Exception error) { status(L10n.T("Ouverture impossible : ") + error.Message); }
            });
            MenuItem pdfReader = menu.Item(L10n.T("Lire dans Explorateur++"), (s, e) =>
            {
                FileItem[] selected = selection();
                // Reading needs exactly one selected item that PdfCompressionDialog.Supports
                // accepts; any audio playing is stopped first.
                if (selected.Length != 1 || !PdfCompressionDialog.Supports(selected[0])) return;
                if (StopAudio != null) StopAudio();
                PdfBookReader.Show(owner(), selected[0].FullPath, store);
            });
            MenuItem play = null;
            MenuItem sequence = null;
            Action<bool> playFromMenu = sequential =>
            {
                FileItem item = focused();
                if (item == null)
                {
                    return;
                }
                // If this item is already playing in the requested mode, the command stops
                // playback. Otherwise sequential mode plays the listed items in order starting at
                // this item, and single mode plays just this item. The menu checks are refreshed
                // afterwards.
                if (IsAudioCurrent != null && IsAudioCurrent(item.FullPath, sequential))
                {
                    if (StopAudio != null) StopAudio();
                }
                else if (sequential)
                {
                    if (PlaySequenceRequested != null)
                        usePane(() => PlaySequenceRequested(AudioPreview.Sequence(Files.Items.Cast<FileItem>(), item.FullPath)));
                }
                else if (PlayRequested != null) usePane(() => PlayRequested(item.FullPath));
                if (RefreshAudioChecks != null) RefreshAudioChecks();
            };
            play = menu.Item(L10n.T("Lire"), (s, e) => playFromMenu(false));
            // The sequence header is replaced by updateAudioMenu every time RefreshAudioChecks
            // fires.
            sequence = menu.Item("X", (s, e) => playFromMenu(true));
            MenuItem slideshow = null;
            bool slideshowOpening = false;
            slideshow = menu.Item(L10n.T("Diaporama"), async (s, e) =>
            {
                FileItem item = focused();
                // A checked item toggles the slideshow off. Otherwise the slideshow needs an image
                // in the visible detail view, and the item is unchecked again on any refusal.
                if (slideshow.IsChecked)
                {
                    CloseSlideshow();
                    return;
                }
                if (slideshowOpening || item == null || item.IsDirectory
                    || MediaHints.Kind(item.FullPath) != "Image"
                    || DetailView.Visibility != Visibility.Visible)
                {
                    slideshow.IsChecked = false;
                    return;
                }
                // The lightbox must open first; if it does not, or if the menu belongs to a
                // target, the slideshow is not started.
                if (target != null || !await OpenLightboxItemAsync(item))
                {
                    slideshow.IsChecked = false;
                    return;
                }
                // The opening flag is raised only around StartSlideshowAsync and is reset even if
                // starting fails.
                slideshowOpening = true;
                try
                {
                    await StartSlideshowAsync();
                }
                finally
                {
                    slideshowOpening = false;
                }
            });
            MenuItem artworkDimensions = menu.Item(L10n.T("Dimensions du tableau…"), (s, e) =>
            {
                FileItem[] selected = selection();
                // Dimensions can only be edited for exactly one image file; a failure to save is
                // reported in the status bar.
                if (selected.Length != 1 || selected[0].IsDirectory
                    || MediaHints.Kind(selected[0].FullPath) != "Image")
                {
                    return;
                }
                try { SlideshowArtworkDimensions.Edit(owner(), store, selected[0].FullPath); }
                catch (Exception error) { status(L10n.T("Dimensions du tableau non enregistrées : ") + error.Message); }
            });
            Action updateAudioMenu = () =>
            {
                FileItem item = focused();
                play.IsChecked = item != null && IsAudioCurrent != null && IsAudioCurrent(item.FullPath, false);
                sequence.IsChecked = item != null && IsAudioCurrent != null && IsAudioCurrent(item.FullPath, true);
                // Video files use the video sample length and everything else uses the audio one;
                // with no delegate set, 5 seconds is passed to ClampDuration.
                Func<int> duration = item != null && MediaHints.Kind(item.FullPath) == "Vidéo"
                                     ? VideoSampleSeconds : AudioSampleSeconds;
                int seconds = AudioPreview.ClampDuration(duration == null ? 5 : duration());
                sequence.Header = AudioPreview.SequenceCaption(seconds);
                sequence.ToolTip = Ui.HelpTip(string.Format(
                    L10n.T("Lire {0} secondes de chaque média du même type, dans l’ordre affiché, jusqu’au dernier. Échap ou un clic sur un autre élément arrête le parcours. Durée réglable de 3 à 15 secondes dans Préférences → Général."), seconds), 480);
            };
            // Each installed menu adds its own handler, so one RefreshAudioChecks call updates the
            // checks and captions of every menu and the playback markers.
            RefreshAudioChecks += () =>
            {
                updateAudioMenu();
                RefreshPlaybackMarkers();
            };
            MenuItem rename = menu.Item(L10n.T("Renommer"), (s, e) => usePane(BeginRename));
            // The pane's own menu marks this pane active before calling the copy callback; a
            // target copies its item with Clipboard(false), while Cut below passes true.
            MenuItem copyItem = menu.Item(L10n.T("Copier"), (s, e) =>
            {
                if (target == null)
                {
                    activated(this);
                    copy();
                    return;
                }
                target.Clipboard(false);
            });
            menu.Item(L10n.T("Copier le chemin"), (s, e) =>
            {
                // Paths are quoted and joined one per line; the pane's own menu falls back to the
                // current folder when nothing is selected. Example: two files give "C:\a.txt" and
                // "C:\b.txt" on separate lines. Clipboard errors are ignored.
                string[] paths = selection().Select(item => item.FullPath)
                    .Where(path => !string.IsNullOrEmpty(path)).ToArray();
                if (paths.Length == 0 && target == null && !string.IsNullOrEmpty(CurrentPath))
                {
                    paths = new[] { CurrentPath };
                }
                if (paths.Length == 0)
                {
                    return;
                }
                try
                {
                    System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths.Select(path => "\"" + path + "\"")));
                }
                catch (Exception) { }
            });
            MenuItem moveItem = menu.Item(L10n.T("Couper"), (s, e) =>
            {
                if (target == null)
                {
                    activated(this);
                    move();
                    return;
                }
                target.Clipboard(true);
            });
            MenuItem pasteItem = menu.Item(L10n.T("Coller"), (s, e) =>
            {
                // Paste always marks this pane active before pasting, whichever pane usePane
                // routes through.
                usePane(() =>
                {
                    activated(this);
                    paste();
                });
            });
            return menu;
        }
    }
}

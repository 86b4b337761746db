/*
 * Reopens a tab's saved session. It stores the saved selection and scroll under the key of the
 * view being opened, navigates there, then reruns the saved search. The navigationVersion and
 * searchVersion counters are read before each await and compared afterwards, so results that a
 * newer navigation or search has replaced are not applied. LocationRestore makes the same check
 * before it reapplies selection and scroll. The file also has rename helpers that report failures
 * through status, child selection after a reload, and a converter that draws document icons and
 * caches them by extension.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>Un pane = panneau navigateur avec ses propres boutons et arborescence.</summary>
    public sealed partial class FilePane : Border
    {
        /// <summary>Ouvre le dossier de la session sauvegardée de cet onglet, puis y rétablit sélection,
        /// défilement et recherche.</summary>
        public async void ReopenAsync(string path, TabSessionSettings settings)
        {
            // openingSession and the loading indicator last only for this call; the finally block
            // resets both, including on early returns.
            openingSession = settings;
            tabLoadingProgress.ShowLoading();
            try
            {
                if (settings == null)
                {
                    await NavigateAsync(path);
                    return;
                }
                // The saved folder is stripped of spaces and quotes, and its environment variables
                // are expanded. A malformed path ends the reopen without navigating.
                string folder = settings.FolderToOpen(path);
                string target;
                try { target = CopyEngine.Normalize(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"'))); }
                catch (Exception exception) when
                    (exception is ArgumentException or NotSupportedException or PathTooLongException) { return; }
                bool searching = !string.IsNullOrWhiteSpace(settings.SearchQuery);
                // The key joins folder and search text, so target C:\Data with query *.txt gives
                // C:\Data|search:*.txt. The saved selection is therefore tied to the searched
                // view.
                string query = target + (searching ? "|search:" + settings.SearchQuery : "");
                // FromSession lets the restore step wait until the list is visible before it
                // applies the offsets.
                if (settings.SelectedPaths != null)
                    locations[query] = new Location
                    {
                        Selected = settings.SelectedPaths,
                        X = ValidOffset(settings.HorizontalOffset),
                        Y = ValidOffset(settings.VerticalOffset),
                        FromSession = true
                    };

                // This is compared with navigationVersion after the await to tell whether this
                // navigation is still the latest one.
                int version = navigationVersion + 1;
                bool opened = await NavigateAsync(target);
                // The stashed entry is removed so that no later visit to the same view picks it
                // up. A locked tab whose saved folder differs from LockedPath falls back to the
                // path argument, unless another navigation has started since.
                if (!opened)
                {
                    locations.Remove(query);
                    if (version == navigationVersion && settings.Locked
                        && !string.Equals(target, LockedPath, StringComparison.OrdinalIgnoreCase))
                        await NavigateAsync(path);
                    return;
                }

                if (version != navigationVersion) return;
                searchExcludesMatches = settings.SearchExcludesMatches;
                UpdateSearchButton();
                // If the search fails and neither counter has moved on, the filter and search are
                // cleared so no stale query stays on screen.
                int searchVersion = this.searchVersion + 1;
                if (searching && !await SearchAsync(settings.SearchQuery)
                    && version == navigationVersion && searchVersion == this.searchVersion)
                {
                    filter.Clear();
                    ClearSearch();
                }
            }
            finally
            {
                openingSession = null;
                tabLoadingProgress.FinishLoading();
            }
        }

        /// <summary>
        /// Holds the state captured when a restore is scheduled. A non-null child is selected
        /// instead of the saved selection, and the saved scroll offsets are then skipped.
        /// </summary>
        private sealed class LocationRestore
        {
            public Location saved;
            public string key;
            public int version;
            public int queryVersion;
            public FilePane owner;
            public string child;

            public void Restore()
            {
                // The restore stops if the pane has navigated, searched or changed location key
                // since capture.
                if (version != owner.navigationVersion || queryVersion != owner.searchVersion || key != owner.LocationKey)
                    return;
                var selected = new HashSet<string>(child != null ? new[] { child } :
                    saved == null ? Array.Empty<string>() : saved.Selected,
                    StringComparer.OrdinalIgnoreCase);
                ((PaneFileList)owner.Files).SelectFiles(owner.Files.Items.Cast<FileItem>()
                    .Where(item => selected.Contains(item.FullPath)).ToArray());
                // Layout is forced so that the list's items and scroll extent are current before
                // any scrolling.
                owner.Files.UpdateLayout();
                if (child != null && owner.Files.SelectedItem != null)
                {
                    owner.Files.ScrollIntoView(owner.Files.SelectedItem);
                    return;
                }
                if (saved == null) return;

                // The delegate checks the counters again because it may run later, from the
                // visibility handler.
                Action restoreScroll = () =>
                {
                    if (version != owner.navigationVersion || queryVersion != owner.searchVersion || key != owner.LocationKey)
                        return;
                    ScrollViewer scroll = Descendant<ScrollViewer>(owner.Files);
                    if (scroll == null) return;
                    scroll.ScrollToHorizontalOffset(saved.X);
                    scroll.ScrollToVerticalOffset(saved.Y);
                };
                // A list restored from a session while hidden cannot take offsets yet. The handler
                // waits until the list is visible, unsubscribes itself so it runs once, then
                // queues the scroll at Loaded priority.
                if (saved.FromSession && !owner.Files.IsVisible)
                {
                    DependencyPropertyChangedEventHandler visible = null;
                    visible = (s, e) =>
                    {
                        if (!owner.Files.IsVisible) return;
                        owner.Files.IsVisibleChanged -= visible;
                        owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, restoreScroll);
                    };
                    owner.Files.IsVisibleChanged += visible;
                    return;
                }
                restoreScroll();
            }
        }

        /// <summary>Recharge le dossier courant s'il contient l'élément visé, puis sélectionne cet élément ;
        /// sinon rafraîchit simplement le pane.</summary>
        private async Task ExpandPathAsync(string path)
        {
            // Only a path whose parent is the current folder leads to a reload and selection. For
            // example, C:\A\B with current folder C:\A reloads C:\A and selects B. Any other path
            // just refreshes the pane.
            if (CurrentPath == null || !string.Equals(NetworkPath.Parent(path), CurrentPath, StringComparison.OrdinalIgnoreCase))
            {
                Refresh();
                return;
            }
            if (!await NavigateAsync(CurrentPath)) return;
            // Queued at ContextIdle so the selection runs after higher-priority dispatcher work
            // queued by the reload.
            await Dispatcher.InvokeAsync(() =>
            {
                Files.SelectedItem = Files.Items.Cast<FileItem>()
                    .FirstOrDefault(i => string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase));
                if (Files.SelectedItem != null) Files.ScrollIntoView(Files.SelectedItem);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>État de la fenêtre de renommage d'un élément.</summary>
        private sealed class RenameDialog
        {
            public Window dialog;
            public TextBox input;
            public Button apply;
            public FilePane owner;
            public FileItem item;

            /// <summary>
            /// The button stays disabled while the rename runs, so it cannot be sent twice. On
            /// failure the dialog stays open with the button re-enabled, so the user can edit and
            /// retry.
            /// </summary>
            public async void Apply(object s, RoutedEventArgs e)
            {
                try
                {
                    apply.IsEnabled = false;
                    await owner.RenameRequested(item.FullPath, input.Text);
                    dialog.Close();
                }
                catch (Exception exception)
                {
                    owner.status(L10n.T("Renommage impossible : ") + exception.Message);
                    apply.IsEnabled = true;
                }
            }

            public void CloseDialog() { dialog.Close(); }
            /// <summary>
            /// Selecting all the text lets typing replace the current name at once.
            /// </summary>
            public void FocusInput(object s, RoutedEventArgs e) { input.Focus(); input.SelectAll(); }
        }

        /// <summary>Renommage direct d'un élément vers le nom saisi.</summary>
        private sealed class RenameCommit
        {
            public FileItem item;
            public FilePane owner;

            /// <summary>
            /// Reports failure as false after showing the message, instead of throwing to the
            /// caller.
            /// </summary>
            public async Task<bool> Commit(string next)
            {
                try
                {
                    await owner.RenameRequested(item.FullPath, next);
                    return true;
                }
                catch (Exception exception)
                {
                    owner.status(L10n.T("Renommage impossible : ") + exception.Message);
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// The icon cache is static, so all converter instances share it. Folder icons are drawn on
    /// each call with the item's colour, while file icons are cached by lower-cased extension.
    /// </summary>
    public sealed class FileIcon : System.Windows.Data.IValueConverter
    {
        private static readonly Dictionary<string, ImageSource> cache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        public object Convert(object value, System.Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            FileItem item = value as FileItem;
            if (item == null) return null;
            if (item.IsDirectory)
                return FolderIcon.Draw(item.IconColor, null);
            string extension = Path.GetExtension(item.FullPath).ToLowerInvariant();
            string key = extension;
            ImageSource cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            var group = new DrawingGroup();
            using (DrawingContext c = group.Open())
            {
                c.DrawGeometry(Brushes.WhiteSmoke, new Pen(Brushes.SlateGray, 1.2),
                    Geometry.Parse("M18,4 L65,4 84,23 84,95 18,95 Z"));
                c.DrawGeometry(Brushes.LightSteelBlue, new Pen(Brushes.SlateGray, 1), Geometry.Parse("M65,4 L65,23 84,23 Z"));
                string kind = MediaHints.Kind(item.FullPath);
                // Music, video and image files get a symbol; other files get the extension in
                // upper case without its dot. With no extension the label is "FILE", and long
                // labels are cut to five letters, so ".markdown" becomes "MARKD".
                string label = kind == "Musique" ? "♫" : kind == "Vidéo" ? "▶" : kind == "Image" ? "▧" : extension.TrimStart('.').ToUpperInvariant();
                if (label.Length == 0) label = "FILE";
                if (label.Length > 5) label = label.Substring(0, 5);
                // Labels longer than two characters use size 14 and shorter ones size 29. The text
                // is centred on x = 51, the middle of the page outline from 18 to 84.
                var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), label.Length > 2 ? 14 : 29, Brushes.Teal, 1);
                c.DrawText(text, new Point(51 - text.Width / 2, 47));
            }
            // Freezing makes the image immutable, so the one cached instance can be shared by
            // every item with that extension.
            var image = new DrawingImage(group); image.Freeze(); cache[key] = image;
            return image;
        }
        /// <summary>
        /// Only one-way conversion is supported.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
    }
}

/*
 * Loads folder listings and handles navigation, drops, the ZIP menu and the recent-search menu for
 * a file pane. NavigateAsync normalizes the requested path and checks it against the tab lock. It
 * then cancels any earlier load and reads the folder on the thread pool, applying stored colors
 * and comments there. Back on the UI thread it publishes the list only if no newer navigation has
 * started. Shared fields tie these steps together: navigationVersion and navigationCancellation
 * for navigation, and recentSearchMenu, which lets only one recent-search menu exist at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace ExplorateurPlus {
public sealed partial class FilePane : Border {
    /// <summary>
    /// Path selectors passed as method groups to LINQ; both compare items by the
    /// CopyEngine-normalized full path.
    /// </summary>
    static string NormalizedPath(FileItem f){ return CopyEngine.Normalize(f.FullPath); }
    static string NormalizedItemPath(FileItem f){ return CopyEngine.Normalize(f.FullPath); }
    static string GroupKey(IGrouping<string, FileItem> g){ return g.Key; }
    /// <summary>
    /// Titles a group by the normalized current title of its first item, so every item in a group
    /// is assumed to share that title.
    /// </summary>
    string GroupTitle(IGrouping<string, FileItem> g){ return ItemComments.NormalizeTitle(CurrentTitle(g.First())); }
    static string SamePath(string p){ return p; }
    static string PairKey(KeyValuePair<string, string> p){ return p.Key; }
    static string PairValue(KeyValuePair<string, string> p){ return p.Value; }
    sealed class PaneFileList : ListView {
        /// <summary>
        /// A derived control looks up its default style under its own type key, so this reference
        /// points it at the ListView style instead.
        /// </summary>
        internal PaneFileList(){ this.SetResourceReference(StyleProperty, typeof(ListView)); }
        /// <summary>
        /// Exposes the protected SetSelectedItems to the pane and returns its success flag.
        /// </summary>
        internal bool SelectFiles(IEnumerable<FileItem> files){ return base.SetSelectedItems(files); }
    }
    public static readonly string[] DisplayModes = new string[]{ "Très grandes icônes", "Grandes icônes",
        "Icônes moyennes", "Icônes moyennes détails", "Petites icônes", "Détails", "Détail dossier" };
    /// <summary>
    /// Generated once per process as 32 hex digits without hyphens, so its value differs on every
    /// start.
    /// </summary>
    static readonly string DragSession = Guid.NewGuid().ToString("N");
    sealed class Location { public string[] Selected; public double X, Y; public bool FromSession; }
    /// <summary>
    /// Angle 0 makes these horizontal left-to-right gradients; unlike the two brushes below, they
    /// are not passed through FrozenBrush.
    /// </summary>
    static readonly Brush darkArtworkRange = new LinearGradientBrush(Colors.Black,
        Color.FromRgb(90, 90, 90), 0);
    static readonly Brush lightArtworkRange = new LinearGradientBrush(Color.FromRgb(165, 165, 165),
        Colors.White, 0);
    static readonly Brush folderSizeOnDark = FrozenBrush(Color.FromRgb(255, 213, 79));
    static readonly Brush folderSizeOnLight = FrozenBrush(Color.FromRgb(208, 94, 0));
    /// <summary>
    /// Effects and Handled are set before the first await, because an async void handler returns to
    /// the drag source at that point and the source reads the effect then.
    /// </summary>
    async void OnDrop(DragEventArgs e) {
        string[] paths = DropPaths(e.Data);
        string destination = DropDestination(e);
        bool ownFolder = IsDropOnOwnFolder(e.Data, destination);
        DragDropEffects effect = DropEffect(e.Data, destination, e.KeyStates,
                                            e.AllowedEffects, ownFolder);
        e.Effects = effect; e.Handled = true;
        if (effect == DragDropEffects.None) return;
        CancelRename();
        activated(this);
        // Exceptions are caught here because an async void method has no caller that could observe
        // them.
        try { await DropRequested(paths, destination, effect == DragDropEffects.Move, ownFolder); }
        catch (Exception x) { status(BackupUi.T("Glisser-déposer impossible : ",
                                                  "Drag and drop failed: ") + x.Message); }
    }
    sealed class ZipMenu {
        public MenuItem zip, quick; public Action<bool> compress;
        public FilePane pane;
        public Func<FileItem[]> selection; public Func<FileItem> focused;
        public Action<Action> usePane;
        /// <summary>
        /// Does nothing when no ZIP handler is attached or file operations are disallowed;
        /// otherwise hands ZipRun.Start to usePane to run.
        /// </summary>
        public void Run(bool quickZip){ if (pane.ZipRequested != null && pane.FileOperationAllowed) usePane(new ZipRun { menu = this, quickZip = quickZip }.Start); }
        public void OnZip(object s, RoutedEventArgs e){ compress(false); }
        public void OnQuickZip(object s, RoutedEventArgs e){ compress(true); }
        /// <summary>
        /// Recomputed each time the menu opens. "Zip" is enabled only for a non-empty selection
        /// with no network-share items, and the quick entry's label is built from the default
        /// archive name for the selection.
        /// </summary>
        public void OnOpened(object s, RoutedEventArgs e){
            FileItem[] files = selection();
            string[] paths = files.Select(PathOf).ToArray();
            zip.IsEnabled = paths.Length > 0 && files.All(IsLocal)
                && pane.ZipRequested != null && pane.FileOperationAllowed;
            FileItem focusedItem = focused();
            // focusedItem may be null, in which case DefaultName receives null for the directory
            // flag.
            quick.Header = (L10n.Language=="en" ? "Add to “" : "Ajouter à « ") + ZipFiles.DefaultName(paths, focusedItem?.IsDirectory) + (L10n.Language=="en" ? "”" : " »");
            L10n.KeepData(quick);
        }
        static string PathOf(FileItem file) { return file.FullPath; }
        static bool IsLocal(FileItem f) { return !f.IsNetworkShare; }
        internal sealed class ZipRun {
            public FilePane.ZipMenu menu;
            public bool quickZip;
            /// <summary>
            /// Failures of the awaited handler are reported on the pane's status line with a "ZIP :
            /// " prefix.
            /// </summary>
            public async void Start(){ try { await menu.pane.ZipRequested(quickZip); } catch(Exception x){ menu.pane.status("ZIP : " + x.Message); } }
        }
    }
    sealed class FileMenuFactory {
        public FilePane pane;
        public Action copy, paste, move; public LocalStore store;
        public Action refreshAll;
        public Action<string> pin, unpin;
        public Action<string, string> renamedFolder;
        /// <summary>
        /// Captures the callbacks once, so a new context menu can be built for each target with the
        /// same actions.
        /// </summary>
        public ContextMenu Create(DuplicateMenuTarget target){ return pane.CreateFileMenu(target, copy, paste, move, store, refreshAll, pin, renamedFolder, unpin); }
    }
    async void NavigateBackgroundAsync(string path, bool remember) {
        // Starts a navigation and ignores whether it succeeded.
        _ = await NavigateAsync(path, remember);
    }
    async Task<bool> NavigateAsync(string path, bool remember, bool automatic) {
        string next;
        // Whitespace is trimmed before the quotes: " \"%TEMP%\" " becomes %TEMP% and is then
        // expanded and normalized. A bad path returns false, and automatic refreshes report
        // nothing.
        try { next = CopyEngine.Normalize(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))); }
        catch (Exception x) {
            if (!automatic) status(L10n.T("Dossier inaccessible : ") + x.Message);
            return false;
        }
        // Paths outside the locked folder are refused. For a manual navigation the address bar is
        // reset, the notice timer restarted, and LiveRegionChanged raised so screen readers
        // announce the notice.
        if (!WithinLock(next)) {
            if (!automatic) {
                Address.Text = LockedPath;
                string message = L10n.T("Onglet verrouillé : la navigation reste limitée à son dossier et à ses sous-dossiers. Déverrouillez-le pour en sortir.");
                lockNoticeText.Text = message;
                lockNotice.Visibility = Visibility.Visible;
                lockNoticeTimer.Stop(); lockNoticeTimer.Start();
                AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(lockNoticeText);
                if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                status(message);
            }
            return false;
        }
        if (!automatic) CancelRename();
        // Every load takes a fresh version number; any result arriving after a newer load has
        // started is dropped by the checks below.
        int version = ++navigationVersion;
        if (navigationCancellation != null) navigationCancellation.Cancel();
        var cancellation = new System.Threading.CancellationTokenSource();
        navigationCancellation = cancellation;
        System.Threading.CancellationToken token = cancellation.Token;
        try {
            string previousPath = CurrentPath;
            SavePendingColumnWidths();
            RequestedPath = next;
            WatchFolder(next);
            if (!automatic) {
                RememberLocation();
                // Search state is cleared unless an exclusion filter is active, and the full list
                // is restored only if a search had replaced it.
                if (!ExclusionActive) { bool wasSearching = searching; ResetSearch(); if (wasSearching) Files.ItemsSource = items; }
                CancelColumnData(); count.Text = L10n.T("Lecture du dossier…");
            }
            PanePreferences preferences = null;
            Exception preferencesError = null;
            Task<List<FileItem>> task = Task.Run(() => {
                var result = new List<FileItem>();
                string shareHost;
                if (NetworkPath.TryHost(next, out shareHost))
                    result.AddRange(NetworkDiscovery.SharesAsync(shareHost, token).GetAwaiter().GetResult());
                else {
                    foreach(FileSystemInfo entry in new DirectoryInfo(next).EnumerateFileSystemInfos()) {
                        token.ThrowIfCancellationRequested();
                        // Entries that fail to read are skipped one by one, but a failure to open
                        // the folder itself escapes to the outer catch.
                        if (OperationFiles.IsInternal(entry.FullName)) continue;
                        try {
                            bool dir = (entry.Attributes & FileAttributes.Directory) != 0;
                            result.Add(new FileItem { FullPath = entry.FullName, Name = entry.Name, IsDirectory = dir,
                                IconColor = dir ? "#B68932" : "#7A8796", Length = dir ? 0 : ((FileInfo)entry).Length,
                                Modified = entry.LastWriteTime, Created = entry.CreationTime });
                        } catch(IOException){} catch (UnauthorizedAccessException){}
                    }
                }
                token.ThrowIfCancellationRequested();
                // A preferences failure is kept rather than thrown, so the listing still loads and
                // the error is shown later on the status line.
                try { preferences = personalStore.ReadPanePreferences(); }
                catch (Exception x) { preferencesError = x; }
                if (preferences != null) foreach(FileItem item in result.Where(f => f.IsDirectory)) {
                    string color = preferences.FolderColor(item.FullPath);
                    // A stored folder color replaces the default icon color only when it is
                    // non-empty.
                    if (!String.IsNullOrEmpty(color)) item.IconColor = color;
                }
                if (preferences != null) {
                    PanePreferences p = preferences;
                    ApplyFolderComments(result, folder => p.PersonalValue(folder, "System.Comment"));
                }
                return result;
            });
            List<FileItem> snapshot = await task;
            if (version != navigationVersion) return false;
            // An automatic refresh is put off while a search runs or refresh is blocked;
            // restarting the timer retries it later.
            if (automatic && (searching || FolderRefreshBlocked())) {
                if (folderWatcher != null) folderRefreshTimer.Start();
                return false;
            }
            SavePendingColumnWidths();
            // Refreshing the same folder keeps the current view; otherwise the folder's saved
            // view, or the default, is used.
            FileViewSettings currentView = String.Equals(CurrentPath, next, StringComparison.OrdinalIgnoreCase)
                ? CaptureView() : null;
            if (automatic) RememberLocation();
            // History only grows when the folder actually changes, so a refresh pushes nothing.
            if (remember && CurrentPath != null && !String.Equals(CurrentPath, next, StringComparison.OrdinalIgnoreCase)) history.Push(CurrentPath);
            CurrentPath = next;
            Address.ToolTip = next;
            items = snapshot;
            // With an exclusion active, a manual navigation shows no plain listing and reruns the
            // search instead.
            bool searchAfterRefresh = !automatic && ExclusionActive && !NetworkPath.TryHost(next, out _);
            if (!automatic) {
                Address.Text = next;
                if (!searchAfterRefresh) filter.Clear();
            }
            searchHint.Text = L10n.T("Rechercher dans : ") + (String.IsNullOrEmpty(Path.GetFileName(next)) ? next : Path.GetFileName(next));
            searchHint.ToolTip = searchHint.Text;
            Files.ItemsSource = searchAfterRefresh ? null : items;
            RestoreView(currentView ?? (preferences == null ? FileViewSettings.Default() : preferences.ViewOf(next)), preferences);
            UpdateCount(); if (preferencesError != null) status("Colonnes du dossier indisponibles : " + preferencesError.Message);
            // Going up selects the folder just left: moving from C:\a\b to C:\a selects C:\a\b.
            string oldFolderForSelection = previousPath != null && String.Equals(
                NetworkPath.Parent(previousPath), next, StringComparison.OrdinalIgnoreCase) ? previousPath : null;
            if (searchAfterRefresh) RefreshSearch(oldFolderForSelection); else RestoreLocation(oldFolderForSelection);
            if (automatic) { if (FolderRefreshed != null) FolderRefreshed(); }
            else if (Navigated != null) Navigated();
            return true;
        } catch (OperationCanceledException) {
            return false;
        } catch (Exception x) {
            // Errors from a superseded load are ignored so they cannot undo the newer navigation.
            if (version != navigationVersion) return false;
            if (!automatic) {
                // Falls back to the current folder, then the locked folder, then the failed path,
                // so the watcher still watches something.
                RequestedPath = CurrentPath ?? LockedPath ?? next;
                WatchFolder(RequestedPath);
                Address.Text = CurrentPath ?? LockedPath ?? "";
                UpdateCount();
                status("Dossier inaccessible : " + x.Message);
            }
            return false;
        } finally {
            // The field is cleared only if no newer navigation has replaced it, but this load's
            // source is always disposed.
            if (Object.ReferenceEquals(navigationCancellation, cancellation))
                navigationCancellation = null;
            cancellation.Dispose();
        }
    }
    async void ShowRecentSearches() {
        // recentSearchMenu doubles as a guard: while a menu is loading or open, further calls
        // return at once.
        if (recentSearchMenu != null) return;
        var menu = new ContextMenu();
        menu.PlacementTarget = filter; menu.Placement = PlacementMode.Bottom;
        // At least 180 wide, or as wide as the search box.
        menu.MaxHeight = 420; menu.MinWidth = Math.Max(180, filter.ActualWidth);
        recentSearchMenu = menu;
        try {
            string[] history = await Task.Run(personalStore.SearchPatterns);
            // A click, the search box losing focus, or a pane switch while the
            // file is read has to cancel the menu instead of showing it later.
            if (recentSearchMenu != menu || !filter.IsVisible || !filter.IsKeyboardFocusWithin) return;
            AddRecentSearchItems(menu, history);
            // Closing the menu frees the guard so the next request can build a new menu.
            menu.Closed += (s, e) => { if (recentSearchMenu == menu) recentSearchMenu = null; };
            menu.IsOpen = true;
        }
        catch (Exception x) { status(L10n.T("Historique de recherche indisponible : ") + x.Message); }
        finally { if (!menu.IsOpen && recentSearchMenu == menu) recentSearchMenu = null; }
    }
}
}

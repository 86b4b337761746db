using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    // The commands of the pane's context menu that act on the selection.
    public sealed partial class FilePane : Border
    {
        // The handlers of the menu opened last: each menu, the pane's own or one built for a
        // target, installs its own when it opens, so its commands act on its own items.
        private MenuActions menuActions;
        private MenuState menuState;

        /// <summary>
        /// Builds the state that a menu's handlers share, around the menu's entries given in
        /// state, and hooks state.OnMenuOpened to the menu. A target's menu acts on the target's
        /// item and hands the commands that need the pane to the target.
        /// </summary>
        private void ShareMenuActions(ContextMenu menu, DuplicateMenuTarget target, LocalStore store, Action refreshAll,
            Action<string> pin, Action<string, string> renamedFolder, Action<string> unpin, MenuState state)
        {
            Func<FileItem[]> selection = () => target != null ? new[] { target.Item } : Files.SelectedItems.OfType<FileItem>().ToArray();
            Func<Window> owner = () => target != null ? target.Owner : Window.GetWindow(this);
            var actions = new MenuActions
            {
                pane = this, target = target, selection = selection, owner = owner,
                focused = () => target != null ? target.Item : Files.SelectedItem as FileItem,
                usePane = action => { if (target == null) { activated(this); action(); } else target.UsePane(action); },
                store = store, refreshAll = refreshAll, pin = pin, unpin = unpin, renamedFolder = renamedFolder,
                properties = state.properties
            };
            actions.allPinned = actions.AllSelectedPinned;
            actions.showLightbox = actions.ShowLightboxAsync;
            state.pane = this; state.target = target; state.menu = menu; state.selection = selection; state.owner = owner;
            state.store = store; state.refreshAll = refreshAll; state.pin = pin; state.unpin = unpin; state.allPinned = actions.allPinned;
            menu.Opened += (s, e) => { menuActions = actions; menuState = state; };
            menu.Opened += state.OnMenuOpened;
            if (target != null) return;
            menuActions = actions;
            menuState = state;
            // Delete, Shift+Delete and Alt+Enter on the list reach the same handlers.
            Files.KeyDown += actions.Files_KeyDown;
        }

        void OpenSelectedInWindowsExplorer()
        {
            OpenWindowsExplorerCommand.Open(menuActions.focused(), menuActions.target == null ? CurrentPath : null, status);
        }

        void OpenSelectedWith()
        {
            var item = menuActions.focused();
            if (item == null || item.IsDirectory) return;
            if (StopAudio != null) StopAudio();
            try { OpenWith.Show(menuActions.owner(), item.FullPath); }
            catch (Exception error) { status(L10n.T("Ouverture impossible : ") + error.Message); }
        }

        void SetArtworkDimensions()
        {
            var item = menuActions.focused();
            if (item == null || string.IsNullOrEmpty(item.FullPath)) return;
            try { SlideshowArtworkDimensions.Edit(menuActions.owner(), personalStore, item.FullPath); }
            catch (Exception error) { status(L10n.T("Dimensions du tableau non enregistrées : ") + error.Message); }
        }

        void RenameSelected()
        {
            menuActions.usePane(BeginRename);
        }

        /// <summary>Paths are quoted, one a line. A clipboard that cannot be opened is left as it is.</summary>
        static void CopyPathsToClipboard(string[] paths)
        {
            if (paths.Length == 0) return;
            try { Clipboard.SetText(string.Join(Environment.NewLine, paths.Select(path => "\"" + path + "\""))); }
            catch (Exception) { }
        }

        void DuplicateSelected() { menuActions.Duplicate_Click(this, null); }

        void CompressPdfs(FileItem file) { menuActions.CompressPdf_Click(this, null); }

        void CompressVideos(FileItem file, FileItem[] files) { menuActions.CompressVideo_Click(this, null); }

        void ConvertImage(FileItem file, ImageConversion.Target format)
        {
            new ConversionEntry { state = menuState, format = format }.Convert(this, null);
        }

        void ShowSelectedProperties() { menuActions.Properties_Click(this, null); }

        void DeleteSelected(bool permanent)
        {
            if (permanent) menuActions.DeletePermanently_Click(this, null);
            else menuActions.Delete_Click(this, null);
        }

        /// <summary>The status line as the folder dialogs write it.</summary>
        sealed class StatusLine
        {
            internal Action<string> report;
            string text;
            public string Text { get { return text; } set { text = value; report(value); } }
        }

        StatusLine PaneStatus() { return status == null ? null : new StatusLine { report = status }; }

        void ShowSlideshowScanCount(int images)
        {
            ShowSlideshowScan(string.Format(BackupUi.T("Recherche des images… {0} trouvée(s)", "Looking for images… {0} found"), images), true);
        }

        /// <summary>
        /// A pane without a folder slideshow host is a view of settings; it cannot show the
        /// folder plaques of a slideshow.
        /// </summary>
        bool ExtensionSettingsView { get { return FolderSlideshowRequested == null; } }

        static bool IsDarkTheme(DependencyObject element)
        {
            return ThemeManager.IsDark;
        }

        // The list that shows the folder's details.
        FrameworkElement DetailView { get { return Files; } }
        ListView list { get { return Files; } }

        static string ColumnKey(GridViewColumn column) { return KeyOf(column); }

        async Task<bool> OpenLightboxItemAsync(FileItem item)
        {
            try
            {
                await FileLightbox.ShowFolder(this, item, status);
                return true;
            }
            catch (Exception error)
            {
                status(BackupUi.T("Aperçu impossible · ", "Preview unavailable · ") + error.Message);
                return false;
            }
        }

        void CloseLightbox() { FileLightbox.Close(this); }

        /// <summary>Plays the listed images from the selected one.</summary>
        Task StartSlideshowAsync()
        {
            var start = Files.SelectedItem as FileItem;
            string[] paths = SlideshowView.Sequence(Files.Items.Cast<FileItem>(), start == null ? null : start.FullPath);
            CloseLightbox();
            if (paths.Length > 0 && SlideshowRequested != null) SlideshowRequested(paths);
            return Task.FromResult(0);
        }

        void CloseSlideshow() { CloseLightbox(); }

        /// <summary>The path whose title is shown for an item.</summary>
        static string PrimaryInfoPath(FileItem item) { return item.DisplayPath; }

        ShownValues comments { get { return new ShownValues(this, CurrentComment); } }
        ShownValues titles { get { return new ShownValues(this, CurrentTitle); } }

        /// <summary>Reads the comment or title shown for a path, from its listed item when there is one.</summary>
        sealed class ShownValues
        {
            readonly FilePane pane;
            readonly Func<FileItem, string> read;

            internal ShownValues(FilePane pane, Func<FileItem, string> read) { this.pane = pane; this.read = read; }

            internal string Get(string path)
            {
                FileItem item = pane.Files.Items.OfType<FileItem>().Concat(pane.items)
                    .FirstOrDefault(i => string.Equals(i.DisplayPath, path, StringComparison.OrdinalIgnoreCase))
                    ?? new FileItem { FullPath = path, Name = Path.GetFileName(path), IsDirectory = Directory.Exists(path) };
                return read(item) ?? "";
            }
        }
    }
}

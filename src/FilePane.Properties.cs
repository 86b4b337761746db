/*
 * Holds part of the FilePane class: the pane's path state, a check for whether a path lies inside
 * the locked folder's tree, callback properties the host assigns for deletion, playback,
 * slideshows and audio queries, a builder for the ZIP context submenu, read-only views over search
 * state and item counts, and the tint and wallpaper styling routine. SetTint chooses backgrounds
 * and text colours from the theme artwork, the given tint and dark mode. It then passes them to
 * the file-name labels and refreshes the folder-size brush.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ExplorateurPlus {
    public sealed partial class FilePane : Border {
        public string CurrentPath { get; private set; }
        public string RequestedPath { get; private set; }
        internal string LockedPath { get; set; }

        // Whether a path belongs to the locked folder's tree.
        internal bool WithinLock(string path) {
            // Checks against the pane's own LockedPath, so a null lock lets every path through.
            return WithinLock(path, LockedPath);
        }

        /// <summary>
        /// A null root means no lock and accepts anything, while a null or empty path is rejected.
        /// Otherwise the path must equal the root or start with the root plus one backslash,
        /// ignoring case. For example, root "C:\Data\" becomes the prefix "C:\Data\", so
        /// "C:\Data\x" matches but "C:\Database" does not.
        /// </summary>
        internal static bool WithinLock(string path, string root) {
            if (root == null) {
                return true;
            }
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
            return string.Equals(root, path, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public event Action Navigated;
        internal event Action FolderRefreshed;
        public LocalStore PersonalStore { get { return personalStore; } }
        public EditHistory History { get; set; }
        public Action<string[], bool> DeleteRequested { get; set; }    // paths, permanent
        public Func<string[], bool, Window, Task> DeleteWithOwner { get; set; }
        public Action<string> BatchEditRequested { get; set; }
        public Action<string> PlayRequested { get; set; }
        public Action<string[]> PlaySequenceRequested { get; set; }
        public Action<string[]> SlideshowRequested { get; set; }
        internal Action<string[], string, bool> FolderSlideshowRequested { get; set; }
        public Func<string, bool, bool> IsAudioCurrent { get; set; }
        public Func<string[]> AudioPlayingPaths { get; set; }
        // Sample-preview lengths in seconds.
        public Func<int> AudioSampleSeconds { get; set; }
        public Func<int> VideoSampleSeconds { get; set; }
        /// <summary>
        /// The setter is private, so only the pane assigns this hook, though outside code can
        /// invoke it.
        /// </summary>
        public Action RefreshAudioChecks { get; private set; }
        public Action<string> ItemClicked { get; set; }
        public Action StopAudio { get; set; }

        // Thin loading strip, collapsed until shown.
        private static ProgressBar CreateLoadingStrip() {
            return new ProgressBar {
                Height = 3,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Background = Ui.Brush("#32726E"),
                Foreground = Ui.Brush("#20BEB3")
            };
        }
        /// <summary>
        /// Builds a "Compress (ZIP)" submenu holding the by-name item first and the quick item
        /// second. The quick item gets no header here. A ZipMenu instance keeps the selection and
        /// focused-item delegates plus the usePane callback, and it receives the clicks and the
        /// context menu's Opened event.
        /// </summary>
        private void AddZipMenu(ContextMenu menu, Func<FileItem[]> selection, Func<FileItem> focused, Action<Action> usePane) {
            MenuItem zip = new MenuItem { Icon = CommandIcons.Create("zip", null), Header = BackupUi.T("Compresser (ZIP)", "Compress (ZIP)") };
            MenuItem quick = new MenuItem { Icon = CommandIcons.Create("zip", null) };
            MenuItem byName = new MenuItem { Icon = CommandIcons.Create("zip", null), Header = BackupUi.T("Ajouter à un fichier ZIP…", "Add to ZIP file…") };
            zip.Items.Add(byName);
            zip.Items.Add(quick);
            menu.Items.Add(zip);
            // The menu runs through ZipMenu, which hands the request to the pane's host
            // (ZipRequested): name prompt, conflicts, progress, undo and selection of the archive.
            ZipMenu zipMenu = new ZipMenu { zip = zip, quick = quick, pane = this, selection = selection, focused = focused, usePane = usePane };
            // The compress delegate is pointed at Run before any click handler is attached.
            zipMenu.compress = zipMenu.Run;
            byName.Click += zipMenu.OnZip;
            quick.Click += zipMenu.OnQuickZip;
            menu.Opened += zipMenu.OnOpened;
        }

        /// <summary>
        /// True only while a search runs and that search is set to exclude its matches.
        /// </summary>
        private bool ExclusionActive { get { return searching && searchExcludesMatches; } }
        public TextBox SearchBox { get { return filter; } }
        public bool IsSearching { get { return searching; } }
        /// <summary>
        /// Both counts enumerate the whole items collection on every read.
        /// </summary>
        public int FolderCount { get { return items.Count(i => i.IsDirectory); } }
        public int FileCount { get { return items.Count(i => !i.IsDirectory); } }
        public string TabHelp {
            // Falls back to RequestedPath, then to an empty string, when CurrentPath is null.
            get { return (CurrentPath ?? RequestedPath ?? "") + "\n" + FolderCount + L10n.T(" dossier(s) · ") + FileCount + L10n.T(" fichier(s)\nDans ce dossier, hors sous-dossiers."); }
        }
        public void SetTint(Brush tint) {
            Background = Brushes.Transparent;
            ImageBrush wp = ThemeManager.PaneArtwork;
            wallpaper.Background = wp;
            wallpaperBase.Visibility = wp == null ? Visibility.Collapsed : Visibility.Visible;
            wallpaperBase.Background = ThemeManager.IsDark ? Brushes.Black : Brushes.White;
            // With artwork present, Files is transparent so the wallpaper shows through over a
            // solid black or white base. Without artwork, the tint fills it, or white when the
            // tint is null.
            Files.Background = wp != null ? Brushes.Transparent : (tint ?? Ui.Brush("#FFFFFF"));
            // An untinted pane with no artwork uses a fixed text colour. A tinted one asks
            // ContrastColors.ReadableText, passing that same colour as an RGB brush. With artwork,
            // the text is plain white or black by theme.
            Files.Foreground = wp == null
                ? (tint == null ? Ui.Brush("#192C43") : ContrastColors.ReadableText(tint, new SolidColorBrush(Color.FromRgb(25, 44, 67))))
                : (ThemeManager.IsDark ? Brushes.White : Brushes.Black);
            // The count label keeps its own grey only when there is no tint.
            count.Foreground = tint == null ? Ui.Brush("#6B7D90") : Files.Foreground;
            // Gives the labels the pane background when there is no artwork, otherwise a brush
            // chosen by theme.
            Brush artworkRange = wp == null
                ? Files.Background
                : (ThemeManager.IsDark ? darkArtworkRange : lightArtworkRange);
            FileNameLabel.SetBackgrounds(
                Files,
                artworkRange,
                TryFindResource("SelectionBrush") as Brush);
            UpdateFolderSizeBrush();
        }
    }
}

/*
 * Displays a folder's contents in a WPF list inside a bordered pane and handles its zoom, display
 * modes and file drag-and-drop. Zoom and mode changes go through SetZoom and SetDisplayMode, which
 * apply a scale transform or rebuild the view, item style, item template and panel in
 * UpdateDisplay, then report the change through ChangedView. The drag handlers attached by
 * ConfigureFileDragging share dragItem, dragStart, deferredSelection and dragging across
 * mouse-down, move and up. Drops resolve a target folder from the item under the pointer, compute
 * the permitted effect and pass the paths to DropRequested.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CoreText = UglyToad.PdfPig.Core;
using System.Windows.Shell;
using Microsoft.Win32;

namespace ExplorateurPlus {
    public sealed partial class FilePane : Border {
        internal const string MediumIconDetailsMode = "Icônes moyennes détails";
        private const double MediumIconSize = 56;
        private const string OriginFormat = "BraviNix.SourcePane";
        internal const string FolderDetailsMode = "Détail dossier";
        internal const string FolderSizeBrushKey = "FolderSizeBrush";
        private const int MaxDirtyPaths = 2000;
        private DataTemplate thumbnailNameTemplate;
        private bool thumbnailNameCounts;
        /// <summary>
        /// Holds leftover Ctrl+wheel delta smaller than one 120-unit notch, so slow trackpad
        /// scrolling still adds up to whole zoom steps.
        /// </summary>
        private int zoomWheelDelta;
        private Point dragStart;
        private FileItem dragItem;
        /// <summary>
        /// Already-selected item whose click is postponed until mouse-up, so a multi-item selection
        /// survives the start of a drag.
        /// </summary>
        private FileItem deferredSelection;
        /// <summary>
        /// True only while DoDragDrop runs, so the move handler can't start a second drag and
        /// mouse-up doesn't apply the postponed click.
        /// </summary>
        private bool dragging;
        private Action refreshFavorites, selectionChanged;
        private int navigationVersion;
        private CancellationTokenSource navigationCancellation, searchCancellation;
        private int searchVersion, searchInaccessible;
        private ContextMenu recentSearchMenu;
        private bool searching, searchExcludesMatches;
        private readonly Func<DuplicateMenuTarget, ContextMenu> fileMenuFactory;
        private bool scanningSlideshowFolder;
        private CancellationTokenSource fileCountCancellation;
        private static DataTemplate sizeCellTemplate;
        private CancellationTokenSource folderSizeCancellation;
        private CommentAdorner commentEditor;
        public string DisplayMode { get { return displayMode; } }
        public int Zoom { get { return zoom; } }
        public Func<bool> CanFileOperation { get; set; }
        public Func<string[], string, bool, bool, Task> DropRequested { get; set; }
        public Func<bool, Task> ZipRequested { get; set; }

        /// <summary>
        /// Keeps zoom as a percentage between 50 and 200; for example 230 becomes 200 and 40
        /// becomes 50.
        /// </summary>
        private static int ClampZoom(int value) { return Math.Max(50, Math.Min(200, value)); }

        public void SetZoom(int value) {
            int limited = ClampZoom(value);
            // Comparing the clamped value lets repeated zoom-in at 200 return without rebuilding
            // the transform or raising ChangedView.
            if (limited == zoom) return;
            zoom = limited;
            ApplyZoom();
            ChangedView();
        }

        private void ApplyZoom() {
            // A layout transform rather than a render transform, so the scaled list is measured
            // again and its scrollbars follow the new size; zoom 150 gives a scale of 1.5.
            Files.LayoutTransform = new ScaleTransform(zoom / 100.0, zoom / 100.0);
        }

        internal bool ZoomFromWheel(int delta, ModifierKeys modifiers) {
            // Without Ctrl the wheel is left to normal scrolling, and any partial delta is dropped
            // so it can't join a later zoom gesture.
            if ((modifiers & ModifierKeys.Control) == 0) { zoomWheelDelta = 0; return false; }
            zoomWheelDelta += delta;
            // Integer division truncates toward zero, so both directions behave alike; deltas of
            // 60 then 90 add up to 150, giving one step and a remainder of 30.
            int steps = zoomWheelDelta / 120;
            zoomWheelDelta %= 120;
            // Each notch changes zoom by 10 percent, and the pane is marked active before zooming.
            if (steps != 0) { activated(this); SetZoom(zoom + steps * 10); }
            // Returns true even when no whole step was reached, so the caller treats every
            // Ctrl+wheel event as consumed.
            return true;
        }
        private GridView fileView;
        private DataTemplate nameTemplate;
        private bool columnsChanging;
        private bool automaticLocation;
        private bool descending;
        private int metadataVersion;
        private CancellationTokenSource metadataCancellation;
        private ConcurrentQueue<FileItem> metadataPriority;
        private Action columnsSaved;
        private FileSystemWatcher folderSizeWatcher;
        private DispatcherTimer folderSizeTimer;
        private int folderSizeEverything;
        private int folderSizeQueued;
        private FileSystemWatcher folderWatcher;
        private bool refreshAfterSearch;
        private TabSessionSettings openingSession;
        private RenameAdorner renameEditor;
        private string slowName;
        private DateTime slowTime;
        private Point slowPoint;

        public void SetDisplayMode(string mode) {
            // A mode name that isn't in DisplayModes is ignored and the current view stays as it
            // is.
            if (!DisplayModes.Contains(mode)) return;
            displayMode = mode;
            UpdateDisplay();
            RefreshFolderSizes();
            if (sortKey == "Length") ApplySort();
            ChangedView();
        }

        public ContextMenu DisplayMenu() {
            var menu = new ContextMenu();
            foreach (string mode in DisplayModes) {
                // Each menu item's click handler captures its own copy of the mode string.
                string selected = mode;
                var item = new MenuItem { Header = L10n.T(mode), IsCheckable = true, IsChecked = mode == displayMode };
                item.Click += (s, e) => SetDisplayMode(selected);
                menu.Items.Add(item);
            }
            return menu;
        }

        private void UpdateDisplay() {
            // Before fileView exists there is no details view to switch to, so the method does
            // nothing.
            if (fileView == null) return;
            bool here = IsDetailsView;
            ApplyZoom();
            Files.View = here ? fileView : null;
            // Details mode derives from the default ListViewItem style and icon modes from the
            // IconFileItemStyle resource; if neither is found a bare style is used.
            Style found = TryFindResource(here ? (object)typeof(ListViewItem) : "IconFileItemStyle") as Style;
            // A new derived style is built each time so the tooltip setters can be added without
            // changing the shared resource style.
            Style style = found == null ? new Style(typeof(ListViewItem)) : new Style(typeof(ListViewItem), found);
            style.Setters.Add(new Setter(ToolTipProperty, new Binding { Converter = new MediaToolTipConverter(personalStore) }));
            style.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 500));
            Files.ItemContainerStyle = style;
            // Item-based scrolling has to stay on for the virtualizing panels to create containers
            // only for visible items.
            ScrollViewer.SetCanContentScroll(Files, true);
            var panel = new FrameworkElementFactory(here ? typeof(VirtualizingStackPanel) : typeof(VirtualTilePanel));
            if (here) {
                Files.ItemTemplate = null;
                var nameColumn = fileView.Columns.FirstOrDefault(c => KeyOf(c) == "Name");
                // The Name column's template is replaced only when it differs, which happens when
                // switching into or out of the medium-icon details mode.
                if (nameColumn != null && nameColumn.CellTemplate != NameCellTemplate()) nameColumn.CellTemplate = NameCellTemplate();
            } else {
                bool small = displayMode == "Petites icônes";
                // Icon sizes per mode, e.g. the large mode uses 96 for a 140 by 158 tile, the very
                // large mode uses 160 for 204 by 222, and the medium size 56 gives 100 by 118.
                double icon = displayMode == "Très grandes icônes" ? 160 : displayMode == "Grandes icônes" ? 96 :
                    small ? 24 : MediumIconSize;
                // The small mode uses a fixed 220 by 38 tile with the icon and name side by side
                // instead of stacked.
                double width = small ? 220 : icon + 44, height = small ? 38 : icon + 62;
                panel.SetValue(VirtualTilePanel.TileWidthProperty, width);
                panel.SetValue(VirtualTilePanel.TileHeightProperty, height);
                var stack = new FrameworkElementFactory(typeof(StackPanel));
                stack.SetValue(StackPanel.OrientationProperty, small ?
                    Orientation.Horizontal : Orientation.Vertical);
                var image = new FrameworkElementFactory(typeof(ThumbnailImage));
                image.SetValue(ThumbnailImage.DefaultIconSizeProperty, icon);
                var box = new FrameworkElementFactory(typeof(Grid));
                box.SetValue(FrameworkElement.WidthProperty, icon); box.SetValue(FrameworkElement.HeightProperty, icon);
                box.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
                box.AppendChild(image);
                box.AppendChild(PlayingBadgeElement());
                // The file-count badge is left out of the small mode and appears only while folder
                // counts are enabled.
                if (!small && FolderFileCounts.Enabled) box.AppendChild(FileCountBadgeElement(icon));
                stack.AppendChild(box);
                var label = FileNameLabel.CreateElement(true);
                label.SetValue(TextBlock.TextWrappingProperty, small ? TextWrapping.NoWrap : TextWrapping.Wrap);
                label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                label.SetValue(TextBlock.TextAlignmentProperty, small ? TextAlignment.Left : TextAlignment.Center);
                label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                // In the small mode the name gets 220 - 24 - 30 = 166; in the other modes it takes
                // the tile width minus 20, e.g. 80 for medium icons.
                label.SetValue(FrameworkElement.WidthProperty, small ? width - icon - 30 : width - 20);
                label.SetValue(FrameworkElement.MaxHeightProperty, small ? 25d : 40d);
                stack.AppendChild(label);
                Files.ItemTemplate = new DataTemplate { VisualTree = stack };
            }
            Files.ItemsPanel = new ItemsPanelTemplate(panel);
            // With the horizontal scrollbar disabled in tile modes, the panel is limited to the
            // viewport width instead of getting unlimited width.
            ScrollViewer.SetHorizontalScrollBarVisibility(Files,
                here ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
        }

        private DataTemplate NameCellTemplate() {
            // Only the medium-icon details mode shows thumbnails in the Name column; every other
            // mode uses the plain nameTemplate.
            if (!string.Equals(displayMode, MediumIconDetailsMode, StringComparison.Ordinal)) return nameTemplate;
            bool counts = FolderFileCounts.Enabled;
            // The cached template is reused while the folder-count setting stays the same and
            // rebuilt when it changes; returning the same instance also lets UpdateDisplay's
            // reference check skip reassigning it.
            if (thumbnailNameTemplate != null && thumbnailNameCounts == counts) return thumbnailNameTemplate;
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var image = new FrameworkElementFactory(typeof(ThumbnailImage));
            image.SetValue(ThumbnailImage.DefaultIconSizeProperty, MediumIconSize);
            var box = new FrameworkElementFactory(typeof(Grid));
            box.SetValue(FrameworkElement.WidthProperty, MediumIconSize);
            box.SetValue(FrameworkElement.HeightProperty, MediumIconSize);
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 8, 2));
            box.AppendChild(image);
            box.AppendChild(PlayingBadgeElement());
            if (counts) box.AppendChild(FileCountBadgeElement(MediumIconSize));
            panel.AppendChild(box);
            var label = FileNameLabel.CreateElement(true);
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(label);
            thumbnailNameCounts = counts;
            return thumbnailNameTemplate = new DataTemplate { VisualTree = panel };
        }

        /// <summary>
        /// Play badge for items whose IsPlaying is true, placed in the bottom-right corner of the
        /// icon grid so it sits over the thumbnail.
        /// </summary>
        private static FrameworkElementFactory PlayingBadgeElement() {
            var badge = new FrameworkElementFactory(typeof(Border));
            badge.SetValue(Border.BackgroundProperty, Ui.Brush("#FFFFFF"));
            badge.SetValue(Border.BorderBrushProperty, Ui.Brush("#64748B"));
            badge.SetValue(Border.BorderThicknessProperty, new Thickness(0.5));
            badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            badge.SetValue(FrameworkElement.WidthProperty, 20.0);
            badge.SetValue(FrameworkElement.HeightProperty, 20.0);
            badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
            badge.SetBinding(UIElement.VisibilityProperty, new Binding("IsPlaying") { Converter = new BooleanToVisibilityConverter() });
            var icon = new FrameworkElementFactory(typeof(TextBlock));
            icon.SetValue(TextBlock.TextProperty, "▶");
            icon.SetValue(TextBlock.FontSizeProperty, 12.0);
            icon.SetValue(TextBlock.ForegroundProperty, Ui.Brush("#192C43"));
            icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            badge.AppendChild(icon);
            return badge;
        }
        /// <summary>
        /// With no predicate set, file operations are allowed.
        /// </summary>
        private bool FileOperationAllowed { get { return CanFileOperation == null || CanFileOperation(); } }

        /// <summary>
        /// Hit-tests the pointer to find the list item under it; a folder item becomes the target,
        /// while a file or empty space targets the current folder.
        /// </summary>
        private string DropDestination(DragEventArgs drag) {
            var element = Files.InputHitTest(drag.GetPosition(Files)) as DependencyObject;
            var container = element == null ? null : ItemsControl.ContainerFromElement(Files, element) as ListViewItem;
            var item = container == null ? null : container.Content as FileItem;
            return item != null && item.IsDirectory ? item.FullPath : CurrentPath;
        }

        private static bool InternalDrag(IDataObject data) {
            // Counts as internal only when the session marker equals DragSession; a data object
            // that throws while being read counts as external.
            try { return data.GetData("BraviNix.FileDrag") as string == DragSession; } catch { return false; }
        }

        private bool IsDropOnOwnFolder(IDataObject data, string target) {
            // True only for a drag from this same source whose target is a folder other than the
            // current path, compared case-insensitively.
            if (!InternalDrag(data) || string.Equals(target, CurrentPath, StringComparison.OrdinalIgnoreCase)) return false;
            try { return data.GetData(OriginFormat) as string == dragOrigin; } catch { return false; }
        }

        private DragDropEffects DropEffect(IDataObject data, string target, DragDropKeyStates keys,
            DragDropEffects allowed, bool ownFolder) {
            if (!FileOperationAllowed || DropRequested == null) return DragDropEffects.None;
            if (InternalDrag(data))
                return FileDropRules.Effect(DropPaths(data), target, keys, allowed, ownFolder);
            // External drags are always treated as Ctrl-held and limited to Copy, so files from
            // other programs are copied rather than moved.
            return FileDropRules.Effect(DropPaths(data), target, DragDropKeyStates.ControlKey,
                allowed & DragDropEffects.Copy, false);
        }

        private static string[] DropPaths(IDataObject data) {
            // Returns null when the data has no file list or can't be read.
            try { return data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null; }
            catch { return null; }
        }

        private void ConfigureFileDragging() {
            Files.AllowDrop = true;
            Files.PreviewMouseLeftButtonDown += (s, e) => {
                dragItem = null;
                deferredSelection = null;
                // Every press clears the previous drag state first; double clicks, renaming or a
                // blocked file operation don't arm a drag.
                if (!FileOperationAllowed || IsRenaming || e.ClickCount != 1) return;
                var container = ItemsControl.ContainerFromElement(Files, e.OriginalSource as DependencyObject) as ListViewItem;
                var item = container == null ? null : container.Content as FileItem;
                // Network shares can't be dragged, so no drag is armed for them.
                if (item == null || item.IsNetworkShare) return;
                dragStart = e.GetPosition(Files);
                dragItem = item;
                // Only a plain click on an already selected item is deferred; Shift clicks and
                // unselected items go through normal selection.
                if (!container.IsSelected || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
                // Selections for multi-file actions must not collapse when a
                // drag is started. Normal explorers keep the selection until
                // mouse-up, then click the clicked item, and only do that if
                // no drag has started.
                deferredSelection = item;
                // Marking the event handled stops the list from collapsing the selection now, and
                // capturing the mouse makes sure the release arrives here even outside the list.
                e.Handled = true;
                Files.Focus();
                Files.CaptureMouse();
            };
            Files.PreviewMouseLeftButtonUp += (s, e) => {
                // When no drag started, the postponed click is applied now: Ctrl removes the item
                // from the selection, otherwise the selection shrinks to that item.
                if (!dragging && deferredSelection != null) {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        Files.SelectedItems.Remove(deferredSelection);
                    else {
                        Files.SelectedItems.Clear();
                        Files.SelectedItem = deferredSelection;
                    }
                }
                dragItem = null;
                deferredSelection = null;
                if (Files.IsMouseCaptured) Files.ReleaseMouseCapture();
            };
            Files.PreviewMouseMove += (s, e) => {
                if (dragging || dragItem == null || e.LeftButton != MouseButtonState.Pressed || !FileOperationAllowed || IsRenaming) return;
                Point pos = e.GetPosition(Files);
                if (Math.Abs(pos.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(pos.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // A drag needs the pressed item to be selected and no selected item to be a
                // network share; otherwise the armed drag is dropped.
                bool containsNetwork = Files.SelectedItems.Contains(dragItem) &&
                    Files.SelectedItems.Cast<FileItem>().Any(f => f.IsNetworkShare);
                if (!Files.SelectedItems.Contains(dragItem) || containsNetwork) { dragItem = null; return; }
                string[] paths = SelectedPaths();
                DataObject data = new DataObject(DataFormats.FileDrop, paths);
                data.SetData("BraviNix.FileDrag", DragSession);
                data.SetData(OriginFormat, dragOrigin);
                // Any rename in progress is cancelled before the drag begins.
                CancelRename();
                dragging = true;
                // Clearing the postponed click keeps mouse-up from collapsing the dragged
                // selection, and capture is released because DoDragDrop runs its own mouse loop.
                deferredSelection = null;
                if (Files.IsMouseCaptured) Files.ReleaseMouseCapture();
                try {
                    // DoDragDrop blocks until the drop completes or is cancelled; the finally
                    // block resets the drag state either way.
                    DragDrop.DoDragDrop(Files, data, DragDropEffects.Copy | DragDropEffects.Move);
                    e.Handled = true;
                } catch (Exception ex) {
                    status(BackupUi.T("Glisser-déposer impossible : ", "Drag and drop failed: ") + ex.Message);
                } finally {
                    dragging = false;
                    dragItem = deferredSelection = null;
                }
            };
            // The same handler serves enter and over, so the effect is worked out again as the
            // pointer crosses folders or modifier keys change.
            DragEventHandler dragOver = (s, e) => {
                string target = DropDestination(e);
                e.Effects = DropEffect(e.Data, target, e.KeyStates, e.AllowedEffects, IsDropOnOwnFolder(e.Data, target));
                e.Handled = true;
            };
            Files.PreviewDragEnter += dragOver;
            Files.PreviewDragOver += dragOver;
            Files.PreviewDrop += async (s, e) => {
                string[] paths = DropPaths(e.Data);
                string target = DropDestination(e);
                // The drop is ignored when there are no paths or the drop rules reject this
                // target.
                if (paths == null || paths.Length == 0 ||
                    !FileDropRules.Allowed(paths, target)) return;
                bool ownFolder = IsDropOnOwnFolder(e.Data, target);
                var effects = DropEffect(e.Data, target, e.KeyStates, e.AllowedEffects, ownFolder);
                if (effects == DragDropEffects.None || DropRequested == null) return;
                e.Effects = effects;
                e.Handled = true;
                // Moves when Move is permitted and either Copy isn't or Ctrl is up; with both
                // permitted, no Ctrl means move and Ctrl means copy.
                bool move = (effects & DragDropEffects.Move) != 0 &&
                    ((effects & DragDropEffects.Copy) == 0 || (e.KeyStates & DragDropKeyStates.ControlKey) == 0);
                // The handler is async void, so a failure from DropRequested is caught here and
                // reported in the status text instead of escaping to the dispatcher.
                try { await DropRequested(paths, target, move, ownFolder); }
                catch (Exception ex) { status(BackupUi.T("Déplacement impossible : ", "Move failed: ") + ex.Message); }
            };
        }
    }
}

/*
 * Scans a chosen drive or folder in the background, then lets the user browse the resulting size
 * tree through a folder list, a largest-files list, an extension table and a proportional map. The
 * user can also search by name or pattern and recycle or permanently delete an item. The
 * constructor builds every control in code and wires its events. AnalyzeAsync runs
 * DiskUsageScanner on a worker thread and installs the report, then ShowFolder moves the current
 * scope and keeps the contents grid, map, summary and Back history in step. The fields activeScan,
 * deleting, closed, report and scope gate actions through Available, and UpdateControls must run
 * after any of them changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus {
    /// <summary>
    /// Holds the window and its state; callers get the window through the Window field and show it
    /// themselves.
    /// </summary>
    internal sealed class DiskUsageDialog {
        /// <summary>
        /// Used both as the window title and as the caption of every message box the dialog shows.
        /// </summary>
        internal static string Caption { get { return T("Analyseur espace disque", "Disk space analyzer"); } }

        /// <summary>
        /// Every visible label passes through here so BackupUi.T can pick between the French and
        /// English text.
        /// </summary>
        private static string T(string french, string english) {
            return BackupUi.T(french, english);
        }

        internal readonly Window Window;
        private readonly TextBlock status, scopeText, mapHint, summary, elapsed;
        private readonly Button mapBack, mapRoot, expand, scan, cancel, browse, up, show, recycle, findFile;
        private readonly TextBox path = new TextBox();
        private readonly ComboBox drives = new ComboBox();
        private readonly DataGrid contents, largest, extensions;
        private readonly TabControl views;
        private readonly TabItem contentsTab, largestTab;
        /// <summary>
        /// Each entry pairs a folder shown earlier with the row then selected in the contents grid,
        /// so Back restores both. ShowFolder pushes entries, GoBackOnMap pops them, and each new
        /// scan clears the stack.
        /// </summary>
        private readonly Stack<Tuple<DiskUsageEntry, DiskUsageEntry>> mapHistory = new Stack<Tuple<DiskUsageEntry, DiskUsageEntry>>();
        /// <summary>
        /// Measures the running scan; scanTimer ticks once a second only to refresh the elapsed
        /// label while a scan runs.
        /// </summary>
        private readonly Stopwatch scanClock = new Stopwatch();
        private readonly DispatcherTimer scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// reveal shows an entry in the host browser; removed receives the paths confirmed gone
        /// after a deletion.
        /// </summary>
        private readonly Action<DiskUsageEntry> reveal;
        private readonly Action<string[]> removed;
        private readonly DiskUsageMap map = new DiskUsageMap { MinHeight = 120 };
        private readonly ProgressBar progress = new ProgressBar { Height = 4, Visibility = Visibility.Collapsed };
        private readonly TextBox fileSearch = new TextBox { MaxLength = 256 };
        private readonly TextBlock searchCount = Line();
        /// <summary>
        /// Flips the map's search highlight every 700 ms while matches are shown, giving a blinking
        /// effect.
        /// </summary>
        private readonly DispatcherTimer searchPulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        /// <summary>
        /// Each is non-null only while its job runs. Async code compares it by reference with its
        /// own local source, so results from a replaced or cancelled job are discarded.
        /// </summary>
        private CancellationTokenSource activeScan, activeSearch;
        private DiskUsageReport report;
        private DiskUsageEntry scope;
        /// <summary>
        /// closed is set once the window closes and makes every pending continuation stop touching
        /// controls. updatingSelection silences UpdateSelection while ShowFolder swaps the grid
        /// contents.
        /// </summary>
        private bool pulse, closed, deleting, updatingSelection;

        internal DiskUsageDialog(Window owner, string initialPath, Action<DiskUsageEntry> reveal, Action<string[]> removed) {
            this.reveal = reveal; this.removed = removed;
            Rect area = SystemParameters.WorkArea;
            // The window keeps a 1240×820 size unless the work area is smaller; a work area 1024
            // wide gives a width of 1004.
            Window = BackupUi.Window(owner, Caption, Math.Min(1240, area.Width - 20), Math.Min(820, area.Height - 25));
            Window.MinWidth = Math.Min(760, area.Width); Window.MinHeight = Math.Min(580, area.Height);
            var root = new DockPanel { Margin = new Thickness(18) };
            Window.Content = root;
            var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            // Buttons docked right are laid out from the edge inward, so on screen they read
            // Choose a folder, Scan, Stop, and the path box, added last, fills the remaining
            // width.
            foreach (Button button in new[] { cancel = Command(T("Arrêter", "Stop"), delegate {
                if (activeScan != null) activeScan.Cancel();
            }), scan = Command(T("Analyser", "Scan"), async delegate { await AnalyzeAsync(path.Text); }), browse = Command(T("Choisir un dossier…", "Choose a folder…"), delegate {
                string picked = BackupUi.Folder(Window, path.Text);
                if (picked != null) path.Text = picked;
            }) }) {
                DockPanel.SetDock(button, Dock.Right);
                toolbar.Children.Add(button);
            }
            drives.Width = 90;
            drives.Margin = new Thickness(0, 0, 7, 0);
            // The drive list is read once, when the dialog is built; choosing a drive only fills
            // the path box and does not start a scan.
            drives.ItemsSource = Environment.GetLogicalDrives();
            drives.SelectionChanged += delegate { if (drives.SelectedItem != null) path.Text = (string)drives.SelectedItem; };
            AutomationProperties.SetName(drives, T("Lecteurs", "Drives"));
            toolbar.Children.Add(drives);
            // Without an initial path, the root of the system drive is proposed instead.
            path.Text = initialPath ?? Path.GetPathRoot(Environment.SystemDirectory);
            path.Margin = new Thickness(0, 0, 7, 0);
            path.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(path, T("Lecteur ou dossier à analyser", "Drive or folder to scan"));
            // Enter starts a scan directly; AnalyzeAsync itself ignores the request while a scan
            // or deletion is running.
            path.KeyDown += async delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Return) { e.Handled = true; await AnalyzeAsync(path.Text); }
            };
            toolbar.Children.Add(path);
            var footer = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            footer.Children.Add(progress);
            status = Line();
            status.Margin = new Thickness(0, 5, 0, 0);
            status.Text = T("Choisissez un lecteur ou un dossier, puis cliquez sur Analyser.", "Choose a drive or folder, then click Scan.");
            var statusLine = new DockPanel();
            elapsed = Line();
            elapsed.Visibility = Visibility.Collapsed;
            elapsed.Margin = new Thickness(10, 5, 0, 0);
            DockPanel.SetDock(elapsed, Dock.Right);
            statusLine.Children.Add(elapsed);
            statusLine.Children.Add(status);
            footer.Children.Add(statusLine);
            scanTimer.Tick += delegate { UpdateElapsed(); };

            var actions = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
            DockPanel.SetDock(actions, Dock.Top);
            root.Children.Add(actions);
            // ShowFolder ignores a null parent, and UpdateControls also disables this button at
            // the top of the tree.
            up = Command(T("Dossier parent", "Parent folder"), delegate { ShowFolder(scope.Parent, null); });
            actions.Children.Add(up);
            var visible = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(visible, Dock.Right);
            // With no row selected, the current folder itself is revealed.
            show = Command(T("Afficher dans Browser++", "Show in Browser++"), delegate { reveal(Selection ?? scope); });
            recycle = Command(T("Mettre à la corbeille…", "Move to Recycle Bin…"), async delegate { await DeleteAsync(false); });
            visible.Children.Add(show);
            visible.Children.Add(recycle);
            actions.Children.Add(visible);
            scopeText = Line();
            scopeText.Margin = new Thickness(6, 0, 6, 0);
            actions.Children.Add(scopeText);

            var content = new Grid();
            // Lists take 1.15 shares of the width and the map side 1 share, with an 8-pixel
            // splitter column between them.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star), MinWidth = 245 });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 255 });
            root.Children.Add(content);
            contents = EntryGrid(false); largest = EntryGrid(true);
            contentsTab = new TabItem { Header = T("Dossiers et fichiers", "Folders and files"), Content = contents };
            largestTab = new TabItem { Header = T("Plus gros fichiers", "Largest files"), Content = largest };
            views = new TabControl();
            views.Items.Add(contentsTab); views.Items.Add(largestTab);
            // SelectionChanged is a routed event that bubbles up from the DataGrids inside the
            // tabs; the source check keeps only real tab switches.
            views.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { if (e.Source == views) UpdateSelection(); };
            content.Children.Add(views);
            var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Ui.Brush("#DCE3EB") };
            Grid.SetColumn(splitter, 1);
            content.Children.Add(splitter);
            var side = new Grid();
            Grid.SetColumn(side, 2);
            content.Children.Add(side);
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.25, GridUnitType.Star), MinHeight = 120 });
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 105 });
            summary = Line();
            summary.Margin = new Thickness(0, 4, 0, 6); summary.Text = T("Carte proportionnelle", "Size map");
            var mapTools = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };
            var mapButtons = new WrapPanel();
            mapBack = Command(T("← Retour", "← Back"), GoBackOnMap);
            mapRoot = Command(T("Vue d’ensemble", "Overview"), delegate { ShowFolder(report.Root, null); });
            mapButtons.Children.Add(mapBack); mapButtons.Children.Add(mapRoot);
            // Captured by the toggle below, so the layout state lives only in this closure.
            bool enlarged = false;
            // Expanding hides the lists and splitter, collapses the extension table row, and spans
            // the map panel over all three columns. Pressing again reverses each of these changes.
            expand = Command(T("Agrandir la carte", "Expand map"), delegate {
                enlarged = !enlarged;
                views.Visibility = splitter.Visibility = enlarged ? Visibility.Collapsed : Visibility.Visible;
                side.RowDefinitions[3].MinHeight = enlarged ? 0 : 105;
                side.RowDefinitions[3].Height = enlarged ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(side, enlarged ? 0 : 2);
                Grid.SetColumnSpan(side, enlarged ? 3 : 1);
                expand.Content = enlarged ? T("Rétablir les listes", "Restore lists") : T("Agrandir la carte", "Expand map");
            });
            mapButtons.Children.Add(expand);
            mapTools.Children.Add(mapButtons);
            mapTools.Children.Add(summary);
            var searchLine = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var searchLabel = T("Nom ou motif de fichier", "File name or pattern");
            fileSearch.ToolTip = Ui.HelpTip(T("Saisissez un nom ou un motif tel que *.pdf. Entrée lance la recherche. Échap l’efface.", "Enter a name or a pattern such as *.pdf. Press Enter to search and Esc to clear."), 480);
            AutomationProperties.SetName(fileSearch, searchLabel);
            var labelText = Line();
            labelText.Text = searchLabel;
            labelText.Margin = new Thickness(0, 0, 6, 0);
            searchLine.Children.Add(labelText);
            findFile = Command(T("Rechercher", "Search"), async delegate { await SearchAsync(); });
            searchCount.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(searchCount, Dock.Right);
            DockPanel.SetDock(findFile, Dock.Right);
            searchLine.Children.Add(searchCount);
            searchLine.Children.Add(findFile);
            searchLine.Children.Add(fileSearch);
            fileSearch.Margin = new Thickness(0, 0, 6, 0);
            // Any edit cancels a running search and clears its highlights, so matches for an older
            // query never stay on the map.
            fileSearch.TextChanged += delegate { ResetFileSearch(); UpdateControls(); };
            fileSearch.KeyDown += async delegate(object sender, KeyEventArgs e) {
                // Clearing the box raises TextChanged, which resets the search through the handler
                // above.
                if (e.Key == Key.Escape) { fileSearch.Clear(); e.Handled = true; return; }
                if (e.Key != Key.Return) return;
                e.Handled = true;
                await SearchAsync();
            };
            mapTools.Children.Add(searchLine);
            searchPulse.Tick += delegate { pulse = !pulse; map.SetSearchPulse(pulse); };
            // Blinking stops while the window is hidden and resumes on showing only if matches are
            // still set.
            Window.IsVisibleChanged += delegate {
                if (!Window.IsVisible) { searchPulse.Stop(); return; }
                if (map.HasSearchMatches) searchPulse.Start();
            };
            side.Children.Add(mapTools);
            Grid.SetRow(map, 1);
            side.Children.Add(map);
            var mapLegend = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            Grid.SetRow(mapLegend, 2);
            side.Children.Add(mapLegend);
            var allExtensions = T("Toutes les extensions", "All extensions");
            var clearExtension = Command(allExtensions, delegate { extensions.SelectedItem = null; });
            DockPanel.SetDock(clearExtension, Dock.Right);
            mapLegend.Children.Add(clearExtension);
            mapHint = Line();
            mapHint.Text = T("Extensions de l’analyse", "Extensions in the scan");
            mapLegend.Children.Add(mapHint);
            // Each column spec joins header text and bound property with '|', optionally followed
            // by a width.
            extensions = BackupUi.Grid(T("Extension", "Extension") + "|Extension", T("Taille physique", "Size on disk") + "|PhysicalSize|110",
                T("Taille logique", "File size") + "|LogicalSize|105", T("Part", "Share") + "|Share|75", T("Fichiers", "Files") + "|Files|82");
            FormatColumns(extensions);
            // A 12×12 border filled from the row's Colour, so each extension's swatch can be
            // matched to its map colour.
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(FrameworkElement.WidthProperty, 12d); swatch.SetValue(FrameworkElement.HeightProperty, 12d);
            swatch.SetBinding(Border.BackgroundProperty, new Binding("Colour"));
            extensions.Columns.Insert(0, new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = swatch }, Width = 27, CanUserSort = false });
            // Selecting an extension redraws the map filtered to it; the All extensions button
            // clears the selection to show every file again.
            extensions.SelectionChanged += delegate { RefreshMap(); };
            Grid.SetRow(extensions, 3);
            side.Children.Add(extensions);

            map.Picked += SelectMapEntry;
            map.Hovered += SetMapHint;
            // Closing is refused while a deletion runs, so the delete dialog and the final refresh
            // are never cut off.
            Window.Closing += delegate(object sender, CancelEventArgs e) { if (deleting) e.Cancel = true; };
            // closed is set first so awaiting scans and searches see it when they resume; both
            // jobs are then cancelled and the timers stopped.
            Window.Closed += delegate {
                closed = true;
                scanClock.Stop(); scanTimer.Stop();
                ResetFileSearch();
                if (activeScan != null) activeScan.Cancel();
            };
            UpdateControls();
        }

        /// <summary>
        /// Wraps Ui.Button with the dialog's common spacing and padding.
        /// </summary>
        private static Button Command(string label, Action action) {
            Button button = Ui.Button(label, action);
            button.Margin = new Thickness(0, 0, 5, 0);
            button.Padding = new Thickness(9, 5, 9, 5);
            return button;
        }

        private static TextBlock Line() {
            return new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        }

        /// <summary>
        /// Builds the contents or largest-files grid. The largest-files variant gets a Location
        /// column right after Name, since those files come from many folders.
        /// </summary>
        private DataGrid EntryGrid(bool largestFiles) {
            DataGrid grid = BackupUi.Grid(T("Nom", "Name") + "|DisplayName",
                T("Taille physique", "Size on disk") + "|PhysicalSize|112", T("Taille logique", "File size") + "|LogicalSize|105",
                T("Part", "Share") + "|Share|80", T("Fichiers", "Files") + "|Files|76", T("Modifié le", "Modified") + "|ModifiedLabel|131");
            if (largestFiles) grid.Columns.Insert(1, new DataGridTextColumn { Header = T("Emplacement", "Location"), Binding = new Binding("FullPath"), Width = new DataGridLength(170), MinWidth = 110 });
            FormatColumns(grid);
            // Single throws unless exactly one text column is bound to Share, so the column spec
            // above must keep that column.
            DataGridTextColumn shareColumn = grid.Columns.OfType<DataGridTextColumn>().Single(delegate(DataGridTextColumn column) { return ((Binding)column.Binding).Path.Path == "Share"; });
            // The Share cell becomes a thin bar from 0 to 1 under a P1 label, so a share of 0.253
            // draws a quarter-filled bar labelled as 25.3 percent.
            var template = new FrameworkElementFactory(typeof(Grid));
            template.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 3, 5, 3));
            var bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.MaximumProperty, 1d);
            bar.SetValue(FrameworkElement.HeightProperty, 6d);
            bar.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
            bar.SetBinding(ProgressBar.ValueProperty, new Binding("Share") { Mode = BindingMode.OneWay });
            template.AppendChild(bar);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            label.SetBinding(TextBlock.TextProperty, new Binding("Share") { StringFormat = "P1" });
            template.AppendChild(label);
            int index = grid.Columns.IndexOf(shareColumn);
            grid.Columns.RemoveAt(index);
            // SortMemberPath keeps the template column sortable by the raw share value.
            grid.Columns.Insert(index, new DataGridTemplateColumn { Header = shareColumn.Header, SortMemberPath = "Share", CellTemplate = new DataTemplate { VisualTree = template }, Width = shareColumn.Width });
            grid.SelectionChanged += delegate { UpdateSelection(); };
            // The container check ignores double-clicks on headers or scrollbars, which would
            // otherwise open whatever row is selected.
            grid.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e) {
                DependencyObject source = e.OriginalSource as DependencyObject;
                if (source == null || ItemsControl.ContainerFromElement(grid, source) == null) return;
                object item = grid.SelectedItem;
                DiskUsageEntry entry = item as DiskUsageEntry;
                if (entry != null) OpenEntry(entry);
            };
            // Handled in the preview phase, before the DataGrid uses Enter to move to the next
            // row.
            grid.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key != Key.Return || Selection == null || !Available) return;
                e.Handled = true;
                OpenEntry(Selection);
            };
            var menu = new ContextMenu();
            var open = new MenuItem { Header = T("Afficher dans Browser++", "Show in Browser++") };
            var trash = new MenuItem { Header = T("Mettre à la corbeille…", "Move to Recycle Bin…") };
            var permanent = new MenuItem { Header = T("Supprimer définitivement…", "Delete permanently…") };
            open.Click += delegate { if (Available && Selection != null) reveal(Selection); };
            trash.Click += async delegate { await DeleteAsync(false); };
            permanent.Click += async delegate { await DeleteAsync(true); };
            menu.Items.Add(open); menu.Items.Add(trash); menu.Items.Add(permanent);
            // Enabled states are recomputed each time the menu opens, because scans and deletions
            // change them after the menu is built.
            menu.Opened += delegate { open.IsEnabled = Available && Selection != null; trash.IsEnabled = permanent.IsEnabled = CanDelete; };
            grid.ContextMenu = menu;
            // Right-click selects the row under the pointer, or clears the selection outside any
            // row, so the context menu acts on what was clicked.
            grid.PreviewMouseRightButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                DependencyObject source = e.OriginalSource as DependencyObject;
                DataGridRow row = source == null ? null : ItemsControl.ContainerFromElement(grid, source) as DataGridRow;
                grid.SelectedItem = row == null ? null : row.Item;
            };
            return grid;
        }

        /// <summary>
        /// Applies culture-specific number and date formatting. It also sorts the size, date and
        /// name columns on their raw properties rather than on display text, where "9 KB" would
        /// sort after "10 MB".
        /// </summary>
        private static void FormatColumns(DataGrid grid) {
            grid.Language = XmlLanguage.GetLanguage(L10n.Language == "en" ? "en-GB" : "fr-FR");
            foreach (DataGridTextColumn column in grid.Columns.OfType<DataGridTextColumn>()) {
                var binding = (Binding)column.Binding;
                switch (binding.Path.Path) {
                    case "PhysicalSize": column.SortMemberPath = "Allocated"; break;
                    case "LogicalSize": column.SortMemberPath = "Logical"; break;
                    case "ModifiedLabel": column.SortMemberPath = "Modified"; break;
                    case "DisplayName": column.SortMemberPath = "Name"; break;
                    case "Share": column.Binding = new Binding("Share") { StringFormat = "P1" }; break;
                    case "Files": column.Binding = new Binding("Files") { StringFormat = "N0" }; break;
                }
            }
        }

        /// <summary>
        /// True only with a finished report, a current folder, and no running scan, deletion or
        /// closed window. Nearly every action checks it first.
        /// </summary>
        private bool Available { get { return !closed && activeScan == null && !deleting && report != null && scope != null; } }
        /// <summary>
        /// Reads the selection from whichever tab is in front.
        /// </summary>
        private DiskUsageEntry Selection { get { return ((Selector)(views.SelectedItem == (object)largestTab ? largest : contents)).SelectedItem as DiskUsageEntry; } }
        /// <summary>
        /// The scan root has no parent and cannot be deleted here, and paths starting with \\ are
        /// also excluded.
        /// </summary>
        private bool CanDelete {
            get { DiskUsageEntry item = Selection; return Available && item != null && item.Parent != null && !item.FullPath.StartsWith(@"\\"); }
        }

        /// <summary>
        /// Recomputes every enabled state from the shared fields. The progress bar stays visible
        /// and indeterminate for as long as a scan or deletion runs.
        /// </summary>
        private void UpdateControls() {
            bool busy = activeScan != null || deleting;
            scan.IsEnabled = browse.IsEnabled = drives.IsEnabled = path.IsEnabled = !busy;
            cancel.IsEnabled = activeScan != null && !activeScan.IsCancellationRequested;
            views.IsEnabled = map.IsEnabled = extensions.IsEnabled = Available;
            up.IsEnabled = Available && scope.Parent != null;
            mapBack.IsEnabled = Available && mapHistory.Count != 0;
            mapRoot.IsEnabled = Available && !object.ReferenceEquals(scope, report.Root);
            expand.IsEnabled = Available;
            show.IsEnabled = Available;
            fileSearch.IsEnabled = Available;
            findFile.IsEnabled = Available && !string.IsNullOrWhiteSpace(fileSearch.Text);
            recycle.IsEnabled = CanDelete;
            progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            progress.IsIndeterminate = busy;
        }

        /// <summary>
        /// Mirrors the list selection onto the map and the hint line.
        /// </summary>
        private void UpdateSelection() {
            if (updatingSelection) return;
            DiskUsageEntry item = Selection;
            map.Select(item);
            SetMapHint(item);
            recycle.IsEnabled = CanDelete;
        }

        /// <summary>
        /// Returns early while the hint label is not yet built. A grouped block on the map passes
        /// its combined size, which replaces the node's own weight and adds a prefix to the text.
        /// </summary>
        private void SetMapHint(DiskUsageEntry node, long? groupedWeight = null) {
            if (mapHint == null) return;
            string grouped = groupedWeight.HasValue ? T("Éléments regroupés · ", "Grouped items · ") : "";
            mapHint.Text = node == null ? T("Extensions de l’analyse", "Extensions in the scan") :
                grouped + Ui.FormatBytes(groupedWeight ?? node.Weight(report.Physical)) + " · " + node.FullPath;
            mapHint.ToolTip = node == null ? null : mapHint.Text;
        }

        /// <summary>
        /// Redraws the map for the current folder, using physical sizes only when the report says
        /// so, and filters by the chosen extension if there is one.
        /// </summary>
        private void RefreshMap() {
            var selected = extensions.SelectedItem as DiskUsageExtension;
            map.Update(scope, report != null && report.Physical, selected == null ? null : selected.Key);
            map.Select(Selection);
        }

        /// <summary>
        /// Folders open in place in the dialog; files are handed to the host browser.
        /// </summary>
        private void OpenEntry(DiskUsageEntry entry) {
            if (!Available) return;
            if (entry.IsFolder) ShowFolder(entry, null); else reveal(entry);
        }

        /// <summary>
        /// Passes remember as false so the folder being left is not pushed back onto the stack it
        /// was just taken from.
        /// </summary>
        private void GoBackOnMap() {
            if (!Available || mapHistory.Count == 0) return;
            var previous = mapHistory.Pop();
            ShowFolder(previous.Item1, previous.Item2, false);
        }

        /// <summary>
        /// Moves the dialog to a folder and optionally selects an item in it. From root through A
        /// to B, the stack holds root and A with their selected rows, and Back returns to A.
        /// </summary>
        private void ShowFolder(DiskUsageEntry folder, DiskUsageEntry item = null, bool remember = true) {
            if (folder == null) return;
            if (remember && scope != null && !object.ReferenceEquals(folder, scope))
                mapHistory.Push(Tuple.Create(scope, contents.SelectedItem as DiskUsageEntry));
            scope = folder;
            // Setting the source and selection raises several selection events; the flag mutes
            // them so UpdateSelection runs once, after the swap.
            updatingSelection = true;
            try {
                // The contents tab is brought forward because the item to select lives in that
                // grid.
                views.SelectedItem = contentsTab;
                contents.ItemsSource = folder.Children;
                contents.SelectedItem = item;
                if (item != null) contents.ScrollIntoView(item);
            } finally { updatingSelection = false; }
            scopeText.Text = folder.FullPath;
            scopeText.ToolTip = scopeText.Text;
            summary.Text = T("Carte proportionnelle", "Size map") + " · " + Ui.FormatBytes(folder.Weight(report.Physical));
            summary.ToolTip = report.Physical ? T("Carte en taille physique", "Map by size on disk") : T("Carte en taille logique", "Map by file size");
            RefreshMap();
            UpdateSelection();
            UpdateControls();
        }

        /// <summary>
        /// Clicking a file on the map opens its parent folder with the file selected; clicking a
        /// folder opens it.
        /// </summary>
        private void SelectMapEntry(DiskUsageEntry item) {
            if (!Available) return;
            if (item.IsFolder) ShowFolder(item, null);
            else if (item.Parent != null) ShowFolder(item.Parent, item);
        }

        /// <summary>
        /// Cancels any running search and removes its highlights and count, leaving no search state
        /// behind.
        /// </summary>
        private void ResetFileSearch() {
            if (activeSearch != null) activeSearch.Cancel();
            activeSearch = null;
            searchPulse.Stop();
            pulse = false;
            map.SetSearch(null);
            searchCount.Text = "";
        }

        /// <summary>
        /// Searches the whole scanned tree from the report root, not just the current folder.
        /// </summary>
        private async Task SearchAsync() {
            if (!Available || string.IsNullOrWhiteSpace(fileSearch.Text)) return;
            ResetFileSearch();
            var job = new CancellationTokenSource();
            activeSearch = job;
            var token = job.Token;
            DiskUsageEntry root = report.Root;
            string query = fileSearch.Text.Trim();
            searchCount.Text = T("Recherche…", "Searching…");
            try {
                // The search runs on a worker thread with the same token, so a reset or close
                // cancels it. The finally block disposes the source and clears activeSearch only
                // if it still points to this job.
                var found = await Task.Run(delegate { return DiskUsageSearch.Find(root, query, token); }, token);
                // A newer search or a closed window means these results are stale and are dropped.
                if (closed || !object.ReferenceEquals(activeSearch, job)) return;
                searchCount.Text = string.Format(T("{0:N0} trouvé(s)", "{0:N0} found"), found.Count);
                map.SetSearch(found);
                if (map.HasSearchMatches && Window.IsVisible) { pulse = true; map.SetSearchPulse(true); searchPulse.Start(); }
            } catch (OperationCanceledException) {
            } catch (Exception) {
                // Failure text appears only when this search is still the current one.
                if (!closed && object.ReferenceEquals(activeSearch, job)) searchCount.Text = T("Recherche impossible.", "Search failed.");
            } finally { if (object.ReferenceEquals(activeSearch, job)) activeSearch = null; job.Dispose(); }
        }

        /// <summary>
        /// Minutes are not capped at 60, so 75 minutes and 4 seconds shows as 75:04.
        /// </summary>
        private void UpdateElapsed() {
            TimeSpan time = scanClock.Elapsed;
            elapsed.Text = string.Format(T("Temps écoulé {0:00}:{1:00}", "Elapsed {0:00}:{1:00}"), (long)time.TotalMinutes, time.Seconds);
        }

        /// <summary>
        /// Runs one scan at a time. While it runs, the elapsed clock, timer and progress bar stay
        /// active, and a finished report replaces all lists, the map and the history.
        /// </summary>
        private async Task AnalyzeAsync(string requested) {
            if (activeScan != null || deleting || closed) return;
            var job = new CancellationTokenSource();
            ResetFileSearch();
            activeScan = job;
            scanClock.Restart();
            elapsed.Visibility = Visibility.Visible;
            UpdateElapsed();
            scanTimer.Start();
            var token = job.Token;
            UpdateControls();
            status.Text = T("Analyse en cours…", "Scanning…");
            // The Progress object is created on the UI thread, so its messages arrive there.
            // Messages from a replaced or cancelled scan are ignored.
            var meter = new Progress<string>(delegate(string message) {
                if (!closed && object.ReferenceEquals(activeScan, job) && !token.IsCancellationRequested) status.Text = message;
            });
            try {
                DiskUsageReport finished = await Task.Run(delegate {
                    // Validation runs inside the task, so a bad path reaches the catch below and
                    // shows as a status message.
                    if (string.IsNullOrWhiteSpace(requested)) throw new IOException(T("Choisissez un dossier.", "Choose a folder."));
                    // Surrounding quotes are trimmed and environment variables expanded, so a
                    // quoted "%USERPROFILE%" is accepted.
                    string folder = CopyEngine.Normalize(Environment.ExpandEnvironmentVariables(requested.Trim().Trim('"')));
                    CopyEngine.CheckNoLinks(folder);
                    return DiskUsageScanner.Scan(folder, meter, token);
                }, token);
                // Once the window has closed, the report is dropped without touching any control.
                if (closed) return;
                // A Stop pressed just as the scan finished still discards the report, and the
                // status shows the scan as stopped.
                token.ThrowIfCancellationRequested();
                report = finished;
                path.Text = report.Root.FullPath;
                largest.ItemsSource = report.Largest;
                extensions.ItemsSource = report.Extensions;
                extensions.SelectedItem = null;
                mapHistory.Clear();
                // History was just cleared, so the new root is shown without pushing anything.
                ShowFolder(report.Root, null, false);
                // Summarises the whole scan; the logical and physical sizes are inserted as they
                // are, without the byte formatting used on the map.
                status.Text = string.Format(T("{0:N0} fichiers · {1} logiques · {2} physiques · {3:N0} liens ignorés · {4:N0} dossiers inaccessibles", "{0:N0} files · {1} logical · {2} on disk · {3:N0} links skipped · {4:N0} folders unavailable"),
                    report.Root.Files, report.Root.LogicalSize, report.Root.PhysicalSize, report.SkippedLinks, report.Unreadable);
                if (!report.Physical) status.Text += T(" · Carte en taille logique", " · Map by logical size");
            } catch (OperationCanceledException) {
                if (!closed) status.Text = T("Analyse arrêtée.", "Scan stopped.");
            } catch (Exception exception) {
                if (!closed) status.Text = T("Analyse impossible. ", "Could not scan. ") + exception.Message;
            } finally {
                // Runs on every path, so a failed or cancelled scan still frees the dialog for the
                // next action.
                activeScan = null; scanTimer.Stop(); scanClock.Stop();
                if (!closed) UpdateElapsed();
                job.Dispose();
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Deletes the selected item after confirmation, then rescans from the same root so every
        /// total reflects the change.
        /// </summary>
        private async Task DeleteAsync(bool permanent) {
            if (!CanDelete) return;
            // Target and root are captured before any await, because selection and report can
            // change once control returns.
            string target = Selection.FullPath, refresh = report.Root.FullPath;
            deleting = true; UpdateControls();
            bool attempted = false, deletionSucceeded = false;
            string error = null;
            bool cancelled = false;
            try {
                try {
                    string[] paths = await Task.Run(delegate { return FileDeletion.Validate(new[] { target }); });
                    // Permanent deletion uses FileDeletion.Confirm. The Recycle Bin path asks with
                    // a message box that defaults to Cancel, and either refusal returns before
                    // anything is attempted.
                    if (permanent ? !FileDeletion.Confirm(Window, paths) : MessageBox.Show(Window, T("Mettre cet élément à la corbeille Windows ?", "Move this item to the Windows Recycle Bin?") + Environment.NewLine + target, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
                    attempted = true;
                    // A false result from ExecuteAsync is reported afterwards as an interrupted
                    // deletion.
                    cancelled = !await FileDeletion.ExecuteAsync(Window, paths, permanent, false);
                } catch (Exception exception) { error = exception.Message; }
                // Success is judged by the target no longer existing, checked off the UI thread.
                if (attempted && !closed)
                    deletionSucceeded = await Task.Run(delegate { return !File.Exists(target) && !Directory.Exists(target); });
            } finally { deleting = false; if (!closed) UpdateControls(); }
            // After the flags are cleared, a closed window skips the refresh and all messages.
            if (closed) return;
            if (attempted) {
                if (deletionSucceeded) removed(new[] { target });
                // Any attempt triggers a rescan, even a partial one, since sizes may have changed
                // either way.
                await AnalyzeAsync(refresh);
            }
            // An error is shown on its own; only otherwise is an interruption appended to the
            // rescan status.
            if (error != null) MessageBox.Show(Window, error, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (attempted && cancelled) status.Text += T(" · Suppression interrompue", " · Deletion interrupted");
        }
    }
}

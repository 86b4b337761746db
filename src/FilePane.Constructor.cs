/*
 * Builds a file-browsing pane: a three-row grid with a header (navigation bar plus a transient
 * notice), the file list over a wallpaper layer, and a footer with counts and slideshow scan
 * progress, with a loading strip laid over all rows. The address box navigates on Enter. The
 * filter box starts a search on Enter and drops the search on Escape or when emptied; a right
 * click on the search button flips between keeping and excluding matches. The name column gets a
 * template with triggers for playing items and folders before ConfigureColumns, ConfigureRename,
 * ConfigureFolderWatch and ConfigureFileDragging add further wiring. Mouse presses and keyboard
 * focus anywhere inside report the pane through the activation callback, and the other callbacks
 * are captured for the context menu.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Media.Animation;
using DrawingColor = System.Drawing.Color;

namespace ExplorateurPlus
{
    // Un panneau = un ListView affichant un dossier.
    public sealed partial class FilePane : Border
    {
        /// <summary>
        /// Each pane instance gets its own 32-hex-digit value ("N" format, no hyphens), so no two
        /// panes share it.
        /// </summary>
        private readonly string dragOrigin = Guid.NewGuid().ToString("N");
        public readonly ListView Files = new PaneFileList();
        public readonly TextBox Address = new TextBox();
        private readonly TextBox filter = new TextBox();
        private readonly TextBlock count = new TextBlock();
        private readonly TextBlock slideshowScanText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 3)
        };
        /// <summary>
        /// Shown in the footer directly under slideshowScanText.
        /// </summary>
        private readonly ProgressBar slideshowScanProgress = CreateLoadingStrip();
        // Encart posé sous la barre d'adresse.
        private readonly TextBlock lockNoticeText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Added to the header just below the navigation grid and starts collapsed; its colors are
        /// bound to skin resources in the constructor.
        /// </summary>
        private readonly Border lockNotice = new Border
        {
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // s'efface tout seul au bout de quelques secondes
        private readonly DispatcherTimer lockNoticeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        private readonly TextBlock searchHint = new TextBlock();
        /// <summary>
        /// Built once per pane, with a localized header, a starting width of 245 and each item's
        /// ParentPath as its text.
        /// </summary>
        private readonly GridViewColumn locationColumn = new GridViewColumn
        {
            Header = L10n.T("Emplacement"),
            Width = 245,
            DisplayMemberBinding = new Binding("ParentPath")
        };
        /// <summary>
        /// As a stack, the most recently pushed path is the first one taken back out.
        /// </summary>
        private readonly Stack<string> history = new Stack<string>();
        private List<FileItem> items = new List<FileItem>();
        private readonly ProgressBar searchProgress = CreateLoadingStrip();
        private readonly PaneLoadingIndicator tabLoadingProgress = new PaneLoadingIndicator();
        private Button searchButton;
        /// <summary>
        /// While a search runs, the filter text is compared with this value so that an edited query
        /// drops the stale results.
        /// </summary>
        private string activeQuery = "";
        private readonly Border wallpaper = new Border();
        private readonly Border wallpaperBase = new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        private string sortKey = "Name";
        private string displayMode = "Détails";
        private int zoom = 100;
        private ColumnMetadataCache columnMetadataCache = new ColumnMetadataCache();
        /// <summary>
        /// Not readonly, so the delegate can be replaced; by default it forwards to
        /// NativeProperties.ReadColumns and returns a dictionary of values for one path and the
        /// requested column definitions.
        /// </summary>
        private Func<string, FileColumn[], Dictionary<string, string>> ColumnDataReader =
            (string path, FileColumn[] definitions) => NativeProperties.ReadColumns(path, definitions);
        private bool fileDropHooked;
        /// <summary>
        /// Keeps the handler attached to each column so it can be looked up again for that same
        /// column.
        /// </summary>
        private readonly Dictionary<GridViewColumn, EventHandler> widthWatchers = new Dictionary<GridViewColumn, EventHandler>();
        private readonly DispatcherTimer widthSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        /// <summary>
        /// Used as a thread-safe set (the byte value carries nothing), keyed case-insensitively, so
        /// "C:\Data" and "c:\data" count as one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> folderSizeDirty = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Background priority lets pending refresh work yield to input and rendering; ticks come
        /// at most every 400 ms.
        /// </summary>
        private readonly DispatcherTimer folderRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        private Action<string> status;
        /// <summary>
        /// Keys ignore case, in line with the other path-keyed dictionary above.
        /// </summary>
        private readonly Dictionary<string, Location> locations = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);
        private readonly DispatcherTimer renameTimer = new DispatcherTimer();
        /// <summary>
        /// Invoked on any mouse press, keyboard focus or right click inside the pane, so the owner
        /// can track which pane is current.
        /// </summary>
        private readonly Action<FilePane> activated;
        private readonly LocalStore personalStore;

        /// <summary>
        /// The last three callbacks are optional and default to null; together with copy, paste,
        /// move, store and refreshAll they are only handed on to CreateFileMenu through
        /// fileMenuFactory.
        /// </summary>
        public FilePane(string name, Action<FilePane> onActivated, Action<string> onStatus, Action copy, Action paste, Action move, LocalStore store, Action refreshAll, Action<string> pin = null, Action<string, string> renamedFolder = null, Action<string> unpin = null)
        {
            personalStore = store;
            activated = onActivated;
            status = onStatus;
            Background = Ui.Brush("#FFFFFF");
            BorderBrush = Ui.Brush("#DFE6EE");
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            // The padding of 12 is reused further down, where the loading strip is pulled back
            // over the bottom padding.
            Padding = new Thickness(12);

            var root = new Grid();
            // Rows are header (Auto), file list (takes the remaining space) and footer (Auto); the
            // loading strip later spans all three rows.
            foreach (GridLength height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = height });
            Child = root;

            // Barre de navigation : précédent, parent, adresse, recherche
            var navigation = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Address and search share the leftover width 1 : 0.65; with 400 px left, the address
            // gets about 242 px and the search about 158 px, subject to the 75 and 135 minimums.
            navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 75 });
            navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.65, GridUnitType.Star), MinWidth = 135 });

            Button backButton = Ui.Button(L10n.T("←"), () => Back());
            Button parentButton = Ui.Button(L10n.T("↑"), () => Up());
            // The tooltips only advertise the Alt shortcuts; the buttons themselves just call Back
            // and Up.
            backButton.ToolTip = L10n.T("Dossier précédent · Alt+Gauche");
            parentButton.ToolTip = L10n.T("Dossier parent · Alt+Haut");
            backButton.Padding = parentButton.Padding = new Thickness(9, 6, 9, 6);
            navigation.Children.Add(backButton);
            Grid.SetColumn(parentButton, 1);
            navigation.Children.Add(parentButton);

            Address.MinWidth = 70;
            Address.ToolTip = L10n.T("Chemin du dossier · Validez avec Entrée");
            Address.BorderThickness = new Thickness(0);
            Address.Padding = new Thickness(7, 7, 1, 7);
            // Enter navigates to the typed text with true as the second argument, and the key is
            // marked handled so it goes no further.
            Address.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    Navigate(Address.Text, true);
                    e.Handled = true;
                }
            };
            // A resource reference rather than a fixed style lets the field follow skin changes at
            // runtime; the transparent TextBox lets that style's background show through.
            var addressField = new Border { Margin = new Thickness(0, 0, 6, 0) };
            addressField.SetResourceReference(StyleProperty, "SkinNavigationField");
            Address.Background = Brushes.Transparent;
            var addressDock = new DockPanel();
            // Only empties the box and refocuses it; no navigation happens until Enter is pressed.
            Button clearAddress = Ui.Button(L10n.T("×"), () =>
            {
                Address.Clear();
                Address.Focus();
            });
            clearAddress.ToolTip = L10n.T("Effacer le chemin");
            clearAddress.BorderThickness = new Thickness(0);
            clearAddress.Background = Brushes.Transparent;
            clearAddress.Padding = new Thickness(5, 2, 5, 2);
            clearAddress.Margin = new Thickness(0);
            // The clear button must be added before Address: a DockPanel stretches its last child,
            // so Address fills whatever width remains.
            DockPanel.SetDock(clearAddress, Dock.Right);
            addressDock.Children.Add(clearAddress);
            addressDock.Children.Add(Address);
            addressField.Child = addressDock;
            Grid.SetColumn(addressField, 2);
            navigation.Children.Add(addressField);

            var searchField = new Border();
            searchField.SetResourceReference(StyleProperty, "SkinNavigationField");
            var searchDock = new DockPanel();
            // Docked bottom and added first, the progress strip runs the full width beneath both
            // the filter and the buttons.
            DockPanel.SetDock(searchProgress, Dock.Bottom);
            searchDock.Children.Add(searchProgress);
            // Created with empty content; UpdateSearchButton is called once setup is done and
            // again after each mode toggle.
            searchButton = Ui.Button("", StartSearch);
            searchButton.BorderThickness = new Thickness(0);
            searchButton.Background = Brushes.Transparent;
            searchButton.Padding = new Thickness(5, 1, 5, 1);
            searchButton.Margin = new Thickness(0);
            // clic droit : inverse le sens de la recherche (garder ou écarter les correspondances)
            searchButton.MouseRightButtonUp += (s, e) =>
            {
                e.Handled = true;
                searchExcludesMatches = !searchExcludesMatches;
                UpdateSearchButton();
                if (searching)
                    RefreshSearch(null);
            };
            UpdateSearchButton();
            DockPanel.SetDock(searchButton, Dock.Right);
            searchDock.Children.Add(searchButton);
            // Emptying the filter raises TextChanged, whose empty-text branch calls ClearSearch,
            // so this button needs no call of its own.
            Button clearSearch = Ui.Button(L10n.T("×"), () =>
            {
                filter.Clear();
                Files.Focus();
            });
            clearSearch.ToolTip = L10n.T("Effacer la recherche et revenir au dossier");
            clearSearch.BorderThickness = new Thickness(0);
            clearSearch.Background = Brushes.Transparent;
            clearSearch.Padding = new Thickness(4, 1, 4, 1);
            clearSearch.Margin = new Thickness(0);
            DockPanel.SetDock(clearSearch, Dock.Right);
            searchDock.Children.Add(clearSearch);

            var filterHost = new Grid();
            filter.BorderThickness = new Thickness(0);
            filter.Background = Brushes.Transparent;
            filter.Padding = new Thickness(7, 7, 1, 7);
            // The column syntax help is given in both languages through BackupUi.T, and the
            // tooltip is limited to a width of 480.
            filter.ToolTip = Ui.HelpTip(
                L10n.T("Nom ou motif (*.jpg, par exemple), puis Entrée · Double-clic pour les recherches récentes · Échap pour effacer")
                + "\n"
                + BackupUi.T(
                    "Par colonne : commentaires:toto (ou notes:toto), bpm:120, bpm>=120, annee<2000, taille>10Mo, modifie>=01/01/2025, duree>=3:00, genre!=rock. Opérateurs : : (contient ; égal pour un nombre), =, !=, !:, >, >=, <, <=. Guillemets pour les espaces : titre:\"mon titre\".",
                    "By column: comments:foo (or notes:foo), bpm:120, bpm>=120, year<2000, size>10MB, modified>=01/01/2025, duration>=3:00, genre!=rock. Operators: : (contains; equals for a number), =, !=, !:, >, >=, <, <=. Use quotes for spaces: title:\"my title\"."),
                480);
            filterHost.Children.Add(filter);
            // Only the second click of a double click is caught; marking it handled keeps the
            // TextBox from selecting a word, and the recent searches list opens instead.
            filter.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount != 2)
                    return;
                e.Handled = true;
                ShowRecentSearches();
            };
            // Overlaid on the filter in the same grid cell. It ignores hit testing so clicks reach
            // the filter, and it is visible at first because the filter starts empty.
            searchHint.Text = L10n.T("Rechercher dans ce dossier");
            searchHint.FontSize = 11;
            searchHint.Foreground = Ui.Brush("#8090A1");
            searchHint.IsHitTestVisible = false;
            searchHint.Margin = new Thickness(7, 0, 0, 0);
            searchHint.VerticalAlignment = VerticalAlignment.Center;
            searchHint.TextTrimming = TextTrimming.CharacterEllipsis;
            filterHost.Children.Add(searchHint);
            // Edits never start a search by themselves. For example, with "*.jpg" active, typing
            // "*.jp" drops the results and asks for Enter; typing back to exactly "*.jpg" leaves
            // things as they are.
            filter.TextChanged += (s, e) =>
            {
                searchHint.Visibility = filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (filter.Text.Length == 0)
                {
                    ClearSearch();
                    return;
                }
                if (searching && filter.Text != activeQuery)
                {
                    ClearSearch();
                    count.Text = L10n.T("Appuyez sur Entrée pour rechercher.");
                }
            };
            // Escape empties the filter, which reaches ClearSearch through TextChanged, then
            // returns focus to the list.
            filter.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    StartSearch();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    filter.Clear();
                    Files.Focus();
                    e.Handled = true;
                }
            };
            searchDock.Children.Add(filterHost);
            searchField.Child = searchDock;
            Grid.SetColumn(searchField, 3);
            navigation.Children.Add(searchField);

            // Liste des fichiers
            Files.BorderThickness = new Thickness(0);
            // Extended selection allows Ctrl and Shift multi-select; type-ahead matches on the
            // Name property and ignores case.
            Files.SelectionMode = SelectionMode.Extended;
            Files.IsTextSearchEnabled = true;
            Files.IsTextSearchCaseSensitive = false;
            TextSearch.SetTextPath(Files, "Name");
            Files.Background = Ui.Brush("#FFFFFF");
            ScrollViewer.SetHorizontalScrollBarVisibility(Files, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(Files, ScrollBarVisibility.Auto);
            // Recycling reuses item containers as you scroll, so per-item looks must come from
            // bindings and triggers, as in the template below.
            VirtualizingPanel.SetIsVirtualizing(Files, true);
            VirtualizingPanel.SetVirtualizationMode(Files, VirtualizationMode.Recycling);

            // The glyph and the folder thumbnail share one grid cell; the thumbnail starts
            // collapsed and the directory trigger swaps which one is visible.
            var nameTemplate = new DataTemplate();
            var nameRow = new FrameworkElementFactory(typeof(StackPanel));
            nameRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var fileSymbol = new FrameworkElementFactory(typeof(TextBlock));
            // This name and "FolderSymbol" are the target names used by the trigger setters below;
            // renaming one without the other breaks the triggers.
            fileSymbol.Name = "FileSymbol";
            fileSymbol.SetBinding(TextBlock.TextProperty, new Binding("Symbol"));
            fileSymbol.SetBinding(TextBlock.ForegroundProperty, new Binding("IconColor"));
            fileSymbol.SetValue(TextBlock.FontSizeProperty, 17d);
            fileSymbol.SetValue(WidthProperty, 24d);
            FrameworkElementFactory nameLabel = FileNameLabel.CreateElement(true);
            nameLabel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var symbolHost = new FrameworkElementFactory(typeof(Grid));
            symbolHost.SetValue(MinWidthProperty, 24d);
            var folderSymbol = new FrameworkElementFactory(typeof(ThumbnailImage));
            folderSymbol.SetValue(ThumbnailImage.IconOnlyProperty, true);
            folderSymbol.Name = "FolderSymbol";
            folderSymbol.SetValue(ThumbnailImage.DefaultIconSizeProperty, 19d);
            folderSymbol.SetValue(MarginProperty, new Thickness(0, 0, 5, 0));
            folderSymbol.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            folderSymbol.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            folderSymbol.SetValue(VisibilityProperty, Visibility.Collapsed);
            symbolHost.AppendChild(fileSymbol);
            symbolHost.AppendChild(folderSymbol);
            nameRow.AppendChild(symbolHost);
            nameRow.AppendChild(nameLabel);
            nameTemplate.VisualTree = nameRow;

            // While an item plays, its glyph takes the row's own foreground (so it matches a
            // selected row's colors) and shrinks from 17 to 14.
            var playingTrigger = new DataTrigger { Binding = new Binding("IsPlaying"), Value = true };
            playingTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,
                new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListViewItem), 1) },
                "FileSymbol"));
            playingTrigger.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14d, "FileSymbol"));
            nameTemplate.Triggers.Add(playingTrigger);
            var directoryTrigger = new DataTrigger { Binding = new Binding("IsDirectory"), Value = true };
            directoryTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "FileSymbol"));
            directoryTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "FolderSymbol"));
            nameTemplate.Triggers.Add(directoryTrigger);

            // The template and its triggers must be complete before ConfigureColumns receives it.
            ConfigureColumns(nameTemplate);
            ConfigureRename();
            ConfigureFolderWatch();
            ConfigureFileDragging();

            // Runs in the preview phase, so the click is reported before the list processes it;
            // clicks on empty space have no container and raise nothing.
            Files.PreviewMouseDown += (s, e) =>
            {
                var container = ItemsControl.ContainerFromElement(Files, e.OriginalSource as DependencyObject) as ListViewItem;
                FileItem clicked = container == null ? null : container.Content as FileItem;
                if (clicked != null && ItemClicked != null)
                    ItemClicked(clicked.FullPath);
            };
            // Double clicks outside any item are ignored. On a comment cell the edit is posted at
            // Background priority so it starts after the double click has finished being
            // processed; anywhere else the selection is opened.
            Files.MouseDoubleClick += (s, e) =>
            {
                if (ItemsControl.ContainerFromElement(Files, e.OriginalSource as DependencyObject) == null)
                    return;
                if (ItemComments.OnCommentCell(e.OriginalSource as DependencyObject, Files))
                {
                    e.Handled = true;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(BeginCommentEdit));
                    return;
                }
                OpenSelected();
            };
            Files.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    OpenSelected();
                    e.Handled = true;
                }
            };
            // Any selection change refreshes the footer count.
            Files.SelectionChanged += (s, e) => UpdateCount();
            // Scrolling is cancelled only when ZoomFromWheel reports that it used the wheel for
            // zooming (it receives the current modifier keys).
            Files.PreviewMouseWheel += (s, e) =>
            {
                if (ZoomFromWheel(e.Delta, Keyboard.Modifiers))
                    e.Handled = true;
            };
            // Right-clicking an unselected item replaces the selection with that item;
            // right-clicking inside an existing selection keeps it, so the menu acts on all
            // selected items.
            Files.PreviewMouseRightButtonDown += (s, e) =>
            {
                activated(this);
                var container = ItemsControl.ContainerFromElement(Files, e.OriginalSource as DependencyObject) as ListViewItem;
                if (container != null && !container.IsSelected)
                {
                    Files.SelectedItems.Clear();
                    container.IsSelected = true;
                }
            };
            // The factory captures the constructor callbacks so menus can be rebuilt later for a
            // given target; the list's default menu is built with a null target.
            fileMenuFactory = target => CreateFileMenu(target, copy, paste, move, store, refreshAll, pin, renamedFolder, unpin);
            Files.ContextMenu = fileMenuFactory(null);

            var header = new StackPanel();
            header.Children.Add(navigation);
            lockNotice.SetResourceReference(Border.BackgroundProperty, "MutedSurfaceBrush");
            lockNotice.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            lockNoticeText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // A polite live region lets screen readers announce new notice text without
            // interrupting what they are reading.
            AutomationProperties.SetLiveSetting(lockNoticeText, AutomationLiveSetting.Polite);
            lockNotice.Child = lockNoticeText;
            header.Children.Add(lockNotice);
            root.Children.Add(header);
            lockNoticeTimer.Tick += (s, e) => ClearLockedNavigationNotice();

            // Added before Files in the same row, so the list is drawn on top of the wallpaper,
            // which also ignores hit testing.
            wallpaperBase.Child = wallpaper;
            Grid.SetRow(wallpaperBase, 1);
            root.Children.Add(wallpaperBase);
            Grid.SetRow(Files, 1);
            root.Children.Add(Files);

            count.Foreground = Ui.Brush("#6B7D90");
            count.FontSize = 11;
            count.TextWrapping = TextWrapping.Wrap;
            count.Margin = new Thickness(0, 9, 0, 0);
            // The footer stacks, from top to bottom, the item count, the slideshow scan text and
            // its progress strip.
            var footer = new StackPanel();
            footer.Children.Add(count);
            slideshowScanText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            footer.Children.Add(slideshowScanText);
            footer.Children.Add(slideshowScanProgress);
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            // bande de chargement collée au bas du panneau, par-dessus la marge intérieure
            tabLoadingProgress.VerticalAlignment = VerticalAlignment.Bottom;
            // A bottom margin of -12 (the pane's padding) pulls the strip onto the border's inner
            // edge; spanning all rows with bottom alignment and being added last keeps it below
            // and on top of everything else.
            tabLoadingProgress.Margin = new Thickness(0, 0, 0, -Padding.Bottom);
            Grid.SetRowSpan(tabLoadingProgress, root.RowDefinitions.Count);
            root.Children.Add(tabLoadingProgress);

            ConfigureExtensionCounts();
            // Both events bubble up from children, so a press or focus anywhere inside the pane
            // reports it as active.
            PreviewMouseDown += (s, e) => activated(this);
            GotKeyboardFocus += (s, e) => activated(this);
        }
    }
}

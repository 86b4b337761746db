/*
 * A WPF pane that hosts several FilePane browsers as tabs and shows the selected one in a content
 * area below a header strip. Tabs are built by the supplied factory and registered by AttachTab in
 * parallel collections: the browsers list (in the same order as the TabItems), plus per-browser
 * name, appearance and event-detach maps. DetachTab removes those entries again. Tabs can be
 * dragged within one pane or between panes, and MoveTabFrom keeps both panes' collections in step.
 * The restoring flag silences the changed callback during bulk work, so one notification follows a
 * move or restore. Session state is captured through the Paths, SessionSettings, Looks and Views
 * properties. RestoreLooks and RestoreViews match entries by tab position, so they must run after
 * Restore has rebuilt the tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ExplorateurPlus
{
    /// <summary>
    /// A Border whose single child is a two-row grid: a header holding the tab strip and the add
    /// button, and below it the content area showing the active browser.
    /// </summary>
    public sealed class TabbedPane : Border
    {
        /// <summary>
        /// Each TabItem's Tag is its FilePane, and item i here must always match browsers[i].
        /// </summary>
        private readonly TabControl tabs = new TabControl();
        private readonly ContentControl content = new ContentControl();
        /// <summary>
        /// Tab order is kept here; Count, Paths, Views and the positional restore methods all index
        /// into this list.
        /// </summary>
        private readonly List<FilePane> browsers = new List<FilePane>();
        /// <summary>
        /// These three maps are keyed by browser, filled in AttachTab, emptied in DetachTab and
        /// cleared wholesale in Restore.
        /// </summary>
        private readonly Dictionary<FilePane, TabAppearance> looks = new Dictionary<FilePane, TabAppearance>();
        private readonly Dictionary<FilePane, Action> detachBrowser = new Dictionary<FilePane, Action>();
        private readonly Dictionary<FilePane, string> names = new Dictionary<FilePane, string>();
        /// <summary>
        /// Normalized folders that are open in more than one tab, as supplied through
        /// MarkDuplicatePaths; comparison ignores case.
        /// </summary>
        private HashSet<string> duplicatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DragOver and Drop ignore any drag data that isn't stored under this format name.
        /// </summary>
        private static readonly string TabDragFormat = typeof(TabbedPane).FullName + ".Tab";
        private readonly Func<FilePane> create;
        private readonly Action<FilePane> activate;
        private readonly Action changed;
        private readonly Action<string, string> renamed;
        /// <summary>
        /// restoring suppresses the changed callback; tintContent decides whether a tab's color
        /// also tints its browser.
        /// </summary>
        private bool restoring, tintContent;

        /// <summary>
        /// The factory creates each browser; onActivated is told which browser the user is working
        /// in; onChanged fires after state worth saving changes; folderRenamed is optional.
        /// </summary>
        public TabbedPane(Func<FilePane> factory, Action<FilePane> onActivated, Action onChanged, Action<string, string> folderRenamed = null)
        {
            create = factory;
            activate = onActivated;
            changed = onChanged;
            renamed = folderRenamed;
            Background = Ui.Brush("#FFFFFF");
            // Starts in the inactive border style; the owner calls SetActive to switch it.
            SetActive(false);
            SetResourceReference(CornerRadiusProperty, "SkinPaneRadius");
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var header = new DockPanel { Margin = new Thickness(12, 9, 12, 0), Background = Brushes.Transparent };
            ConfigureTabDrag(header);
            header.ToolTip = Ui.HelpTip(L10n.T("Clic droit dans cette zone vide : choisir le mode d’affichage des fichiers.\nLe choix est mémorisé pour le répertoire."));
            header.PreviewMouseRightButtonUp += (s, e) =>
            {
                // Walks up from the clicked element to the header; a right-click on a tab or a
                // button is left to that element, so only empty header space opens the display
                // menu.
                for (DependencyObject source = e.OriginalSource as DependencyObject; source != null && source != header; source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
                    if (source is TabItem || source is Button) return;
                if (Active == null) return;
                // The active browser is made current before its display menu opens, so the chosen
                // mode applies to it.
                activate(Active);
                var menu = Active.DisplayMenu();
                menu.PlacementTarget = header;
                menu.IsOpen = true;
                e.Handled = true;
            };
            // A press anywhere in the header, tabs included, marks this pane's active browser as
            // current.
            header.PreviewMouseDown += (s, e) => { if (Active != null) activate(Active); };
            // A new tab opens on the active tab's folder, or on the user profile when there is no
            // active folder.
            var add = Ui.Button(L10n.T("+"), () => AddTab(Active == null || Active.CurrentPath == null
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Active.CurrentPath));
            add.ToolTip = L10n.T("Nouvel onglet · Ctrl+T");
            add.FontSize = 20; add.Padding = new Thickness(10, 1, 10, 3); add.Margin = new Thickness(6, 0, 0, 3);
            DockPanel.SetDock(add, Dock.Right);
            header.Children.Add(add);
            tabs.BorderThickness = new Thickness(0);
            tabs.Background = Brushes.Transparent;
            tabs.Height = 36;
            tabs.SetResourceReference(Control.TemplateProperty, "PaneTabStrip");
            tabs.SelectionChanged += (s, e) =>
            {
                // Active is null while nothing is selected, for example just after the selected
                // item is removed; the event is then ignored.
                if (Active == null) return;
                content.Content = Active;
                // Recoloring here lets the pane background follow the newly selected tab's tint.
                RefreshAppearance();
                activate(Active);
                if (!restoring) changed();
            };
            // Many tabs scroll sideways in a single row rather than growing the header.
            var scroll = new ScrollViewer { Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            header.Children.Add(scroll);
            stack.Children.Add(header);
            Grid.SetRow(content, 1);
            stack.Children.Add(content);
            Child = stack;
            // Every pane starts with one tab; a null path creates it without navigating anywhere.
            AddTab(null);
            ThemeManager.Changed += RefreshAppearance;
        }

        private void ConfigureTabDrag(DockPanel header)
        {
            // candidate and origin are shared by the handlers below: the press records them, and a
            // move far enough turns them into a drag.
            Point origin = default; TabItem candidate = null;
            header.AllowDrop = true;
            header.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // candidate stays null when the press lands outside any of this pane's tabs, so
                // only tabs can be dragged.
                candidate = TabAt(e.OriginalSource as DependencyObject, header);
                origin = e.GetPosition(header);
            };
            header.PreviewMouseLeftButtonUp += (s, e) => candidate = null;
            header.PreviewMouseMove += (s, e) =>
            {
                // If the button was released without an up event reaching the header, the pending
                // drag is dropped here.
                if (e.LeftButton != MouseButtonState.Pressed) { candidate = null; return; }
                if (candidate == null) return;
                var move = e.GetPosition(header) - origin;
                // A drag starts only once the movement exceeds the system threshold on either
                // axis; with 4-pixel thresholds, moving 3 right and 2 down does not start one.
                if (Math.Abs(move.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(move.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // candidate is cleared before DoDragDrop, which blocks until the drop ends, so one
                // press starts at most one drag.
                var tab = candidate; candidate = null;
                e.Handled = true;
                // The payload carries the source pane as well as the browser, so a Drop in another
                // pane can pull the tab out of its source.
                DragDrop.DoDragDrop(tab, new DataObject(TabDragFormat,
                    Tuple.Create(this, (FilePane)tab.Tag)), DragDropEffects.Move);
            };
            header.DragOver += (s, e) =>
            {
                // Foreign drag data leaves the event unhandled, so other drop targets still see
                // it.
                if (!(e.Data.GetData(TabDragFormat) is Tuple<TabbedPane, FilePane> drag)) return;
                e.Effects = CanReceiveTab(drag.Item1, drag.Item2) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            header.Drop += (s, e) =>
            {
                if (!(e.Data.GetData(TabDragFormat) is Tuple<TabbedPane, FilePane> drag)) return;
                var target = TabAt(e.OriginalSource as DependencyObject, header);
                // Dropping on the left half of a tab inserts before it and the right half after
                // it; the right half of the tab at index 2 gives 3. A drop elsewhere in the header
                // appends at Count.
                int index = target != null
                    ? tabs.Items.IndexOf(target) + (e.GetPosition(target).X >= target.ActualWidth / 2 ? 1 : 0)
                    : Count;
                e.Effects = MoveTabFrom(drag.Item1, drag.Item2, index) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
        }

        /// <summary>
        /// Climbs the visual tree, or the logical tree for non-visual elements, until the header,
        /// and returns only TabItems that belong to this pane's strip.
        /// </summary>
        private TabItem TabAt(DependencyObject source, DependencyObject header)
        {
            for (; source != null && source != header; source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
                if (source is TabItem tab && tabs.Items.Contains(tab)) return tab;
            return null;
        }
        /// <summary>
        /// A move within this pane is always allowed; a move from another pane is allowed only if
        /// that pane keeps at least one tab.
        /// </summary>
        private bool CanReceiveTab(TabbedPane source, FilePane browser)
            => source.Contains(browser) && (source == this || source.Count > 1);
        /// <summary>
        /// index is an insertion point computed before anything is removed; returns false when the
        /// move is refused and true when it happens or isn't needed.
        /// </summary>
        internal bool MoveTabFrom(TabbedPane source, FilePane browser, int index)
        {
            if (!CanReceiveTab(source, browser)) return false;
            int oldIndex = source.browsers.IndexOf(browser);
            var item = (TabItem)source.tabs.Items[oldIndex];
            index = Math.Max(0, Math.Min(index, Count));
            if (source == this)
            {
                // Within one pane, removing the old item shifts later positions down by one. With
                // five tabs, moving tab 1 onto the right half of tab 3 gives 4, then 3. Dropping a
                // tab on its own right half gives oldIndex+1, then oldIndex, which is a no-op.
                if (index > oldIndex) index--;
                if (oldIndex == index) return true;
            }
            // Both panes' flags are saved and set, so the SelectionChanged events raised mid-move
            // stay silent. The finally block puts them back, and one changed call follows.
            bool previousRestoring = restoring, sourceRestoring = source.restoring;
            restoring = source.restoring = true;
            try
            {
                if (source == this)
                {
                    browsers.RemoveAt(oldIndex); browsers.Insert(index, browser);
                    tabs.Items.RemoveAt(oldIndex); tabs.Items.Insert(index, item);
                }
                else
                {
                    // The title and look are read before DetachTab deletes them, so the tab keeps
                    // its name and color in the new pane.
                    string title = source.names[browser]; var look = source.looks[browser];
                    source.DetachTab(browser, item);
                    // If the moved tab was selected in the source, the source selects whichever
                    // tab now holds the same position, or its last tab.
                    if (source.tabs.SelectedIndex < 0)
                        source.tabs.SelectedIndex = Math.Min(oldIndex, source.Count - 1);
                    source.Renumber(); source.RefreshAppearance();
                    item = AttachTab(browser, title, look, index);
                }
                tabs.SelectedItem = item; Renumber(); RefreshAppearance();
            }
            finally { restoring = previousRestoring; source.restoring = sourceRestoring; }
            // When this pane was already restoring before the move, the notification is left to
            // that outer operation.
            if (!restoring) changed();
            return true;
        }

        /// <summary>
        /// When set, color changes become undoable steps; without it they apply directly.
        /// </summary>
        public EditHistory History { get; set; }
        /// <summary>
        /// Raised only by CloseTab, not when a tab moves to another pane or Restore rebuilds the
        /// tabs.
        /// </summary>
        public event Action<FilePane> TabClosed;
        /// <summary>
        /// Copies are returned, so callers can't alter the live appearance objects.
        /// </summary>
        public List<TabAppearance> Looks => browsers.Select(b => looks[b].Copy()).ToList();

        // Tous les onglets d'un panneau, dans l'ordre, avec les états dynamiques
        // qui ne relèvent pas de la restauration courante de ses répertoires.
        internal List<TabSessionSettings> SessionSettings =>
            browsers.Select(b => b.CaptureTabSession(names[b])).ToList();

        /// <summary>
        /// One captured view per tab, in tab order, for RestoreViews to reapply by position.
        /// </summary>
        public List<FileViewSettings> Views => browsers.Select(b => b.CaptureView()).ToList();
        public int Count => browsers.Count;
        public int SelectedIndex => tabs.SelectedIndex;
        public FilePane Active => tabs.SelectedItem == null ? null : (FilePane)((TabItem)tabs.SelectedItem).Tag;
        /// <summary>
        /// A snapshot array, so callers may close tabs while enumerating it.
        /// </summary>
        public IEnumerable<FilePane> All => browsers.ToArray();
        /// <summary>
        /// Each entry falls back from the locked path to the current path, then the requested path,
        /// then the user profile, so no entry is null.
        /// </summary>
        public string[] Paths => browsers.Select(p => p.LockedPath ?? p.CurrentPath ?? p.RequestedPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).ToArray();
        public bool Contains(FilePane pane) => browsers.Contains(pane);

        public FilePane AddTab(string path) => AddTab(path, null);
        /// <summary>
        /// settings come from a saved session and are null for ordinary new tabs.
        /// </summary>
        private FilePane AddTab(string path, TabSessionSettings settings)
        {
            var browser = create();
            // An empty name means the tab shows its automatic position number.
            string tabName = settings == null ? "" : (settings.Name ?? "").Trim();
            if (settings != null && settings.Locked)
                browser.LockedPath = CopyEngine.Normalize(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            browser.BorderThickness = new Thickness(0);
            browser.CornerRadius = new CornerRadius(0);
            // The new tab is appended with a default appearance and then selected, which shows it
            // through SelectionChanged.
            var item = AttachTab(browser, tabName, new TabAppearance(), browsers.Count);
            tabs.SelectedItem = item;
            if (!string.IsNullOrEmpty(path))
            {
                // During a restore the browser rebuilds its saved tab state; otherwise it simply
                // navigates.
                if (restoring) browser.RestoreTabSession(path, settings);
                else browser.Navigate(path);
            }
            if (!restoring) changed();
            return browser;
        }

        /// <summary>
        /// Builds the TabItem and its context menu, wires the browser events, and inserts into
        /// browsers and tabs at the same index.
        /// </summary>
        private TabItem AttachTab(FilePane browser, string tabName,
            TabAppearance appearance, int index)
        {
            var item = new TabItem { Tag = browser, MinWidth = 44, Padding = new Thickness(12, 5, 12, 5) };
            browsers.Insert(index, browser);
            names[browser] = tabName;
            looks[browser] = appearance;
            var close = new MenuItem { Header = L10n.T("Fermer l’onglet"), Icon = CommandIcons.Create("close"), InputGestureText = "Ctrl+W" };
            // Handlers capture the browser rather than an index, so they still work after the tab
            // moves.
            close.Click += (s, e) => CloseTab(browser);
            item.ContextMenu = new ContextMenu();
            var refresh = new MenuItem { Header = L10n.T("Rafraîchir l’onglet"), Icon = CommandIcons.Create("refresh") };
            refresh.Click += (s, e) => browser.Refresh();
            item.ContextMenu.Items.Add(refresh);
            var toggleLock = new MenuItem();
            var lockIcon = CommandIcons.Create("lock"); var unlockIcon = CommandIcons.Create("unlock");
            // Locks when the tab is unlocked and unlocks when it is locked.
            toggleLock.Click += (s, e) => SetTabLocked(browser, browser.LockedPath == null);
            item.ContextMenu.Items.Add(toggleLock);
            var rename = new MenuItem { Header = L10n.T("Renommer l’onglet…"), Icon = CommandIcons.Create("rename") };
            rename.Click += (s, e) =>
            {
                string value = BackupUi.Prompt(Window.GetWindow(this), "Renommer l’onglet", names[browser],
                    "Laissez le nom vide pour rétablir le numéro automatique.");
                // Prompt returns null on cancel, and the tab may have been closed or moved to
                // another pane while the dialog was open.
                if (value == null || !Contains(browser)) return;
                names[browser] = value.Trim(); Renumber(); changed();
            };
            item.ContextMenu.Items.Add(rename);
            item.ContextMenu.Items.Add(close);
            var color = new MenuItem { Header = L10n.T("Changer la couleur…"), Icon = CommandIcons.Create("color") };
            color.Click += (s, e) =>
            {
                var look = AppearanceDialogs.ChooseColor(Window.GetWindow(this), looks[browser]);
                if (look == null) return;
                // Choosing no color also clears the disabled flag, so a later color doesn't start
                // switched off.
                if (string.IsNullOrEmpty(look.Color)) look.ColorDisabled = false;
                ChangeAppearance(browser, look);
            };
            item.ContextMenu.Items.Add(color);
            var toggleColor = new MenuItem { Header = L10n.T("Désactiver la couleur"), IsEnabled = false };
            toggleColor.Click += (s, e) =>
            {
                // Works on a copy so the stored look is still the undo state when ChangeAppearance
                // snapshots it.
                var look = looks[browser].Copy();
                if (string.IsNullOrEmpty(look.Color)) return;
                look.ColorDisabled = !look.ColorDisabled;
                ChangeAppearance(browser, look);
            };
            var colorOnIcon = CommandIcons.Create("eye"); var colorOffIcon = CommandIcons.Create("eyeOff");
            item.ContextMenu.Items.Add(toggleColor);
            var properties = new MenuItem { Header = L10n.T("Propriétés"), Icon = CommandIcons.Create("properties") };
            properties.Click += (s, e) =>
            {
                string folderPath = browser.CurrentPath;
                if (string.IsNullOrEmpty(folderPath)) return;
                PropertiesDialog.Show(Window.GetWindow(this), folderPath, browser.PersonalStore, next =>
                {
                    // When a rename handler exists and the folder's path changed, the rename is
                    // handed to it.
                    if (renamed != null && folderPath != next) { renamed(folderPath, next); return; }
                    foreach (FilePane p in browsers)
                    {
                        string path = p.CurrentPath;
                        // Otherwise each unlocked tab at or under the old folder is redirected:
                        // renaming C:\A to C:\B sends a tab at C:\A\x to C:\B\x. The added
                        // backslash keeps C:\AB from matching. Every other tab refreshes.
                        if (p.LockedPath == null && path != null && (string.Equals(path, folderPath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folderPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                            p.Navigate(next + path.Substring(folderPath.Length));
                        else p.Refresh();
                    }
                });
            };
            item.ContextMenu.Items.Add(properties);
            item.ContextMenu.Opened += (s, e) =>
            {
                // Menu states are recomputed on every opening, because lock, color and tab count
                // change between openings.
                bool locked = browser.LockedPath != null;
                refresh.IsEnabled = browser.CurrentPath != null || locked;
                toggleLock.Header = L10n.T(locked ? "Déverrouiller l’onglet" : "Verrouiller l’onglet");
                // Unlocking is always allowed; locking needs CanLock.
                toggleLock.IsEnabled = locked || CanLock(browser);
                toggleLock.Icon = locked ? unlockIcon : lockIcon;
                var look = looks[browser];
                toggleColor.Header = L10n.T(look.ColorDisabled ? "Réactiver la couleur" : "Désactiver la couleur");
                toggleColor.IsEnabled = !string.IsNullOrEmpty(look.Color);
                toggleColor.Icon = look.ColorDisabled ? colorOnIcon : colorOffIcon;
                // The last tab can't be closed, which matches the count check in CloseTab.
                close.IsEnabled = Count > 1;
                close.ToolTip = Count > 1 ? null : "Au moins un onglet reste ouvert dans chaque zone.";
            };
            // These handlers are kept in variables so the detach action can unsubscribe the same
            // instances.
            Action viewChanged = () => { if (!restoring) changed(); };
            Action navigated = () =>
            {
                properties.IsEnabled = browser.CurrentPath != null;
                Renumber();
                if (!restoring) changed();
            };
            // A refresh or navigation can change a tab's folder, so labels, duplicate marks and
            // tooltips are rebuilt.
            browser.ViewChanged += viewChanged; browser.FolderRefreshed += Renumber;
            browser.Navigated += navigated;
            detachBrowser[browser] = () =>
            {
                browser.ViewChanged -= viewChanged; browser.FolderRefreshed -= Renumber; browser.Navigated -= navigated;
            };
            // The item is inserted only after the maps are filled, because Renumber reads names
            // for every item.
            tabs.Items.Insert(index, item);
            Renumber();
            return item;
        }

        /// <summary>
        /// Undoes AttachTab's bookkeeping; cancelling the browser's work and choosing a new
        /// selection are left to callers.
        /// </summary>
        private void DetachTab(FilePane browser, TabItem tab)
        {
            detachBrowser[browser](); detachBrowser.Remove(browser);
            browsers.Remove(browser); looks.Remove(browser); names.Remove(browser);
            // Le prochain SelectionChanged est suspendu par l'appelant : ne pas
            // le traiter comme un changement utilisateur avec un onglet absent.
            if (content.Content == browser) content.Content = null;
            // Callers then check for an empty selection and pick a neighbour.
            tabs.Items.Remove(tab);
        }

        public bool CloseTab(FilePane browser)
        {
            // Refuses to close the last tab or a browser that belongs to another pane.
            if (Count <= 1 || !Contains(browser)) return false;
            int selected = tabs.SelectedIndex;
            // The browser is known to be in this pane, so a matching item exists.
            var item = tabs.Items.Cast<TabItem>().First(t => t.Tag == browser);
            DetachTab(browser, item);
            browser.CancelBackgroundWork();
            if (TabClosed != null) TabClosed(browser);
            // Keeps the same position when possible: closing the selected tab at index 2 of three
            // selects index 1.
            if (tabs.SelectedIndex < 0) tabs.SelectedIndex = Math.Max(0, Math.Min(selected, Count - 1));
            Renumber(); if (!restoring) changed();
            return true;
        }

        internal bool SetTabLocked(FilePane browser, bool locked)
        {
            // Fails for a browser not in this pane, or when locking is requested but CanLock
            // refuses it.
            if (!Contains(browser) || locked && !CanLock(browser) && browser.LockedPath == null) return false;
            // Asking for the state the tab is already in succeeds without changes.
            if (locked == (browser.LockedPath != null)) return true;
            // Locking pins the folder currently displayed.
            browser.LockedPath = locked ? browser.CurrentPath : null;
            browser.ClearLockedNavigationNotice();
            Renumber(); changed();
            return true;
        }

        // Le répertoire effectivement affiché dicte si l'onglet peut encore être verrouillé.
        private static bool CanLock(FilePane browser) =>
            browser.CurrentPath != null && string.Equals(
                browser.CurrentPath, browser.RequestedPath, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed once and shared by the padlock of every locked tab header.
        /// </summary>
        private static readonly Geometry LockGeometry = Geometry.Parse("M1,5 H10 V12 H1 Z M3,5 V3 A2.5,2.5 0 0 1 8,3 V5 M5.5,7.5 V10");

        // Conserve le numéro logique d'auparavant, puis ajoute l'astérisque
        // quand le répertoire effectif a été choisi dans plusieurs onglets.
        internal void Renumber()
        {
            // Rebuilds every tab's header, accessible name and tooltip from its position, name,
            // lock and folder, so it must run after any of these changes.
            for (int i = 0; i < tabs.Items.Count; i++)
            {
                var t = (TabItem)tabs.Items[i];
                var browser = (FilePane)t.Tag;
                // The requested path stands in while the current path is still unknown.
                string folder = browser.CurrentPath ?? browser.RequestedPath;
                bool duplicate = folder != null && duplicatePaths.Contains(CopyEngine.Normalize(folder));
                bool locked = browser.LockedPath != null;
                string tabName = names[browser];
                // An unnamed third tab whose folder is open elsewhere reads "3*"; a tab named Docs
                // reads "Docs". Automatic numbers follow position, so moving tabs renumbers them.
                string label = (tabName.Length == 0 ? (i + 1).ToString() : tabName) + (duplicate ? "*" : "");
                var text = new TextBlock
                {
                    Text = label, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 156,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Plain unnamed tabs get a string header, named tabs get a trimmed TextBlock, and
                // locked tabs get a padlock plus text; Headers relies on exactly these three
                // shapes.
                if (!locked && tabName.Length == 0) t.Header = label;
                else if (!locked) t.Header = text;
                else
                {
                    var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    var padlock = new System.Windows.Shapes.Path
                    {
                        Data = LockGeometry, StrokeThickness = 1.3,
                        Margin = new Thickness(0, 0, 5, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    // The padlock's stroke follows the text color, so it stays readable against
                    // tab colors.
                    padlock.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
                        new Binding("Foreground") { Source = text });
                    header.Children.Add(padlock);
                    header.Children.Add(text);
                    t.Header = header;
                }
                string lockedText = L10n.T("Onglet verrouillé");
                // Screen readers get the label with the locked state appended.
                System.Windows.Automation.AutomationProperties.SetName(t, locked ? label + " · " + lockedText : label);
                t.ToolTip = (tabName.Length == 0 ? "" : tabName + "\n") + browser.TabHelp +
                    (locked ? "\n" + lockedText : "") +
                    (duplicate ? L10n.T("\nCe répertoire est ouvert dans plusieurs onglets.") : "");
            }
        }

        public void MarkDuplicatePaths(IEnumerable<string> paths)
        { duplicatePaths = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase); Renumber(); }
        public string[] Headers => tabs.Items.Cast<TabItem>()
            .Select(tab => tab.Header as string ?? (tab.Header is TextBlock ? ((TextBlock)tab.Header).Text : ((TextBlock)((StackPanel)tab.Header).Children[1]).Text)).ToArray();

        internal bool SelectTab(FilePane pane) {
            // browsers and tabs share indices, so the browser's index selects its tab.
            int index = browsers.IndexOf(pane);
            if (index < 0) return false;
            tabs.SelectedIndex = index;
            return true;
        }

        public void NextTab(int direction)
        {
            // Wraps around both ends: with four tabs, index 0 and direction -1 give (0 - 1 + 4) %
            // 4 = 3.
            if (Count > 0) tabs.SelectedIndex = (SelectedIndex + direction + Count) % Count;
        }
        /// <summary>
        /// Only string tooltips are returned; any other tooltip yields null.
        /// </summary>
        public string[] ToolTips => tabs.Items.Cast<TabItem>().Select(t => t.ToolTip as string).ToArray();
        // L'état enregistré de chaque onglet (navigation directe et arborescence)
        // donne la priorité ; « fallback » ne sert qu'à un panneau vide.
        public void Restore(IEnumerable<string> paths, int selected, string fallback,
            IList<TabSessionSettings> settings = null)
        {
            // The whole rebuild runs with changed suppressed, including the selection changes
            // caused by clearing and adding tabs.
            restoring = true;
            try
            {
                // Old browsers stop their work and lose their event handlers before the
                // collections are cleared.
                foreach (var pane in browsers) pane.CancelBackgroundWork();
                foreach (var detach in detachBrowser.Values) detach();
                detachBrowser.Clear(); browsers.Clear(); looks.Clear(); names.Clear(); tabs.Items.Clear(); content.Content = null;
                var pathList = paths == null ? new string[0] : paths.ToArray();
                for (int i = 0; i < pathList.Length; i++)
                    if (!string.IsNullOrWhiteSpace(pathList[i]))
                        AddTab(pathList[i], settings != null && i < settings.Count ? settings[i] : null);
                // Guarantees at least one tab; an empty fallback creates it without navigation.
                if (Count == 0) AddTab(fallback);
                // The saved index is clamped: 5 with three tabs selects 2, and a negative value
                // selects 0.
                tabs.SelectedIndex = Math.Max(0, Math.Min(selected, Count - 1));
            }
            finally { restoring = false; }
        }

        /// <summary>
        /// Border plus padding totals 3 in both states (3 + 0 active, 1 + 2 inactive), so the
        /// content doesn't shift when activation changes.
        /// </summary>
        public void SetActive(bool active)
        {
            BorderBrush = Ui.Brush(active ? "#B91C28" : "#DFE6EE");
            BorderThickness = new Thickness(active ? 3 : 1);
            Padding = new Thickness(active ? 0 : 2);
        }

        // Une bordure de cellule n'a qu'une adresse ; la vue active suit le
        // dernier sélecteur utilisé à l'intérieur de la zone.
        public void ActivateArea() { if (Active != null) activate(Active); }

        public void RestoreLooks(IEnumerable<TabAppearance> saved)
        {
            var list = saved == null ? new TabAppearance[0] : saved.ToArray();
            // Matched by position; extra saved entries are ignored, and null entries become the
            // default appearance.
            for (int i = 0; i < browsers.Count && i < list.Length; i++) looks[browsers[i]] = list[i] == null ? new TabAppearance() : list[i].Copy();
            RefreshAppearance();
        }
        public void RestoreViews(IEnumerable<FileViewSettings> saved)
        {
            var list = saved == null ? new FileViewSettings[0] : saved.ToArray();
            // Also matched by position; tabs beyond the saved list keep their current views.
            for (int i = 0; i < browsers.Count && i < list.Length; i++) browsers[i].RestoreView(list[i]);
        }
        private void ChangeAppearance(FilePane browser, TabAppearance requested)
        {
            // The prior look is snapshotted so the undo step can restore it.
            var before = looks[browser].Copy();
            Action<TabAppearance> apply = look =>
            {
                // An undo or redo can run after the tab was closed or moved, and is then ignored.
                if (!browsers.Contains(browser)) return;
                looks[browser] = look.Copy(); RefreshAppearance(); changed();
            };
            if (History != null) History.Execute("la couleur de l’onglet", () => apply(requested), () => apply(before));
            else apply(requested);
        }
        public void SetContentColor(bool enabled) { tintContent = enabled; RefreshAppearance(); }

        private void RefreshAppearance()
        {
            // Recolors every tab, picks readable text for colored tabs, tints browsers when
            // requested, and gives the pane the selected tab's tint.
            SolidColorBrush neutral = Ui.Brush("#FFFFFF");
            Brush selectedTint = neutral;
            foreach (TabItem tab in tabs.Items)
            {
                var browser = (FilePane)tab.Tag; var look = looks[browser];
                bool colored = !look.ColorDisabled && !string.IsNullOrEmpty(look.Color);
                tab.Background = colored ? ThemeManager.TabBrush(look) : neutral;
                // Les couleurs des zones du schéma restent aussi lisibles qu’en mosaïque.
                tab.Foreground = colored ? ContrastColors.ReadableText(tab.Background, new SolidColorBrush(Color.FromRgb(25, 44, 67))) : Ui.Brush("#192C43");
                // Content is tinted only when tinting is on, the tab has an active color and the
                // theme isn't custom; otherwise the tint is cleared.
                Brush tint = tintContent && colored && !ThemeManager.IsCustom ? tab.Background : null;
                browser.SetTint(tint);
                if (tab.IsSelected && tint != null) selectedTint = tint;
            }
            // The pane stays white unless the selected tab supplied a tint.
            Background = selectedTint;
        }
        /// <summary>
        /// Refreshes every tab in the pane, not only the visible one.
        /// </summary>
        public void Refresh() { foreach (FilePane browser in browsers) browser.Refresh(); }
        public void CancelBackgroundWork() { foreach (FilePane browser in browsers) browser.CancelBackgroundWork(); }
    }
}

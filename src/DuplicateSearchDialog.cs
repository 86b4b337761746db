/*
 * Shows a dialog that finds duplicate files in one tab's folder or between a left and a right tab,
 * by full name or by SHA-256 content, and lets the user check files and delete them. Search and
 * CheckByCriterion both do their work on a background task and share one CancellationTokenSource,
 * stored in scan, which also marks the dialog as busy. RemoveFiles sets recycling while files are
 * deleted. The rows array, its group lookup, checkedCount and previewCounts must stay in step, so
 * they change only through SetRows, SetChecks and RowCheckChanged. The caller reads Selected, and
 * possibly PaneCommand, when DialogResult becomes true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ExplorateurPlus
{
    /// <summary>
    /// Each exit through "Show in pane" or a pane menu command sets Selected before DialogResult is
    /// set to true. PaneCommand is set only by the menu path, so it may be null after a true
    /// result.
    /// </summary>
    internal sealed class DuplicateSearchDialog
    {
        /// <summary>
        /// Receives a path and a move flag and reports success. When it is null, the clipboard menu
        /// action does nothing.
        /// </summary>
        private readonly Func<string, bool, bool> putClipboard;
        internal readonly Window Window;
        private readonly CheckBox recursive;
        private readonly ComboBox scope = new ComboBox();
        private readonly ComboBox single = new ComboBox();
        private readonly ComboBox left = new ComboBox();
        private readonly ComboBox right = new ComboBox();
        private readonly ComboBox mode = new ComboBox();
        private readonly StackPanel singleOptions = new StackPanel();
        private readonly StackPanel pairOptions = new StackPanel();
        private readonly TextBox fileMasks = new TextBox { Text = "*" };
        private readonly DataGrid results;
        private readonly DataGridColumn sideColumn;
        private readonly ProgressBar progress = new ProgressBar { Height = 5, Margin = new Thickness(0, 8, 0, 4) };
        private readonly TextBlock status;
        private readonly Button start, cancel, reveal;
        /// <summary>
        /// Non-null only while a scan or an automatic selection runs. The Progress callback
        /// compares against it so that updates from a finished or replaced run are dropped.
        /// </summary>
        private CancellationTokenSource scan;
        /// <summary>
        /// Set when the window is closed during a run. The run's finally block then closes the
        /// window, because the Closing handler lets the close through once scan is null.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Starts as an empty array so that SetRows, the counters and UpdateSelectionControls work
        /// before the first search.
        /// </summary>
        private DuplicateRow[] rows = new DuplicateRow[0];
        private Button checkAll, clearAll, applyCriterion, deleteChecked, keepChecked;
        private ComboBox criterion, colourPreview;
        /// <summary>
        /// Rows keyed by their 1-based group number. Rebuilt by every SetRows so that
        /// RowCheckChanged can find a row's group.
        /// </summary>
        private ILookup<int, DuplicateRow> groups;
        private TextBlock selectionStatus;
        /// <summary>
        /// The three DuplicateDisposition values serve directly as indexes into these length-3
        /// arrays. The labels are filled in by AddPreviewLegend, and the counts are kept by SetRows
        /// and UpdatePreviewGroup.
        /// </summary>
        private readonly TextBlock[] previewLabels = new TextBlock[3];
        private readonly int[] previewCounts = new int[3];
        private DataGridColumn measureColumn;
        /// <summary>
        /// Changed by one for each individual row toggle. Recounted in full after bulk changes in
        /// SetChecks and SetRows.
        /// </summary>
        private int checkedCount;
        /// <summary>
        /// True while SetChecks changes many rows at once, so that RowCheckChanged skips per-row
        /// work. SetChecks then recounts once.
        /// </summary>
        private bool updatingChecks;
        /// <summary>
        /// True while RemoveFiles runs. It blocks new searches, menus and removals, and it cancels
        /// any attempt to close the window.
        /// </summary>
        private bool recycling;
        /// <summary>
        /// Optional callback that receives the paths confirmed missing after a removal.
        /// </summary>
        private readonly Action<string[]> removedFiles;
        internal Action PaneCommand { get; private set; }
        internal DuplicateRow Selected { get; private set; }

        /// <summary>
        /// Replaces the grid's default context menu opening with a menu built for the row under the
        /// cursor, or for the selected row when the menu is opened from the keyboard.
        /// </summary>
        private void ConfigureResultMenu()
        {
            results.ContextMenu = new ContextMenu();
            results.ContextMenuOpening += (sender, e) =>
            {
                // Handling the event stops WPF from opening the placeholder menu. The real menu is
                // opened later below.
                e.Handled = true;
                // A keyboard-opened context menu reports both cursor coordinates as -1.
                bool keyboard = e.CursorLeft < 0 && e.CursorTop < 0;
                DataGridRow opened = ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) as DataGridRow;
                DuplicateRow row = keyboard ? results.SelectedItem as DuplicateRow : opened?.Item as DuplicateRow;
                ContextMenu menu = ResultMenu(row);
                if (menu == null) return;
                menu.PlacementTarget = opened ?? (UIElement)results;
                menu.Placement = keyboard ? System.Windows.Controls.Primitives.PlacementMode.Bottom
                    : System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                // The menu opens on a later dispatcher pass at Input priority. Visibility and busy
                // state are checked again at that point, because a scan or removal may have
                // started, or the window may have closed, in the meantime.
                results.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    if (!Window.IsVisible || scan != null || recycling) return;
                    results.ContextMenu = menu;
                    menu.IsOpen = true;
                }));
            };
        }

        /// <summary>
        /// Asks the row's pane to build its file menu and wires that menu's actions back into this
        /// dialog. Returns null for a missing row, a row without a tab, or while the dialog is
        /// busy.
        /// </summary>
        private ContextMenu ResultMenu(DuplicateRow row)
        {
            if (row == null || row.Tab == null || scan != null || recycling) return null;
            // Selecting the row keeps the highlighted row in step with the menu's target,
            // including for right-clicks.
            results.SelectedItem = row;
            // UsePane records the row and the command and then sets DialogResult, which ends the
            // modal dialog. PropertiesChanged runs a new search that keeps the current checks.
            ContextMenu menu = row.Tab.Pane.DuplicateFileMenu(new DuplicateMenuTarget
            {
                Item = row.Item,
                Owner = Window,
                UsePane = command => { Selected = row; PaneCommand = command; Window.DialogResult = true; },
                Clipboard = move =>
                {
                    if (putClipboard == null) return;
                    // The status shows either the move hint or the copy summary on success, or an
                    // error message when the callback returns false.
                    if (putClipboard(row.Path, move))
                        status.Text = move
                            ? BackupUi.T("Déplacement préparé. Collez le fichier dans le dossier de destination.", "Move prepared. Paste the file into the destination folder.")
                            : ClipboardDetails.CopySummary(new[] { row.Path });
                    else
                        status.Text = BackupUi.T("Impossible de préparer le fichier dans le presse-papiers.", "Could not put the file on the clipboard.");
                },
                Remove = permanent => RemoveResult(row, permanent),
                PropertiesChanged = () => Search(true),
            });
            // Resource references let the menu follow the window theme when the brushes change.
            menu.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            menu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            return menu;
        }

        /// <summary>
        /// Removes one file from the context menu. A permanent delete uses the shared FileDeletion
        /// confirmation. A recycle delete reuses the duplicate confirmation dialog with a one-row
        /// plan that keeps nothing.
        /// </summary>
        private async void RemoveResult(DuplicateRow row, bool permanent)
        {
            // When the pane supplies a CanFileOperation check, a false result vetoes the removal
            // before any confirmation is shown.
            if (scan != null || recycling || row.Tab.Pane.CanFileOperation != null && !row.Tab.Pane.CanFileOperation()) return;
            DuplicateRemovalPlan plan = new DuplicateRemovalPlan { Remove = new[] { row }, Keep = new DuplicateRow[0] };
            bool confirmed = permanent
                ? FileDeletion.Confirm(Window, new[] { row.Path })
                : RemovalConfirmation(plan, false).ShowDialog() == true;
            if (!confirmed) return;
            await RemoveFiles(plan, permanent);
        }

        /// <summary>
        /// Builds the options, the footer, the results grid and the selection controls. The order
        /// matters: results must exist before AddSelectionControls adds columns to it, and
        /// measureColumn must exist before Reset uses it.
        /// </summary>
        internal DuplicateSearchDialog(Window owner, DuplicateTab[] leftTabs, DuplicateTab[] rightTabs,
            FilePane active, FilePane activeLeft, FilePane activeRight, Action<string[]> removedFiles = null,
            Func<string, bool, bool> putClipboard = null)
        {
            this.removedFiles = removedFiles;
            this.putClipboard = putClipboard;
            Window = BackupUi.Window(owner, BackupUi.T("Rechercher des doublons", "Find duplicate files"), 1040, 690);
            DockPanel content = new DockPanel { Margin = new Thickness(20) };
            StackPanel options = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(options, Dock.Top); content.Children.Add(options);

            scope.ItemsSource = new[] { BackupUi.T("Dans un dossier", "In one folder"), BackupUi.T("Entre les onglets gauche et droit", "Between left and right tabs") };
            scope.SelectedIndex = 0; AddOption(options, BackupUi.T("Périmètre", "Scope"), scope);
            // The single-folder list offers every tab from both sides, preferring the active pane.
            FillTabs(single, leftTabs.Concat(rightTabs).ToArray(), active);
            AddOption(singleOptions, BackupUi.T("Onglet à analyser", "Tab to scan"), single); options.Children.Add(singleOptions);
            // Each side's list preselects that side's active pane. It falls back to the first tab,
            // or to nothing when the side has no tabs, which leaves Search disabled.
            FillTabs(left, leftTabs, activeLeft); FillTabs(right, rightTabs, activeRight);
            AddOption(pairOptions, BackupUi.T("Onglet gauche", "Left tab"), left); AddOption(pairOptions, BackupUi.T("Onglet droit", "Right tab"), right);
            options.Children.Add(pairOptions);
            mode.ItemsSource = new[] {
                BackupUi.T("Nom complet, extension comprise", "Full file name, including extension"),
                BackupUi.T("Contenu identique (SHA-256)", "Identical contents (SHA-256)") };
            mode.SelectedIndex = 0; AddOption(options, BackupUi.T("Comparer par", "Match by"), mode);
            fileMasks.ToolTip = Ui.HelpTip(BackupUi.T("Séparez les masques par des points-virgules, par exemple *.jpg; *.mp3; *blues*. Le masque * inclut tous les fichiers.", "Separate masks with semicolons, for example *.jpg; *.mp3; *blues*. The * mask includes all files."), 480);
            AddOption(options, BackupUi.T("Masques de fichiers", "File masks"), fileMasks);
            recursive = BackupUi.Check(BackupUi.T("Inclure les sous-dossiers", "Include subfolders"), true); options.Children.Add(recursive);

            StackPanel footer = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom); content.Children.Add(footer);
            footer.Children.Add(progress);
            status = Ui.Text("", 13, "#64748B"); footer.Children.Add(status);
            WrapPanel actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            footer.Children.Add(actions);
            start = BackupUi.Button(BackupUi.T("Rechercher", "Search"), () => Search(), true);
            // Cancel only signals the token. The running Search or CheckByCriterion notices the
            // signal and restores the UI itself.
            cancel = BackupUi.Button(BackupUi.T("Annuler la recherche", "Cancel scan"), () => { if (scan != null) scan.Cancel(); }, false);
            // Ends the dialog only when a row is selected. The caller then uses Selected to show
            // that file.
            reveal = BackupUi.Button(BackupUi.T("Afficher dans le panneau", "Show in pane"), () => {
                Selected = results.SelectedItem as DuplicateRow;
                if (Selected != null) Window.DialogResult = true;
            }, false);
            Button close = BackupUi.Button(BackupUi.T("Fermer", "Close"), () => Window.Close(), false);
            foreach (Button button in new[] { start, cancel, reveal, close }) { button.Margin = new Thickness(8, 0, 0, 0); actions.Children.Add(button); }

            results = BackupUi.Grid(new[] { BackupUi.T("Groupe", "Group") + "|Group|80", BackupUi.T("Nom", "Name") + "|Name|230", BackupUi.T("Taille", "Size") + "|Size|100", BackupUi.T("Panneau", "Pane") + "|Side|100", BackupUi.T("Chemin complet", "Full path") + "|Path" });
            // Captured by index before AddSelectionControls inserts the check column at 0 and the
            // measure column at 4, which shifts the indexes.
            sideColumn = results.Columns[3];
            AddSelectionControls(footer, actions);
            ConfigureResultMenu();
            content.Children.Add(results);
            results.SelectionChanged += (s, e) => UpdateButtons();
            // The handlers are attached only after the initial selections are made, so setup does
            // not trigger Reset before every control exists. Any later change to the options
            // clears results that no longer match them.
            foreach (ComboBox control in new[] { scope, single, left, right, mode }) control.SelectionChanged += (s, e) => Reset();
            fileMasks.TextChanged += (s, e) => Reset();
            recursive.Checked += (s, e) => Reset(); recursive.Unchecked += (s, e) => Reset();

            // A removal in progress cannot be closed. A running scan is cancelled first, and its
            // finally block completes the close.
            Window.Closing += (s, e) => {
                if (recycling) { e.Cancel = true; return; }
                if (scan == null) return;
                e.Cancel = true; closeRequested = true; scan.Cancel();
            };
            // Reset runs once here to set the scope-dependent visibility, the initial status and
            // the button states.
            Window.Content = content; Reset();
        }

        /// <summary>
        /// Scope index 1 means comparing two tabs. First then comes from the left list, and Second
        /// from the right list. In single-folder mode Second is always null.
        /// </summary>
        private bool Compare { get { return scope.SelectedIndex == 1; } }
        private DuplicateTab First { get { return (Compare ? left : single).SelectedItem as DuplicateTab; } }
        private DuplicateTab Second { get { return Compare ? right.SelectedItem as DuplicateTab : null; } }
        /// <summary>
        /// Lays out one labelled row. The label also becomes the input's automation name, so screen
        /// readers announce it.
        /// </summary>
        private static void AddOption(Panel area, string label, Control input)
        {
            DockPanel line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            TextBlock text = new TextBlock { Text = label, Width = 162, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(text, Dock.Left); line.Children.Add(text);
            input.Padding = new Thickness(6, 4, 6, 4);
            AutomationProperties.SetName(input, label);
            line.Children.Add(input); area.Children.Add(line);
        }

        /// <summary>
        /// Selects the tab whose pane is the given one, then the first tab, and null when the array
        /// is empty.
        /// </summary>
        private static void FillTabs(ComboBox box, DuplicateTab[] tabs, FilePane selected)
        {
            box.ItemsSource = tabs;
            box.SelectedItem = tabs.FirstOrDefault(tab => tab.Pane == selected) ?? tabs.FirstOrDefault();
        }

        /// <summary>
        /// Shows the option rows and the Pane column that match the scope, and clears any results
        /// and the measure column. The status asks for a folder until each required tab is present.
        /// </summary>
        private void Reset()
        {
            pairOptions.Visibility = Compare ? Visibility.Visible : Visibility.Collapsed;
            singleOptions.Visibility = Compare ? Visibility.Collapsed : Visibility.Visible;
            sideColumn.Visibility = Compare ? Visibility.Visible : Visibility.Collapsed;
            SetRows(new DuplicateRow[0]); measureColumn.Visibility = Visibility.Collapsed;
            status.Text = First != null && (!Compare || Second != null)
                ? BackupUi.T("Choisissez un critère, puis lancez la recherche.", "Choose a match criterion, then start the scan.")
                : BackupUi.T("Ouvrez un dossier dans chaque onglet à utiliser.", "Open a folder in each tab you want to scan.");
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Busy covers both a run (scan) and a removal (recycling). While busy, every option
            // control is disabled, so the captured settings cannot drift during a run.
            bool busy = scan != null || recycling;
            start.IsEnabled = !busy && First != null && (!Compare || Second != null);
            cancel.IsEnabled = scan != null; reveal.IsEnabled = !busy && results.SelectedItem != null;
            progress.IsIndeterminate = busy; progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            foreach (Control control in new Control[] { scope, single, left, right, mode, fileMasks, recursive }) control.IsEnabled = !busy;
            UpdateSelectionControls(busy);
        }

        /// <summary>
        /// Runs DuplicateSearch.Find on a background task and fills the grid with one row per file
        /// in each group. When preserveChecks is true, rows whose paths were checked before stay
        /// checked.
        /// </summary>
        private async void Search(bool preserveChecks = false)
        {
            // The tabs, options and masks are read on the UI thread before Task.Run, because WPF
            // controls cannot be read from the background task.
            DuplicateTab first = First, second = Second;
            if (scan != null || recycling || first == null || Compare && second == null) return;
            bool includeSubfolders = recursive.IsChecked == true, compareContent = mode.SelectedIndex == 1;
            string masks = fileMasks.Text;
            // Paths are compared without regard to case. For example, a checked C:\A\x.txt will
            // re-check c:\a\X.TXT when it is found again.
            HashSet<string> previouslyChecked = !preserveChecks ? null : new HashSet<string>(
                rows.Where(row => row.Checked).Select(row => row.Path), StringComparer.OrdinalIgnoreCase);
            CancellationTokenSource running = new CancellationTokenSource();
            scan = running;
            SetRows(new DuplicateRow[0]); measureColumn.Visibility = Visibility.Collapsed;
            status.Text = BackupUi.T("Lecture des dossiers…", "Reading folders…");
            UpdateButtons();
            // The Progress object posts updates to the UI thread. The guard ignores reports that
            // arrive after cancellation or after another run has replaced this one.
            Progress<string> update = new Progress<string>(text => {
                if (scan == running && !running.IsCancellationRequested) status.Text = text;
            });
            try
            {
                DuplicateResult result = await Task.Run(() =>
                    DuplicateSearch.Find(first.Path, second == null ? null : second.Path,
                        includeSubfolders, compareContent, running.Token, update, masks));
                // Discards a result that arrives just after Cancel was pressed, so the
                // cancellation path wins.
                running.Token.ThrowIfCancellationRequested();
                // Groups are numbered from their position plus one. For example, the third group's
                // files all get Group 3.
                DuplicateRow[] found = result.Groups.SelectMany((group, index) => group.Select(file => new DuplicateRow(file, index + 1, first, second))).ToArray();
                if (previouslyChecked != null)
                    foreach (DuplicateRow row in found) row.Checked = previouslyChecked.Contains(row.Path);
                SetRows(found);
                status.Text = result.Groups.Count == 0
                    ? BackupUi.T("Aucun doublon trouvé.", "No duplicates found.")
                    : string.Format(BackupUi.T("{0} groupe(s), {1} fichier(s) dans les résultats.", "{0} group(s), {1} file(s) in the results."), result.Groups.Count, found.Length);
                status.Text += " " + string.Format(BackupUi.T("{0} fichier(s) analysé(s).", "{0} file(s) scanned."), result.Examined);
                if (result.Skipped > 0) status.Text += " " + string.Format(BackupUi.T("{0} élément(s) ignoré(s) ou inaccessibles.", "{0} item(s) skipped or inaccessible."), result.Skipped);
            }
            catch (OperationCanceledException)
            {
                status.Text = BackupUi.T("Recherche annulée.", "Scan cancelled.");
            }
            catch (Exception ex)
            {
                status.Text = BackupUi.T("Recherche impossible. ", "Unable to scan. ") + ex.GetBaseException().Message;
            }
            finally
            {
                // Clearing scan before Close lets the Closing handler allow the close that was
                // postponed earlier.
                scan = null; running.Dispose();
                if (closeRequested) Window.Close();
                else UpdateButtons();
            }
        }

        /// <summary>
        /// Adds the selection buttons, the preview legend and the removal buttons. Also adds the
        /// check column and the hidden measure column to the results grid.
        /// </summary>
        private void AddSelectionControls(StackPanel footer, WrapPanel actions)
        {
            WrapPanel selection = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            StackPanel status = new StackPanel();
            status.Children.Add(selection);
            selectionStatus = BackupUi.Label("");
            selectionStatus.Margin = new Thickness(0, 0, 0, 6);
            DockPanel statusLine = new DockPanel { LastChildFill = true };
            StackPanel previewLegend = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            AddPreviewLegend(previewLegend, DuplicateDisposition.Remove);
            AddPreviewLegend(previewLegend, DuplicateDisposition.Keep);
            AddPreviewLegend(previewLegend, DuplicateDisposition.None);
            DockPanel.SetDock(previewLegend, Dock.Right);
            statusLine.Children.Add(previewLegend);
            statusLine.Children.Add(selectionStatus);
            status.Children.Add(statusLine);
            // At this point the footer holds the progress bar, the status text and the actions.
            // Index 2 places the selection area just above the action buttons.
            footer.Children.Insert(2, status);

            checkAll = BackupUi.Button(BackupUi.T("Tout cocher", "Check all"), () => SetChecks(row => true), false);
            clearAll = BackupUi.Button(BackupUi.T("Tout décocher", "Uncheck all"), () => SetChecks(row => false), false);
            criterion = new ComboBox { MinWidth = 210, VerticalAlignment = VerticalAlignment.Center };
            criterion.ItemsSource = new[] { BackupUi.T("Date de modification plus récente", "Most recent modification date"),
                BackupUi.T("Débit audio / vidéo le plus élevé", "Highest audio / video bitrate"),
                BackupUi.T("Définition d’image la plus élevée", "Highest image resolution") };
            criterion.SelectedIndex = 0;
            AutomationProperties.SetName(criterion, BackupUi.T("Critère pour cocher un fichier par groupe", "Criterion for checking one file per group"));
            applyCriterion = BackupUi.Button(BackupUi.T("Cocher par groupe", "Check one per group"), CheckByCriterion, false);
            colourPreview = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
            colourPreview.ItemsSource = new[] {
                BackupUi.T("Aperçu : conserver les cochés", "Preview: keep checked"),
                BackupUi.T("Aperçu : supprimer les cochés", "Preview: delete checked") };
            colourPreview.SelectedIndex = 0;
            AutomationProperties.SetName(colourPreview, BackupUi.T("Aperçu des actions sur les fichiers cochés", "Preview actions for checked files"));
            colourPreview.SelectionChanged += (s, e) => UpdatePreview();
            foreach (Control item in new Control[] { checkAll, clearAll, criterion, applyCriterion, colourPreview })
            {
                item.Margin = new Thickness(0, 2, 8, 2); selection.Children.Add(item);
            }
            deleteChecked = BackupUi.Button(BackupUi.T("Supprimer les cochés…", "Delete checked…"), () => RemoveChecked(false), false);
            keepChecked = BackupUi.Button(BackupUi.T("Conserver les cochés…", "Keep checked…"), () => RemoveChecked(true), false);
            foreach (Button item in new[] { deleteChecked, keepChecked })
            {
                item.Margin = new Thickness(8, 0, 0, 4);
                // Inserting at Count - 1 keeps Close as the last button, so the order becomes
                // Search, Cancel, Show, Delete, Keep, Close.
                actions.Children.Insert(actions.Children.Count - 1, item);
            }
            TextBlock checkHeader = new TextBlock { Text = "✓", ToolTip = BackupUi.T("Trier par coche", "Sort by check mark") };
            AutomationProperties.SetName(checkHeader, (string)checkHeader.ToolTip);
            // Sorting this column uses the Checked property. SetRows turns on live sorting so that
            // rows move as they are ticked.
            results.Columns.Insert(0, new DataGridTemplateColumn { Header = checkHeader, Width = 52, CanUserSort = true, SortMemberPath = "Checked", CellTemplate = CheckCellTemplate() });
            // Inserted at 4, after Size, once the check column is in place. CheckByCriterion fills
            // the header and values and shows the column.
            results.Columns.Insert(4, measureColumn = new DataGridTextColumn { Binding = new Binding("Measure"), Width = 144, Visibility = Visibility.Collapsed });
        }

        private static string PreviewLabel(DuplicateDisposition disposition)
        {
            switch (disposition)
            {
                case DuplicateDisposition.Keep: return BackupUi.T("À conserver", "To keep");
                case DuplicateDisposition.Remove: return BackupUi.T("À supprimer", "To delete");
                default: return BackupUi.T("Sans choix", "Undecided");
            }
        }

        /// <summary>
        /// Remove gets the red brush. Keep and every other disposition get the green brush. The
        /// undecided legend entry overrides this with a transparent outlined box.
        /// </summary>
        private static Brush PreviewBrush(DuplicateDisposition disposition)
        {
            return Ui.Brush(disposition == DuplicateDisposition.Remove ? "#A92C42" : "#19734A");
        }

        private void AddPreviewLegend(StackPanel legend, DuplicateDisposition disposition)
        {
            bool undecided = disposition == DuplicateDisposition.None;
            Border color = new Border
            {
                Background = undecided ? Brushes.Transparent : PreviewBrush(disposition),
                Width = 12,
                Height = 12,
                BorderBrush = undecided ? Ui.Brush("#64748B") : null,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 5, 0)
            };
            legend.Children.Add(color);
            TextBlock label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // The label's text is filled later by UpdatePreviewCounts, at the slot for its
            // disposition.
            previewLabels[(int)disposition] = label;
            legend.Children.Add(label);
        }

        private void UpdatePreviewCounts()
        {
            // Rewrites all three legend labels with their current counts, with group separators in
            // the current culture.
            foreach (DuplicateDisposition disposition in new[] { DuplicateDisposition.Remove, DuplicateDisposition.Keep, DuplicateDisposition.None })
            {
                int index = (int)disposition;
                previewLabels[index].Text =
                    string.Format(CultureInfo.CurrentCulture, "{0} ({1:N0})", PreviewLabel(disposition), previewCounts[index]);
            }
        }

        /// <summary>
        /// Builds the check cell: a named Border around a CheckBox. Triggers on the row's
        /// Disposition colour the border and set its tooltip and help text. Only Remove and Keep
        /// have triggers, so undecided rows keep the default background.
        /// </summary>
        private static DataTemplate CheckCellTemplate()
        {
            FrameworkElementFactory background = new FrameworkElementFactory(typeof(Border), "CheckBackground");
            background.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            background.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            background.SetValue(FrameworkElement.WidthProperty, 26.0);
            background.SetValue(FrameworkElement.HeightProperty, 26.0);
            background.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            FrameworkElementFactory check = new FrameworkElementFactory(typeof(CheckBox), "FileCheck");
            check.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A two-way binding that updates on every property change, so a click reaches Checked
            // at once instead of on lost focus.
            check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Checked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            check.SetBinding(AutomationProperties.NameProperty, new Binding("Name"));
            background.AppendChild(check);
            DataTemplate template = new DataTemplate { VisualTree = background };
            foreach (DuplicateDisposition disposition in new[] { DuplicateDisposition.Remove, DuplicateDisposition.Keep })
            {
                DataTrigger previewTrigger = new DataTrigger { Binding = new Binding("Disposition"), Value = disposition };
                previewTrigger.Setters.Add(new Setter(Border.BackgroundProperty, PreviewBrush(disposition), "CheckBackground"));
                previewTrigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, PreviewLabel(disposition), "CheckBackground"));
                previewTrigger.Setters.Add(new Setter(AutomationProperties.HelpTextProperty, PreviewLabel(disposition), "FileCheck"));
                template.Triggers.Add(previewTrigger);
            }
            return template;
        }

        private void UpdatePreview()
        {
            // Does nothing until SetRows has built a lookup. After that it refreshes each group's
            // disposition and then the legend counts.
            if (groups == null) return;
            foreach (IGrouping<int, DuplicateRow> group in groups) UpdatePreviewGroup(group);
            UpdatePreviewCounts();
        }

        /// <summary>
        /// Each group is judged as a whole. When no row in the group is checked, every row becomes
        /// None. Otherwise each row's disposition comes from its own check and the current preview
        /// mode.
        /// </summary>
        private void UpdatePreviewGroup(IEnumerable<DuplicateRow> group)
        {
            bool hasCheck = group.Any(row => row.Checked);
            bool keepSelected = colourPreview.SelectedIndex == 0;
            foreach (DuplicateRow row in group)
            {
                DuplicateDisposition disposition = hasCheck
                    ? DuplicateSelection.Disposition(row.Checked, keepSelected)
                    : DuplicateDisposition.None;
                // Counts change only for rows whose disposition moves. For example, a row going
                // from None to Remove lowers counts[None] by one and raises counts[Remove] by one.
                if (disposition == row.Disposition) continue;
                previewCounts[(int)row.Disposition]--;
                previewCounts[(int)disposition]++;
                row.Disposition = disposition;
            }
        }

        /// <summary>
        /// Swaps the row set and rebuilds everything derived from it. Handlers on the old rows are
        /// removed first, so rows that are no longer shown cannot change the counters.
        /// </summary>
        private void SetRows(DuplicateRow[] newRows)
        {
            foreach (DuplicateRow row in rows) row.CheckChanged -= RowCheckChanged;
            rows = newRows;
            groups = rows.ToLookup(row => row.Group);
            // Counts restart from each row's current disposition. Rows that remain after a removal
            // may still carry their earlier disposition, and UpdatePreview then adjusts from
            // there.
            Array.Clear(previewCounts, 0, previewCounts.Length);
            checkedCount = 0;
            foreach (DuplicateRow row in rows)
            {
                previewCounts[(int)row.Disposition]++;
                if (row.Checked) checkedCount++;
                row.CheckChanged += RowCheckChanged;
            }
            UpdatePreview();
            results.ItemsSource = rows;
            // Live sorting on Checked is turned on only when the default view supports it.
            // Otherwise the grid simply keeps its order until it is sorted again.
            if (System.Windows.Data.CollectionViewSource.GetDefaultView(rows) is System.ComponentModel.ICollectionViewLiveShaping view && view.CanChangeLiveSorting)
            { view.LiveSortingProperties.Add("Checked"); view.IsLiveSorting = true; }
        }

        /// <summary>
        /// Handles a single toggle. Only the row's own group is re-previewed, because dispositions
        /// depend only on other rows in the same group.
        /// </summary>
        private void RowCheckChanged(DuplicateRow row)
        {
            if (updatingChecks) return;
            checkedCount += row.Checked ? 1 : -1;
            UpdatePreviewGroup(groups[row.Group]);
            UpdatePreviewCounts();
            UpdateSelectionControls(scan != null || recycling);
        }

        /// <summary>
        /// Applies a check state to every row with per-row handling turned off. The finally block
        /// runs one full preview and control refresh even if the selector throws.
        /// </summary>
        private void SetChecks(Func<DuplicateRow, bool> select)
        {
            updatingChecks = true;
            try
            {
                foreach (DuplicateRow row in rows) row.Checked = select(row);
                checkedCount = rows.Count(row => row.Checked);
            }
            finally { updatingChecks = false; UpdatePreview(); UpdateSelectionControls(scan != null || recycling); }
        }

        private void UpdateSelectionControls(bool busy)
        {
            // Selection tools need rows and an idle dialog. The grid itself is disabled while
            // busy, so checks cannot change during a ranking or a removal.
            bool available = !busy && rows.Length > 0;
            results.IsEnabled = !busy;
            checkAll.IsEnabled = available && checkedCount < rows.Length;
            clearAll.IsEnabled = available && checkedCount > 0;
            criterion.IsEnabled = applyCriterion.IsEnabled = colourPreview.IsEnabled = available;
            deleteChecked.IsEnabled = keepChecked.IsEnabled = available && checkedCount > 0;
            selectionStatus.Text = string.Format(BackupUi.T("{0} fichier(s) coché(s).", "{0} file(s) checked."), checkedCount);
        }

        /// <summary>
        /// Ranks each group on a background task by the chosen criterion, shows the measured
        /// values, and checks the rows that the ranking selects. It reuses scan and the Cancel
        /// button, so cancelling and closing behave as they do during a scan.
        /// </summary>
        private async void CheckByCriterion()
        {
            if (scan != null || recycling || rows.Length == 0) return;
            // The three criterion entries line up with DuplicateCriterion values and with the
            // measures array by index.
            DuplicateCriterion rule = (DuplicateCriterion)criterion.SelectedIndex;
            string[] measures = { BackupUi.T("Modifié le", "Modified"), BackupUi.T("Débit", "Bitrate"), BackupUi.T("Dimensions", "Dimensions") };
            string heading = measures[(int)rule];
            // A local reference to the current row array is passed to the task, so the task never
            // reads the field.
            DuplicateRow[] candidates = rows;
            string previousStatus = status.Text;
            CancellationTokenSource running = new CancellationTokenSource();
            scan = running;
            ((System.Windows.Controls.ContentControl)cancel).Content = BackupUi.T("Annuler la sélection", "Cancel selection");
            status.Text = BackupUi.T("Comparaison des fichiers par groupe…", "Comparing files within each group…");
            UpdateButtons();
            try
            {
                DuplicateRanking choices = await Task.Run(() => DuplicateSelection.Rank(candidates, rule, running.Token));
                running.Token.ThrowIfCancellationRequested();
                // Rows without a measured value show an empty cell rather than the value from an
                // earlier ranking.
                foreach (DuplicateRow row in rows)
                    row.Measure = choices.Measures.TryGetValue(row, out string value) ? value : "";
                measureColumn.Header = heading;
                measureColumn.Visibility = Visibility.Visible;
                // SetChecks replaces every check, including manual ones, and rewrites
                // selectionStatus. The following line then replaces that text with the group
                // summary.
                SetChecks(row => choices.Selected.Contains(row));
                status.Text = previousStatus;
                selectionStatus.Text = string.Format(BackupUi.T("{0} groupe(s) cochés · {1} sans choix unique ou sans données comparables.", "{0} groups checked · {1} with a tie or without comparable data."),
                    checkedCount, choices.Unresolved);
            }
            catch (OperationCanceledException) { status.Text = BackupUi.T("Sélection automatique annulée.", "Automatic selection cancelled."); }
            catch (Exception exception) { status.Text = BackupUi.T("Sélection automatique impossible. ", "Unable to select files automatically. ") + exception.GetBaseException().Message; }
            finally
            {
                ((System.Windows.Controls.ContentControl)cancel).Content = BackupUi.T("Annuler la recherche", "Cancel scan");
                // UpdateButtons below rewrites selectionStatus with the file count, so the summary
                // is saved here and restored afterwards.
                string selectionSummary = selectionStatus.Text;
                scan = null; running.Dispose();
                if (closeRequested) Window.Close();
                else { UpdateButtons(); selectionStatus.Text = selectionSummary; }
            }
        }

        /// <summary>
        /// Keep mode deletes the unchecked files in groups that have a check. Delete mode deletes
        /// the checked files. Both modes send files to the recycle bin rather than deleting
        /// permanently.
        /// </summary>
        private async void RemoveChecked(bool keep)
        {
            if (scan != null || recycling || checkedCount == 0) return;
            // Switching the preview to match the chosen action fires UpdatePreview, so the grid
            // colours show exactly what will be removed.
            colourPreview.SelectedIndex = keep ? 0 : 1;
            DuplicateRemovalPlan plan = DuplicateSelection.Plan(rows, keep);
            // Keep mode can produce an empty plan. In that case no dialog is shown and only the
            // status explains why.
            if (plan.Remove.Length == 0)
            {
                status.Text = BackupUi.T("Tous les fichiers des groupes cochés sont déjà à conserver.", "All files in the checked groups are already marked to keep.");
                return;
            }
            if (RemovalConfirmation(plan, keep).ShowDialog() != true) return;
            await RemoveFiles(plan, false);
        }

        /// <summary>
        /// Validates the plan off the UI thread, deletes the files, and then checks the disk to see
        /// which planned files are really gone. The grid is pruned by that result rather than by
        /// what the deletion call reported.
        /// </summary>
        private async Task RemoveFiles(DuplicateRemovalPlan plan, bool permanent)
        {
            // Setting recycling blocks closing, menus, searches and removals until the finally
            // block clears it.
            recycling = true;
            status.Text = BackupUi.T("Vérification des fichiers avant suppression…", "Checking files before deletion…");
            UpdateButtons();
            bool finished = false, executionEnded = false;
            string executionError = null;
            try
            {
                await Task.Run(() => DuplicateSelection.Validate(plan));
                // finished marks that validation passed. If validation throws, nothing is deleted
                // and the disk check below is skipped.
                finished = true;
                executionEnded = await FileDeletion.ExecuteAsync(Window, plan.Remove.Select(row => row.Path).ToArray(), permanent, true);
            }
            catch (Exception exception) { executionError = exception.GetBaseException().Message; }
            try
            {
                HashSet<DuplicateRow> removedRows = new HashSet<DuplicateRow>();
                // Checking that files are missing counts partial progress correctly even when the
                // deletion stops or throws midway. For example, if 3 of 5 files are gone, the
                // status reports 3 of 5.
                if (finished) removedRows = await Task.Run(() => new HashSet<DuplicateRow>(
                    plan.Remove.Where(row => DuplicateSelection.IsMissing(row.Path))));
                if (removedRows.Count > 0)
                {
                    // Only files confirmed missing leave the grid. The remaining rows and their
                    // groups come from DuplicateSelection.Remaining.
                    SetRows(DuplicateSelection.Remaining(rows, removedRows, Compare));
                    removedFiles?.Invoke(removedRows.Select(row => row.Path).ToArray());
                }
                // A thrown error takes precedence in the status. The "stopped" note appears only
                // when there was no error and the deletion did not finish.
                status.Text = string.Format(BackupUi.T("{0} fichier(s) supprimé(s) sur {1}.", "{0} of {1} files deleted."), removedRows.Count, plan.Remove.Length);
                if (executionError != null) status.Text += " " + executionError;
                else if (!executionEnded) status.Text += " " + BackupUi.T("Suppression interrompue.", "Deletion stopped.");
            }
            finally
            {
                recycling = false; UpdateButtons();
            }
        }

        /// <summary>
        /// Builds, but does not show, a modal confirmation listing the files to delete. The caller
        /// calls ShowDialog and treats only true as consent.
        /// </summary>
        private Window RemovalConfirmation(DuplicateRemovalPlan plan, bool keep)
        {
            string title = keep
                ? BackupUi.T("Confirmer les fichiers à conserver", "Confirm the files to keep")
                : BackupUi.T("Confirmer la suppression", "Confirm deletion");
            Window dialog = BackupUi.Window(Window, title, 840, 540);
            DockPanel content = new DockPanel { Margin = new Thickness(20) };
            StackPanel top = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(top, Dock.Top);
            content.Children.Add(top);
            top.Children.Add(BackupUi.Label(keep
                ? string.Format(BackupUi.T("Conserver {0} fichier(s) coché(s) dans les groupes concernés et supprimer les {1} autres ci-dessous ?", "Keep {0} checked file(s) in the affected groups and delete the other {1} below?"), plan.Keep.Length, plan.Remove.Length)
                : string.Format(BackupUi.T("Supprimer les {0} fichiers cochés ci-dessous ?", "Delete the {0} checked files below?"), plan.Remove.Length)));
            // Warns when the plan would leave no copy at all in some groups.
            if (plan.WholeGroups > 0)
                top.Children.Add(BackupUi.Label(string.Format(BackupUi.T("Cette action retirera tous les fichiers de {0} groupe(s).", "This will remove every file in {0} group(s)."), plan.WholeGroups)));
            // Name matching does not compare contents, so an extra warning is shown for that mode.
            if (mode.SelectedIndex == 0)
                top.Children.Add(BackupUi.Label(BackupUi.T("Ces fichiers ont été rapprochés par nom. Leurs contenus peuvent être différents.", "These files were matched by name. Their contents may differ.")));
            top.Children.Add(BackupUi.Label(BackupUi.T("Windows utilise la corbeille si possible et demande une confirmation supplémentaire pour une suppression définitive.", "Windows uses the Recycle Bin when possible and asks again before deleting permanently.")));
            WrapPanel buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            content.Children.Add(buttons);
            Button cancel = BackupUi.Button(BackupUi.T("Annuler", "Cancel"), () => dialog.DialogResult = false, false);
            // Cancel is both the default button and the cancel button, so both Enter and Escape
            // decline.
            cancel.IsCancel = cancel.IsDefault = true;
            Button confirm = BackupUi.Button(keep ? BackupUi.T("Confirmer la conservation", "Confirm keep") : BackupUi.T("Confirmer la suppression", "Confirm deletion"), () => dialog.DialogResult = true, false);
            buttons.Children.Add(confirm); buttons.Children.Add(cancel);
            DataGrid preview = BackupUi.Grid(new[] { BackupUi.T("Groupe", "Group") + "|Group|84", BackupUi.T("Fichiers à supprimer", "Files to delete") + "|Path" });
            // The list shows only the files to remove. The files that will be kept appear only in
            // the count above.
            preview.ItemsSource = plan.Remove;
            content.Children.Add(preview);
            dialog.Content = content;
            return dialog;
        }
    }
}

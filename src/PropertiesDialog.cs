/*
 * Builds and runs a modal properties window for one file or folder: a General tab with editable
 * name, dates and attributes, a Details tab with metadata fields in a grouped grid, and a sharing
 * tab for local folders. Show reads the general properties synchronously and builds the whole
 * control tree. It then wires Loaded handlers that fetch metadata and folder size on background
 * tasks, and a Save handler that collects edits and writes them off the UI thread. Local flags
 * shared by these lambdas keep the window open during a save and stop late results from touching a
 * closed window. Any failure while building the window is shown in a message box instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public static class PropertiesDialog
    {
        static TextBox Editor(string text)
        {
            return new TextBox { Text = text, Margin = new Thickness(0, 0, 0, 9), MinHeight = 32 };
        }
        /// <summary>
        /// Appends one auto-height row to a two-column grid. The count is read before the
        /// definition is added, so it is the new row's index: with three rows already present,
        /// label and value both land on row 3. The label stays in column 0 and is translated here,
        /// so callers pass untranslated keys.
        /// </summary>
        static void Row(Grid grid, string label, FrameworkElement value)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Ui.Text(L10n.T(label), 13, "#64748B");
            l.Margin = new Thickness(0, 7, 16, 12);
            Grid.SetRow(l, row); grid.Children.Add(l);
            Grid.SetColumn(value, 1); Grid.SetRow(value, row); grid.Children.Add(value);
        }
        public static void Show(Window owner, string path, LocalStore store, Action<string> completed)
        {
            try
            {
                // If reading fails, the outer catch reports the error and no window is shown.
                GeneralProperties original = GeneralProperties.Read(path);
                var dialog = Ui.Dialog(owner, L10n.T("Propriétés de ") + original.Name, 1100);
                // Manual sizing lets the fixed height and resizing apply, and MaxHeight keeps the
                // window within the work area.
                dialog.SizeToContent = SizeToContent.Manual;
                dialog.Height = 760; dialog.MinWidth = 860; dialog.MinHeight = 580;
                dialog.ResizeMode = ResizeMode.CanResize;
                dialog.MaxHeight = SystemParameters.WorkArea.Height;
                // These strings are kept so Save can compare against them. Unchanged text reuses
                // the original DateTime, keeping any fractions of a second that this seconds-only
                // format would drop on reparsing.
                string createdLabel = original.Created.ToString("dd/MM/yyyy HH:mm:ss");
                string modifiedLabel = original.Modified.ToString("dd/MM/yyyy HH:mm:ss");
                var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
                var status = Ui.Text(L10n.T("Chargement des métadonnées…"), 12, "#64748B");
                status.MaxHeight = 75; status.Margin = new Thickness(0, 8, 0, 12);
                var actions = new StackPanel();
                actions.Children.Add(status);
                var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                // Save starts with an empty action and disabled. Its real Click handler is
                // attached further down, and it is enabled only after loading succeeds.
                var save = Ui.Button(L10n.T("Enregistrer"), () => { });
                save.Background = Ui.Brush("#087F78"); save.Foreground = Brushes.White; save.IsEnabled = false;
                var cancel = Ui.Button(L10n.Cancel, () => dialog.Close());
                cancel.IsCancel = true;
                actionButtons.Children.Add(save); actionButtons.Children.Add(cancel);
                actions.Children.Add(actionButtons);
                // Actions (bottom) and title (top) are added before the tabs, so the tabs, as the
                // last child, fill the remaining space.
                DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
                var title = Ui.Text(original.Name, 21, "#192C43");
                title.FontWeight = FontWeights.SemiBold;
                DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
                var tabs = new TabControl { BorderBrush = Ui.Brush("#DCE3EB") };
                root.Children.Add(tabs);

                var scroll = new ScrollViewer { Content = new Grid(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                // The grid was created inline as the scroll viewer's content and is cast back here
                // to be filled row by row.
                var base_ = (Grid)scroll.Content;
                base_.Margin = new Thickness(22);
                base_.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) });
                base_.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // -------------------------------------------------- General tab
                tabs.Items.Add(new TabItem { Header = L10n.T("  Général  "), Content = scroll });
                var name = Editor(original.Name);
                Row(base_, original.IsDirectory ? "Nom du dossier" : "Nom du fichier", name);
                // Starts as the upper-case extension; the Loaded handler may replace it with the
                // shell's type text.
                var type = Ui.Text(original.IsDirectory ? "Dossier" : Path.GetExtension(path).ToUpperInvariant(), 13, "#192C43");
                Row(base_, "Type de fichier", type);
                var opensWith = Ui.Text(original.IsDirectory ? "Browser++" : NativeProperties.OpensWith(path), 13, "#192C43");
                Row(base_, "S’ouvre avec", opensWith);
                Row(base_, "Emplacement", Ui.Text(Path.GetDirectoryName(original.Path), 13, "#192C43"));
                // For folders this placeholder is later replaced by the Measure result.
                var size = Ui.Text(original.IsDirectory ? "Calcul de la taille…" : Ui.FormatBytes(original.Length) + " (" + original.Length.ToString("N0") + " octets)", 13, "#192C43");
                Row(base_, "Taille", size);
                var created = Editor(createdLabel); var modified = Editor(modifiedLabel);
                created.ToolTip = modified.ToolTip = L10n.T("Date et heure locales : jj/MM/aaaa HH:mm:ss (fractions de seconde facultatives)");
                Row(base_, "Date de création", created);
                Row(base_, "Date de modification", modified);
                var attributes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 12) };
                var readOnly = new CheckBox { Content = L10n.T("Lecture seule"), IsChecked = (original.Attributes & FileAttributes.ReadOnly) != 0, Margin = new Thickness(0, 0, 20, 0) };
                var hidden = new CheckBox { Content = L10n.T("Caché"), IsChecked = (original.Attributes & FileAttributes.Hidden) != 0, Margin = new Thickness(0, 0, 20, 0) };
                var archive = new CheckBox { Content = L10n.T("Archive"), IsChecked = (original.Attributes & FileAttributes.Archive) != 0 };
                attributes.Children.Add(readOnly); attributes.Children.Add(hidden); attributes.Children.Add(archive);
                Row(base_, "Attributs", attributes);
                // Strips the three editable flags and shows what remains: Hidden|System|Archive
                // displays System, and nothing left displays "Aucun".
                var special = original.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                Row(base_, "Autres attributs", Ui.Text((int)special == 0 ? "Aucun" : special.ToString(), 12, "#64748B"));

                // --------------------------------------------------- Details tab
                var details = new DockPanel { Margin = new Thickness(14) };
                // For folders the Loaded handler replaces this text and hides the reset button.
                var explanation = Ui.Text(L10n.T("Double-cliquez dans Valeur pour modifier. « Dans le fichier » = métadonnée du média. « Personnelle » = valeur propre à Browser++, sans transformation du média. Une valeur réelle vide n’est pas fournie par le format. Listes : séparateur ;. Dates : jj/MM/aaaa HH:mm:ss."), 12, "#64748B");
                DockPanel.SetDock(explanation, Dock.Top); details.Children.Add(explanation);
                var reset = Ui.Button(L10n.T("Effacer les valeurs personnelles"), () => { });
                reset.HorizontalAlignment = HorizontalAlignment.Left;
                reset.Margin = new Thickness(0, 9, 0, 0);
                DockPanel.SetDock(reset, Dock.Bottom); details.Children.Add(reset);
                var grid = new DataGrid
                {
                    AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                    CanUserSortColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column,
                    SelectionUnit = DataGridSelectionUnit.Cell, RowHeight = 34,
                    GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                    HorizontalGridLinesBrush = Ui.Brush("#EDF1F5"), BorderBrush = Ui.Brush("#DCE3EB"),
                    Background = Ui.Brush("#FFFFFF"),
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                grid.Columns.Add(new DataGridTextColumn { Header = L10n.T("Propriété"), Binding = new Binding("Label"), IsReadOnly = true, Width = 230 });
                // Only the Value column is editable. It binds two-way with a PropertyChanged
                // trigger, so each keystroke reaches the bound field.
                grid.Columns.Add(new DataGridTextColumn { Header = L10n.T("Valeur (modifiable)"), Binding = new Binding("Value") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 170 });
                grid.Columns.Add(new DataGridTextColumn { Header = L10n.T("Valeur réelle du fichier"), Binding = new Binding("Actual"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 150 });
                grid.Columns.Add(new DataGridTextColumn { Header = L10n.T("Enregistrement"), Binding = new Binding("Storage"), IsReadOnly = true, Width = 181 });
                // The group header shows the group's Name, which is the Section value from the
                // grouping set up after loading.
                var sectionTemplate = new FrameworkElementFactory(typeof(TextBlock));
                sectionTemplate.SetBinding(TextBlock.TextProperty, new Binding("Name"));
                sectionTemplate.SetValue(TextBlock.ForegroundProperty, Ui.Brush("#087F78"));
                sectionTemplate.SetValue(TextBlock.FontSizeProperty, 15.0);
                sectionTemplate.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                sectionTemplate.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 13, 0, 8));
                grid.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = sectionTemplate } });
                details.Children.Add(grid);

                // Sharing (local folders only). The status line is hidden while
                // the sharing tab is selected.
                if (original.IsDirectory && FolderSharing.IsLocalFolder(original.Path))
                {
                    var sharing = FolderSharing.CreateTab(dialog, original.Path);
                    tabs.Items.Add(sharing);
                    tabs.SelectionChanged += (s, e) =>
                    {
                        // SelectionChanged is a routed event, so selectors inside tab content
                        // would raise it here too; checking Source limits this to actual tab
                        // switches.
                        if (e.Source == tabs) status.Visibility =
                            sharing.IsSelected ? Visibility.Collapsed : Visibility.Visible;
                    };
                }

                // ------------------------------------------------------------ load
                tabs.Items.Add(new TabItem { Header = L10n.T("  Détails  "), Content = details });
                dialog.Content = root;

                // Cancelled when the window closes; only Measure observes it.
                var tokenSource = new CancellationTokenSource();
                bool saving = false, closed = false;
                // Starts empty and stays empty for folders, so the reset and Save handlers always
                // have a list. Those lambdas capture the variable, so they see the list assigned
                // after loading.
                List<DetailField> fields = new List<DetailField>();
                // Cancelling Closing while a save runs stops the title bar or Escape from closing
                // the window mid-write.
                dialog.Closing += (s, e) => { if (saving) e.Cancel = true; };
                // Handlers test this flag after each await, since their results can arrive after
                // the window is gone.
                dialog.Closed += (s, e) => { closed = true; tokenSource.Cancel(); };
                // An async void handler, so it catches its own exceptions and reports them in the
                // status line.
                dialog.Loaded += async (s, e) =>
                {
                    try
                    {
                        if (original.IsDirectory)
                        {
                            explanation.Text = L10n.T("Les détails multimédias concernent les fichiers. Le nom, les dates et les attributs du dossier sont disponibles dans Général.");
                            reset.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // Metadata queries can lock on network/removable paths.
                            fields = await Task.Run(() => NativeProperties.Read(path, store));
                            if (closed) return;
                            // Grouping by Section produces the header rows styled by the group
                            // template.
                            var view = new ListCollectionView(fields);
                            view.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
                            grid.ItemsSource = view;
                            string typeName = await Task.Run(() => NativeProperties.Single(path, "System.ItemTypeText"));
                            if (closed) return;
                            // An empty type name keeps the extension label; otherwise it reads as
                            // the type text followed by the extension in parentheses.
                            if (typeName.Length > 0) type.Text = typeName + " (" + Path.GetExtension(path) + ")";
                        }
                        // Reached only when loading succeeded, so a failed load leaves Save
                        // disabled.
                        save.IsEnabled = true;
                        status.Text = L10n.T("Les changements seront appliqués uniquement avec Enregistrer. Annuler ferme sans enregistrer.");
                    }
                    catch (Exception ex) { if (!closed) status.Text = L10n.T("Chargement impossible : ") + ex.Message; }
                };
                // Sizing a large folder can take arbitrarily long.  It stays off
                // the UI thread and is cancelled when the dialog is closed.
                if (original.IsDirectory)
                    dialog.Loaded += async (s, e) =>
                    {
                        // The size walk runs on the thread pool with the dialog's token. The
                        // closed check stops the result from being written into a closed window.
                        string value = await Task.Run(() => Measure(path, tokenSource.Token));
                        if (!closed) size.Text = value;
                    };
                reset.Click += (s, e) =>
                {
                    // Commits any cell still in edit mode first, so the reset does not conflict
                    // with a pending edit.
                    grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
                    // Only personal fields go back to the file's actual value; in-file metadata
                    // edits are kept. Nothing is written to disk until Save.
                    foreach (var field in fields.Where(f => !f.Native)) field.Value = field.Actual;
                    status.Text = L10n.T("Valeurs personnelles effacées dans le formulaire. Cliquez sur Enregistrer pour confirmer.");
                };
                save.Click += async (s, e) =>
                {
                    try
                    {
                        // A DataGrid cell can still be in edit mode. Commit
                        // explicitly so pending edits reach the fields.
                        grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
                        // Dates are parsed only when their text differs from the initial label; a
                        // parse failure lands in the catch below.
                        var edit = new GeneralEdits
                        {
                            Name = name.Text,
                            Created = created.Text == createdLabel ? original.Created : NativeProperties.ParseLocalDate(created.Text),
                            Modified = modified.Text == modifiedLabel ? original.Modified : NativeProperties.ParseLocalDate(modified.Text),
                            ReadOnly = readOnly.IsChecked == true,
                            Hidden = hidden.IsChecked == true,
                            Archive = archive.IsChecked == true
                        };
                        // Validation runs before any control is disabled, so a rejection only
                        // shows its message in the status line.
                        PropertyEditor.ValidateName(edit.Name);
                        NativeProperties.Validate(fields);
                        // The flag and disabled controls are set before the await, so the window
                        // cannot be closed and Save cannot be clicked twice.
                        saving = true;
                        tabs.IsEnabled = false;
                        save.IsEnabled = cancel.IsEnabled = false;
                        reset.IsEnabled = false;
                        status.Text = L10n.T("Enregistrement en cours… Les métadonnées sont préparées dans une copie temporaire.");
                        string result = await Task.Run(() => PropertyEditor.Save(original, edit, fields, store));
                        // Cleared before Close, otherwise the Closing handler would cancel the
                        // close.
                        saving = false;
                        dialog.Close();
                        // The callback receives the save result only after the window has closed.
                        completed(result);
                    }
                    catch (Exception ex)
                    {
                        // Restores the controls so the user can correct the input and try again.
                        saving = false;
                        tabs.IsEnabled = true;
                        save.IsEnabled = cancel.IsEnabled = true;
                        reset.IsEnabled = true;
                        status.Text = L10n.T("Enregistrement impossible : ") + ex.Message;
                    }
                };
                // Blocks until the window closes; the Loaded handlers run once it is shown.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Propriétés indisponibles", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Walks the folder tree with an explicit stack instead of recursion, summing file lengths
        /// and counting files and subfolders. Reparse points are neither followed nor sized; they
        /// count as inaccessible, as do folders whose listing fails. Either case adds "calcul
        /// partiel" to the result. Cancellation stops the walk and returns the partial totals.
        /// </summary>
        static string Measure(string path, CancellationToken token)
        {
            long total = 0, files = 0, folders = 0; int inaccessible = 0;
            var stack = new Stack<string>(); stack.Push(path);
            while (stack.Count > 0 && !token.IsCancellationRequested)
            {
                try
                {
                    // The pop happens inside the try, so a folder that fails mid-listing is
                    // dropped along with its remaining entries and counted once.
                    foreach (var e in new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                    {
                        if (token.IsCancellationRequested) break;
                        // Tested before the directory flag, so a junction, which carries both
                        // flags, is counted and skipped rather than pushed.
                        if ((e.Attributes & FileAttributes.ReparsePoint) != 0) inaccessible++;
                        else if ((e.Attributes & FileAttributes.Directory) != 0) { folders++; stack.Push(e.FullName); }
                        else { total += ((FileInfo)e).Length; files++; }
                    }
                }
                catch (IOException) { inaccessible++; }
                catch (UnauthorizedAccessException) { inaccessible++; }
            }
            // For example, two files of 1024 bytes in one subfolder give the formatted size, then
            // "(2 048 octets)" with the current culture's group separator, then "· 2 fichier(s), 1
            // dossier(s)".
            return Ui.FormatBytes(total) + " (" + total.ToString("N0") + " octets) · " + files + " fichier(s), " + folders + " dossier(s)" + (inaccessible > 0 ? " · calcul partiel" : "");
        }
    }
}

/*
 * A WPF panel for choosing which subfolders to include for each source folder of a backup profile.
 * Choosing a pair in Sources starts Load, which reads that source's subfolder paths on a
 * background task, builds one row per path and binds the rows through a filtered view to a
 * checkbox drop-down in Choices. Row toggles, the All box and the two buttons write into the
 * selected BackupPair, and UpdateRows then rebuilds every row, the summary and the enabled states
 * from that pair. A generation counter and a cancellation source discard superseded loads, and the
 * updating flag keeps programmatic row changes from writing back into the pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ExplorateurPlus
{
    /// <summary>
    /// Sélection des sous-dossiers à inclure, par source. Cocher une branche inclut aussi ses descendants.
    /// </summary>
    public sealed class BackupSubfolderPicker : StackPanel
    {
        public readonly ComboBox Sources = new ComboBox { DisplayMemberPath = "Source", Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 6) };
        public readonly ComboBox Choices = new ComboBox { MaxDropDownHeight = 320, Padding = new Thickness(7) };
        /// <summary>
        /// Shares a grid cell with Choices and lies on top of it; hit testing is off so clicks
        /// reach the combo box underneath.
        /// </summary>
        public readonly TextBlock Summary = new TextBlock { IsHitTestVisible = false, Margin = new Thickness(10, 7, 30, 7), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        public readonly CheckBox All;
        public readonly TextBlock Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 8) };
        internal const double SubfolderDropDownMaxWidth = 540;

        private readonly CheckBox showChecked;
        private readonly CheckBox showUnchecked;
        private readonly WrapPanel filters = new WrapPanel { Visibility = Visibility.Collapsed };
        private readonly BackupProfile profile;
        private readonly List<BackupSubfolderRow> rows = new List<BackupSubfolderRow>();
        /// <summary>
        /// Cancels the background read of the previous Load when a new one starts or the owner
        /// window closes.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// Raised by each Load and on window close; loads and row callbacks capture the value and
        /// give up once it has moved on.
        /// </summary>
        private int generation;
        /// <summary>
        /// True while UpdateRows runs, so the All click and row callbacks ignore the changes it
        /// makes.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Set when All is unchecked, so SeedAll seeds the selection once rows exist; reset after
        /// every Load and by the two buttons.
        /// </summary>
        private bool initializeAll;
        /// <summary>
        /// Source path of the last load; IsVisibleChanged compares against it to decide whether to
        /// reload.
        /// </summary>
        private string loadedSource;

        /// <summary>
        /// Read from the combo's selection on every access, so it can change between statements of
        /// a handler.
        /// </summary>
        private BackupPair Pair { get { return Sources.SelectedItem as BackupPair; } }
        public BackupSubfolderPicker(BackupProfile value, Window owner)
        {
            profile = value;
            Children.Add(BackupUi.Label(BackupUi.T("Sous-dossiers à inclure, par source", "Subfolders to include, per source")));
            Children.Add(Sources);
            All = BackupUi.Check(BackupUi.T("Tous les sous-dossiers", "All subfolders"), true);
            Children.Add(All);
            showChecked = BackupUi.Check(BackupUi.T("Tous les sous-dossiers cochés", "All checked subfolders"), true);
            showUnchecked = BackupUi.Check(BackupUi.T("Tous les sous-dossiers non cochés", "All unchecked subfolders"), true);
            showChecked.Click += (s, e) => RefreshFilter();
            showUnchecked.Click += (s, e) => RefreshFilter();
            filters.Children.Add(showChecked);
            filters.Children.Add(showUnchecked);
            Children.Add(filters);

            var dropWindow = new Grid();
            dropWindow.Children.Add(Choices);
            dropWindow.Children.Add(Summary);
            Children.Add(dropWindow);
            // Item template: each row becomes a checkbox with wrapping text bound to Display, and
            // IsChecked is bound two-way to Selected, updating on every toggle.
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            var item = new FrameworkElementFactory(typeof(CheckBox));
            item.SetBinding(ContentControl.ContentProperty, new Binding("Display"));
            item.SetValue(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = text });
            item.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            item.SetValue(MarginProperty, new Thickness(5));
            Choices.ItemTemplate = new DataTemplate(typeof(BackupSubfolderRow)) { VisualTree = item };
            // Once loaded, finds the PART_Popup element in the combo template and makes its child
            // follow the combo's width, capped at the max width; nothing happens if that element
            // is missing.
            Choices.Loaded += delegate {
                Choices.ApplyTemplate();
                Popup popup = Choices.Template.FindName("PART_Popup", Choices) as Popup;
                FrameworkElement popupChild = popup == null ? null : popup.Child as FrameworkElement;
                if (popupChild == null) return;
                popupChild.MinWidth = 0;
                popupChild.MaxWidth = SubfolderDropDownMaxWidth;
                popupChild.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = Choices });
            };
            var buttons = new WrapPanel();
            Children.Add(buttons);
            // Leaves custom mode, meaning all subfolders, and empties both lists.
            buttons.Children.Add(BackupUi.Button(BackupUi.T("Tout cocher", "Select all"), delegate {
                if (Pair == null) return;
                initializeAll = false;
                Pair.CustomSubfolders = false;
                Pair.IncludedSubfolders.Clear();
                Pair.ExcludedSubfolders.Clear();
                UpdateRows();
            }, false));
            // Enters custom mode with both lists emptied.
            buttons.Children.Add(BackupUi.Button(BackupUi.T("Tout décocher", "Clear all"), delegate {
                if (Pair == null) return;
                initializeAll = false;
                Pair.CustomSubfolders = true;
                Pair.IncludedSubfolders.Clear();
                Pair.ExcludedSubfolders.Clear();
                UpdateRows();
            }, false));
            buttons.Children.Add(BackupUi.Button("Actualiser", delegate { Load(); }, false));
            Children.Add(Status);
            Children.Add(Ui.Text(BackupUi.T("Les fichiers à la racine restent inclus. Cocher un dossier inclut ses descendants ; vous pouvez ensuite décocher une branche. Les sous-dossiers exclus sont aussi conservés à destination en mode miroir.", "Files at the source root remain included. Checking a folder includes descendants; you can then uncheck a branch. Excluded subfolders are also preserved at the destination in mirror mode."), 12, "#64748B"));
            Sources.ItemsSource = profile.Pairs;
            // Refreshes the items so edits to the pairs show up, and selects the first pair if
            // none is selected.
            Sources.DropDownOpened += delegate {
                Sources.Items.Refresh();
                if (Sources.SelectedItem == null && profile.Pairs.Count > 0) Sources.SelectedIndex = 0;
            };
            Sources.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) {
                // Only selection changes raised by Sources itself start a new load.
                if (e.Source == Sources) { initializeAll = false; Load(); }
            };
            All.Click += delegate {
                if (updating || Pair == null) return;
                // Custom mode whenever All is not plainly checked: false gives true, null gives
                // true (GetValueOrDefault is false), true gives false.
                Pair.CustomSubfolders = !All.IsChecked.GetValueOrDefault() || !All.IsChecked.HasValue;
                // Entering custom mode seeds the top-level folders, so the selection starts out
                // covering everything.
                if (Pair.CustomSubfolders) { initializeAll = true; SeedAll(); }
                UpdateRows();
            };
            // The combo serves only as a checklist, so any selected item is cleared at once.
            Choices.SelectionChanged += delegate { if (Choices.SelectedItem != null) Choices.SelectedItem = null; };
            Choices.DropDownOpened += delegate {
                if (Sources.SelectedItem == null && profile.Pairs.Count > 0) { Sources.Items.Refresh(); Sources.SelectedIndex = 0; }
            };
            // Moves the generation on so pending callbacks and loads are ignored, and cancels any
            // read in progress.
            owner.Closed += delegate { generation++; if (cancel != null) cancel.Cancel(); };
            Loaded += delegate { if (Sources.SelectedItem == null && profile.Pairs.Count > 0) Sources.SelectedIndex = 0; };
            // Reloads on becoming visible if the pair's source has changed since the last load.
            IsVisibleChanged += delegate { if (IsVisible && Pair != null && loadedSource != Pair.Source) Load(); };
        }

        /// <summary>
        /// Does nothing unless seeding was requested and rows are loaded. It replaces the included
        /// list with the paths that contain no backslash, so rows "A", "A\B" and "C" give ["A",
        /// "C"], and it clears the exclusions.
        /// </summary>
        private void SeedAll()
        {
            if (!initializeAll || Pair == null || rows.Count == 0) return;
            Pair.IncludedSubfolders = rows.Where(r => !r.Relative.Contains("\\")).Select(r => r.Relative).ToList();
            Pair.ExcludedSubfolders.Clear();
            initializeAll = false;
        }

        async void Load()
        {
            int request = ++generation;
            if (cancel != null) cancel.Cancel();
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            BackupPair pair = Pair;
            // Clears and disables the list before awaiting, so rows from the previous source can't
            // be edited meanwhile.
            rows.Clear(); Choices.ItemsSource = null; Choices.IsEnabled = false;
            filters.Visibility = pair != null && pair.CustomSubfolders ? Visibility.Visible : Visibility.Collapsed;
            filters.IsEnabled = false;
            if (pair == null) { Status.Text = BackupUi.T("Ajoutez d’abord une paire dans Dossiers et mode.", "Add a folder pair first."); return; }
            loadedSource = pair.Source;
            Status.Text = BackupUi.T("Lecture des sous-dossiers…", "Reading subfolders…"); Summary.Text = Status.Text;
            try {
                string source = pair.Source;
                // Reads on the thread pool; the token stops the read when a newer load or a window
                // close cancels it.
                string[] values = await Task.Run(delegate { return BackupSubfolderRules.Read(source, token); }, token);
                // Another Load or a window close happened during the await, so these results are
                // dropped.
                if (request != generation) return;
                foreach (string value in values) {
                    BackupSubfolderRow row = new BackupSubfolderRow { Relative = value };
                    // Captures this load's pair and request number; after changing the pair, every
                    // row is refreshed so each one reflects the new rules.
                    row.Changed = delegate(bool included) {
                        if (updating || request != generation) return;
                        bool bringPopupFocus = Choices.IsKeyboardFocusWithin;
                        BackupSubfolderRules.Set(pair, row.Relative, included);
                        UpdateRows();
                        // If keyboard focus was inside the list, reopens the drop-down on a later
                        // dispatcher pass, but only while this load is current and the list is
                        // enabled.
                        if (bringPopupFocus) Choices.Dispatcher.BeginInvoke(new Action(delegate {
                            if (request == generation && Choices.IsEnabled) Choices.IsDropDownOpen = true;
                        }));
                    };
                    rows.Add(row);
                }
                // Covers the case where All was unchecked before any rows existed; the flag is
                // cleared either way.
                SeedAll(); initializeAll = false;
                ListCollectionView view = new ListCollectionView(rows);
                // Checked rows show when showChecked is checked and unchecked rows when
                // showUnchecked is; a null check state hides them.
                view.Filter = delegate(object item) { bool? wanted = ((BackupSubfolderRow)item).Selected ? showChecked.IsChecked : showUnchecked.IsChecked; return wanted.GetValueOrDefault() && wanted.HasValue; };
                Choices.ItemsSource = view;
                UpdateRows();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (request == generation) Status.Text = ex.Message; }
        }

        /// <summary>
        /// Pushes the pair's state to the UI: row checks are set silently and the list is enabled
        /// only in custom mode with rows present.
        /// </summary>
        private void UpdateRows()
        {
            if (Pair == null) return;
            updating = true;
            try {
                All.IsChecked = !Pair.CustomSubfolders;
                foreach (BackupSubfolderRow row in rows) row.SetSilently(BackupSubfolderRules.Selected(Pair, row.Relative));
                Choices.IsEnabled = Pair.CustomSubfolders && rows.Count > 0;
                filters.Visibility = Pair.CustomSubfolders ? Visibility.Visible : Visibility.Collapsed;
                filters.IsEnabled = Choices.IsEnabled;
                Summary.Text = Pair.CustomSubfolders ? rows.Count(r => r.Selected) + "/" + rows.Count + BackupUi.T(" sous-dossiers sélectionnés", " subfolders selected") : BackupUi.T("Tous les sous-dossiers", "All subfolders");
                // When the two filters differ, which rows are visible depends on their state, so
                // the view is refreshed; when they match, all rows are shown or all are hidden
                // whatever their state, so only the status text is updated.
                if (showChecked.IsChecked != showUnchecked.IsChecked) RefreshFilter(); else UpdateListStatus();
            } finally { updating = false; }
        }

        private void RefreshFilter()
        {
            // The view exists only after a successful Load; before that there is nothing to
            // filter.
            ICollectionView view = Choices.ItemsSource as ICollectionView;
            if (view == null) return;
            view.Refresh();
            UpdateListStatus();
        }

        private void UpdateListStatus()
        {
            if (Choices.ItemsSource == null) return;
            // Tells apart "rows exist but the filters hide them all" from the normal count
            // message.
            Status.Text = rows.Count > 0 && Choices.Items.Count == 0
                ? BackupUi.T("Aucun sous-dossier ne correspond aux filtres.", "No subfolders match the filters.")
                : rows.Count + BackupUi.T(" sous-dossier(s). Ouvrez la liste pour les cocher.", " subfolder(s). Open the list to select them.");
        }
    }
}

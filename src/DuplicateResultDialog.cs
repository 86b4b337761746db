/*
 * Shows a non-modal window that lists groups of duplicate files. The supplied rescan delegate runs
 * when the window loads and whenever the match criterion changes, and its result replaces the held
 * groups. The extension, year and size boxes only refilter those held groups through show, without
 * rescanning. The shared running source lets a newer scan cancel an older one. Only the latest
 * scan may show its results and re-enable the criterion box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ExplorateurPlus
{
    /// <summary>
    /// Results of the duplicate search of the Tools menu: the groups of duplicate files of the
    /// scanned tabs, by name or content, narrowed by extension, year or size range.
    /// </summary>
    internal static class DuplicateResultDialog
    {
        /// <summary>
        /// Keys passed to rescan, indexed by the criterion box's SelectedIndex, so their order must
        /// match the two items set below; they stay fixed while the displayed labels follow the
        /// language.
        /// </summary>
        private static readonly string[] Criteria = { "Nom", "Contenu" };

        internal static void Show(Window owner, DuplicateTab[] leftTabs, DuplicateTab[] rightTabs, DuplicateFilterOptions options,
            Func<DuplicateEntry, DuplicateEntry, bool> compare, int omitted,
            Func<string, int, List<DuplicateEntry>, string, IProgress<string>, CancellationToken, Task<List<DuplicateEntry>>> rescan)
        {
            string title = L10n.T("Recherche de doublons");
            Window window = BackupUi.Window(owner, title, 1040, 680);
            var root = new DockPanel { Margin = new Thickness(20) };
            var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(filters, Dock.Top);
            root.Children.Add(filters);
            string all = BackupUi.T("Tous", "All");
            // Adds a caption and a combo box whose item 0 is "All", so a selected index i above 0
            // maps to values[i - 1].
            Func<string, string[], ComboBox> filter = (caption, values) =>
            {
                filters.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                var box = new ComboBox { ItemsSource = new[] { all }.Concat(values).ToArray(), SelectedIndex = 0, MinWidth = 130, Margin = new Thickness(0, 0, 14, 0) };
                filters.Children.Add(box);
                return box;
            };
            // Built through filter for its caption and layout, then its items are replaced, which
            // drops "All" so that index 0 means name and 1 means contents.
            ComboBox criteria = filter(BackupUi.T("Comparer par", "Match by"), new string[0]);
            criteria.ItemsSource = new[] { BackupUi.T("Nom", "Name"), BackupUi.T("Contenu (SHA-256)", "Contents (SHA-256)") };
            criteria.SelectedIndex = 0;
            ComboBox extension = filter(BackupUi.T("Extension", "Extension"), options.ExtensionGroups);
            ComboBox year = filter(BackupUi.T("Année", "Year"), options.DateGroups);
            ComboBox size = filter(BackupUi.T("Taille", "Size"), options.SizeRanges);

            var status = Ui.Text(string.Format(BackupUi.T("{0} onglet(s) à gauche, {1} à droite.", "{0} tab(s) on the left, {1} on the right."), leftTabs.Length, rightTabs.Length), 13, "#64748B");
            var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            var close = BackupUi.Button(BackupUi.T("Fermer", "Close"), () => window.Close(), false);
            DockPanel.SetDock(close, Dock.Right);
            footer.Children.Add(close);
            footer.Children.Add(status);
            root.Children.Add(footer);

            var list = new ListView();
            var view = new GridView();
            // Each tuple gives header, bound property name and width; the bindings resolve by name
            // against the entries placed in ItemsSource.
            foreach (var column in new[] { Tuple.Create(BackupUi.T("Groupe", "Group"), "Group", 70.0), Tuple.Create(BackupUi.T("Nom", "Name"), "Name", 230.0),
                Tuple.Create(BackupUi.T("Côté", "Side"), "Side", 70.0), Tuple.Create(BackupUi.T("Taille", "Size"), "Size", 90.0),
                Tuple.Create(BackupUi.T("Modifié", "Modified"), "ModifiedLabel", 120.0), Tuple.Create(BackupUi.T("Dossier", "Folder"), "Folder", 400.0) })
                view.Columns.Add(new GridViewColumn { Header = column.Item1, Width = column.Item3, DisplayMemberBinding = new Binding(column.Item2) });
            list.View = view;
            root.Children.Add(list);
            window.Content = root;

            List<DuplicateEntry> groups = new List<DuplicateEntry>();
            CancellationTokenSource running = null;
            Action show = () =>
            {
                IEnumerable<DuplicateEntry> shown = groups;
                // Filters match by prefix of the option strings: an extension key must start with
                // the extension and a space, or with "(" for files without one. A year key must
                // start with the year and a space, and a size key with the range caption and " (".
                if (extension.SelectedIndex > 0) { string key = options.ExtensionGroups[extension.SelectedIndex - 1]; shown = shown.Where(entry => key.StartsWith(entry.Extension.Length == 0 ? "(" : entry.Extension + " ", StringComparison.Ordinal)); }
                if (year.SelectedIndex > 0) { string key = options.DateGroups[year.SelectedIndex - 1]; shown = shown.Where(entry => key.StartsWith(entry.Modified.Year + " ", StringComparison.Ordinal)); }
                if (size.SelectedIndex > 0) { string key = options.SizeRanges[size.SelectedIndex - 1]; shown = shown.Where(entry => key.StartsWith(ExplorerController.SizeCaption(ExplorerController.SizeRange(entry.Length)) + " (", StringComparison.Ordinal)); }
                // A group stays shown only while at least two of its files pass the filters.
                var kept = shown.GroupBy(entry => entry.Group).Where(group => group.Count() > 1 && group.Skip(1).Any(other => compare == null || criteria.SelectedIndex != 0 || compare(group.First(), other))).SelectMany(group => group).ToList();
                list.ItemsSource = kept;
            };
            Func<Task> run = async () =>
            {
                // Cancels the previous scan; mine keeps this run's source, so later steps can tell
                // whether a newer run has replaced it.
                if (running != null) running.Cancel();
                var mine = running = new CancellationTokenSource();
                criteria.IsEnabled = false;
                var progress = new Progress<string>(text => status.Text = text);
                try
                {
                    // Math.Max turns a SelectedIndex of -1 into 0, so the first key is used when
                    // nothing is selected.
                    groups = await rescan(Criteria[Math.Max(0, criteria.SelectedIndex)], omitted, null, title, progress, mine.Token);
                    if (ReferenceEquals(mine, running)) show();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { status.Text = BackupUi.T("Comparaison impossible : ", "Comparison failed: ") + ex.Message; }
                finally { if (ReferenceEquals(mine, running)) { criteria.IsEnabled = true; running = null; } }
            };
            criteria.SelectionChanged += async delegate { await run(); };
            // The three filter boxes only refilter the groups already held.
            foreach (ComboBox box in new[] { extension, year, size }) box.SelectionChanged += delegate { show(); };
            window.Loaded += async delegate { await run(); };
            window.Closed += delegate { if (running != null) running.Cancel(); };
            // Show returns at once; the window stays open on its own until closed, and closing it
            // cancels any scan still running.
            window.Show();
        }
    }
}

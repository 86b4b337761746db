/*
 * Shows a copy or move report as read-only text. The lines can be narrowed by three outcome
 * checkboxes and a filename search, and the summary header always stays on top. The constructor
 * reads the entries once, docks the filter bar at the bottom and lets the text box fill the rest.
 * Every filter change leads to Refresh, which rebuilds VisibleEntries and the whole text each
 * time. Checkbox toggles and the clear button refresh at once, but typing waits for a short pause.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ExplorateurPlus {
    // Bilan d’une copie / d’un déplacement : les lignes peuvent être parcourues par catégorie cochable
    // ou filtrées par nom de fichier, l’en-tête du bilan restant toujours affiché.
    public sealed class CopyReportView : DockPanel {
        /// <summary>
        /// All three category boxes start checked, so the first Refresh shows every entry.
        /// </summary>
        public readonly CheckBox Copied = new CheckBox { Name = "CopiedFilter", IsChecked = true };
        public readonly CheckBox Skipped = new CheckBox { Name = "SkippedFilter", IsChecked = true };
        public readonly CheckBox Errors = new CheckBox { Name = "ErrorFilter", IsChecked = true };
        public readonly TextBox Search;
        public readonly TextBox ReportText;
        public readonly TextBlock Count;
        /// <summary>
        /// Taken once in the constructor; filters only select from this array, so the total shown
        /// in Count never changes.
        /// </summary>
        private readonly CopyReportEntry[] entries;
        private readonly CopyResult result;
        private readonly DispatcherTimer searchTimer;

        public CopyReportView(CopyResult copy) {
            result = copy;
            entries = copy.ReportEntries();
            StackPanel header = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            var categoryBar = new WrapPanel();
            foreach (CheckBox box in new[] { Copied, Skipped, Errors }) {
                box.Margin = new Thickness(0, 4, 16, 8);
                // Both Checked and Unchecked are wired because toggling in either direction
                // changes the filter.
                box.Checked += (s, e) => Refresh(); box.Unchecked += (s, e) => Refresh();
                categoryBar.Children.Add(box);
            }
            Copied.Content = L10n.T(copy.IsMove ? "Fichiers copiés / déplacés" : "Fichiers copiés");
            Skipped.Content = L10n.T("Fichiers ignorés");
            Errors.Content = L10n.T("Fichiers en erreur");
            header.Children.Add(categoryBar);
            var searchBar = new WrapPanel();
            searchBar.Children.Add(new TextBlock { Text = L10n.T("Rechercher un nom de fichier :"), VerticalAlignment = VerticalAlignment.Center });
            Search = new TextBox { Name = "ReportSearch", MinWidth = 180, MaxWidth = 350, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(6, 0, 6, 0) };
            Search.ToolTip = Ui.HelpTip(L10n.T("Rechercher dans le nom du fichier source ou destination, sans distinction de casse ni d’accents. La recherche se combine avec les cases cochées."), 480);
            System.Windows.Automation.AutomationProperties.SetName(Search, L10n.T("Rechercher un nom de fichier dans le bilan"));
            searchBar.Children.Add(Search);
            Button clear = Ui.Button(L10n.T("Effacer"), () => { Search.Clear(); Refresh(); Search.Focus(); });
            clear.Padding = new Thickness(8, 4, 8, 4);
            searchBar.Children.Add(clear);
            header.Children.Add(searchBar);
            header.Children.Add(Count = new TextBlock { Margin = new Thickness(0, 6, 0, 0) });
            // The header must be docked before ReportText is added, because a DockPanel's last
            // child fills the remaining space.
            DockPanel.SetDock(header, Dock.Bottom); Children.Add(header);
            ReportText = new TextBox {
                Name = "ReportText", IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12
            };
            Children.Add(ReportText);
            // Each keystroke stops and restarts the 180 ms timer, so quickly typing a whole word
            // leads to a single Refresh 180 ms after the last key.
            searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            Search.TextChanged += (s, e) => { searchTimer.Stop(); searchTimer.Start(); };
            searchTimer.Tick += (s, e) => Refresh();
            // Stopping on Unloaded keeps a pending tick from refreshing a view that is no longer
            // shown.
            Unloaded += (s, e) => searchTimer.Stop();
            Refresh();
        }

        public CopyReportEntry[] VisibleEntries { get; private set; }

        public void Refresh() {
            // A checkbox or the clear button calls Refresh directly, so stopping the timer here
            // cancels a pending search tick that would repeat the same pass.
            searchTimer.Stop();
            VisibleEntries = entries.Where(e => {
                // Information lines pass whatever the checkboxes say. With all three boxes
                // unchecked, they still show, still filtered by the search text.
                bool selectedByCategory =
                    (e.Outcome == CopyOutcome.Information) ||
                    (e.Outcome == CopyOutcome.Copied && Copied.IsChecked == true) ||
                    (e.Outcome == CopyOutcome.Skipped && Skipped.IsChecked == true) ||
                    (e.Outcome == CopyOutcome.Error && Errors.IsChecked == true);
                return selectedByCategory && e.Matches(Search.Text);
            }).ToArray();
            // The header comes from the whole result rather than from the visible lines, so its
            // totals never shrink with the filters. When nothing passes, a fixed message replaces
            // the list.
            ReportText.Text = L10n.T(result.ReportHeader()) + Environment.NewLine + Environment.NewLine +
                (VisibleEntries.Length == 0 ? L10n.T("Aucune ligne ne correspond aux filtres.") :
                 string.Join(Environment.NewLine, VisibleEntries.Select(e => L10n.T(e.Message))));
            // The text is fully replaced, so the view jumps back to the top instead of keeping a
            // stale scroll position.
            ReportText.ScrollToHome();
            Count.Text = string.Format(L10n.T("{0} ligne(s) affichée(s) sur {1}. Les totaux du bilan restent ceux de l’opération complète."), VisibleEntries.Length, entries.Length);
        }
    }
}

/*
 * Builds a search panel that finds setting controls inside the tabs of a TabControl by words typed
 * in a text box, then jumps to the best match. Search walks each tab's logical tree through Index,
 * keeps the entries whose "tab · label" caption contains every word, ranks them and loads them
 * into a combo box. Reveal then selects the result's tab and, once layout has caught up, scrolls
 * to the control, focuses it and outlines it with an adorner. The updating flag keeps the combo
 * box's SelectionChanged from revealing while Search refills it. Editing the query or unloading
 * the panel drops the results and the outline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ExplorateurPlus
{
    // Recherche légère des onglets Préférences : l'utilisateur ne connaît pas forcément
    // l'emplacement d'un réglage ; un onglet peut contenir beaucoup d'options.
    internal sealed class PreferencesSearch : StackPanel
    {
        /// <summary>
        /// One indexed control with its tab and label; Caption is both the text matched against the
        /// query and the text shown in the combo box through DisplayMemberPath.
        /// </summary>
        private sealed class Result
        {
            internal TabItem Tab;
            internal FrameworkElement Target;
            internal string Label;
            /// <summary>
            /// A header that is not a plain string gives an empty tab name, so the caption then
            /// starts with " · ".
            /// </summary>
            internal string TabName { get { return ((Tab.Header as string) ?? "").Trim(); } }
            public string Caption { get { return TabName + " · " + Label; } }
        }

        private readonly TabControl tabs;
        private readonly TextBox query;
        private readonly TextBlock status;
        private readonly ComboBox choices;
        /// <summary>
        /// Set together in Reveal and cleared together in ClearHighlight; the layer is kept because
        /// the adorner must be removed from the same layer it was added to.
        /// </summary>
        private AdornerLayer layer;
        private Highlight highlight;
        /// <summary>
        /// True only while Search assigns ItemsSource and SelectedIndex, so that Reveal runs once,
        /// called directly by Search, rather than also from SelectionChanged.
        /// </summary>
        private bool updating;

        internal PreferencesSearch(TabControl tabs)
        {
            this.tabs = tabs;
            Margin = new Thickness(0, 10, 0, 0);
            string label = BackupUi.T("Rechercher un paramètre", "Find a setting");
            Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
            query = new TextBox { Padding = new Thickness(7) };
            AutomationProperties.SetName(query, label);
            HelpTips.Tip(query, "Saisissez quelques mots, par exemple mot de passe, puis appuyez sur Entrée.", "Enter a few words, such as password, then press Enter.");
            var row = new DockPanel();
            var button = HelpTips.Tip(Ui.Button(BackupUi.T("Rechercher", "Search"), Search), "Ouvre l’onglet et place le focus sur le réglage trouvé.", "Opens the tab and focuses the matching setting.");
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(query);
            Children.Add(row);
            choices = new ComboBox { DisplayMemberPath = "Caption", Visibility = System.Windows.Visibility.Collapsed, Margin = new Thickness(0, 5, 0, 0) };
            Children.Add(choices);
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            Children.Add(status);
            status.Visibility = System.Windows.Visibility.Collapsed;
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            AutomationProperties.SetName(choices, BackupUi.T("Réglages trouvés", "Matching settings"));
            HelpTips.Tip(choices, "Sélectionnez un autre résultat pour accéder à son réglage.", "Select another match to jump to its setting.");
            choices.SelectionChanged += (s, e) => { if (!updating) Reveal(choices.SelectedItem as Result); };
            // Any edit discards the previous matches, hides the list and the status, and removes
            // the outline, so a result from an older query can no longer be chosen.
            query.TextChanged += (s, e) => { choices.ItemsSource = null; choices.Visibility = status.Visibility = System.Windows.Visibility.Collapsed; ClearHighlight(); };
            // Enter starts a search and is marked handled so the text box does not process the key
            // further.
            query.PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; Search(); } };
            Unloaded += (s, e) => ClearHighlight();
        }

        /// <summary>
        /// Order of preference: automation name, then TextBlock text, then string content of a
        /// ContentControl; anything else returns "", which lets Index fall back to the nearest
        /// preceding label.
        /// </summary>
        private static string Caption(FrameworkElement element)
        {
            string name = AutomationProperties.GetName(element);
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            var text = element as TextBlock;
            if (text != null) return text.Text.Trim();
            var content = element as ContentControl;
            if (content != null) return ((content.Content as string) ?? "").Trim();
            return "";
        }

        private static bool IsSetting(FrameworkElement element)
        {
            // ButtonBase also covers check boxes and radio buttons, since they derive from it in
            // WPF.
            return element is TextBox || element is PasswordBox || element is ComboBox || element is Slider
                || element is System.Windows.Controls.Primitives.ButtonBase || element is ListBox || element is DataGrid;
        }

        /// <summary>
        /// Lazy recursive walk: hidden or collapsed elements and their whole subtree are skipped,
        /// and a setting control ends the descent, so its own children are never indexed. The label
        /// argument carries the last short TextBlock seen before it, e.g. a TextBlock "Password"
        /// followed by an unnamed PasswordBox yields the label "Password".
        /// </summary>
        private static IEnumerable<Result> Index(TabItem tab, FrameworkElement element, string label = "")
        {
            if (element == null || element.Visibility != System.Windows.Visibility.Visible) yield break;
            if (IsSetting(element))
            {
                string text = Caption(element);
                // A control with no caption of its own takes the inherited label; if that is empty
                // too, it is not indexed at all.
                if (text.Length == 0) text = label;
                if (text.Length > 0) yield return new Result { Tab = tab, Target = element, Label = text };
                yield break;
            }
            string next = label;
            foreach (FrameworkElement child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>())
            {
                var text = child as TextBlock;
                if (text != null)
                {
                    string value = Caption(text);
                    // Only captions under 100 characters become labels, so long explanatory
                    // paragraphs do not name the next control; TextBlocks themselves are never
                    // results and are not descended into.
                    if (value.Length > 0 && value.Length < 100) next = value;
                    continue;
                }
                // The current label flows down into the child's subtree, but labels found inside
                // that subtree do not flow back to later siblings.
                foreach (Result result in Index(tab, child, next)) yield return result;
            }
        }

        private void Search()
        {
            string raw = query.Text.Trim();
            if (raw.Length == 0) return;
            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            // A null separator splits on whitespace. Each word must occur in the caption ignoring
            // case and accents, so "mot passe" matches "Sécurité · Mot de passe".
            string[] words = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Result[] results = tabs.Items.OfType<TabItem>()
                .SelectMany(tab => Index(tab, tab.Content as FrameworkElement))
                .Where(result => words.All(word => compare.IndexOf(result.Caption, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
                .OrderBy(result => compare.Compare(result.Label, raw, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0 ? 0
                    : compare.IndexOf(result.Label, raw, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ? 1 : 2)
                .ThenBy(result => result.Label.Length)
                .ToArray();
            updating = true;
            choices.ItemsSource = results;
            choices.SelectedIndex = results.Length == 0 ? -1 : 0;
            // The list appears only when there is a choice to make; a single match is revealed
            // directly.
            choices.Visibility = results.Length > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            updating = false;
            if (results.Length == 0)
            {
                ClearHighlight();
                status.Text = BackupUi.T("Aucun paramètre trouvé.", "No matching settings.");
                status.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            status.Visibility = System.Windows.Visibility.Collapsed;
            Reveal(results[0]);
        }

        private void Reveal(Result result)
        {
            if (result == null) return;
            ClearHighlight();
            tabs.SelectedItem = result.Tab;
            // Queued at Loaded priority so it runs after the newly selected tab's content has been
            // loaded and laid out; before that the target may not yet report IsVisible.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Gives up if the user picked another tab or result in the meantime, or if the
                // control is not shown.
                if (!ReferenceEquals(tabs.SelectedItem, result.Tab) || !ReferenceEquals(choices.SelectedItem, result)
                    || !result.Target.IsVisible) return;
                result.Target.BringIntoView();
                // Disabled or unfocusable controls still get scrolled to and outlined.
                if (result.Target.IsEnabled && result.Target.Focusable) result.Target.Focus();
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(result.Target);
                // Without an adorner layer no outline is drawn, but the tab switch and scrolling
                // have already happened.
                if (adornerLayer == null) return;
                highlight = new Highlight(result.Target);
                layer = adornerLayer;
                layer.Add(highlight);
            }));
        }

        private void ClearHighlight()
        {
            // Returns at once when nothing is drawn, so TextChanged, Unloaded and every Reveal can
            // call it unconditionally.
            if (highlight == null) return;
            layer.Remove(highlight);
            layer = null;
            highlight = null;
        }

        private sealed class Highlight : Adorner
        {
            /// <summary>
            /// Hit testing is off so the outline never intercepts clicks meant for the control
            /// beneath it.
            /// </summary>
            internal Highlight(FrameworkElement element) : base(element) { IsHitTestVisible = false; }

            protected override void OnRender(DrawingContext drawing)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(96, 188, 245)), 2);
                // Draws an unfilled 2-pixel rounded outline over the element's rendered size.
                drawing.DrawRoundedRectangle(null, pen, new Rect(0, 0, AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height), 4, 4);
            }
        }
    }
}

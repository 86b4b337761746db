/*
 * Builds the help window's guide pane: a top bar with the search box, a match counter and a Next
 * button, above a scroll viewer that holds the guide document. Enter in the box or a click on Next
 * runs FindNext. FindNext collects every match afresh through Matches, picks the first one that
 * starts at or after the end of the current selection, selects it and scrolls to it. The viewer's
 * selection is the only state kept between searches, so each search continues from the last match
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ExplorateurPlus
{
    /// <summary>
    /// The user guide of the help window: a search box above the guide (HelpManual.Document).
    /// Enter or Next selects the next occurrence of the text typed, from the top again after the
    /// last one, and scrolls it into view.
    /// </summary>
    internal sealed class HelpReader : DockPanel
    {
        /// <summary>
        /// Holds the guide; its selection marks where the next search starts.
        /// </summary>
        readonly FlowDocumentScrollViewer viewer;
        /// <summary>
        /// Shows the position of the selected match and the total after a search, or the no-result
        /// text. It is cleared whenever the query changes, so an old count never sits beside new
        /// text.
        /// </summary>
        readonly TextBlock found;

        internal TextBox Search { get; private set; }

        internal HelpReader(bool english)
        {
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(bar, Dock.Top);
            var next = Ui.Button("Suivant", () => FindNext());
            next.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(next, Dock.Right);
            found = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = Ui.Brush("#64748B") };
            DockPanel.SetDock(found, Dock.Right);
            var label = new TextBlock { Text = L10n.T("Rechercher :"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(label, Dock.Left);
            Search = new TextBox { Padding = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(Search, L10n.T("Rechercher dans le mode d’emploi"));
            // Enter is marked handled so the key goes no further once it has run the search.
            Search.KeyDown += (s, e) => { if (e.Key == Key.Enter) { FindNext(); e.Handled = true; } };
            Search.TextChanged += (s, e) => found.Text = "";
            bar.Children.Add(next);
            bar.Children.Add(found);
            bar.Children.Add(label);
            bar.Children.Add(Search);
            Children.Add(bar);
            // IsInactiveSelectionHighlightEnabled keeps the found text highlighted while focus
            // stays in the search box.
            viewer = new FlowDocumentScrollViewer
            {
                Document = HelpManual.Document(english),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsInactiveSelectionHighlightEnabled = true
            };
            Children.Add(viewer);
        }

        void FindNext()
        {
            // Surrounding spaces are dropped; a blank query does nothing and leaves the counter as
            // it is.
            string query = Search.Text.Trim();
            if (query.Length == 0) return;
            List<TextRange> matches = Matches(viewer.Document, query);
            if (matches.Count == 0) { found.Text = L10n.T("Aucun résultat"); return; }
            // The next match starts after the current selection; past the last one, the search
            // starts again from the top.
            TextPointer after = viewer.Selection == null || viewer.Selection.IsEmpty ? null : viewer.Selection.End;
            int index = 0;
            if (after != null)
            {
                // The selected match ends at the selection's end, so the first match starting at
                // or beyond that point is the next one. With matches at 10, 40 and 90 and the one
                // at 40 selected, index becomes 2.
                index = matches.FindIndex(match => match.Start.CompareTo(after) >= 0);
                // No match starts after the selection, so the search wraps to the first one.
                if (index < 0) index = 0;
            }
            TextRange target = matches[index];
            viewer.Selection.Select(target.Start, target.End);
            // The start's parent is the element holding the match, usually its run; scrolling that
            // element into view brings the text on screen.
            var element = target.Start.Parent as FrameworkContentElement;
            if (element != null) element.BringIntoView();
            // The position is shown one-based, so the third of seven matches reads with 3 and 7.
            found.Text = L10n.F("{0} sur {1}", index + 1, matches.Count);
        }

        /// <summary>Every occurrence of the query in the document's text, ignoring case.</summary>
        static List<TextRange> Matches(FlowDocument document, string query)
        {
            // Walks the document's content positions forward and searches only text contexts, so a
            // match must lie inside a single run of text.
            var matches = new List<TextRange>();
            TextPointer position = document.ContentStart;
            while (position != null)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string text = position.GetTextInRun(LogicalDirection.Forward);
                    int at = text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
                    while (at >= 0)
                    {
                        matches.Add(new TextRange(position.GetPositionAtOffset(at), position.GetPositionAtOffset(at + query.Length)));
                        // Searching resumes after the end of the match, so matches never overlap:
                        // "aa" is found once in "aaa".
                        at = text.IndexOf(query, at + query.Length, StringComparison.CurrentCultureIgnoreCase);
                    }
                }
                // The next position is null after the document's end, which ends the walk.
                position = position.GetNextContextPosition(LogicalDirection.Forward);
            }
            return matches;
        }
    }
}

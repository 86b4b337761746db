/*
 * Builds a plain-text report of the batch rows whose Error flag is set and shows it in a modal,
 * resizable dialog. Report filters the rows, numbers the failures from 1 and lists each one's
 * path, field before, requested value, storage and status, with a blank line between entries. Show
 * passes that text to a read-only, scrolling text box above a Close button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    public static class BatchErrorDetails
    {
        public static string Report(IEnumerable<BatchTextRow> rows)
        {
            // Materialized once so that the count on the first line and the numbered list come
            // from the same set of failures; with no failures the report is just "0" plus the
            // suffix and two line breaks.
            var failures = rows.Where(r => r.Error).ToArray();

            return string.Concat(
                failures.Length,
                BackupUi.T(" erreur(s)", " error(s)"),
                Environment.NewLine,
                Environment.NewLine,
                string.Join(
                    Environment.NewLine + Environment.NewLine,
                    failures.Select((r, i) =>
                        (i + 1)
                        + ". "
                        + r.Path
                        + Environment.NewLine
                        + BackupUi.T("Champ avant : ", "Before: ")
                        + r.Before
                        + Environment.NewLine
                        + BackupUi.T("Valeur demandée : ", "Requested value: ")
                        + r.After
                        + Environment.NewLine
                        + BackupUi.T("Stockage : ", "Storage: ")
                        + r.Storage
                        + Environment.NewLine
                        + r.Status)));
        }

        public static void Show(Window owner, IEnumerable<BatchTextRow> rows)
        {
            // The width is capped at 900 but shrinks on small screens: a 1920-wide work area gives
            // 900, and an 800-wide one gives 760.
            var dialog = Ui.Dialog(
                owner,
                BackupUi.T("Détail des erreurs de modification", "Edit error details"),
                Math.Min(900, SystemParameters.WorkArea.Width - 40));
            // Manual sizing keeps the explicit Height below from being overridden by the content
            // size.
            dialog.SizeToContent = SizeToContent.Manual;
            dialog.Height = Math.Min(620, SystemParameters.WorkArea.Height - 50);
            dialog.ResizeMode = ResizeMode.CanResize;

            var panel = new DockPanel { Margin = new Thickness(18) };

            var close = Ui.Button(
                BackupUi.T("Fermer", "Close"),
                () => dialog.Close());
            // IsCancel lets the Escape key close the dialog through this button.
            close.IsCancel = true;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            // The button is docked to the bottom and added before the text box, so the text box,
            // as the last child, fills the remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);

            var details = new TextBox
            {
                Text = Report(rows),
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(10)
            };
            panel.Children.Add(details);

            dialog.Content = panel;
            dialog.ShowDialog();
        }
    }
}

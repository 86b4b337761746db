/*
 * Shows a resizable modal window that reads the disk technical report on a worker thread, displays
 * it as read-only rich text, and can export it to PDF. The Loaded handler runs
 * DiskTechnicalReport.Read, then fills the status line and the view and enables Export, so the
 * export handler only runs once a report exists. The captured locals closed, reading and report
 * are shared by the handlers: closing cancels an unfinished read, and every later UI update is
 * skipped once the window has closed.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ExplorateurPlus
{
    internal static class DiskTechnicalReportDialog
    {
        /// <summary>
        /// French and English texts are passed to BackupUi.T, which picks the one to show.
        /// </summary>
        static string T(string french, string english) => BackupUi.T(french, english);

        internal static void Show(Window owner)
        {
            // Width is the smaller of 850 and the work area minus 40, so a 1280-wide work area
            // gives 850 and an 800-wide one gives 760.
            var window = Ui.Dialog(owner, DiskTechnicalReport.Title, Math.Min(850, SystemParameters.WorkArea.Width - 40));
            window.Height = Math.Min(740, SystemParameters.WorkArea.Height - 50);
            // Manual sizing keeps the explicit height and lets the user resize, instead of the
            // window sizing itself to its content.
            window.SizeToContent = SizeToContent.Manual;
            window.ResizeMode = ResizeMode.CanResize;

            var outer = new DockPanel { Margin = new Thickness(16) };
            window.Content = outer;
            var title = Ui.Text(DiskTechnicalReport.Title, 20, "#192C43");
            title.FontWeight = FontWeights.SemiBold;
            DockPanel.SetDock(title, Dock.Top);
            outer.Children.Add(title);

            var status = Ui.Text("", 12, "#64748B");
            DockPanel.SetDock(status, Dock.Top);
            outer.Children.Add(status);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(actions, Dock.Bottom);
            outer.Children.Add(actions);
            // Export starts disabled and is enabled only after a successful read, so its click
            // handler can rely on report being set.
            var export = new Button { Content = T("Exporter en PDF…", "Export to PDF…"), IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
            actions.Children.Add(export);
            var close = Ui.Button(T("Fermer", "Close"), window.Close);
            close.IsCancel = true;
            actions.Children.Add(close);

            var view = new RichTextBox
            {
                IsReadOnly = true,
                IsDocumentEnabled = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Ui.Brush("#FFFFFF"),
                Foreground = Ui.Brush("#192C43")
            };
            // The view is added after the docked top and bottom children, so as the DockPanel's
            // last child it fills the remaining space.
            outer.Children.Add(view);

            // The source is cancelled from Closed only while reading is true, because the Loaded
            // handler disposes it once reading ends.
            var cancellation = new CancellationTokenSource();
            var closed = false;
            var reading = true;
            DiskTechnicalReport report = null;
            window.Closed += (sender, e) =>
            {
                closed = true;
                if (reading) cancellation.Cancel();
            };
            window.Loaded += async (sender, e) =>
            {
                status.Text = T("Lecture des disques et partitions…", "Reading disks and partitions…");
                try
                {
                    // The read runs off the UI thread; the continuation after await returns to the
                    // UI thread, where closed is checked before any control is touched.
                    report = await Task.Run(() => DiskTechnicalReport.Read(cancellation.Token));
                    if (closed) return;
                    status.Text = report.Summary + "  ·  " + report.GeneratedAt;
                    view.Document = CreateDocument(report);
                    export.IsEnabled = true;
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    // Cancellation from closing the window is swallowed above; any other failure
                    // shows its innermost message unless the window is already gone.
                    if (!closed) status.Text = error.GetBaseException().Message;
                }
                finally
                {
                    // Clearing reading before Dispose stops a later Closed event from cancelling a
                    // disposed source.
                    reading = false;
                    cancellation.Dispose();
                }
            };
            export.Click += async (sender, e) =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = T("Exporter le rapport technique", "Export the technical report"),
                    Filter = "PDF (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    FileName = "Browser++-Disques-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf"
                };
                // Nothing happens unless the user confirms a file name.
                if (dialog.ShowDialog(window) != true) return;
                // Export stays disabled while the PDF is written, so a second click cannot start a
                // concurrent write.
                export.IsEnabled = false;
                status.Text = T("Création du PDF…", "Creating the PDF…");
                try
                {
                    var path = dialog.FileName;
                    // Building and writing the PDF runs on a worker thread to keep the window
                    // responsive.
                    await Task.Run(() => DiskTechnicalReportPdf.Write(path, report));
                    if (!closed) status.Text = T("PDF enregistré dans ", "PDF saved to ") + path;
                }
                catch (Exception error)
                {
                    if (!closed)
                    {
                        // On failure the status returns to the report summary and the error is
                        // shown as a warning box owned by this window.
                        status.Text = report.Summary;
                        MessageBox.Show(window, error.GetBaseException().Message, DiskTechnicalReport.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                finally
                {
                    if (!closed) export.IsEnabled = true;
                }
            };

            // ShowDialog blocks until the window closes; the Loaded and Click handlers run inside
            // its message loop.
            window.ShowDialog();
        }

        /// <summary>
        /// Each section becomes a semi-bold title paragraph followed by one paragraph holding all
        /// its lines.
        /// </summary>
        static FlowDocument CreateDocument(DiskTechnicalReport report)
        {
            var document = new FlowDocument { PagePadding = new Thickness(14), FontSize = 13 };
            foreach (var section in report.Sections)
            {
                var title = new Paragraph(new Run(section.Title)) { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 3) };
                document.Blocks.Add(title);
                var block = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                foreach (var line in section.Lines)
                {
                    // A LineBreak goes only between lines, never before the first, so a section
                    // with no lines gives an empty paragraph.
                    if (block.Inlines.Count > 0) block.Inlines.Add(new LineBreak());
                    block.Inlines.Add(new Run(line));
                }
                document.Blocks.Add(block);
            }
            return document;
        }
    }
}

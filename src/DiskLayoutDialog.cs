/*
 * Builds a modal window that shows each physical disk as a ring, with a text column listing its
 * partitions. A shared load routine disables Refresh, reads the disk maps on a worker thread and
 * rebuilds the list of rows. The load runs once when the window loads and again on each Refresh
 * click. Closing the window saves its bounds to the store and signals the token of any read still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// "Afficher les partitions": each physical disk of the PC as a ring (DiskCircle) with its
    /// partitions and unallocated space, read through DiskLayout.
    /// </summary>
    internal static class DiskLayoutDialog
    {
        internal static void Show(Window owner, LocalStore store)
        {
            Window window = BackupUi.Window(owner, BackupUi.T("Partitions des disques", "Disk partitions"), 860, 640);
            var root = new DockPanel { Margin = new Thickness(20) };
            var status = Ui.Text(BackupUi.T("Lecture des disques…", "Reading disks…"), 13, "#64748B");
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var disks = new StackPanel();
            var cancellation = new CancellationTokenSource();
            // Declared before load because load's closure reads it; it is assigned below before
            // the window can load, so load never sees it null.
            Button refresh = null;
            Func<Task> load = async () =>
            {
                // Disabling Refresh during a read stops a second click from starting a parallel
                // load that would add every row twice; finally re-enables it after success,
                // failure or cancellation.
                refresh.IsEnabled = false;
                status.Text = BackupUi.T("Lecture des disques…", "Reading disks…");
                disks.Children.Clear();
                try
                {
                    // The token also goes to Task.Run, so a cancel before the worker starts throws
                    // OperationCanceledException, which the handler below ignores without touching
                    // the status text.
                    CancellationToken token = cancellation.Token;
                    List<DiskMap> maps = await Task.Run(() => DiskLayout.Read(token), token);
                    // The await resumes on the window's UI thread, which is why the rows can be
                    // added here directly.
                    foreach (DiskMap disk in maps) disks.Children.Add(DiskRow(disk));
                    status.Text = string.Format(BackupUi.T("{0} disque(s).", "{0} disk(s)."), maps.Count);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { status.Text = BackupUi.T("Disques illisibles : ", "Disks unreadable: ") + ex.Message; }
                finally { refresh.IsEnabled = true; }
            };
            refresh = BackupUi.Button(BackupUi.T("Actualiser", "Refresh"), async () => await load(), false);
            var close = BackupUi.Button(BackupUi.T("Fermer", "Close"), () => window.Close(), true);
            // The chained assignment gives both buttons the same left margin.
            refresh.Margin = close.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(refresh); actions.Children.Add(close);
            // The two docked children go in before the ScrollViewer because the DockPanel's last
            // child fills the space left between them.
            DockPanel.SetDock(status, Dock.Top); DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(status); root.Children.Add(actions);
            root.Children.Add(new ScrollViewer { Content = disks, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            window.Content = root;
            // The window reopens where it was last closed (Preferences.PartitionWindow).
            try { SavedWindowBounds.Restore(window, store.Read().PartitionWindow); } catch (Exception) { }
            window.Closing += delegate
            {
                // Failures here are ignored, so saving the bounds never prevents the window from
                // closing.
                try { var bounds = SavedWindowBounds.Capture(window); store.Update(p => p.PartitionWindow = bounds); }
                catch (Exception) { }
            };
            // Signals the token that a read still in progress was given.
            window.Closed += delegate { cancellation.Cancel(); };
            window.Loaded += async delegate { await load(); };
            // ShowDialog blocks until the window closes, so Show returns only once the dialog is
            // gone.
            window.ShowDialog();
        }

        /// <summary>
        /// Builds one row: a 150 by 150 ring docked left, and a stack of title, style, note and one
        /// line per slice filling the rest.
        /// </summary>
        private static FrameworkElement DiskRow(DiskMap disk)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var circle = new DiskCircle { Disk = disk, Width = 150, Height = 150, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(circle, Dock.Left);
            row.Children.Add(circle);
            var text = new StackPanel();
            // The size is clamped to long.MaxValue so the cast from ulong cannot wrap to a
            // negative byte count.
            var title = Ui.Text(string.Format("{0} {1} · {2}{3}", BackupUi.T("Disque", "Disk"), disk.Number,
                string.IsNullOrEmpty(disk.Model) ? "" : disk.Model + " · ", Ui.FormatBytes((long)Math.Min(disk.Size, (ulong)long.MaxValue))), 15, "#192C43");
            title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0, 0, 0, 4);
            text.Children.Add(title);
            if (!string.IsNullOrEmpty(disk.Style)) text.Children.Add(Ui.Text(disk.Style + (disk.Virtual ? " · " + BackupUi.T("virtuel", "virtual") : ""), 12, "#64748B"));
            if (!string.IsNullOrEmpty(disk.Note)) text.Children.Add(Ui.Text(disk.Note, 12, "#B45309"));
            // Slices are listed only when the layout is known; an InvalidDataException from Slices
            // appears as a warning line, and the row is still shown with no slices.
            if (disk.LayoutKnown)
            {
                List<DiskSlice> slices;
                try { slices = disk.Slices(); }
                catch (System.IO.InvalidDataException ex) { slices = new List<DiskSlice>(); text.Children.Add(Ui.Text(ex.Message, 12, "#B45309")); }
                foreach (DiskSlice part in slices)
                {
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                    line.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Background = DiskCircle.SliceBrush(part), Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top });
                    // A partition with letter C: gets the prefix "C: · "; free space is appended
                    // only when FreeBytes has a value, clamped like the disk size.
                    string letter = string.IsNullOrEmpty(part.Letter) ? "" : part.Letter + " · ";
                    string free = part.FreeBytes.HasValue ? " · " + Ui.FormatBytes((long)Math.Min(part.FreeBytes.Value, (ulong)long.MaxValue)) + BackupUi.T(" libres", " free") : "";
                    var label = new TextBlock { Text = letter + part.Description + free, TextWrapping = TextWrapping.Wrap };
                    L10n.KeepData(label);
                    line.Children.Add(label);
                    text.Children.Add(line);
                }
            }
            row.Children.Add(text);
            return row;
        }
    }
}

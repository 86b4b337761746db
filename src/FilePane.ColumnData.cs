/*
 * Loads metadata column values for file rows on a background task and applies a column profile to
 * a folder or, recursively, to its subfolders. RefreshColumnData collects the rows that lack
 * values for visible or sorted metadata columns and reads them, taking rows from a priority queue
 * before the rest in view order. It hands results to the UI thread in batches. A version number
 * and a cancellation source kept in pane fields let a newer refresh make an older one stale. The
 * recursive profile path reads a plan of folders, writes profiles, and records an undo/redo entry
 * in the pane history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;

namespace ExplorateurPlus
{
public sealed partial class FilePane : Border
{
        private sealed partial class ColumnProfileDialogState
        {
            internal sealed partial class ColumnProfileRun
            {
                internal async Task UndoAsync()
                {
                    // The revert runs on the thread pool. The directory views for the same planned
                    // paths are notified afterwards, as after the original write.
                    await Task.Run(() => RevertProfiles());
                    owner.pane.personalStore.NotifyDirectoryViews(plan.Paths);
                }
            }

            internal async void ApplyProfile()
            {
                // The flag blocks a second press while a recursive application is running.
                if (working)
                    return;
                try
                {
                    try
                    {
                        ColumnProfileRun run = new ColumnProfileRun();
                        run.owner = this;
                        // Without the recursive option, the profile is applied to the current
                        // folder only. The dialog closes only when ApplyColumnProfile reports
                        // success.
                        if (recursive.IsChecked != true)
                        {
                            if (pane.ApplyColumnProfile(name))
                                dialog.DialogResult = true;
                            return;
                        }
                        working = true;
                        // All inputs stay disabled until the finally block re-enables them,
                        // whatever the outcome.
                        apply.IsEnabled = single.IsEnabled = recursive.IsEnabled = false;
                        cancellation = new CancellationTokenSource();
                        run.token = cancellation.Token;
                        progress.Text = L10n.T("Lecture des sous-dossiers…");
                        run.reports = new Progress<int>(ReportProgress);
                        run.plan = await Task.Run(() => run.ReadPlan());
                        // A cancellation requested while the plan was being read stops here,
                        // before any profile is written.
                        run.token.ThrowIfCancellationRequested();
                        committing = true;
                        // From this point the write runs to completion, so the cancel button is
                        // disabled and the committing flag is raised.
                        cancel.IsEnabled = false;
                        progress.Text = L10n.T("Enregistrement du profil dans les répertoires…");
                        run.batch = await Task.Run(() => run.WriteProfiles());
                        pane.personalStore.NotifyDirectoryViews(run.plan.Paths);
                        if (pane.History != null)
                            pane.History.RecordApplied("le profil de colonnes des sous-dossiers", run.UndoAsync, run.RedoAsync, null);
                        pane.status(string.Format(L10n.T("Profil appliqué à {0} répertoire(s) ; {1} accès ou lien(s) non parcouru(s)."), run.plan.Paths.Count, run.plan.Skipped));
                        working = false;
                        dialog.DialogResult = true;
                    }
                    catch (OperationCanceledException)
                    {
                        working = false;
                        pane.status(L10n.T("Application du profil annulée."));
                        dialog.Close();
                    }
                    catch (Exception ex)
                    {
                        // On failure the dialog stays open and shows the error in its progress
                        // text, so the user can retry.
                        progress.Text = L10n.T("Profil non appliqué : ") + ex.Message;
                    }
                }
                finally
                {
                    // This runs for every exit path, including the early non-recursive return. It
                    // clears both flags and disposes the token source once.
                    working = committing = false;
                    if (cancellation != null)
                    {
                        cancellation.Dispose();
                        cancellation = null;
                    }
                    apply.IsEnabled = single.IsEnabled = true;
                    // The recursive option is re-enabled only when TryHost finds no network host
                    // in the target path.
                    recursive.IsEnabled = !NetworkPath.TryHost(target, out server);
                    cancel.IsEnabled = true;
                }
            }
        }

        async void RefreshColumnData(PanePreferences preferences, bool sortFirst)
        {
            ApplyFolderSizeMode();
            if (sortFirst)
                ApplySort();
            // Any load still running is cancelled before a new one is planned for the current
            // rows.
            CancelColumnData();
            RefreshFolderSizes();
            if (Files.ItemsSource == null)
                return;
            FileColumn sortColumn = FileColumn.Find(sortKey);
            // The metadata columns are the visible columns plus the sort column, so sorting by a
            // hidden metadata column still gets values. Null and non-metadata columns are dropped,
            // and Distinct removes the sort column when it is also visible.
            FileColumn[] columns = fileView.Columns
                .Select(c => FileColumn.Find(KeyOf(c)))
                .Concat(new FileColumn[] { sortColumn })
                .Where(c => c != null && c.Metadata)
                .Distinct()
                .ToArray();
            if (columns.Length == 0)
                return;
            var pending = new Dictionary<FileItem, FileColumn[]>();
            var rows = new List<FileItem>();
            foreach (FileItem row in Files.ItemsSource.Cast<FileItem>())
            {
                // Directories never receive metadata column values here.
                if (row.IsDirectory)
                    continue;
                // A row with no data at all needs every column. Otherwise only the columns it has
                // not loaded yet are read.
                FileColumn[] missing = row.HasAnyColumnData
                    ? columns.Where(c => !row.HasColumnData(c.Key)).ToArray()
                    : columns;
                if (missing.Length != 0)
                {
                    pending.Add(row, missing);
                    rows.Add(row);
                }
            }
            if (rows.Count == 0)
                return;
            var cancellation = new CancellationTokenSource();
            // Storing the source and capturing the version let a later refresh cancel this run and
            // detect that its results are stale.
            metadataCancellation = cancellation;
            CancellationToken token = cancellation.Token;
            int version = metadataVersion;
            IsColumnDataLoading = true;
            try
            {
                try
                {
                    ColumnMetadataCache cache = columnMetadataCache;
                    var priority = new ConcurrentQueue<FileItem>();
                    // Rows pushed into this queue are read before the remaining rows, which are
                    // taken in view order through next.
                    metadataPriority = priority;
                    PrioritizeVisibleMetadata();
                    QueueMetadataPriority();
                    await Task.Run(async () =>
                    {
                        PanePreferences prefs = preferences ?? personalStore.ReadPanePreferences();
                        int next = 0;
                        var loaded = new List<Tuple<FileItem, Dictionary<string, string>>>();
                        Stopwatch elapsed = Stopwatch.StartNew();
                        Stopwatch lastSort = Stopwatch.StartNew();
                        bool firstBatch = true;
                        bool sortPending = false;
                        Func<bool, Task> flush = async final =>
                        {
                            // The batch is copied and the list cleared before awaiting, because
                            // the worker loop keeps adding to loaded.
                            Tuple<FileItem, Dictionary<string, string>>[] batch = loaded.ToArray();
                            loaded.Clear();
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // Results from a superseded refresh are discarded instead of being
                                // written into rows.
                                if (version != metadataVersion)
                                    return;
                                foreach (Tuple<FileItem, Dictionary<string, string>> entry in batch)
                                {
                                    string value;
                                    if (sortColumn != null && sortColumn.Metadata && entry.Item2.TryGetValue(sortColumn.Key, out value))
                                    {
                                        // A change in the sort column's value marks the view for
                                        // re-sorting. A null value compares as an empty string.
                                        if (entry.Item1[sortColumn.Key] != (value ?? ""))
                                            sortPending = true;
                                    }
                                    entry.Item1.SetColumnData(entry.Item2);
                                }
                                // Re-sorting happens at most every 500 ms while loading, and
                                // always on the final flush. This keeps the list from reordering
                                // under the user on every batch.
                                if (sortPending && (final || lastSort.ElapsedMilliseconds >= 500))
                                {
                                    // The scroll offsets are saved and restored around the
                                    // refresh, so the user's position stays in place.
                                    ScrollViewer scroll = Descendant<ScrollViewer>(Files);
                                    double horizontal = scroll == null ? 0d : scroll.HorizontalOffset;
                                    double vertical = scroll == null ? 0d : scroll.VerticalOffset;
                                    ListCollectionView view = ColumnSortView();
                                    if (view != null)
                                        view.Refresh();
                                    if (scroll != null)
                                    {
                                        scroll.ScrollToHorizontalOffset(horizontal);
                                        scroll.ScrollToVerticalOffset(vertical);
                                    }
                                    sortPending = false;
                                    lastSort.Restart();
                                }
                            }, DispatcherPriority.Background, token).Task.ConfigureAwait(false);
                            elapsed.Restart();
                            firstBatch = false;
                        };
                        while (true)
                        {
                            token.ThrowIfCancellationRequested();
                            FileItem item;
                            // Priority rows are served first. When the queue is empty, the next
                            // row in view order is taken, and the loop ends after the last one.
                            if (!priority.TryDequeue(out item))
                            {
                                if (next >= rows.Count)
                                    break;
                                item = rows[next++];
                            }
                            FileColumn[] wanted;
                            // Rows already read, or queued twice for priority, are no longer
                            // pending and are skipped. Each row is read at most once per run.
                            if (!pending.TryGetValue(item, out wanted))
                                continue;
                            pending.Remove(item);
                            Dictionary<string, string> values = cache.Read(item, wanted, ColumnDataReader, token);
                            // Personal values stored for the normalized path are applied over the
                            // values just read.
                            prefs.ApplyPersonalValues(CopyEngine.Normalize(item.FullPath), values);
                            loaded.Add(Tuple.Create(item, values));
                            // The first row is flushed at once, then batches flush at 64 rows or
                            // after 150 ms. With 200 fast rows, flushes happen after rows 1, 65,
                            // 129 and 193, and a final flush delivers the last 7.
                            if (!firstBatch && loaded.Count < 64 && elapsed.ElapsedMilliseconds < 150)
                                continue;
                            await flush(false).ConfigureAwait(false);
                        }
                        // A final flush also runs with no rows left when a re-sort was still
                        // pending, so the view ends up sorted.
                        if (loaded.Count > 0 || sortPending)
                            await flush(true).ConfigureAwait(false);
                    });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // An error is shown only if this refresh is still current.
                    if (version == metadataVersion)
                        status("Lecture des colonnes impossible : " + ex.Message);
                }
            }
            finally
            {
                if (version == metadataVersion)
                    IsColumnDataLoading = false;
                // The fields are cleared only if no newer run has replaced them with its own
                // source and queue.
                if (metadataCancellation == cancellation)
                {
                    metadataCancellation = null;
                    metadataPriority = null;
                }
                cancellation.Dispose();
            }
        }

        async void NavigateTo(string path)
        {
            await NavigateAsync(path, false, true);
        }
}
}

/*
 * Builds the per-extension count menu, measures folder entry counts and folder sizes in paced
 * background batches, draws the count badges and size cells, and keeps comment columns current.
 * RefreshFolderSizes cancels the running size pass, restarts the count pass, marks rows for size
 * display, then measures uncached folders in on-screen order. Each pass owns a
 * CancellationTokenSource kept in a field, so starting a new pass cancels the previous one.
 * Results go into the FolderFileCounts or FolderSizes cache and onto the FileItem, which updates
 * the bound badges and size cells. Comment edits open an inline adorner for one visible row, or a
 * dialog otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ExplorateurPlus {
  public sealed partial class FilePane : Border {
    /// <summary>
    /// The menu is emptied and rebuilt on every Opened event, so totals and selected counts always
    /// match the items and selection at that moment.
    /// </summary>
    void ConfigureExtensionCounts() {
      var menu = new ContextMenu();
      count.ContextMenu = menu;
      count.ToolTipOpening += (_, __) => count.ToolTip = BackupUi.T(
        "Clic droit pour afficher les nombres par extension.",
        "Right-click to show counts by extension.");
      count.ToolTip = BackupUi.T("Clic droit pour afficher les nombres par extension.",
        "Right-click to show counts by extension.");
      menu.Opened += (_, __) => {
        menu.Items.Clear();
        // A lookup built with the same key as the groups: selected[key] yields an empty sequence
        // for a group with nothing selected, giving a count of 0 instead of throwing.
        var selected = Files.SelectedItems.OfType<FileItem>().ToLookup(ExtensionCountKey);
        // Sorts on false before true. Files therefore come before the single folder group, and
        // files with no extension come after ".doc", ".txt" and the rest, which are in ordinal
        // order.
        var groups = Files.Items.OfType<FileItem>().GroupBy(ExtensionCountKey)
          .OrderBy(group => group.Key.Item1).ThenBy(group => group.Key.Item2 == "")
          .ThenBy(group => group.Key.Item2, StringComparer.Ordinal).ToArray();
        // With no items the menu still opens, showing one inert message row.
        if (groups.Length == 0) {
          menu.Items.Add(CountRow(Text(BackupUi.T(
            "Aucun élément affiché", "No items displayed"))));
          return;
        }
        // The heading goes through CountRow, so it cannot be clicked or focused like the group
        // rows below it.
        menu.Items.Add(CountRow(ExtensionCountRow(BackupUi.T("Extension", "Extension"),
          BackupUi.T("Total", "Total"), BackupUi.T("Sélection", "Selected"), true)));
        menu.Items.Add(new Separator());
        foreach (var group in groups) {
          var extension = group.Key.Item1 ? BackupUi.T("Dossiers", "Folders")
            : group.Key.Item2 == "" ? BackupUi.T("Sans extension", "No extension") : group.Key.Item2;
          var key = group.Key;
          var row = new MenuItem {
            Header = ExtensionCountRow(extension, group.Count().ToString("N0"),
              selected[key].Count().ToString("N0"), false),
            ToolTip = BackupUi.T("Sélectionner tous les éléments de cette ligne.",
              "Select all items in this row.")
          };
          // The header is a Grid rather than text, so screen readers get the row's label from this
          // name.
          AutomationProperties.SetName(row, extension);
          // Clicking a row selects every item whose ExtensionCountKey equals this row's key.
          row.Click += (_, __) => SelectExtensionGroup(key);
          menu.Items.Add(row);
        }
      };
    }

    /// <summary>
    /// Key is (IsDirectory, lower-case extension including the dot). "Report.PDF" gives ".pdf".
    /// ".gitignore" (dot at 0) and "name." (dot last) give "". Folders always get "", so they form
    /// one group.
    /// </summary>
    private static Tuple<bool, string> ExtensionCountKey(FileItem item) {
      var name = item.Name ?? "";
      var index = name.LastIndexOf('.');
      var extension = !item.IsDirectory && index > 0 && index < name.Length - 1
        ? name.Substring(index).ToLowerInvariant() : "";
      return Tuple.Create(item.IsDirectory, extension);
    }

    /// <summary>
    /// Inert row used for the heading and the empty message: no hover, click or keyboard focus.
    /// </summary>
    private static MenuItem CountRow(FrameworkElement content) {
      return new MenuItem { Header = content, Focusable = false, IsHitTestVisible = false };
    }

    private static TextBlock Text(string value) {
      return new TextBlock { Text = value, TextTrimming = TextTrimming.CharacterEllipsis };
    }

    /// <summary>
    /// Each row has its own Grid, so fixed column widths (142, 65, 78) keep the columns lined up
    /// from row to row. Count columns are right-aligned, and the heading is semibold.
    /// </summary>
    private static Grid ExtensionCountRow(string name, string total, string selected, bool heading) {
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
      string[] values = { name, total, selected };
      for (var index = 0; index < values.Length; ++index) {
        var block = Text(values[index]);
        if (heading) block.FontWeight = FontWeights.SemiBold;
        if (index > 0) block.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(block, index);
        grid.Children.Add(block);
      }
      return grid;
    }

    /// <summary>
    /// Badges appear only in the three icon modes and the medium-icon details mode.
    /// </summary>
    internal bool ShowsFolderFileCounts {
      get {
        return displayMode == "Très grandes icônes" || displayMode == "Grandes icônes" ||
          displayMode == "Icônes moyennes" || displayMode == MediumIconDetailsMode;
      }
    }

    internal void RefreshCountBadges() {
      UpdateDisplay();
      RefreshFolderFileCounts();
    }

    /// <summary>
    /// Stops the running count pass. Clearing the field makes a second call do nothing.
    /// </summary>
    void CancelFolderFileCounts() {
      if (fileCountCancellation == null) return;
      fileCountCancellation.Cancel();
      fileCountCancellation = null;
    }

    /// <summary>
    /// Cancels first so only one count pass runs. Folders with a known cached count get it at once,
    /// and the rest are queued. Network shares are never counted.
    /// </summary>
    void RefreshFolderFileCounts() {
      CancelFolderFileCounts();
      if (!ShowsFolderFileCounts || !FolderFileCounts.Enabled || Files.ItemsSource == null) return;
      var pending = new List<FileItem>();
      foreach (var item in Files.ItemsSource.Cast<FileItem>().Where(row => row.IsDirectory && !row.IsNetworkShare)) {
        var cached = FolderFileCounts.Cached(item.FullPath);
        if (cached.Known) item.SetEntryCount(cached);
        else pending.Add(item);
      }
      if (pending.Count == 0) return;
      // Reorders the queue by position in the sorted view, so rows near the top are counted first.
      // Rows missing from the view go last (int.MaxValue).
      var view = ColumnSortView();
      if (view != null) {
        var order = view.Cast<object>().Select((item, index) => new { item, index })
          .ToDictionary(part => part.item, part => part.index);
        pending = pending.OrderBy(row => order.TryGetValue(row, out var index) ? index : int.MaxValue).ToList();
      }
      // The source is stored before the pass starts, so any later refresh or cancel call can stop
      // it.
      var cancellation = new CancellationTokenSource();
      fileCountCancellation = cancellation;
      CountFolderFiles(pending, cancellation.Token);
    }

    /// <summary>
    /// Counts three folders at a time on the thread pool, after a 140 ms delay. The second Measure
    /// argument is the batch index: offset 6 with parallel 3 gives batch 2. Results are cached and
    /// applied after each await, then the pacer decides when the next batch may start.
    /// </summary>
    async void CountFolderFiles(List<FileItem> rows, CancellationToken token) {
      const int parallel = 3;
      const int batchSize = 8;
      var pacer = BackgroundWorkPacer.Start(token);
      try {
        await Task.Delay(140, token);
        for (int offset = 0; offset < rows.Count; offset += parallel) {
          if (token.IsCancellationRequested) return;
          var batch = rows.Skip(offset).Take(parallel).ToArray();
          var results = await Task.WhenAll(batch.Select(async row =>
            await Task.Run(() => FolderFileCounts.Measure(row, offset / parallel, batchSize), token)));
          // Checked again after the await, so a cancelled pass never writes stale counts over a
          // newer pass.
          if (token.IsCancellationRequested) return;
          foreach (var pair in batch.Zip(results, (row, result) => new { row, result })) {
            FolderFileCounts.Store(pair.row.FullPath, pair.result);
            pair.row.SetEntryCount(pair.result);
          }
          await pacer.Gate();
        }
      } catch (OperationCanceledException) {
      } catch (ObjectDisposedException) {
      } finally {
        if (ReferenceEquals(fileCountCancellation?.Token, token)) fileCountCancellation = null;
      }
    }

    /// <summary>
    /// Top-right panel holding an orange folder-count pill and a blue file-count pill. It is not
    /// hit-testable, so clicks reach the item underneath.
    /// </summary>
    static FrameworkElementFactory FileCountBadgeElement(double icon) {
      var panel = new FrameworkElementFactory(typeof(StackPanel));
      panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
      panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
      panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
      panel.SetValue(IsHitTestVisibleProperty, false);
      panel.AppendChild(CountPill(icon, "#F97316", "#000000", "FolderCountBadge", "HasFolderCountBadge"));
      panel.AppendChild(CountPill(icon, "#2563EB", "#FFFFFF", "FileCountBadge", "HasFileCountBadge"));
      return panel;
    }

    /// <summary>
    /// Frozen brushes can be shared by every element the templates create.
    /// </summary>
    static Brush FixedBrush(string hex) {
      return FrozenBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>
    /// Pill size is 15 at icon 160 and up, 12.5 at 96 and up, and 10 below. At 12.5 the height is
    /// 21.25 and the corner radius 12.5, so the ends are fully round. The visibility binding
    /// collapses a pill whose flag is false, so it takes no space.
    /// </summary>
    static FrameworkElementFactory CountPill(double icon, string color, string textColor,
      string textPath, string visiblePath) {
      var size = icon >= 160 ? 15.0 : icon >= 96 ? 12.5 : 10.0;
      var circle = new FrameworkElementFactory(typeof(Border));
      circle.SetValue(Border.BackgroundProperty, FixedBrush(color));
      circle.SetValue(Border.BorderBrushProperty, FixedBrush("#FFFFFF"));
      circle.SetValue(Border.BorderThicknessProperty, new Thickness(1));
      circle.SetValue(Border.CornerRadiusProperty, new CornerRadius(size));
      circle.SetValue(Border.PaddingProperty, new Thickness(size * 0.45, 0, size * 0.45, 0));
      circle.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
      circle.SetValue(FrameworkElement.MinWidthProperty, size * 1.7);
      circle.SetValue(FrameworkElement.HeightProperty, size * 1.7);
      circle.SetBinding(UIElement.VisibilityProperty, new Binding(visiblePath) {
        Converter = new BooleanToVisibilityConverter()
      });
      var text = new FrameworkElementFactory(typeof(TextBlock));
      text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
      text.SetValue(TextBlock.FontSizeProperty, size);
      text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
      text.SetValue(TextBlock.ForegroundProperty, FixedBrush(textColor));
      text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
      text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
      circle.AppendChild(text);
      return circle;
    }

    /// <summary>
    /// Folder sizes are shown only in the folder-details mode.
    /// </summary>
    internal bool ShowsFolderSizes {
      get { return displayMode == FolderDetailsMode; }
    }

    internal bool IsDetailsView {
      get { return displayMode == "Détails" || displayMode == FolderDetailsMode ||
          displayMode == MediumIconDetailsMode; }
    }

    static Brush FrozenBrush(Color color) {
      var brush = new SolidColorBrush(color);
      brush.Freeze();
      return brush;
    }

    /// <summary>
    /// Perceived brightness uses weights 0.299/0.587/0.114. A white foreground scores 255 &gt; 128,
    /// counts as light text and gets folderSizeOnDark. Non-solid brushes fall back to the theme's
    /// dark flag.
    /// </summary>
    internal static Brush FolderSizeBrushFor(Brush foreground) {
      bool light = foreground is SolidColorBrush solid
        ? 0.299 * solid.Color.R + 0.587 * solid.Color.G + 0.114 * solid.Color.B > 128
        : ThemeManager.IsDark;
      return light ? folderSizeOnDark : folderSizeOnLight;
    }

    /// <summary>
    /// The size template reads this key through a DynamicResource, so replacing the entry recolours
    /// folder sizes already on screen.
    /// </summary>
    void UpdateFolderSizeBrush() {
      Files.Resources[FolderSizeBrushKey] = FolderSizeBrushFor(Files.Foreground);
    }

    /// <summary>
    /// Built once, sealed and cached in a static field. NotifyOnTargetUpdated raises TargetUpdated
    /// on every value transfer into "[Length]", which drives FlashSizeCell. Folder rows take their
    /// colour from FolderSizeBrushKey.
    /// </summary>
    static DataTemplate SizeCellTemplate() {
      if (sizeCellTemplate != null) return sizeCellTemplate;
      var text = new FrameworkElementFactory(typeof(TextBlock));
      text.SetBinding(TextBlock.TextProperty, new Binding("[Length]") {
        NotifyOnTargetUpdated = true
      });
      text.AddHandler(Binding.TargetUpdatedEvent,
        new EventHandler<DataTransferEventArgs>(FlashSizeCell));
      var style = new Style(typeof(TextBlock));
      var trigger = new DataTrigger { Binding = new Binding("IsDirectory"), Value = true };
      trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,
        new DynamicResourceExtension(FolderSizeBrushKey)));
      style.Triggers.Add(trigger);
      text.SetValue(FrameworkElement.StyleProperty, style);
      sizeCellTemplate = new DataTemplate { VisualTree = text };
      sizeCellTemplate.Seal();
      return sizeCellTemplate;
    }

    /// <summary>
    /// TargetUpdated also fires when a cell is first bound. The 400 ms check on SizeChangedUtc
    /// limits flashing to sizes that just changed.
    /// </summary>
    static void FlashSizeCell(object sender, DataTransferEventArgs e) {
      var text = sender as TextBlock;
      var item = text?.DataContext as FileItem;
      if (item == null || DateTime.UtcNow - item.SizeChangedUtc > TimeSpan.FromMilliseconds(400)) return;
      var solid = text.Foreground as SolidColorBrush;
      // Falls back to amber when the text colour is not a solid brush.
      var colour = solid == null
        ? Color.FromRgb(255, 213, 79)
        : solid.Color;
      // Walks up to the ListViewItem so the whole row flashes. Outside a list it flashes just the
      // text.
      DependencyObject parent = text;
      while (parent != null && !(parent is ListViewItem)) {
        parent = VisualTreeHelper.GetParent(parent);
      }
      UIElement target = parent as ListViewItem;
      if (target == null) target = text;
      ChangeFlash.Start(target, colour);
    }

    void CancelFolderSizes() {
      if (folderSizeCancellation == null) return;
      folderSizeCancellation.Cancel();
      folderSizeCancellation = null;
    }

    void CancelFolderSizesAndCounts() {
      CancelFolderSizes();
      CancelFolderFileCounts();
    }

    /// <summary>
    /// Sets ShowFolderSize on every row, which also clears it when leaving the mode. Returns
    /// folders that are not network shares, have no cached size and have no size yet.
    /// </summary>
    List<FileItem> ApplyFolderSizeMode() {
      var pending = new List<FileItem>();
      if (Files.ItemsSource == null) return pending;
      var show = ShowsFolderSizes;
      var rows = Files.ItemsSource.Cast<FileItem>().ToArray();
      foreach (var item in rows) item.ShowFolderSize = show;
      if (!show) return pending;
      foreach (var item in rows.Where(r => r.IsDirectory && !r.IsNetworkShare)) {
        var cached = FolderSizes.Cached(item.FullPath);
        if (cached != null) item.SetFolderSize(cached);
        else if (item.FolderSize == null) pending.Add(item);
      }
      return pending;
    }

    /// <summary>
    /// Order: stop the old size pass, restart counts, update the size watch, then queue the sizes.
    /// </summary>
    void RefreshFolderSizes() {
      CancelFolderSizes();
      RefreshFolderFileCounts();
      UpdateFolderSizeWatch();
      MeasureInDisplayOrder(ApplyFolderSizeMode());
    }

    // Size folders in the exact order they are on screen: sorted folders then move at the speed the
    // measurements arrive, instead of stopping on a column that does not get its sizes until the
    // whole list has been scanned in the background.
    void MeasureInDisplayOrder(List<FileItem> pending) {
      if (pending.Count == 0) return;
      var view = ColumnSortView();
      if (view != null) {
        var order = view.Cast<object>().Select((item, index) => new { item, index })
          .ToDictionary(part => part.item, part => part.index);
        pending = pending.OrderBy(row => order.TryGetValue(row, out var index) ? index : int.MaxValue).ToList();
      }
      var cancellation = new CancellationTokenSource();
      folderSizeCancellation = cancellation;
      MeasureFolderSizes(pending, cancellation.Token);
    }

    /// <summary>
    /// Same batching as CountFolderFiles, but four folders at a time after a 180 ms delay. The
    /// token is checked after each await, so a cancelled pass stores nothing further.
    /// </summary>
    async void MeasureFolderSizes(List<FileItem> rows, CancellationToken token) {
      var pacer = BackgroundWorkPacer.Start(token);
      const int parallel = 4;
      const int batchSize = 8;
      try {
        await Task.Delay(180, token);
        for (int offset = 0; offset < rows.Count; offset += parallel) {
          if (token.IsCancellationRequested) return;
          var batch = rows.Skip(offset).Take(parallel).ToArray();
          var results = await Task.WhenAll(batch.Select(async row =>
            await Task.Run(() => FolderSizes.Measure(row, offset / parallel, batchSize), token)));
          if (token.IsCancellationRequested) return;
          foreach (var pair in batch.Zip(results, (row, result) => new { row, result })) {
            FolderSizes.Store(pair.row.FullPath, pair.result);
            pair.row.SetFolderSize(pair.result);
          }
          await pacer.Gate();
        }
      } catch (OperationCanceledException) {
      } catch (ObjectDisposedException) {
      } finally {
        if (ReferenceEquals(folderSizeCancellation?.Token, token)) folderSizeCancellation = null;
      }
    }

    // Sorting a column is a repaint: keep the viewport.
    void ResortKeepingScroll() {
      // Offsets are saved before Refresh and restored after it, because re-sorting the view can
      // move the scroll position. With no ScrollViewer the view is only refreshed.
      var scroll = Descendant<ScrollViewer>(Files);
      double horizontal = scroll == null ? 0 : scroll.HorizontalOffset;
      double vertical = scroll == null ? 0 : scroll.VerticalOffset;
      var view = ColumnSortView();
      if (view != null) view.Refresh();
      if (scroll != null) {
        scroll.ScrollToHorizontalOffset(horizontal);
        scroll.ScrollToVerticalOffset(vertical);
      }
    }

    public bool IsEditingComment { get { return commentEditor != null; } }

    // Comments written by this program elsewhere must appear here too without a refresh.
    void ConfigureComments() {
      ItemComments.Changed += OnCommentsChanged;
      Files.Unloaded += (_, __) => CancelCommentEdit();
    }

    void DetachComments() {
      ItemComments.Changed -= OnCommentsChanged;
      CancelCommentEdit();
    }

    void CancelCommentEdit() {
      if (commentEditor != null) commentEditor.Cancel();
    }

    /// <summary>
    /// The Changed event may come from another thread. The call is re-posted to the dispatcher and
    /// this invocation returns.
    /// </summary>
    void OnCommentsChanged(string key, Dictionary<string, string> values) {
      if (!Dispatcher.CheckAccess()) {
        Dispatcher.BeginInvoke(new Action(() => OnCommentsChanged(key, values)));
        return;
      }
      // Drops cached column data for each changed path so later reads see the new comment.
      foreach (var path in values.Keys) columnMetadataCache.Forget(path);
      var shown = Files.ItemsSource == null ? Enumerable.Empty<FileItem>()
        : Files.ItemsSource.Cast<FileItem>();
      bool changed = false;
      // Checks both the displayed rows and items, and Distinct updates an item present in both
      // only once. Paths are matched after CopyEngine.Normalize, and a null comment is stored as
      // "".
      foreach (var item in shown.Concat(items).Distinct())
        if (!string.IsNullOrEmpty(item.FullPath) &&
            values.TryGetValue(CopyEngine.Normalize(item.FullPath), out var comment)) {
          item.SetColumnData(new Dictionary<string, string> { { key, comment ?? "" } });
          changed = true;
        }
      // The view is re-sorted only when something changed and the list is sorted by this comment
      // key.
      if (!changed || sortKey != key) return;
      var view = ColumnSortView();
      if (view != null) view.Refresh();
    }

    /// <summary>
    /// Only folders with a non-empty comment from personal are touched. Others keep whatever column
    /// data they had.
    /// </summary>
    internal static void ApplyFolderComments(IEnumerable<FileItem> entries, Func<string, string> personal) {
      foreach (var entry in entries.Where(e => e.IsDirectory && !string.IsNullOrEmpty(e.FullPath))) {
        var comment = personal(entry.FullPath);
        if (!string.IsNullOrEmpty(comment)) entry.SetColumnData(
          new Dictionary<string, string> { { "System.Comment", comment } });
      }
    }

    /// <summary>
    /// Uses already loaded column data first. Otherwise folders read the personal store and files
    /// read native properties. Any exception falls back to the indexer value.
    /// </summary>
    string CurrentComment(FileItem item) {
      if (item.HasColumnData("System.Comment")) return item["System.Comment"];
      try {
        return item.IsDirectory
          ? ItemComments.Personal(personalStore.Read().Find(item.FullPath)) ?? ""
          : NativeProperties.Read(item.FullPath, personalStore)
            .FirstOrDefault(f => f.Key == "System.Comment")?.Value ?? "";
      } catch (Exception) { return item["System.Comment"]; }
    }

    public void BeginCommentEdit() {
      // The second click that finishes a double click lands here and must not open a rename box.
      renameTimer.Stop();
      // An open rename box takes precedence, so no comment editor opens.
      if (IsRenaming) return;
      var selected = Files.SelectedItems.Cast<FileItem>().Where(f => !string.IsNullOrEmpty(f.FullPath)).ToArray();
      if (selected.Length == 0) return;
      if (StopAudio != null) StopAudio();
      // Several selected items are edited together in a dialog.
      if (selected.Length > 1) { CommentDialog(selected); return; }
      var item = selected[0];
      // Scrolling and forcing layout make the row's container exist before ContainerFromItem is
      // called.
      Files.ScrollIntoView(item);
      Files.UpdateLayout();
      var row = Files.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
      var cell = row == null ? null : ItemComments.CellIn(row);
      var layer = cell == null ? null : AdornerLayer.GetAdornerLayer(cell);
      // Falls back to the dialog when the row, comment cell or adorner layer cannot be found, or
      // the cell is hidden.
      if (cell == null || layer == null || !cell.IsVisible) { CommentDialog(selected); return; }
      // Width is the list width undone by zoom, minus 30, with a minimum of 160. A list 900 wide
      // at Zoom 150 gives 570. On close, commentEditor is cleared so IsEditingComment turns false,
      // and focus returns to the list if it is visible.
      commentEditor = new CommentAdorner(cell, CurrentComment(item), layer,
        Math.Max(160, Files.ActualWidth / (Zoom / 100.0) - 30),
        text => SaveCommentsAsync(selected, text),
        () => { commentEditor = null; if (Files.IsVisible) Files.Focus(); });
    }
  }
}

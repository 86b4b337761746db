/*
 * Saves and restores the layout of the two explorer panels, and provides small helpers for finding
 * named elements in the window. CapturePanelState reads each panel's state and the current column
 * split into an archive. ApplyPanelState validates an archive and stops the pending session save,
 * waiting for any write already running. It then writes the archive into the store and rebuilds
 * both panels from it while restoringSession is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ExplorateurPlus
{
public sealed partial class ExplorerController
{
  /// <summary>
  /// The split comes from the live column widths only when both panes are shown: widths 300 and 700
  /// give 0.3. The result is clamped to 0.11–0.89, so 0.05 is stored as 0.11.
  /// </summary>
  private PanelStateArchive CapturePanelState()
  {
    double leftWidth = Find<ColumnDefinition>("LeftColumn").ActualWidth;
    double rightWidth = Find<ColumnDefinition>("RightColumn").ActualWidth;
    // Quand un panneau est masqué, on reprend la dernière répartition visible.
    double fraction = !leftHidden && !rightHidden && leftWidth + rightWidth > 0
      ? leftWidth / (leftWidth + rightWidth)
      : visibleSplit;
    return new PanelStateArchive {
      Format = "BraviNix.PanelState", Version = 1,
      Left = PanelState.Capture(left), Right = PanelState.Capture(right),
      LeftFraction = Math.Max(0.11, Math.Min(0.89, fraction)),
      RightPaneActive = right.Contains(activePane)};
  }

  /// <summary>
  /// The left pane defaults to the Personal folder and the right to WindowsFolders.Downloads. If
  /// the chosen folder does not exist, the user profile folder is used instead.
  /// </summary>
  private static string PanelHome(bool isLeft)
  {
    string downloads = isLeft ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
      : WindowsFolders.Downloads;
    return Directory.Exists(downloads)
      ? downloads
      : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
  }

  // Rétablit l'aménagement d'origine, répartition 50/50.
  private void ResetPanelState() => ApplyPanelState(new PanelStateArchive {
    Left = PanelState.Default(PanelHome(true)), Right = PanelState.Default(PanelHome(false)),
    LeftFraction = 0.5});

  private void ApplyPanelState(PanelStateArchive archive)
  {
    archive.Validate();
    sessionSaveTimer.Stop();
    // Any error from the earlier write is ignored, so that write has finished before the store is
    // changed below.
    try { sessionWrite.GetAwaiter().GetResult(); }
    catch (Exception) { }
    PanelState l = archive.Left, r = archive.Right;
    store.Update(p => {
      p.LeftTabs = l.Paths; p.RightTabs = r.Paths; p.LeftTabSettings = l.Settings;
      p.RightTabSettings = r.Settings; p.LeftSelectedTab = l.Selected;
      p.RightSelectedTab = r.Selected; p.LeftLooks = l.Looks; p.RightLooks = r.Looks;
      p.LeftViews = l.Views; p.RightViews = r.Views; p.LeftFraction = archive.LeftFraction;
      p.RightPaneActive = archive.RightPaneActive;
      // Folders are compared case-insensitively after normalizing. A folder open in several tabs
      // gets its view saved once, from its first tab, scanning left before right.
      var archived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (PanelState state in new[] { l, r })
        for (int i = 0; i < state.Paths.Count; i++) {
          // Settings and Views are read at the same index as Paths.
          string folder = state.Settings[i].FolderToOpen(state.Paths[i]);
          if (archived.Add(CopyEngine.Normalize(folder)))
            p.SaveDirectoryView(folder, state.Views[i]);
        }
    });
    // The flag is cleared in finally, so it is reset even if a restore step throws.
    restoringSession = true;
    try {
      StopMedia();
      left.Restore(l.Paths, l.Selected, PanelHome(true), l.Settings);
      right.Restore(r.Paths, r.Selected, PanelHome(false), r.Settings);
      left.RestoreLooks(l.Looks); right.RestoreLooks(r.Looks);
      // Any pane that is currently hidden is toggled, so both panes are shown after a restore.
      if (leftHidden) TogglePane(true);
      if (rightHidden) TogglePane(false);
      visibleSplit = archive.LeftFraction;
      // The widths are star-sized, so a fraction of 0.3 gives 0.3* and 0.7*, a 30/70 split.
      Find<ColumnDefinition>("LeftColumn").Width = new GridLength(visibleSplit, GridUnitType.Star);
      Find<ColumnDefinition>("RightColumn").Width = new GridLength(1 - visibleSplit, GridUnitType.Star);
      UpdateDuplicateTabs();
      Activate(archive.RightPaneActive ? right.Active : left.Active);
    } finally { restoringSession = false; }
  }

  private T Find<T>(string name) where T : DependencyObject =>
    (T)((FrameworkElement)window).FindName(name);

  private void UpdateSystemMetric(
    string hostName, bool visible, string value, bool showGraph = true)
  {
    var host = Find<ContentControl>(hostName); host.Visibility = visible
      ? Visibility.Visible : Visibility.Collapsed;
    // The card's value is refreshed only while it is visible.
    if (visible) ((SystemMetricCard)host.Content).Update(value, showGraph);
  }
  /// <summary>
  /// The source and destination labels are shown as given, while every other text is passed through
  /// L10n.T.
  /// </summary>
  private void SetText(string name, string text) =>
    Find<TextBlock>(name).Text = name == "SourceLabel" ||
      name == "DestinationLabel" ? text : L10n.T(text);
  private void Status(string text) => SetText("StatusLabel", text);
}
}

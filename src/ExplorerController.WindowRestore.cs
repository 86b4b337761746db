/*
 * Ties the main window to its panes and background work. It opens the duplicate search dialog and
 * jumps to the chosen result, and it runs batch text plans on the thread pool, recording undo and
 * redo steps. It also handles the manual and update menu items and applies saved preferences and
 * tabs when the window loads. Each new file pane is wired with callbacks back to the controller,
 * and session writes are saved one at a time. The members share the preference store, the edit
 * history, the busy flag, the media players and the pending session write task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed partial class ExplorerController
    {
        /// <summary>
        /// Lists the scannable tabs of both panes in the duplicate dialog. After a confirmed pick,
        /// it selects the owning tab, shows its pane if hidden, activates it and navigates to the
        /// folder holding the picked file.
        /// </summary>
        private async void TogglePairedVideos()
        {
            var dialog = new DuplicateSearchDialog(window,
                ScannableTabs(left, BackupUi.T("Gauche", "Left")), ScannableTabs(right, BackupUi.T("Droite", "Right")), activePane, left.Active, right.Active,
                ApplyRemovedPaths, PutPathOnClipboard);
            var result = dialog.Window.ShowDialog();
            // ShowDialog returns a nullable bool, so both false and null count as cancelled, as
            // does a confirmed dialog with nothing selected.
            if (result != true || dialog.Selected == null) return;
            var selected = dialog.Selected;
            var ownerPane = selected.Tab.Pane;
            // Any pane not found in the left group is taken to belong to the right group.
            var owner = left.Contains(ownerPane) ? left : right;
            // If the tab cannot be selected, the jump stops here and no pane is shown, activated
            // or navigated.
            if (!owner.SelectTab(ownerPane)) return;
            // TogglePane is called only when the owning side is hidden, so the toggle makes it
            // visible before activation.
            if (ReferenceEquals(owner, left) && leftHidden) TogglePane(true);
            if (ReferenceEquals(owner, right) && rightHidden) TogglePane(false);
            Activate(ownerPane);
            // The null-forgiving operator assumes the selected path has a parent folder.
            string folder = Path.GetDirectoryName(selected.Path)!;
            // Focus is deferred to ContextIdle priority so it runs after pending layout, and only
            // when navigation succeeded. The result is then selected and a pane command from the
            // row menu runs on it.
            if (await ownerPane.NavigateAsync(folder, true))
            {
                await window.Dispatcher.InvokeAsync(() => { ownerPane.Focus(); }, DispatcherPriority.ContextIdle);
                OpenDuplicatePane(folder, selected, dialog, ownerPane);
            }
        }

        /// <summary>
        /// Applies a batch plan while the controller is busy. The busy flag is cleared in the
        /// finally block even if Apply throws or is cancelled, and the exception then reaches the
        /// caller. When the plan changed nothing, the returned operation has already been disposed.
        /// </summary>
        private async Task<BatchTextOperation> ExecuteTextPlanAsync(BatchTextPlan plan,
            CancellationToken token, IProgress<string>? progress)
        {
            SetBusy(true);
            StopMedia();
            BatchTextOperation? operation = null;
            try
            {
                // Apply runs on the thread pool with the caller's token and progress, so the UI
                // thread stays free while files are rewritten.
                operation = await Task.Run(() => BatchTextOperation.Apply(plan, store, token, progress));
                RefreshBatchRows(operation, true);
                // The edit history takes ownership of the operation through its Dispose callback.
                // Undo replays with false and refreshes rows with false, while redo passes true to
                // both, matching the true used right after the first apply.
                if (operation.HasChanges)
                    editHistory.RecordApplied(BackupUi.T("la modification groupée", "batch editing"),
                        async () => { await Task.Run(() => operation.Replay(false)); RefreshBatchRows(operation, false); },
                        async () => { await Task.Run(() => operation.Replay(true)); RefreshBatchRows(operation, true); },
                        operation.Dispose);
                else operation.Dispose();
                return operation;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The menu item stays disabled while the manual is prepared on the thread pool, so repeat
        /// clicks do nothing until it is opened or fails.
        /// </summary>
        private async void DetailedGuideMenuClick(object s, RoutedEventArgs e)
        {
            var detailedGuide = (MenuItem)s;
            {
                detailedGuide.IsEnabled = false;
                try
                {
                    var path = await Task.Run(IllustratedManual.Prepare);
                    // Shell execution opens the prepared file with its default handler. The using
                    // statement only releases the process handle and does not wait for the viewer.
                    using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // Any failure, whether in preparing the file or in launching the viewer, is
                    // shown to the user instead of escaping the async void handler.
                    MessageBox.Show(window, L10n.T("Impossible d’ouvrir le manuel dans le lecteur PDF de Windows.") + Environment.NewLine + ex.Message,
                        L10n.T("Mode d’emploi détaillé"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally { detailedGuide.IsEnabled = true; }
            }
        }

        private async void CheckUpdatesMenuClick(object s, RoutedEventArgs e)
        {
            var checkUpdates = (MenuItem)s;
            {
                // The item is re-enabled in the finally block, so a failed check does not leave it
                // disabled.
                checkUpdates.IsEnabled = false;
                Status(BackupUi.T("Vérification des mises à jour…", "Checking for updates…"));
                try { await ReleaseUpdates.OfferAsync(window, true, Status); }
                finally { checkUpdates.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Runs when the window has loaded: the saved size, split and preferences are applied, then
        /// the tabs are restored, from the command line (startArgs) or the saved session.
        /// </summary>
        private void RestoreWindowSize()
        {
            var args = startArgs;
            {
                // A default Preferences object is kept if Read throws, so the tab restore below
                // still runs. If a later apply step throws, the values already read are kept but
                // the remaining steps in the block are skipped.
                var initialPreferences = new Preferences();
                try
                {
                    initialPreferences = store.Read();
                    ThumbnailService.Configure(initialPreferences.Thumbnails);
                    FolderIcon.ConfigureDefault(initialPreferences.DefaultFolderIcon);
                    UiSettings.Apply(initialPreferences);
                    L10n.Language = initialPreferences.Language;
                    FileNameLabel.ApplyOptions(window, initialPreferences.FileExtensions);
                    logoClock.Apply(initialPreferences.Clock);
                    editHistory.Limit = initialPreferences.HistoryLimit;
                    audio.AutoPlaySeconds = initialPreferences.AudioAutoPlaySeconds;
                    audio.CrossfadeSeconds = initialPreferences.AudioCrossfadeSeconds;
                    video.Engine.AutoPlaySeconds = initialPreferences.VideoAutoPlaySeconds;
                    video.Engine.CrossfadeSeconds = initialPreferences.VideoCrossfadeSeconds;
                    video.DefaultEngine = initialPreferences.VideoEngine;
                    systemTelemetry.Configure(initialPreferences);
                    // The store is written back only when migration changed the number of
                    // directory views.
                    var directoryViews = initialPreferences.DirectoryViews.Count;
                    initialPreferences.MigrateDirectoryViews();
                    if (initialPreferences.DirectoryViews.Count != directoryViews)
                        store.Update(p => p.MigrateDirectoryViews());
                    WindowPlacement.Restore(window, initialPreferences);
                    // NaN and infinite widths leave the layout width unchanged. Other widths are
                    // clamped to 130..420, so 500 becomes 420 and 100 becomes 130.
                    if (!double.IsNaN(initialPreferences.SidebarWidth) && !double.IsInfinity(initialPreferences.SidebarWidth))
                        Find<ColumnDefinition>("SidebarColumn").Width = new GridLength(Math.Max(130, Math.Min(420, initialPreferences.SidebarWidth)));
                    // Only fractions strictly between 0.1 and 0.9 are kept. For example, 0.7 gives
                    // star widths of 0.7 and 0.3, while 0.95 falls back to 0.5 and 0.5.
                    var restoredFraction = initialPreferences.LeftFraction > .1 && initialPreferences.LeftFraction < .9
                        ? initialPreferences.LeftFraction : .5;
                    Find<ColumnDefinition>("LeftColumn").Width = new GridLength(restoredFraction, GridUnitType.Star);
                    Find<ColumnDefinition>("RightColumn").Width = new GridLength(1 - restoredFraction, GridUnitType.Star);
                    visibleSplit = restoredFraction;
                }
                catch (Exception ex) { Status(L10n.T("Préférences indisponibles : ") + ex.Message); }

                // The left side falls back to Documents and the right side to Downloads, and
                // either uses the profile folder when its folder is missing.
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var downloads = WindowsFolders.Downloads;
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // A first command-line argument replaces the saved left tabs and drops their tab
                // settings, and a second does the same on the right. With one argument, the right
                // side still restores its saved tabs.
                left.Restore(args.Length > 0 ? new[] { args[0] } : initialPreferences.LeftTabs.ToArray(), initialPreferences.LeftSelectedTab,
                    Directory.Exists(documents) ? documents : profile, args.Length > 0 ? null : initialPreferences.LeftTabSettings);
                right.Restore(args.Length > 1 ? new[] { args[1] } : initialPreferences.RightTabs.ToArray(), initialPreferences.RightSelectedTab,
                    Directory.Exists(downloads) ? downloads : profile, args.Length > 1 ? null : initialPreferences.RightTabSettings);
                left.RestoreLooks(initialPreferences.LeftLooks);
                right.RestoreLooks(initialPreferences.RightLooks);
                // The flag is cleared only after both sides and their looks have been restored.
                restoringSession = false;
                GlowCursor.SetEnabled(initialPreferences.CursorGlow);
                SetSkin(initialPreferences.Theme, initialPreferences.TintContent, false, initialPreferences.InterfaceSkin, initialPreferences.CustomTheme);
                ApplyViewOptions(initialPreferences);
                UpdateDuplicateTabs();
                // The saved right-pane focus is honoured only when no command-line paths were
                // given.
                Activate(initialPreferences.RightPaneActive && args.Length == 0 ? right.Active : left.Active);
                ApplyDrives(initialPreferences.ShowDrives, false);
                systemTelemetry.Start();
            }
        }

        // Each callback captures this pane, so drops, zips, renames and duplicates act on the
        // pane that raised them. TabbedPane calls it for every new tab.
        private FilePane NewPane()
        {
            var refresh = new Action(RefreshPanesAndPlaces);
            {
                // The folder-move callback wraps a single before/after pair in an array to match
                // FollowFolderMoves.
                var pane = new FilePane("", Activate, Status, Copy, Paste, Move, store, refresh, Pin,
                    (before, after) => FollowFolderMoves(new[] { Tuple.Create(before, after) }), Unpin);
                pane.History = editHistory;
                pane.DeleteRequested = DeleteSelection;
                pane.DeleteWithOwner = DeleteSelectionAsync;
                // Busy is read at each call, so file operations are refused while
                // ExecuteTextPlanAsync holds the flag.
                pane.CanFileOperation = () => !busy;
                pane.DropRequested = (sources, target, move, ownFolder)
                    => PasteOrMove(pane, sources, target, move, false, ownFolder);
                pane.ZipRequested = quick => CreateZipAsync(pane, quick);
                pane.PlayRequested = path => PlayMedia(pane, new[] { path }, false);
                pane.PlaySequenceRequested = paths => PlayMedia(pane, paths, true);
                pane.SlideshowRequested = paths =>
                {
                    StopMedia();                                  // no music over the images
                    slideshow.Show(paths);
                };
                pane.FolderSlideshowRequested = (paths, folder, plaques) =>
                {
                    StopMedia();
                    slideshow.Show(paths, folder, plaques);
                };
                // A path counts as playing if either the audio player or the video engine reports
                // it, and the audible paths are the union of both.
                pane.IsAudioCurrent = (path, sequence) => audio.IsCurrent(path, sequence) || video.Engine.IsCurrent(path, sequence);
                pane.AudioPlayingPaths = () => audio.AudiblePaths.Concat(video.Engine.AudiblePaths).ToArray();
                // The sample lengths are read lazily, so later changes to the players' settings
                // reach existing panes.
                pane.AudioSampleSeconds = () => audio.AutoPlaySeconds;
                pane.VideoSampleSeconds = () => video.Engine.AutoPlaySeconds;
                pane.StopAudio = () => StopMedia();
                pane.ItemClicked = ClickMedia;
                pane.RenameRequested = (path, name) => RenameItemAsync(pane, path, name);
                pane.BatchEditRequested = key => EditBatch(pane, key);
                pane.ExtensionColorRequested = EditExtensionColor;
                pane.DuplicateRequested = (paths, folder) => PasteOrMove(pane, paths, folder, false, false, false, default, true);
                pane.Navigated += () =>   // a pane that leaves the vinyl's folder releases the record
                {
                    // Playback stops only when this pane owns it and its new path differs from the
                    // playing folder, ignoring case.
                    if (ReferenceEquals(audioPane, pane) && !string.Equals(audioDirectory, pane.CurrentPath, StringComparison.OrdinalIgnoreCase))
                        StopMedia();
                };
                return pane;
            }
        }

        /// <summary>
        /// Only one session write runs at a time. If a write is still pending, the tick returns
        /// without stopping the timer, so a later tick can try again.
        /// </summary>
        private async void SaveSession(object? sender, EventArgs e)
        {
            if (!sessionWrite.IsCompleted) return;
            sessionSaveTimer.Stop();
            try
            {
                // The snapshot is captured on the UI thread before the background write, so the
                // store works on a fixed copy.
                var snapshot = CaptureSession();
                sessionWrite = Task.Run(() => store.UpdateSession(snapshot));
                await sessionWrite;
            }
            catch (Exception ex) { Status(L10n.T("Onglets non enregistrés : ") + ex.Message); }
        }
    }
}

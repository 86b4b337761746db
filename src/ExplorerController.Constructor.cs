/*
 * Builds the main window's controller: it binds the window's controls, creates the preview,
 * slideshow, telemetry and network helpers from one preference store, and puts a tabbed pane on
 * each side of the window. Both sides share one tab factory, one activation handler and one edit
 * history, so a single pane is active for the whole window. Buttons, menus, keys, splitters and OS
 * theme changes are then routed to controller methods. The window's lifetime closes the flow:
 * Loaded restores the size, Closing saves the window unless cancelled, and Closed detaches the
 * system event and disposes the helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    /// <summary>Deux volets, des onglets par volet : coupage, copie et collage par raccourcis.</summary>
    public sealed partial class ExplorerController
    {
        /// <summary>
        /// One undo history shared by the left and right sides, and disposed when the window
        /// closes.
        /// </summary>
        private EditHistory editHistory = new EditHistory();
        /// <summary>
        /// Runs at background dispatcher priority every 500 ms once started; each tick calls
        /// PersistSession.
        /// </summary>
        private DispatcherTimer sessionSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Starts as an already completed task rather than null.
        /// </summary>
        private Task sessionWrite = Task.FromResult(0);
        /// <summary>
        /// Starts true for a new controller; nothing in the constructor clears it.
        /// </summary>
        private bool restoringSession = true;
        private double visibleSplit = 0.5;
        /// <summary>
        /// Keyed without regard to case, so "C:\" and "c:\" share one entry.
        /// </summary>
        private Dictionary<string, Task<string>> driveCaptionJobs = new Dictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);
        private FtpMounts ftp = new FtpMounts();
        /// <summary>
        /// Paths given on the command line: the first opens on the left, the second on the right.
        /// </summary>
        private readonly string[] startArgs;

        /// <summary>
        /// The optional store lets a caller supply preferences; without one, a file under the
        /// application's own folder is used.
        /// </summary>
        public ExplorerController(Window view, string[] args, LocalStore personal = null)
        {
            window = view;
            // A null argument list becomes an empty array, so startArgs is never null.
            startArgs = args ?? new string[0];
            // Runs before every Find lookup in the rest of the constructor.
            BindWindowControls();
            window.Title = ApplicationVersion.WindowTitle;
            // The label's tooltip object is reused for the copy button, and its text is rebuilt
            // each time it opens rather than kept current.
            clipboardTip = (ToolTip)Find<TextBlock>("ClipboardLabel").ToolTip;
            clipboardTip.MaxWidth = 640;
            clipboardTip.Opened += (s, e) => RefreshClipboardTip();
            Find<Button>("CopyButton").ToolTip = clipboardTip;
            Find<TextBlock>("ClipboardLabel").ToolTip = clipboardTip;
            GlowCursor.Attach(window);
            // The store must exist here, because the slideshow, the sidebar and the quick-access
            // update below all read it.
            store = personal ?? new LocalStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "preferences.xml"));
            audio = new AudioPreview(Status, "Musique");
            video = new VideoPreview(window, Status);
            slideshow = new ImageSlideshow(window, store, Status);
            // The callback updates window controls, and the telemetry object is handed the window
            // dispatcher's synchronization context.
            systemTelemetry = new SystemTelemetry((usage, sensors) =>
            {
                // Interval and GPU availability are read fresh on every callback. The last
                // argument shows the CPU and RAM hosts always but the GPU host only when a GPU is
                // available.
                int interval = systemTelemetry.IntervalSeconds;
                bool gpuAvailable = systemTelemetry.GpuAvailable;
                UpdateSystemMetric("CpuGraphHost", systemTelemetry.ShowCpu,
                    sensors.Summary(usage, interval, true, false), true);
                UpdateSystemMetric("GpuGraphHost", systemTelemetry.ShowGpu,
                    sensors.Summary(null, interval, false, true), gpuAvailable);
                // When no memory reading exists yet, the RAM host shows "RAM : —" instead of a
                // summary.
                UpdateSystemMetric("RamGraphHost", systemTelemetry.ShowRam,
                    systemTelemetry.Memory == null ? "RAM : —" : systemTelemetry.Memory.Summary, true);
            }, new DispatcherSynchronizationContext(window.Dispatcher));
            ((ContentControl)Find<ContentControl>("CpuGraphHost")).Content = CpuHistoryGraph.CreateView(
                systemTelemetry.History, () => systemTelemetry.IntervalSeconds, "CPU", () => systemTelemetry.CpuDescription);
            ((ContentControl)Find<ContentControl>("GpuGraphHost")).Content = CpuHistoryGraph.CreateView(
                systemTelemetry.GpuHistory, () => systemTelemetry.IntervalSeconds, "GPU", () => systemTelemetry.GpuDescription);
            ((ContentControl)Find<ContentControl>("RamGraphHost")).Content = CpuHistoryGraph.CreateView(
                systemTelemetry.RamHistory, () => systemTelemetry.IntervalSeconds, "RAM", () => systemTelemetry.RamDescription);
            Func<Window> networkOwner = () => window;
            Action<string> openSidebar = OpenPlace;
            Action<string> pinSidebar = Pin;
            Action<string> unpinSidebar = Unpin;
            // Reads the store on every call and compares paths without regard to case against the
            // quick-access list.
            Func<string, bool> showDriveInFileExplorer = path =>
                store.Read().QuickAccess.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            networkSidebar = new NetworkSidebar(networkOwner, openSidebar, pinSidebar, unpinSidebar, showDriveInFileExplorer, store);
            NetworkSidebar sidebar = networkSidebar;
            sidebar.ConnectWifiDrive = device =>
            {
                // Drive management is refused while an operation is running; the user only sees a
                // status message.
                if (busy)
                {
                    Status(L10n.T("Attendez la fin de l’opération avant de gérer les lecteurs réseau."));
                    return;
                }
                WifiDriveDialog.Show(window, device, store, RefreshMountedDrives, OpenPlace);
            };
            networkSidebar.DisconnectWifiDrive = DisconnectWifiDrive;
            // Groups active SMB drives by host, ignoring case, so a host mounted on two letters
            // yields both letters.
            networkSidebar.ReadMountedWifiLetters = () => SmbDrive.Active()
                .Select(drive => new { drive.Host, drive.Letter })
                .ToLookup(drive => drive.Host, drive => drive.Letter, StringComparer.OrdinalIgnoreCase);
            networkSidebar.ItemClicked = ClickMedia;
            // An unexpected error must not prevent the main window from opening.
            try
            {
                // Sets up quick access and drops Wi-Fi profiles that are null or whose endpoint is
                // not a share root. Any exception only becomes a status message.
                store.Update(p =>
                {
                    InitializeQuickAccess(p);
                    if (p.WifiDrives != null)
                        p.WifiDrives.RemoveAll(profile => profile == null || !NetworkPath.IsShareRoot(profile.Endpoint));
                });
            }
            catch (Exception ex)
            {
                Status(L10n.T("Accès rapide non initialisé : ") + ex.Message);
            }
            window.Icon = AppAssets.Icon;
            Find<Border>("BrandLogo").Background = Brushes.White;
            ((Decorator)Find<Border>("BrandLogo")).Child = new Image
            {
                Source = AppAssets.Logo,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(2)
            };
            logoClock = new LogoClock(window, Find<FrameworkElement>("BrandLogo"));
            // The clock on the logo follows the saved clock setting.
            logoClock.Apply(store.Read().Clock);
            bar = Find<ProgressBar>("TransferBar");
            pasteButton = Find<Button>("PasteButton");
            cancelButton = Find<Button>("CancelButton");
            cancelButton.Content = L10n.Cancel;
            reportButton = Find<Button>("ReportButton");
            Action onRefresh = () => { left.Refresh(); right.Refresh(); BuildPlaces(); };
            // TabbedPane builds each new tab with this factory.
            Func<FilePane> activeOfLeft = NewPane;
            Action<FilePane> activateLeft = Activate;
            Action saveLeft = SaveSession;
            // A single folder move is wrapped as a one-element array of (before, after) pairs, the
            // form FollowFolderMoves takes.
            Action<string, string> folderMovedLeft = (before, after) => FollowFolderMoves(new[] { Tuple.Create(before, after) });
            left = new TabbedPane(activeOfLeft, activateLeft, saveLeft, folderMovedLeft);
            // Both panes build their tabs with the same factory, and Activate keeps one active pane
            // for the whole window, not one per side.
            Func<FilePane> activeOfRight = activeOfLeft;
            Action<FilePane> activateRight = Activate;
            Action saveRight = SaveSession;
            Action<string, string> folderMovedRight = (before, after) => FollowFolderMoves(new[] { Tuple.Create(before, after) });
            right = new TabbedPane(activeOfRight, activateRight, saveRight, folderMovedRight);
            // When audio or video playback changes, every tab on both sides refreshes its audio
            // checks, not just the active one.
            Action syncMediaLoops = () =>
            {
                foreach (FilePane pane in left.All.Concat(right.All))
                    if (pane.RefreshAudioChecks != null) pane.RefreshAudioChecks();
            };
            audio.Changed += syncMediaLoops;
            video.Engine.Changed += syncMediaLoops;
            // Closing the tab that owns the playing media stops it; other tab closes leave
            // playback running.
            left.TabClosed += pane => { if (ReferenceEquals(audioPane, pane)) StopMedia(); };
            right.TabClosed += pane => { if (ReferenceEquals(audioPane, pane)) StopMedia(); };
            // Assigning the same history to both sides lets an undo reverse an edit made in either
            // pane.
            left.History = right.History = editHistory;
            Find<ContentControl>("LeftHost").Content = left;
            Find<ContentControl>("RightHost").Content = right;
            // The window starts with the left side's current tab as the active pane.
            Activate(left.Active);
            Action<string> onDriveOpen = path =>
            {
                // A drive card click does nothing when no pane is active.
                if (activePane != null) activePane.Navigate(path, true);
            };
            driveCards = new DriveCards(onDriveOpen);
            driveCards.Visibility = Visibility.Collapsed;
            Find<ContentControl>("DrivesHost").Content = driveCards;
            BuildPlaces();
            DriveNotifications.Attach(window, () =>
            {
                // The hardware information is invalidated before the lists are rebuilt, so the
                // refresh does not reuse data from before the change.
                DriveHardware.Invalidate();
                RefreshDriveLists();
            });
            ConfigureMenus();
            ConfigureBackups();
            ConfigureDiskTools();
            Find<MenuItem>("NetworkDiscoveryMenu").Click += (s, e) =>
            {
                var dlg = new LocalNetworkDialog(window, store, LocalNetwork.Available(),
                    store.Read().NetworkLocations.ToArray(), networkSidebar.KnownWifiDevices, OpenPlace);
                dlg.Window.ShowDialog();
            };
            Find<MenuItem>("RenderAgentMenu").Click += (s, e) =>
            {
                try { SlideshowVideo.LaunchRenderAgent(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Browser++"); }
            };
            ConfigureHistoryButtons();
            WindowMenu.Attach(window, Find<FrameworkElement>("BrandLogo"));
            Find<Button>("CopyButton").Click += (s, e) => Copy();
            Find<Button>("MoveButton").Click += (s, e) => Move();
            // Zoom moves in steps of 10 from the active pane's current value, for example 100 to
            // 90, and reset returns it to 100.
            Find<Button>("ZoomOutButton").Click += (sender, e) => { if (activePane != null) activePane.SetZoom(activePane.Zoom - 10); };
            Find<Button>("ZoomInButton").Click += (sender, e) => { if (activePane != null) activePane.SetZoom(activePane.Zoom + 10); };
            Find<Button>("ZoomResetButton").Click += (sender, e) => { if (activePane != null) activePane.SetZoom(100); };
            pasteButton.Click += (s, e) => Paste();
            // This button has two handlers. This one refreshes both sides and the places list, and
            // the drive cards only when they are shown; the next refreshes the network sidebar.
            Find<Button>("RefreshButton").Click += (s, e) => { left.Refresh(); right.Refresh(); BuildPlaces(); if (drivesVisible) driveCards.ShowDrives(true); };
            Find<Button>("RefreshButton").Click += (s, e) => networkSidebar.Refresh(true);
            cancelButton.Click += (s, e) => Cancel();
            reportButton.Click += (s, e) => { if (lastResult != null) Ui.ShowReport(window, lastResult); };
            Find<MenuItem>("DuplicateSearchMenu").Click += (s, e) => TogglePairedVideos();
            Find<MenuItem>("NamesTransformMenu").Click += (s, e) =>
            {
                FilePane pane = activePane;
                // Renaming needs a selection in the active pane; without one, an information box
                // explains how to select and nothing else happens.
                if (pane == null || pane.SelectedPaths().Length == 0)
                {
                    MessageBox.Show(window, BackupUi.T("Sélectionnez d’abord, dans le panneau actif, les fichiers ou dossiers à renommer (Ctrl ou Maj, ou Ctrl+A).",
                        "First select the files or folders to rename in the active pane (Ctrl or Shift, or Ctrl+A)."),
                        BackupUi.T("Rechercher et remplacer", "Find and replace"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                EditBatch(pane, "Name");
            };
            Find<MenuItem>("UserGuideMenu").Click += (s, e) => ShowHelp();
            MenuItem detailedGuide = Find<MenuItem>("DetailedGuideMenu");
            detailedGuide.Click += DetailedGuideMenuClick;
            Find<MenuItem>("ShortcutsMenu").Click += (s, e) => ShowShortcuts();
            MenuItem checkUpdates = Find<MenuItem>("CheckUpdatesMenu");
            checkUpdates.Click += CheckUpdatesMenuClick;
            Find<MenuItem>("AboutMenu").Click += (s, e) => ShowAbout();
            // PreviewKeyDown lets shortcuts reach HandleKey before the focused control handles the
            // key.
            window.PreviewKeyDown += HandleKey;
            sessionSaveTimer.Tick += PersistSession;
            // Handlers run in subscription order, so OnClosing can cancel the close, and the next
            // handler then skips saving the window.
            window.Closing += OnClosing;
            window.Closing += (s, e) => { if (!e.Cancel) SaveWindow(); };
            Find<Button>("ToggleLeftPane").Click += (sender, e) => TogglePane(true);
            Find<Button>("ToggleRightPane").Click += (sender, e) => TogglePane(false);
            // Re-apply the "System (automatic)" theme whenever the OS switches
            // between light and dark mode.
            systemThemeChanged = (s, e) =>
            {
                // Acts only in "Système" mode and while the dispatcher is not shutting down.
                // BeginInvoke moves the theme change onto the window's thread, since SystemEvents
                // can raise this event on another thread.
                if (ThemeManager.Mode == "Système" && !window.Dispatcher.HasShutdownStarted)
                    window.Dispatcher.BeginInvoke(new Action(() => ThemeManager.Apply(window, "Système", null)));
            };
            SystemEvents.UserPreferenceChanged += systemThemeChanged;
            // SystemEvents is static and would keep this handler and the window alive, so the
            // handler is removed when the window closes.
            window.Closed += (s, e) => SystemEvents.UserPreferenceChanged -= systemThemeChanged;
            window.Closed += (s, e) =>
            {
                // Background work is cancelled and each helper is disposed once the window is
                // gone.
                systemTelemetry.Dispose();
                left.CancelBackgroundWork(); right.CancelBackgroundWork();
                editHistory.Dispose(); audio.Dispose(); video.Dispose(); slideshow.Dispose();
            };
            Find<GridSplitter>("SidebarSplitter").DragCompleted += (s, e) => SaveLayout();
            Find<GridSplitter>("PanelsSplitter").DragCompleted += (s, e) => SaveLayout();
            Find<GridSplitter>("PanelsSplitter").PreviewMouseLeftButtonDown += (s, e) =>
            {
                // A double-click resets the split. Marking the event handled keeps the splitter
                // from also treating the click as the start of a drag.
                if (e.ClickCount == 2) { e.Handled = true; ResetPanelsSplit(); }
            };
            window.Loaded += (s, e) =>
            {
                // The saved size is applied once the window has loaded, not in the constructor.
                RestoreWindowSize();
            };
        }
    }
}

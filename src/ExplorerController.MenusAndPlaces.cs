/*
 * Wires the main window's menus, keyboard shortcuts and sidebar places for a two-pane file
 * explorer. Edit commands go either to the last focused TextBox, which a focus hook keeps in
 * editTarget, or to the active pane's selection and the shared editHistory. Preference changes run
 * through editHistory.Execute, so undoing one simply reapplies the settings read before the dialog
 * opened. BuildPlaces rebuilds the sidebar from stored preferences: quick access, a "Ce PC" drive
 * list and the network section. The shared busy flag makes undo, cut, paste and the preferences
 * dialog return early or stay disabled while a file action runs, and HandleKey reaches the same
 * Copy, Move, Paste and UndoEdit paths as the menus.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices.ComTypes;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Windows.Interop;
using Application = System.Windows.Application;
using DataFormats = System.Windows.DataFormats;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using WSize = System.Windows.Size;
using WStringFormat = System.Windows.Media.FormattedText;

namespace ExplorateurPlus
{
    public sealed partial class ExplorerController
    {
        /// <summary>
        /// Every handler is attached with +=, so calling this a second time would make each menu
        /// command run twice.
        /// </summary>
        private void ConfigureMenus()
        {
            MenuPlacement.Attach(Find<Menu>("MainMenu"));
            var tools = Find<MenuItem>("ToolsMenu");
            SortSubmenus(tools);
            // Tools is sorted once now and again on each opening; the Source check ignores
            // SubmenuOpened events that bubble up from nested submenus.
            tools.SubmenuOpened += (s, e) => { if (e.Source == tools) SortSubmenus(tools); };
            Find<MenuItem>("ShowDrivesMenu").Click += (s, e) =>
            {
                // The click has already toggled IsChecked, so this is the requested state;
                // previous is captured first so the undo action can restore the old visibility,
                // and the check mark is put back if Execute throws.
                var requested = Find<MenuItem>("ShowDrivesMenu").IsChecked;
                var previous = drivesVisible;
                try { editHistory.Execute("l’affichage des disques", () => ApplyDrives(requested, true), () => ApplyDrives(previous, true)); }
                catch (Exception ex) { Find<MenuItem>("ShowDrivesMenu").IsChecked = previous; Status(L10n.T("Affichage non enregistré : ") + ex.Message); }
            };
            window.PreviewGotKeyboardFocus += (s, e) =>
            {
                // Moving focus into a menu leaves editTarget alone, so Edit menu commands opened
                // from there still act on the text box that was focused; focus on any other
                // element clears it.
                if (e.NewFocus is TextBox text) editTarget = text;
                else if (!(e.NewFocus is MenuItem) && !(e.NewFocus is Menu)) editTarget = null;
            };
            Find<MenuItem>("EditMenu").SubmenuOpened += (s, e) =>
            {
                // Opening a nested submenu of Edit raises the same event, and the headers and
                // states below are only recomputed for Edit itself.
                if (e.Source != Find<MenuItem>("EditMenu")) return;
                var undo = Find<MenuItem>("UndoMenu"); var redo = Find<MenuItem>("RedoMenu");
                // With a text box as target the headers speak of typing; otherwise they name the
                // next history entry, for example "Annuler les préférences" after a preferences
                // change.
                undo.Header = L10n.T(editTarget != null ? "Annuler la saisie" : editHistory.CanUndo ? "Annuler " + editHistory.UndoLabel : "Annuler");
                redo.Header = L10n.T(editTarget != null ? "Rétablir la saisie" : editHistory.CanRedo ? "Rétablir " + editHistory.RedoLabel : "Rétablir");
                // The enabled state follows the same split as the headers, and both directions are
                // disabled while a file action is running.
                undo.IsEnabled = !busy && (editTarget != null ? editTarget.CanUndo : editHistory.CanUndo);
                redo.IsEnabled = !busy && (editTarget != null ? editTarget.CanRedo : editHistory.CanRedo);
                undo.ToolTip = redo.ToolTip = HistoryHelp();
                var hasSelection = activePane != null && activePane.Files.SelectedItems.Count > 0;
                // Cut and Copy on a text box need selected text. On files both need a selection,
                // but only Cut is blocked while busy, and Paste needs a pane with a current folder
                // unless a text box is the target.
                Find<MenuItem>("CutMenu").IsEnabled = editTarget != null ? editTarget.SelectionLength > 0 : hasSelection && !busy;
                Find<MenuItem>("CopyMenu").IsEnabled = editTarget != null ? editTarget.SelectionLength > 0 : hasSelection;
                Find<MenuItem>("PasteMenu").IsEnabled = !busy && (editTarget != null ||
                    (activePane != null && activePane.CurrentPath != null));
            };
            Find<MenuItem>("UndoMenu").Click += (s, e) => UndoEdit(false);
            Find<MenuItem>("RedoMenu").Click += (s, e) => UndoEdit(true);
            // For files, Cut maps to Move, which only places the paths on the clipboard marked for
            // moving.
            Find<MenuItem>("CutMenu").Click += (s, e) => { if (editTarget != null) editTarget.Cut(); else Move(); };
            Find<MenuItem>("CopyMenu").Click += (s, e) => { if (editTarget != null) editTarget.Copy(); else Copy(); };
            Find<MenuItem>("PasteMenu").Click += (s, e) => { if (editTarget != null) editTarget.Paste(); else Paste(); };
            Find<MenuItem>("PreferencesMenu").Click += (s, e) =>
            {
                // Opening the dialog during a transfer does nothing.
                if (busy) return;
                // Save the selection already made, so that the
                // options screen cannot lose a current tab.
                var before = store.Read();
                // before and current are separate reads. before is what undo reapplies, current is
                // handed to the dialog, and both receive the open session through captureSession.
                var current = store.Read();
                var captureSession = CaptureSession();
                captureSession(before);
                captureSession(current);
                // The tab arrays are snapshots taken before the dialog, so imported tab looks can
                // be matched to the tabs that existed when it opened.
                var leftTabs = left.All.ToArray();
                var rightTabs = right.All.ToArray();
                AppearanceDialogs.Preferences(window, current, (requested, imported) =>
                {
                    // restoredLists keeps only the imported list sections; zero means no archive
                    // is captured and nothing list-related is copied into the store.
                    var restoredLists = imported & (SkinSections.Folders | SkinSections.QuickAccessGroups |
                        SkinSections.ColumnProfiles | SkinSections.Comments);
                    var restoreTabs = (imported & SkinSections.Tabs) != 0;
                    // apply serves both the change and its undo, so every field it writes must
                    // come from the settings passed in and not from what is currently stored.
                    Action<Preferences> apply = settings =>
                    {
                        SkinArchive archive = restoredLists == 0 ? null : SkinArchive.Capture(settings);
                        List<TabAppearance> leftLooks = null, rightLooks = null;
                        Action<Preferences> saveSession = null;
                        if (restoreTabs)
                        {
                            leftLooks = RestoreImportedLooks(left, leftTabs, settings.LeftLooks);
                            rightLooks = RestoreImportedLooks(right, rightTabs, settings.RightLooks);
                            // A pending session save is stopped and any write in progress is
                            // awaited synchronously before the session is captured again for the
                            // store update.
                            sessionSaveTimer.Stop();
                            if (sessionWrite != null) sessionWrite.GetAwaiter().GetResult();
                            saveSession = CaptureSession();
                        }
                        // Each value passes through its Normalize or Clamp helper, or gets an
                        // empty default when null, so imported or edited settings are stored
                        // within their valid ranges.
                        store.Update(p =>
                        {
                            p.Theme = settings.Theme; p.CustomTheme = settings.CustomTheme.Normalized();
                            p.InterfaceSkin = ControlSkin.Normalize(settings.InterfaceSkin);
                            p.TintContent = settings.TintContent; p.CursorGlow = settings.CursorGlow;
                            p.Thumbnails = settings.Thumbnails.Copy();
                            p.HistoryLimit = settings.HistoryLimit;
                            p.DuplicateFileSuffix = settings.DuplicateFileSuffix;
                            p.Language = settings.Language;
                            p.TooltipsEnabled = settings.TooltipsEnabled;
                            p.TooltipColor = settings.TooltipColor;
                            p.AudioAutoPlaySeconds = AudioPreview.ClampDuration(settings.AudioAutoPlaySeconds);
                            p.AudioCrossfadeSeconds = AudioPreview.ClampFade(settings.AudioCrossfadeSeconds);
                            p.VideoAutoPlaySeconds = AudioPreview.ClampDuration(settings.VideoAutoPlaySeconds);
                            p.VideoCrossfadeSeconds = AudioPreview.ClampFade(settings.VideoCrossfadeSeconds);
                            p.VideoEngine = VlcRuntime.Normalize(settings.VideoEngine);
                            p.SystemSamplingSeconds = SystemTelemetry.ClampInterval(settings.SystemSamplingSeconds);
                            p.ShowSystemBlock = settings.ShowSystemBlock;
                            p.ShowCpuInfo = settings.ShowCpuInfo; p.ShowGpuInfo = settings.ShowGpuInfo; p.ShowRamInfo = settings.ShowRamInfo;
                            p.Clock = (settings.Clock ?? new ClockOptions()).Normalized();
                            p.TemporaryFiles = (settings.TemporaryFiles ?? new TemporaryStorageOptions()).Normalized();
                            p.TooltipDurationSeconds = settings.TooltipDurationSeconds;
                            p.TooltipsColumnHeadersOnly = settings.TooltipsColumnHeadersOnly;
                            p.TooltipsSpoken = settings.TooltipsSpoken;
                            p.DefaultFolderIcon = settings.DefaultFolderIcon ?? "";
                            p.ShowFolderCountBadges = settings.ShowFolderCountBadges;
                            p.WindowsImageViewer = settings.WindowsImageViewer;
                            p.SlideshowMusicFolder = settings.SlideshowMusicFolder ?? "";
                            p.SlideshowAutoplay = settings.SlideshowAutoplay;
                            p.SlideshowUseBlender = settings.SlideshowUseBlender;
                            p.SlideshowBlenderPath = settings.SlideshowBlenderPath;
                            p.FolderSizeRefreshSeconds = settings.FolderSizeRefreshSeconds;
                            p.HeaderColor = settings.HeaderColor ?? "";
                            p.HeaderColorWholeWindow = settings.HeaderColorWholeWindow;
                            p.FileExtensions = (settings.FileExtensions ?? new FileExtensionOptions()).Normalized();
                            p.Ftp = settings.Ftp;
                            if (archive != null) archive.Apply(p, restoredLists, false);
                            // The merged looks are assigned after saveSession so they replace
                            // whatever looks the session capture wrote into p.
                            if (saveSession != null) { saveSession(p); p.LeftLooks = leftLooks; p.RightLooks = rightLooks; }
                        });
                        if (restoreTabs) { left.RestoreLooks(leftLooks); right.RestoreLooks(rightLooks); }
                        // Imported folders or comments change what the file lists show, and
                        // imported folders or quick-access groups change the sidebar, so only
                        // those cases refresh or rebuild.
                        if ((imported & (SkinSections.Folders | SkinSections.Comments)) != 0)
                        { left.Refresh(); right.Refresh(); }
                        if ((imported & (SkinSections.Folders | SkinSections.QuickAccessGroups)) != 0) BuildPlaces();
                        // Runtime services are reconfigured only after the store holds the new
                        // values.
                        TemporaryStorage.Configure(settings.TemporaryFiles);
                        ApplyLanguage(settings.Language);
                        logoClock.Apply(settings.Clock);
                        editHistory.Limit = settings.HistoryLimit;
                        UiSettings.Apply(settings);
                        FileNameLabel.ApplyOptions(window, settings.FileExtensions);
                        audio.AutoPlaySeconds = settings.AudioAutoPlaySeconds;
                        audio.CrossfadeSeconds = settings.AudioCrossfadeSeconds;
                        video.Engine.AutoPlaySeconds = settings.VideoAutoPlaySeconds;
                        video.Engine.CrossfadeSeconds = settings.VideoCrossfadeSeconds;
                        video.DefaultEngine = settings.VideoEngine; systemTelemetry.Configure(settings);
                        // Both panes are refreshed only when ConfigureDefault reports that the
                        // default folder icon changed.
                        if (FolderIcon.ConfigureDefault(settings.DefaultFolderIcon)) { left.Refresh(); right.Refresh(); }
                        ThumbnailService.Configure(settings.Thumbnails);
                        GlowCursor.SetEnabled(settings.CursorGlow);
                        SetSkin(settings.Theme, settings.TintContent, false, settings.InterfaceSkin, settings.CustomTheme);
                        // The store is read back so view options see the normalized values rather
                        // than the raw dialog settings.
                        ApplyViewOptions(store.Read());
                    };
                    // Undo reapplies before, the snapshot taken before the dialog opened, through
                    // the same apply path.
                    editHistory.Execute("les préférences", () => apply(requested), () => apply(before));
                }, ftp, RefreshMountedDrives, CapturePanelState, ApplyPanelState, ResetPanelState);
            };
            // The menu item's IsChecked has already been toggled by the click and is passed on as
            // the new tint setting.
            Find<MenuItem>("TintContentMenu").Click += (s, e) => SetSkin(ThemeManager.Mode, Find<MenuItem>("TintContentMenu").IsChecked, true);
            // Each theme item keeps the current tint and passes true as SetSkin's third argument,
            // where the preferences path passes false.
            Find<MenuItem>("LightThemeMenu").Click += (s, e) => SetSkin("Clair", tintContent, true);
            Find<MenuItem>("DarkThemeMenu").Click += (s, e) => SetSkin("Sombre", tintContent, true);
            Find<MenuItem>("SystemThemeMenu").Click += (s, e) => SetSkin("Système", tintContent, true);
            ConfigureViewOptions();
            ConfigureSectionContextMenus();
        }

        /// <summary>
        /// Pairs the original tabs with the imported looks by position (Zip stops at the shorter
        /// list), then gives each current tab its imported look if it existed when the dialog
        /// opened and its current look otherwise. Example: original tabs A and B, imported looks x,
        /// y and z, current tabs A, C and B give x, the current look at index 1, then y.
        /// </summary>
        private static List<TabAppearance> RestoreImportedLooks(TabbedPane pane, FilePane[] originalTabs, List<TabAppearance> imported)
        {
            var byTab = originalTabs.Zip(imported, (tab, look) => new { tab, look }).ToDictionary(pair => pair.tab, pair => pair.look);
            var current = pane.Looks;
            return pane.All.Select((tab, index) => byTab.TryGetValue(tab, out var look) ? look : current[index]).ToList();
        }

        internal void ApplyLanguage(string language)
        {
            // An unchanged language skips the whole relabelling.
            if (L10n.Language == language) return;
            L10n.ChangeLanguage(window, language);
            logoClock.Apply(store.Read().Clock);
            // Tabs, numbering, sidebar, duplicate markers and drive cards are rebuilt or refreshed
            // because their texts were translated when they were built.
            foreach (var tab in left.All.Concat(right.All)) tab.RefreshLanguage();
            left.Renumber(); right.Renumber();
            BuildPlaces();
            UpdateDuplicateTabs();
            if (drivesVisible) driveCards.ShowDrives(true);
        }

        /// <summary>
        /// async void, so every failure must be caught here; the finally clears busy on every path
        /// inside the try, including the text-box and in-memory returns.
        /// </summary>
        private async void UndoEdit(bool redo)
        {
            if (busy) return;
            try
            {
                if (editTarget != null)
                {
                    // The caret goes to the end after the text changes, and editTarget is set
                    // again before Focus so later menu commands still reach this box.
                    var target = editTarget;
                    if (redo) target.Redo(); else target.Undo();
                    target.CaretIndex = target.Text.Length;
                    editTarget = target; target.Focus();
                    return;
                }
                // In-memory actions such as preference changes are undone first. File actions are
                // tried only when none are left.
                // The label is read before the entry moves to the other stack. The async forms
                // let a journal's rollback run without blocking the window's thread.
                var name = redo ? editHistory.RedoLabel : editHistory.UndoLabel;
                // A true result means an in-memory entry was handled, and no file action is
                // attempted.
                var entry = redo ? await editHistory.RedoAsync() : await editHistory.UndoAsync();
                if (entry)
                {
                    Status((redo ? L10n.T("Action rétablie : ") : L10n.T("Action annulée : ")) + name);
                    return;
                }
                // busy is set only around file actions, which block other edits and transfers
                // until the awaited call finishes.
                busy = true;
                var result = redo ? await editHistory.RedoFileAction() : await editHistory.UndoFileAction();
                left.Refresh();
                right.Refresh();
                // The pins may have followed the moved items (HistoryAction.References).
                if (result != null) RefreshQuickAccess();
                // A null result means nothing was left to undo or redo; otherwise the status
                // reads, for example, "Annulé : label — 3 élément(s).".
                Status(result == null ? (redo ? L10n.T("Aucune action à rétablir") : L10n.T("Aucune action à annuler")) : L10n.T((redo ? "Rétabli : " : "Annulé : ") + result.Label + " — " + result.Count + " élément(s)."));
            }
            catch (Exception ex)
            {
                Status(L10n.T((redo ? "Action non rétablie : " : "Action non annulée : ")) + ex.Message);
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Resetting only applies when both panels are visible; equal star widths give the 0.5
        /// split that visibleSplit records.
        /// </summary>
        private void ResetPanelsSplit()
        {
            if (leftHidden || rightHidden) return;
            visibleSplit = 0.5;
            Find<ColumnDefinition>("LeftColumn").Width = new GridLength(1, GridUnitType.Star);
            Find<ColumnDefinition>("RightColumn").Width = new GridLength(1, GridUnitType.Star);
            SaveLayout();
        }

        /// <summary>
        /// UpdateLayout runs first so ActualWidth reflects column changes made just before the
        /// call.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                window.UpdateLayout();
                double sidebar = Find<ColumnDefinition>("SidebarColumn").ActualWidth;
                double l = Find<ColumnDefinition>("LeftColumn").ActualWidth;
                double r = Find<ColumnDefinition>("RightColumn").ActualWidth;
                // LeftFraction is stored only with both panels shown and a positive total, which
                // avoids dividing by zero; for example 600 and 400 pixels store 0.6.
                store.Update(p => { p.SidebarWidth = sidebar; if (!leftHidden && !rightHidden && l + r > 0) p.LeftFraction = l / (l + r); });
            }
            catch (Exception ex) { Status(L10n.T("Disposition non enregistrée : ") + ex.Message); }
        }

        /// <summary>
        /// Exactly one side is marked active, the one whose tabs contain the pane; left and right
        /// may still be null while the window is being built.
        /// </summary>
        private void Activate(FilePane pane)
        {
            activePane = pane;
            if (left != null) left.SetActive(left.Contains(pane));
            if (right != null) right.SetActive(right.Contains(pane));
            pasteButton.ToolTip = L10n.T("Coller dans le dossier de l’onglet actif");
            UpdateZoom();
        }

        /// <summary>
        /// Without an active pane the label shows 100 %; the buttons are disabled at the 50 and 200
        /// limits.
        /// </summary>
        private void UpdateZoom()
        {
            int zoom = activePane == null ? 100 : activePane.Zoom;
            Find<Button>("ZoomResetButton").Content = zoom + " %";
            Find<Button>("ZoomOutButton").IsEnabled = zoom > 50;
            Find<Button>("ZoomInButton").IsEnabled = zoom < 200;
        }

        /// <summary>
        /// async void: the button first shows the drive name and is relabelled when the caption
        /// arrives. A caption equal to the drive name is translated as a plain name; otherwise it
        /// goes through LabelText.
        /// </summary>
        private async void UpdateDriveCaption(Button button, DriveInfo drive)
        {
            var caption = await CachedDriveCaptionAsync(drive);
            button.Content = caption == drive.Name ? L10n.T(drive.Name) : LabelText(caption);
        }

        /// <summary>
        /// The whole sidebar is cleared and rebuilt from a single read of the preferences.
        /// </summary>
        private void BuildPlaces()
        {
            var places = Find<StackPanel>("Places");
            places.Children.Clear();
            Preferences preferences = store.Read();
            // A quick-access failure is reported in the status bar while drives and network are
            // still added.
            try { places.Children.Add(BuildQuickAccess(preferences)); }
            catch (Exception ex) { Status(L10n.T("Accès rapide indisponible : ") + ex.Message); }

            // drivePlaces is recreated on each build, and BuildDrivePlaces fills this new panel.
            drivePlaces = new StackPanel
                {Margin = new Thickness(18, 5, 0, 0)};
            var drivesIcon = CommandIcons.Create("computer", Ui.Brush("#087F78"));
            // The section's collapsed state is saved through store.Update each time it changes.
            places.Children.Add(new SidebarSection("Ce PC", drivePlaces,
                preferences.DrivesCollapsed,
                value => store.Update(p => p.DrivesCollapsed = value), drivesIcon));
            BuildDrivePlaces();
            // A refresh recreates the expander, so the sidebar must surrender
            // the control it owns before it can be adopted again.
            if (networkSidebar.Parent is SidebarSection oldSection) oldSection.Content = null;
            places.Children.Add(new SidebarSection("RÉSEAU", networkSidebar,
                preferences.NetworkCollapsed,
                value => store.Update(p => p.NetworkCollapsed = value)));
        }

        /// <summary>
        /// Adds one button per drive that DriveInfo reports, captioned by the drive name until its
        /// asynchronous caption replaces it.
        /// </summary>
        private void BuildDrivePlaces()
        {
            drivePlaces.Children.Clear();
            foreach (var d in DriveInfo.GetDrives())
            {
                var place = AddPlace(d.Name, d.Name, target: drivePlaces);
                UpdateDriveCaption(place, d);
            }
        }

        private void RefreshDriveLists()
        {
            // driveCaptionJobs is emptied before the buttons and, when visible, the drive cards
            // are rebuilt.
            driveCaptionJobs.Clear();
            BuildDrivePlaces();
            if (drivesVisible) driveCards.Refresh();
        }

        /// <summary>
        /// The legacy Downloads path is remapped on every call, before the initialized check,
        /// whenever it differs from the current Downloads path and is listed.
        /// </summary>
        public static void InitializeQuickAccess(Preferences preferences)
        {
            var comparer = StringComparer.OrdinalIgnoreCase;
            if (!comparer.Equals(WindowsFolders.LegacyDownloads, WindowsFolders.Downloads) &&
                preferences.QuickAccess.Contains(WindowsFolders.LegacyDownloads, comparer))
                preferences.RemapQuickAccess(
                    path => comparer.Equals(path, WindowsFolders.LegacyDownloads) ? WindowsFolders.Downloads : path);
            if (preferences.QuickAccessInitialized) return;
            // Later tasks appended default entries after user-changed ones;
            // preserve both the existing manual order and newly added paths.
            preferences.QuickAccess = DefaultQuickAccessPaths()
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(CopyEngine.Normalize)
                .Concat(preferences.QuickAccess)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Setting the flag makes later calls skip the merge.
            preferences.QuickAccessInitialized = true;
        }

        /// <summary>
        /// The order matters: QuickAccessCaption pairs these paths with its labels by index.
        /// </summary>
        private static string[] DefaultQuickAccessPaths() => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            WindowsFolders.Downloads,
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };

        /// <summary>
        /// A network path shows its host; a path matching a default, compared normalized and
        /// ignoring case, shows the translated label at the same index; any other path shows its
        /// last segment.
        /// </summary>
        private static string QuickAccessCaption(string path)
        {
            if (NetworkPath.TryHost(path, out var host)) return host;
            string[] defaults = DefaultQuickAccessPaths(), labels =
            {
                "Accueil", "Bureau", "Documents", "Téléchargements", "Images"
            };
            for (int i = 0; i < defaults.Length; i++)
                if (!string.IsNullOrWhiteSpace(defaults[i]) &&
                    string.Equals(CopyEngine.Normalize(path), CopyEngine.Normalize(defaults[i]), StringComparison.OrdinalIgnoreCase))
                    return L10n.T(labels[i]);
            return Path.GetFileName(path);
        }

        /// <summary>
        /// An empty path adds nothing and returns null; without a target the button goes into the
        /// Places panel.
        /// </summary>
        private Button AddPlace(string caption, string path, bool pinned = false,
            StackPanel target = null, Preferences settings = null)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var b = Ui.Button(caption, () => OpenPlace(path));
            // An interface refresh recreates quick access from caption.
            L10n.KeepData(b);
            b.Background = System.Windows.Media.Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Margin = new Thickness(0, 0, 0, 5);
            b.Padding = new Thickness(8, 8, 3, 8);
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            b.ToolTip = path;
            // ClickMedia runs on PreviewMouseDown, before the button's click opens the place.
            b.PreviewMouseDown += (s, e) => ClickMedia(path);
            // Only pinned places get the unpin and move context menu and the favorite decoration,
            // which use settings.
            if (pinned)
            {
                var menu = new ContextMenu();
                var unpin = new MenuItem {Header = L10n.T("Désépingler de l’accès rapide")};
                unpin.Click += (s, e) => Unpin(path);
                AddQuickAccessMoveMenu(menu, path, settings);
                menu.Items.Add(unpin);
                b.ContextMenu = menu;
                DecorateFavorite(b, caption, path, settings);
            }
            (target ?? Find<StackPanel>("Places")).Children.Add(b);
            return b;
        }

        private void HandleKey(object sender, KeyEventArgs e)
        {
            // When Alt is held WPF reports Key.System, and the real key is in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // While a text box has focus, Ctrl+Z, Y, C, X, V and A are left to the text box.
            bool editing = Keyboard.FocusedElement is TextBox;
            // Escape stops playing media or an open slideshow before any other shortcut is
            // checked.
            if (key == Key.Escape && (audio.IsPlaying || video.Engine.IsPlaying || slideshow.IsOpen))
            { StopMedia(); e.Handled = true; return; }
            if (control && key == Key.T)
            {
                // The new tab opens on the active pane's side, in its folder or in the user
                // profile when it has none.
                var pane = left.Contains(activePane) ? left : right;
                pane.AddTab(activePane.CurrentPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                e.Handled = true;
            }
            else if (control && key == Key.W)
            { (left.Contains(activePane) ? left : right).CloseTab(activePane); e.Handled = true; }
            else if (control && key == Key.Tab)
            { (left.Contains(activePane) ? left : right).NextTab(shift ? -1 : 1); e.Handled = true; }
            else if (control && key == Key.Z && !editing) { UndoEdit(shift); e.Handled = true; }
            else if (control && key == Key.Y && !editing) { UndoEdit(true); e.Handled = true; }
            else if (control && key == Key.L) { activePane.Address.Focus(); activePane.Address.SelectAll(); e.Handled = true; }
            else if (control && key == Key.F) { activePane.SearchBox.Focus(); activePane.SearchBox.SelectAll(); e.Handled = true; }
            else if (control && key == Key.C && !editing) { Copy(); e.Handled = true; }
            else if (control && key == Key.X && !editing) { Move(); e.Handled = true; }
            else if (control && key == Key.V && !editing) { Paste(); e.Handled = true; }
            else if (control && key == Key.A && !editing) { activePane.Files.SelectAll(); e.Handled = true; }
            else if (alt && key == Key.Up) { activePane.Up(); e.Handled = true; }
            else if (alt && key == Key.Left) { activePane.Back(); e.Handled = true; }
            else if (key == Key.F5)
            {
                // F5 refreshes both panes, the sidebar, the network list and, if shown, the drive
                // cards.
                left.Refresh(); right.Refresh(); BuildPlaces();
                networkSidebar.Refresh(true);
                if (drivesVisible) driveCards.ShowDrives(true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copy with no active pane does nothing.
        /// </summary>
        private void Copy()
        {
            var pane = activePane;
            if (pane == null) return;
            var paths = pane.SelectedPaths();
            // clipboardCopyPane is recorded and the count shown only once the clipboard write
            // succeeded.
            if (!PutClipboard(false, paths)) return;
            clipboardCopyPane = pane;
            pane.ShowCopiedCount(paths.Length);
        }

        private void Move()
        {
            // While busy, Move reports why in the status bar and leaves the clipboard unchanged.
            if (busy) { Status(L10n.T("Attendez la fin du transfert avant de préparer un déplacement.")); return; }
            // Share roots cannot be marked for moving; the user has to open the share and select
            // its files.
            if (activePane.SelectedPaths().Any(NetworkPath.IsShareRoot))
            { Status(L10n.T("Ouvrez le partage avant de déplacer ses fichiers.")); return; }
            PutClipboard(true, activePane.SelectedPaths());
        }
    }
}

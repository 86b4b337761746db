/*
 * Handles the file clipboard, file transfers, a few help dialogs and the quick-access sidebar. A
 * copy or cut puts a file drop list and a drop-effect flag on the system clipboard, remembers the
 * prepared paths and highlights the matching button; RefreshClipboardTip later compares the
 * clipboard with those paths and drops the highlight when the content has changed. Paste either
 * passes clipboard files on or saves a clipboard picture into the active pane's folder, while
 * TransferFilesAsync runs a copy or move on a pool thread, reports through OnProgress and clears
 * the clipboard after a successful run. The shared busy and cancellation fields gate progress
 * updates, the cancel button and group dragging. Quick-access groups can be reordered by drag and
 * drop, and each reorder goes through the edit history so it can be undone.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Speech.Synthesis;
using System.Xml.Linq;
namespace ExplorateurPlus
{
    public sealed partial class ExplorerController
    {
        /// <summary>
        /// Builds a data object holding the paths as a file drop list plus a "Preferred DropEffect"
        /// stream with a four-byte integer: 2 for a move, 1 for a copy. Shell drop targets read
        /// this flag to tell a cut from a copy. The true argument asks the clipboard to keep the
        /// data after this process exits.
        /// </summary>
        static void SetFileClipboard(string[] paths, bool move)
        {
            var files = new StringCollection();
            files.AddRange(paths);
            var package = new DataObject();
            package.SetFileDropList(files);
            package.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(move ? 2 : 1)));
            Clipboard.SetDataObject(package, true);
        }

        /// <summary>
        /// The drop effect can come back as a stream or as a raw byte array, so both forms are
        /// accepted. Missing data, or data shorter than four bytes, counts as a copy. Only bit 2 is
        /// tested, so 2 and 3 both mean a move and 1 means a copy.
        /// </summary>
        static bool ClipboardMove()
        {
            object data = Clipboard.GetData("Preferred DropEffect");
            var memoryStream = data as MemoryStream;
            byte[] value = memoryStream == null ? data as byte[] : memoryStream.ToArray();
            return value != null && value.Length >= 4 && (BitConverter.ToInt32(value, 0) & 2) != 0;
        }

        /// <summary>
        /// An empty selection is refused with a status message before the clipboard is touched. Any
        /// clipboard exception is shown in the status bar and returns false, so the caller knows
        /// nothing was prepared.
        /// </summary>
        bool PutClipboard(bool move, string[] paths)
        {
            if (paths.Length == 0) { Status(L10n.T("Sélectionnez d’abord un ou plusieurs fichiers ou dossiers.")); return false; }
            try
            {
                SetFileClipboard(paths, move);
                // Resets the copied-count badge left by an earlier copy before the new set is
                // recorded.
                ClearCopiedCount();
                // RefreshClipboardTip compares the live clipboard against this array to detect
                // that another program has replaced the content.
                preparedClipboardPaths = paths;
                HighlightClipboardAction(move ? "MoveButton" : "CopyButton");
                SetText("ClipboardLabel", paths.Length + (move ? " élément(s) à déplacer" : " élément(s) copié(s)"));
                RefreshClipboardTip();
                Status(move ? "Déplacement préparé · Ouvrez le dossier de destination puis Collez. Les sources seront retirées après copie réussie."
                    : ClipboardDetails.CopySummary(paths) + " · " + BackupUi.T("Choisissez le panneau de destination, puis Collez.", "Choose the destination pane, then paste."));
            }
            catch (Exception ex) { Status(L10n.T("Presse-papiers indisponible : ") + ex.Message); return false; }
            return true;
        }

        /// <summary>
        /// Acts only while a pane still shows a count. The pane is forgotten after being reset to
        /// zero, so later calls do nothing.
        /// </summary>
        void ClearCopiedCount()
        {
            if (clipboardCopyPane == null) return;
            clipboardCopyPane.ShowCopiedCount(0);
            clipboardCopyPane = null;
        }

        /// <summary>
        /// Stores the action name in clipboardAction, which RefreshClipboardTip uses to know
        /// whether a copy or move was prepared here. Exactly one of the three buttons is filled
        /// when the name matches; passing null matches none and restores all three.
        /// </summary>
        void HighlightClipboardAction(string name)
        {
            clipboardAction = name;
            foreach (string buttonName in new[] { "CopyButton", "MoveButton", "PasteButton" })
            {
                var button = Find<Button>(buttonName);
                if (buttonName == name)
                {
                    button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#087F78"));
                    button.Foreground = Brushes.White;
                    button.BorderBrush = button.Background;
                }
                else
                {
                    // ClearValue removes the local brushes instead of assigning new ones, so the
                    // button falls back to whatever its style or theme supplies.
                    button.ClearValue(Control.BackgroundProperty);
                    button.ClearValue(Control.ForegroundProperty);
                    button.ClearValue(Control.BorderBrushProperty);
                }
            }
        }

        /// <summary>
        /// Rebuilds the clipboard tooltip from the live clipboard. When a copy or move was prepared
        /// here but the clipboard now holds other paths (compared case-insensitively, in order) or
        /// the opposite move flag, the highlight and badge are dropped and the label is rewritten.
        /// For example, if two files were cut here and another program then copies the same two
        /// files, move turns false, the highlight clears and the label reads as two copied items.
        /// Any clipboard error is shown inside the tip instead.
        /// </summary>
        void RefreshClipboardTip()
        {
            try
            {
                var paths = Clipboard.ContainsFileDropList()
                                     ? Clipboard.GetFileDropList().Cast<string>().ToArray()
                                     : new string[0];
                // A move is only reported when there are files, so a stale drop-effect flag on an
                // empty clipboard is ignored.
                bool move = paths.Length > 0 && ClipboardMove();
                if ((clipboardAction == "CopyButton" || clipboardAction == "MoveButton") && preparedClipboardPaths != null)
                {
                    if (!preparedClipboardPaths.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase) || clipboardAction == "MoveButton" != move)
                    {
                        ClearCopiedCount();
                        HighlightClipboardAction(null);
                        SetText("ClipboardLabel", paths.Length == 0 ? "Prêt à copier" : paths.Length + (move ? " élément(s) à déplacer" : " élément(s) copié(s)"));
                    }
                }
                var body = new TextBlock { Text = ClipboardDetails.Describe(paths, move), TextWrapping = TextWrapping.Wrap, MaxWidth = 590 };
                L10n.KeepData(body);
                // The scroll viewer caps the tip at 320 pixels high, so a long path list scrolls
                // instead of growing past the screen.
                clipboardTip.Content = new ScrollViewer { Content = body, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            }
            catch (Exception ex)
            {
                clipboardTip.Content = L10n.T("Presse-papiers indisponible : ") + ex.Message;
            }
        }

        /// <summary>
        /// Being async void, this method must catch its own errors; nothing above it can observe
        /// them. The destination is the active pane's folder, which must exist. A file drop list
        /// takes priority over an image when both are present, and the catch also calls
        /// SetBusy(false) so a failed paste cannot leave the window stuck in the busy state.
        /// </summary>
        async void Paste()
        {
            var pane = GetPane();
            string destination = pane.CurrentPath;
            if (string.IsNullOrWhiteSpace(destination) || !Directory.Exists(destination)) { Status("Choisissez d’abord un dossier de destination."); return; }
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    var paths = Clipboard.GetFileDropList().Cast<string>().ToArray();
                    // Whether the paste moves or copies is read from the clipboard's drop effect,
                    // not from the highlighted button, so a cut made in another program is
                    // honoured too.
                    await PasteOrMove(pane, paths, destination, ClipboardMove(), true);
                }
                else if (Clipboard.ContainsImage())
                {
                    // The picture is encoded as JPEG or BMP when that radio is checked and as PNG
                    // otherwise; the import deletes the temp file named for it.
                    await PastePictureAsync(pane, destination, ClipboardPicture.Save(
                        Clipboard.GetImage(),
                        Path.GetTempFileName(),
                        JpegRadio.IsChecked == true ? ClipboardPicture.Format.Jpeg :
                        BmpRadio.IsChecked == true ? ClipboardPicture.Format.Bmp :
                        ClipboardPicture.Format.Png));
                }
                else Status("Pas de fichier ni d’image dans le presse-papiers.");
            }
            catch (Exception ex) { SetBusy(false); Status("Collage impossible : " + ex.Message); }
        }

        /// <summary>
        /// The file name comes from the image name box after SafeName has filtered it. The pane is
        /// refreshed so the new file appears, and the status shows the name of the path the
        /// importer returns. Errors are reported here and not rethrown, so the catch in Paste does
        /// not see them.
        /// </summary>
        async Task PastePictureAsync(FilePane pane, string destination, ClipboardPicture image)
        {
            try
            {
                string finalPath = await ClipboardPictureImporter.ImportAsync(
                    image, destination, FileOperations.SafeName(ImageNameBox.Text));
                pane.Refresh();
                Status("Image collée : " + Path.GetFileName(finalPath));
            }
            catch (Exception ex) { Status("Collage impossible : " + ex.Message); }
        }

        /// <summary>
        /// Validates the destination and sources, links a cancellation source to the macro token so
        /// either the caller or the Cancel button can stop the run, then counts files and copies or
        /// moves them on a pool thread. In the catch, a cancellation that arrives once the bar has
        /// reached 100 is treated as a finished run with an empty report; any other error or
        /// cancellation leaves "no file processed" and the message in the detail label. The finally
        /// block always disposes the cancellation source, leaves the busy state and refreshes the
        /// destination pane.
        /// </summary>
        internal async Task TransferFilesAsync(FilePane destinationPane, string[] sources, string destination, bool move,
            bool fromClipboard = false, bool directMove = false,
            CancellationToken macroCancellation = default(CancellationToken),
            bool duplicateInPlace = false)
        {
            if (destinationPane == null) destinationPane = GetPane();
            // The destination argument is replaced by the pane's general path, so only the pane
            // decides where files go.
            destination = destinationPane.CurrentGeneralPath;
            if (string.IsNullOrWhiteSpace(destination) || !Directory.Exists(destination) || sources == null || sources.Length == 0)
            { Status("Copie impossible : sélectionnez un dossier de destination et au moins un élément source."); return; }
            // Works on a copy of the source array, so later reassignment through exclusion
            // expansion never touches the caller's array.
            string[] operationSources = (string[])sources.Clone();
            destination = Path.GetFullPath(destination);
            // These checks return before the busy state is entered, so there is nothing to undo. A
            // transfer whose destination SyncSafety reports as included in the sources is dropped
            // silently.
            if (macroCancellation.IsCancellationRequested || SyncSafety.TransferIncludesDestination(operationSources, destination)) return;
            // The cancellation field must be assigned before SetBusy(true), because SetBusy only
            // enables the cancel button when it is non-null.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(macroCancellation); SetBusy(true);
            bool finishedSuccessfully = false;
            bar.Value = 0; SetText("PercentLabel", "0 %"); SetText("CountLabel", "Préparation…"); SetText("TransferTitle", move ? "Déplacement en cours" : "Copie en cours");
            // Progress created here on the UI thread posts each report back to that thread, so
            // OnProgress can update controls directly.
            var progress = new Progress<CopyProgress>(OnProgress);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // A drive root is refused as a destination; the throw lands in the catch, which
                // shows the message.
                if (PlatformPaths.IsRoot(destination)) throw new InvalidOperationException("Sélectionnez un dossier de destination plus précis.");
                bool hasExclusions = SyncSafety.HasSelection(ExcludedPathsBox.Text);
                if (hasExclusions)
                {
                    if (SpecialFiles.Path.Equals(operationSources, SyncSafety.Entries(ExcludedPathsBox.Text), StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Revoyez l’exclusion du fichier ou du dossier sélectionné.");
                    // With exclusions, each source is expanded against the exclusion list. If
                    // nothing is left, the run stops with an error instead of reporting an empty
                    // success.
                    operationSources = FileOperations.ExpandDirectory(operationSources, ExcludedPathsBox.Text).ToArray();
                    if (operationSources.Length == 0) throw new InvalidOperationException("Tous les éléments sélectionnés sont exclus du déplacement.");
                }
                // The total, counted after exclusions, feeds the progress percentage and the
                // empty-run check below.
                int total = await FileOperations.CountFilesAsync(operationSources, ExcludedPathsBox.Text, cancellation.Token);
                int conflict = IfExistsBox.SelectedIndex;
                // Going by the error message, conflict choices 2 and 3 replace existing files,
                // which an incremental copy or a duplicate must not do.
                if ((IncrementalBox.IsChecked == true || duplicateInPlace) && (conflict == 2 || conflict == 3))
                    throw new InvalidOperationException("La copie incrémentielle et le doublon ne peuvent pas remplacer des fichiers au lieu d’en copier un nouveau.");
                // A duplicate made in place needs a parent folder that differs from the sources.
                if (duplicateInPlace && PlatformPaths.Equals(operationSources, destination))
                    throw new InvalidOperationException("Le doublon doit choisir un autre dossier parent.");
                // With nothing to transfer, the run finishes as a success with an all-zero report.
                // This also lets the finally block clear a cut clipboard.
                if (total == 0 && (!hasExclusions || ExcludesSourceDirectories(sources)))
                { FinishTransfer(CopyReport.For(0, 0, 0, 0, total, 0, string.Empty), stopwatch, move, operationSources.Length, sources.Length); finishedSuccessfully = true; return; }
                // The controls are read here, on the UI thread: the task runs on a pool thread, which
                // may not touch them.
                string excluded = ExcludedPathsBox.Text, filter = FilterBox.Text, nameText = NameBox.Text;
                // Sizes are parsed from the text boxes once here, so later edits to the form do
                // not affect the running transfer.
                int criteria = CriteriaBox.SelectedIndex, minSize = Ui.ReadInt(MinSizeBox.Text), maxSize = Ui.ReadInt(MaxSizeBox.Text), minK = Number(MinKBox), maxK = Number(MaxKBox), processMode = ProcessModeBox.SelectedIndex;
                bool incremental = IncrementalBox.IsChecked == true, archive = ArchiveBox.IsChecked == true;
                // The copy branch also receives whether sources and destination are the same
                // folder, each protected folder mapped to its position through a case-insensitive
                // dictionary, and flags derived from process modes 1 and 3.
                var task = move ? Task.Run(() => FileOperations.MoveDirectContents(operationSources, destination, excluded, conflict, filter, progress, cancellation.Token))
                                : Task.Run(() => FileOperations.CopyDirectContents(operationSources, destination, PlatformPaths.Equals(operationSources, destination), total, nameText, filter, criteria, minSize, maxSize, minK, maxK, conflict, excluded, incremental, ProtectedFolders.Select((path, index) => new { path, index }).ToDictionary(item => item.path, item => item.index, StringComparer.OrdinalIgnoreCase), processMode == 1, archive, processMode == 3, directMove, duplicateInPlace, progress, cancellation.Token));
                FinishTransfer(await task, stopwatch, move, operationSources.Length, sources.Length);
                // Set only after FinishTransfer returns. The finally block also requires that no
                // cancellation was requested; only then, and only for cut-pastes or transfers not
                // started from the clipboard, does it clear the clipboard, so a copied set can be
                // pasted again into other folders.
                finishedSuccessfully = true;
            }
            catch (Exception checkError) { if (bar.Value >= 100 && checkError is OperationCanceledException) FinishTransfer(CopyReport.For(0,0,0,0,0,stopwatch.Elapsed.TotalSeconds,string.Empty), stopwatch, move, operationSources.Length, sources.Length); else { SetText("CountLabel", "Aucun fichier traité."); SetText("TransferDetail", checkError is OperationCanceledException ? (move ? "Déplacement annulé." : "Copie annulée.") : checkError.Message); Status("Corriger le dossier ou les fichiers à faire passer dans la liste à gauche, puis cliquer sur le bouton « Coller » pour recommencer "); } }
            finally { finishedSuccessfully = finishedSuccessfully && !cancellation.IsCancellationRequested; cancellation.Dispose(); cancellation = null; SetBusy(false); if (finishedSuccessfully && (!fromClipboard || move)) { ClearCopiedCount(); preparedClipboardPaths = null; try { Clipboard.Clear(); } catch { } if (TheButtonClipItSha != null) TheButtonClipItSha.Text = L10n.T("Presse-papiers actuel :") + " " + L10n.T("Vide"); HighlightClipboardAction(null); } destinationPane.Refresh(); }
        }

        /// <summary>
        /// Reports that arrive after the busy state ends are dropped, so a late update cannot
        /// overwrite the final labels. The bar animates to each new percent over 120 milliseconds,
        /// and the source and destination paths are also set as tooltips because they may be cut
        /// off.
        /// </summary>
        void OnProgress(CopyProgress update)
        {
            if (!busy) return;
            bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(update.Percent, TimeSpan.FromMilliseconds(120)));
            SetText("PercentLabel", update.Percent.ToString("0") + " %");
            SetText("CountLabel", string.Format(L10n.T("{0} / {1} fichiers traités · {2} transféré(s) · {3} ignoré(s)"), update.Processed, update.TotalFiles, update.Copied, update.Skipped));
            SetText("SourceLabel", update.Source); Find<TextBlock>("SourceLabel").ToolTip = update.Source;
            SetText("DestinationLabel", update.Destination); Find<TextBlock>("DestinationLabel").ToolTip = update.Destination;
            SetText("TransferDetail", string.Format(L10n.T("{0} / {1} traités · {2}/s · {3} erreur(s) · Les fichiers ignorés comptent dans la progression."),
                Ui.FormatBytes(update.ProcessedBytes), Ui.FormatBytes(update.TotalBytes), Ui.FormatBytes((long)update.BytesPerSecond), update.Failed));
        }

        /// <summary>
        /// Starting a transfer stops any playing media first. Paste stays disabled while busy, and
        /// cancel is only enabled when a cancellation source exists.
        /// </summary>
        void SetBusy(bool value)
        {
            if (value) StopMedia();
            busy = value;
            pasteButton.IsEnabled = !value;
            cancelButton.IsEnabled = value && cancellation != null;
            UpdateTransferLayout();
            UpdateHistoryButtons();
        }
        /// <summary>
        /// Does nothing when no transfer is running. The button is disabled at once so a second
        /// click cannot repeat the request; the transfer stops when the running operation notices
        /// the token.
        /// </summary>
        void Cancel() { if (cancellation != null) { cancellation.Cancel(); cancelButton.IsEnabled = false; SetText("TransferTitle", "Annulation en cours…"); } }

        /// <summary>
        /// Yes remembers the drive for reconnection at the next start, No (the default) disconnects
        /// only for now, and Cancel leaves the drive connected. The disconnect runs on a pool
        /// thread so the window stays responsive, then the drive lists are rebuilt.
        /// </summary>
        async void DisconnectWifiDrive(FreeboxStation device, string letter)
        {
            var result = MessageBox.Show(window,
                string.Format(
                    L10n.T("Mémoriser pour reconnexion au prochain démarrage de Windows ?") + Environment.NewLine + Environment.NewLine +
                    L10n.T("Choisissez Non pour n’effectuer qu’une déconnexion temporaire."),
                    letter),
                L10n.T("Déconnexion réseau"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Cancel) return;
            var permanent = result == MessageBoxResult.Yes;

            try
            {
                await Task.Run(() => SmbDrive.Disconnect(device.Host, letter, permanent));
                RefreshMountedDrives();
                Status(string.Format(L10n.T("Lecteur réseau {0}: déconnecté."), letter));
            }
            catch (InvalidOperationException ex)
            {
                Status(L10n.T("Impossible de connecter le lecteur réseau : ") + ex.Message);
                MessageBox.Show(window, ex.Message, L10n.T("Lecteur réseau déjà utilisé"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Status(L10n.T("Impossible de déconnecter le lecteur réseau : ") + ex.Message);
                MessageBox.Show(window, ex.Message, L10n.T("Connexion Wi-Fi impossible"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Looks for an active drive with exactly this letter and the same host, ignoring host
        /// case. Returns false when the host is null or nothing matches; only the first match is
        /// disconnected.
        /// </summary>
        internal static bool DisconnectWifiMount(string host, string letter)
        {
            if (host == null) return false;
            var drive = SmbDrive.Active().FirstOrDefault(value => value.Letter == letter && string.Equals(value.Host, host, StringComparison.OrdinalIgnoreCase));
            if (drive == null) return false;
            drive.Disconnect();
            return true;
        }

        /// <summary>
        /// The drive cards are redrawn only while they are visible; the sidebar and places list are
        /// always rebuilt.
        /// </summary>
        void RefreshMountedDrives()
        {
            networkSidebar.UpdateMountedWifiDevices();
            BuildPlaces();
            if (drivesVisible) driveCards.ShowDrives(true);
        }

        void ShowHelp() { HelpManual.Create(window).ShowDialog(); }

        /// <summary>
        /// Only the descriptions go through translation; the key labels are shown as written. The
        /// last row takes its key and text from FileLightbox.
        /// </summary>
        void ShowShortcuts()
        {
            var stack = new StackPanel();
            foreach (var item in new[] { Tuple.Create("Ctrl+T", "Nouvel onglet"), Tuple.Create("Ctrl+W", "Fermer l’onglet"), Tuple.Create("Ctrl+C", "Copier"), Tuple.Create("Ctrl+X", "Couper"), Tuple.Create("Ctrl+V", "Coller"), Tuple.Create("F5", "Actualiser"), Tuple.Create(FileLightbox.ShortcutLabel, FileLightbox.MenuLabel) })
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
                panel.Children.Add(new TextBlock { Text = item.Item1, Width = 88, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = L10n.T(item.Item2) });
                stack.Children.Add(panel);
            }
            ShowHelpDetails(L10n.T("Raccourcis"), stack, 370);
        }

        /// <summary>
        /// The link is opened through the shell with UseShellExecute, and the event is marked
        /// handled so it is not processed further.
        /// </summary>
        void ShowAbout()
        {
            var stack = new StackPanel();
            stack.Children.Add(Ui.Text("Browser++", 23, "#192C43"));
            stack.Children.Add(Ui.Text(L10n.T("Gestionnaire de fichiers pour Windows."), 14, "#192C43"));
            stack.Children.Add(Ui.Text("Version " + ApplicationVersion.Current, 14, "#192C43"));
            stack.Children.Add(Ui.Text(ApplicationVersion.Copyright, 13, "#192C43"));
            var website = new Uri("https://www.product-site.example/");
            var link = new Hyperlink(new Run(website.AbsoluteUri)) { NavigateUri = website, Foreground = Ui.Brush("#192C43") };
            link.RequestNavigate += (s, e) => {
                e.Handled = true;
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            };
            var prose = new TextBlock();
            prose.Inlines.Add(link);
            stack.Children.Add(prose);
            ShowHelpDetails(L10n.T("À propos"), stack, 360);
        }

        /// <summary>
        /// Wraps any content with a Close button in a modal dialog. IsCancel lets the Escape key
        /// close the dialog as well.
        /// </summary>
        void ShowHelpDetails(string title, UIElement content, double width)
        {
            var dialog = Ui.Dialog(window, title, width);
            dialog.Icon = AppAssets.Icon;
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(content);
            var close = Ui.Button("Fermer", () => dialog.Close());
            close.IsCancel = true;
            close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(close);
            dialog.Content = stack;
            dialog.ShowDialog();
        }

        /// <summary>
        /// True only when no transfer is running and the backup manager is absent or idle.
        /// </summary>
        internal bool CanPromptForLicence => !busy && (backupManager == null || !backupManager.IsBusy);

        /// <summary>
        /// The section's collapsed state, like each group's, is written back to the store whenever
        /// it changes. Ungrouped shortcuts come first, then each group in stored order with its own
        /// shortcuts. The context menu always offers group creation and adds a manage submenu only
        /// when groups exist.
        /// </summary>
        SidebarSection BuildQuickAccess(Preferences settings)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var section = new SidebarSection("ACCÈS RAPIDE", stack, settings.QuickAccessCollapsed, value => store.Update(p => p.QuickAccessCollapsed = value));
            var menu = new ContextMenu();
            menu.Items.Add(QuickAccessCommand("Créer un groupe…", "Create group…", () => RenameQuickAccessGroup(null)));
            if (settings.QuickAccessGroups.Count > 0)
            {
                var manage = new MenuItem { Header = BackupUi.T("Gérer les groupes", "Manage groups") };
                foreach (var group in settings.QuickAccessGroups)
                {
                    var item = new MenuItem { Header = new TextBlock { Text = group.Name } };
                    AddQuickAccessGroupCommands(item, group);
                    manage.Items.Add(item);
                }
                menu.Items.Add(manage);
            }
            section.ContextMenu = menu;
            // Paths are grouped by the group each belongs to; the null key holds ungrouped paths.
            // A lookup returns an empty sequence for a missing key, so empty groups still render.
            var root = settings.QuickAccess.ToLookup(settings.QuickAccessGroupFor);
            foreach (var path in root[null].ToList())
                AddQuickAccessShortcut(path, stack, settings);
            foreach (var group in settings.QuickAccessGroups)
            {
                var content = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
                var label = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // Groups without a colour get a default dot colour.
                string dot = string.IsNullOrEmpty(group.Color) ? "#8090A1" : group.Color;
                label.Children.Add(new Border
                {
                    Background = Ui.Brush(dot),
                    CornerRadius = new System.Windows.CornerRadius(2),
                    BorderBrush = Ui.Brush("#64748B"),
                    BorderThickness = new System.Windows.Thickness(1),
                    Width = 9,
                    Height = 9,
                    Margin = new System.Windows.Thickness(0, 0, 7, 0)
                });
                label.Children.Add(new TextBlock { Text = group.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                var header = new Grid { Background = Brushes.Transparent, ToolTip = Ui.HelpTip(BackupUi.T("Faites glisser le groupe au-dessus ou au-dessous d’un autre groupe.", "Drag the group above or below another group."), 480) };
                // The marker is a thin line that shows whether a dragged group will land above or
                // below this header; it ignores hit testing so it never catches the drop itself.
                var marker = new Border { Height = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                marker.SetResourceReference(Border.BackgroundProperty, "Accent");
                header.Children.Add(label);
                header.Children.Add(marker);
                // The collapse callback looks the group up again by Id in the stored preferences,
                // so a group removed in the meantime is simply skipped.
                var groupSection = new SidebarSection(group.Name, content, group.Collapsed, value => store.Update(p => { var stored = p.FindQuickAccessGroup(group.Id); if (stored != null) stored.Collapsed = value; }))
                {
                    Header = header,
                    Margin = new Thickness(5, 6, 0, 0),
                    ContextMenu = new ContextMenu()
                };
                AutomationProperties.SetName(groupSection, group.Name);
                AddQuickAccessGroupCommands(groupSection.ContextMenu, group);
                EnableQuickAccessDrop(groupSection, group.Id, null);
                ConfigureQuickAccessGroupDrag(groupSection, header, marker, group.Id);
                foreach (var path in root[group])
                    AddQuickAccessShortcut(path, content, settings);
                stack.Children.Add(groupSection);
            }
            return section;
        }

        /// <summary>
        /// A drag starts only when the press began on the header and the pointer then moves past
        /// the system minimum drag distance. The data carries only the group Id under the group
        /// drag format, so drops from other sources are ignored by the handlers below.
        /// </summary>
        void ConfigureQuickAccessGroupDrag(SidebarSection section, Grid header, Border marker, string id)
        {
            Point? start = null;
            // Pressing elsewhere in the section, such as on a shortcut, clears the start point so
            // the shortcut's own clicks never start a group drag.
            section.PreviewMouseLeftButtonDown += (s, e) => start = header.IsMouseOver ? e.GetPosition(section) : (Point?)null;
            section.PreviewMouseLeftButtonUp += (s, e) => start = null;
            section.PreviewMouseMove += (s, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed) { start = null; return; }
                if (!start.HasValue || busy) return;
                var position = e.GetPosition(section);
                if (Math.Abs(position.X - start.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(position.Y - start.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                start = null;
                e.Handled = true;
                // Any mouse capture held inside the section is released before the drag begins.
                if (section.IsMouseCaptureWithin) Mouse.Capture(null);
                DragDrop.DoDragDrop(header, new DataObject(QuickAccessGroupDragFormat, id), DragDropEffects.Move);
            };
            header.AllowDrop = true;
            header.DragOver += (s, e) =>
            {
                if (!e.Data.GetDataPresent(QuickAccessGroupDragFormat, false)) return;
                bool allowed = CanDropQuickAccessGroup(e.Data.GetData(QuickAccessGroupDragFormat, false) as string, id, e.AllowedEffects);
                e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
                // The marker sits at the bottom when the pointer is in the header's lower half and
                // at the top otherwise, matching where the drop will insert.
                marker.VerticalAlignment = IsBelowGroupHeaderMidpoint(header, e) ? VerticalAlignment.Bottom : VerticalAlignment.Top;
                marker.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            };
            header.DragLeave += (s, e) => marker.Visibility = Visibility.Collapsed;
            header.Drop += (s, e) =>
            {
                marker.Visibility = Visibility.Collapsed;
                if (!e.Data.GetDataPresent(QuickAccessGroupDragFormat, false)) return;
                string source = e.Data.GetData(QuickAccessGroupDragFormat, false) as string;
                e.Handled = true;
                // Permission is checked again at drop time; the effect is Move only when the order
                // actually changed.
                e.Effects = CanDropQuickAccessGroup(source, id, e.AllowedEffects) && MoveQuickAccessGroup(source, id, IsBelowGroupHeaderMidpoint(header, e)) ? DragDropEffects.Move : DragDropEffects.None;
            };
        }

        /// <summary>
        /// Refuses while a transfer runs, for empty ids, for a drop onto the group itself, and when
        /// the drag source does not allow Move.
        /// </summary>
        bool CanDropQuickAccessGroup(string source, string anchor, DragDropEffects allowed)
        {
            return !busy && !string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(anchor) &&
                   source != anchor && (allowed & DragDropEffects.Move) != 0;
        }

        /// <summary>
        /// For a 30-pixel header, Y of 15 or more counts as below, so the group goes after the
        /// anchor.
        /// </summary>
        static bool IsBelowGroupHeaderMidpoint(FrameworkElement header, DragEventArgs e)
        {
            return e.GetPosition(header).Y >= header.ActualHeight / 2;
        }

        /// <summary>
        /// The source is taken out first, then the anchor is found in the shortened list. With
        /// [A,B,C], dropping A after C gives [B,C] and target 1, so A goes in at 2: [B,C,A].
        /// Dropping B above C gives [A,C] and target 1, so B goes in at 1: [A,B,C], the same order,
        /// which returns false and records nothing. Real changes go through the edit history with
        /// redo and undo closures.
        /// </summary>
        bool MoveQuickAccessGroup(string source, string anchor, bool afterAnchor)
        {
            try
            {
                var before = store.Read().QuickAccessGroups.Select(group => group.Id).ToList();
                var after = new List<string>(before);
                if (!after.Remove(source)) return false;
                int target = after.IndexOf(anchor);
                if (target < 0) return false;
                after.Insert(target + (afterAnchor ? 1 : 0), source);
                if (after.SequenceEqual(before)) return false;
                editHistory.Execute("l’ordre des groupes d’accès rapide",
                    () => ApplyQuickAccessGroupOrder(after),
                    () => ApplyQuickAccessGroupOrder(before));
                return true;
            }
            catch (Exception ex)
            {
                Status(BackupUi.T("Impossible de déplacer le groupe. ", "Unable to move the group. ") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only groups whose Id is in the order are rearranged, and they fill the slots those
        /// groups already held, so other groups keep their positions. For groups [A,X,B] and order
        /// [B,A], slots 0 and 2 receive B then A, giving [B,X,A]. The sidebar is rebuilt
        /// afterwards.
        /// </summary>
        void ApplyQuickAccessGroupOrder(List<string> order)
        {
            store.Update(p =>
            {
                var groups = p.QuickAccessGroups;
                var knownIds = new HashSet<string>(order);
                var ordered = groups.Where(group => knownIds.Contains(group.Id))
                    .OrderBy(group => order.IndexOf(group.Id)).ToArray();
                int index = 0;
                for (int i = 0; i < groups.Count; i++)
                    if (knownIds.Contains(groups[i].Id)) groups[i] = ordered[index++];
            });
            BuildPlaces();
        }

        /// <summary>
        /// Uses the path itself as the label when no caption exists.
        /// </summary>
        void AddQuickAccessShortcut(string path, StackPanel target, Preferences settings)
        {
            string label = QuickAccessCaption(path);
            AddPlace(string.IsNullOrEmpty(label) ? path : label, path, true, target, settings);
        }

        /// <summary>
        /// The header is picked from the French or English text through BackupUi.T, and each click
        /// runs the given action.
        /// </summary>
        static MenuItem QuickAccessCommand(string french, string english, Action execute)
        {
            var item = new MenuItem { Header = BackupUi.T(french, english) };
            item.Click += (s, e) => execute();
            return item;
        }
    }
}

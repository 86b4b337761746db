/*
 * Wires the explorer window's menus and buttons to backups, undo/redo, deletion, quick-access
 * favorites, renaming, disk tools, duplicate search and batch text edits. Long operations share
 * the `busy` flag and the `cancellation` source: deletion sets them through SetBusy, and other
 * entry points read `busy` to refuse work or to disable controls. Tool windows (backup manager,
 * disk usage) are kept in fields, so a later click reuses an open window, and each field goes back
 * to null when its window closes. After a change on disk, the code pushes the known old/new paths
 * into every tab of both sides with ApplyKnownChanges, follows folder moves and rebuilds places,
 * instead of rescanning folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus {
    public sealed partial class ExplorerController {
        /// <summary>
        /// Custom drag format: DecorateFavorite puts a favorite's path under this key, so a drop
        /// handler can tell a quick-access reorder apart from other drags.
        /// </summary>
        private const string QuickAccessDragFormat = "BraviNix.QuickAccess";
        private const string QuickAccessGroupDragFormat = "BraviNix.QuickAccessGroup";
        internal const string DefaultHeaderColor = "#132B42";
        /// <summary>
        /// Null whenever no backup manager window is open; the window's Closed handler resets it,
        /// so the next menu click builds a new window.
        /// </summary>
        private BackupManager backupManager;
        /// <summary>
        /// Same rule as backupManager: null until the disk usage window is opened, then null again
        /// once it closes.
        /// </summary>
        private DiskUsageDialog diskUsage;
        private readonly Window window;
        private readonly TabbedPane left;
        private readonly TabbedPane right;
        /// <summary>
        /// Pane that receives navigation from places, gets refreshed after deletion, and supplies
        /// AllowLimited to duplicate scans.
        /// </summary>
        private FilePane activePane;
        private FilePane audioPane;
        private string audioDirectory;
        /// <summary>
        /// A new source is created for each deletion; its token is checked between items and is
        /// also passed to Task.Run.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Read by deletion, duplicate search, batch edit, favorite dragging and the privileged
        /// favorite-icon menu; while true, the undo and redo buttons stay disabled.
        /// </summary>
        private bool busy;
        private bool closeAfterCopy;
        private CopyResult lastResult;
        private readonly ProgressBar bar;
        private readonly Button pasteButton;
        private readonly Button cancelButton;
        private readonly Button reportButton;
        private readonly LocalStore store;
        private readonly DriveCards driveCards;
        private StackPanel drivePlaces;
        private readonly NetworkSidebar networkSidebar;
        private readonly AudioPreview audio;
        private readonly VideoPreview video;
        private readonly ImageSlideshow slideshow;
        private readonly LogoClock logoClock;
        private readonly SystemTelemetry systemTelemetry;
        private string clipboardAction;
        private string[] preparedClipboardPaths;
        private FilePane clipboardCopyPane;
        private readonly ToolTip clipboardTip;
        /// <summary>
        /// Cleared by the toolbar undo/redo buttons before UndoEdit runs.
        /// </summary>
        private TextBox editTarget;
        private bool drivesVisible;
        private bool leftHidden;
        private bool rightHidden;
        private bool tintContent;
        private UserPreferenceChangedEventHandler systemThemeChanged;
        private bool disconnectingFtp;
        private bool zipBusy;
        private void ConfigureBackups() {
            // Opens or reuses the single manager window and selects tab index `tab`. With
            // fromPanels it prefills a profile from the active folders of the left and right
            // sides. It does this only when no backup is running, so a running operation is never
            // interrupted by the editor.
            Action<int, bool> Open = (tab, fromPanels) => {
                try {
                    if(backupManager == null) {
                        // Backup profiles live in a "Sauvegardes" folder next to the local store's
                        // file.
                        string backupRoot = Path.Combine(Path.GetDirectoryName(store.FilePath), "Sauvegardes");
                        backupManager = new BackupManager(window, new BackupStore(backupRoot), store);
                        // Without this reset, Activate would be called on a closed window on the
                        // next click.
                        backupManager.Window.Closed += (s, e) => backupManager = null;
                        // Lancé depuis l'Explorateur : ne bloque pas l'utilisation de l'application.
                        backupManager.Window.Show();
                    }
                    backupManager.Window.Activate();
                    backupManager.Tabs.SelectedIndex = tab;
                    if(fromPanels && !backupManager.IsBusy) {
                        string source = left.Active.CurrentPath, destination = right.Active.CurrentPath;
                        BackupProfile profile = new BackupProfile();
                        // If either side is not an existing folder, the profile stays unnamed and
                        // empty, but the editor still opens.
                        if(Directory.Exists(source) && Directory.Exists(destination)) {
                            profile.Name = "Sauvegarde - " + new DirectoryInfo(source).Name;
                            profile.Pairs.Add(new BackupPair { Source = source, Destination = destination });
                            // Versions go beside the destination folder. Example: destination
                            // "E:\Backup\Docs" gives "E:\Backup\_RBDBVersions\<profile id>". The
                            // trailing backslash is trimmed so GetDirectoryName returns the
                            // parent; when there is no parent, ?? falls back to the destination
                            // itself.
                            profile.VersionRoot = Path.Combine(Path.GetDirectoryName(destination.TrimEnd('\\')) ?? destination, "_RBDBVersions", profile.Id);
                        }
                        backupManager.Edit(profile, 0);
                    }
                } catch(Exception ex) { BackupUi.Error(window, ex); }
            };
            Find<MenuItem>("BackupsManagerMenu").Click += delegate { Open(0, false); };
            // Open may fail and leave backupManager null, or a backup may be running; both cases
            // skip the blank profile editor.
            Find<MenuItem>("BackupsNewMenu").Click += delegate { Open(0, false); if(backupManager != null && !backupManager.IsBusy) backupManager.Edit(new BackupProfile(), 0); };
            Find<MenuItem>("BackupsFromPanelsMenu").Click += delegate { Open(0, true); };
            Find<MenuItem>("BackupsHistoryMenu").Click += delegate { Open(2, false); };
            Find<MenuItem>("BackupsRestoreMenu").Click += delegate { Open(3, false); };
            Find<MenuItem>("BackupsSettingsMenu").Click += delegate { Open(0, false); if(backupManager != null && !backupManager.IsBusy) backupManager.EditOptions(); };
            // Closing the main window is cancelled while the manager reports a running operation,
            // so a backup is never cut short by exiting.
            window.Closing += (s, e) => {
                if(backupManager != null && backupManager.IsBusy) {
                    e.Cancel = true;
                    MessageBox.Show(window, BackupUi.T("Une opération de sauvegarde est en cours. Attendez sa fin ou annulez-la dans le planificateur avant de quitter.",
                        "A backup operation is running. Wait for it or cancel it in the scheduler before exiting."));
                }
            };
        }
        /// <summary>
        /// Reads the current limit from editHistory.Limit on every call, so tooltips follow a
        /// changed preference.
        /// </summary>
        private string HistoryHelp() {
            return L10n.T("Historique de cette session : ") + editHistory.Limit +
                L10n.T(" opérations maximum.\nRéglable de 1 à 100 dans Préférences → Général.\nRéglages, couleurs, favoris, copies, déplacements et renommages.\nLes suppressions définitives sont irréversibles. Les éléments mis à la corbeille se restaurent depuis la corbeille Windows.");
        }
        private void ConfigureHistoryButtons() {
            Find<Button>("UndoButton").Click += delegate { editTarget=null; UndoEdit(false); };
            Find<Button>("RedoButton").Click += delegate { editTarget=null; UndoEdit(true); };
            // Un bouton désactivé n'affiche normalement pas son ToolTip. Nous le gardons visible
            // pour rappeler l'opération mémorisée et la portée exacte de l'historique en cours.
            ToolTipService.SetShowOnDisabled(Find<Button>("UndoButton"), true);
            ToolTipService.SetShowOnDisabled(Find<Button>("RedoButton"), true);
            // Subscribing keeps the buttons in step with the history; the direct call sets their
            // first state.
            editHistory.Changed += UpdateHistoryButtons;
            UpdateHistoryButtons();
        }
        private void UpdateHistoryButtons() {
            Button undo=Find<Button>("UndoButton"), redo=Find<Button>("RedoButton");
            // Both buttons are disabled during a busy operation even when the history has entries.
            undo.IsEnabled=!busy && editHistory.CanUndo; redo.IsEnabled=!busy && editHistory.CanRedo;
            undo.ToolTip=Ui.HelpTip(L10n.T("Annuler")+" · Ctrl+Z"+(
                editHistory.CanUndo ? "\n" + L10n.T(editHistory.UndoLabel) : "\n" + L10n.T("Aucune opération à annuler.")
            )+"\n"+HistoryHelp(), 480);
            redo.ToolTip=Ui.HelpTip(L10n.T("Rétablir")+" · Ctrl+"+L10n.T("Maj")+"+Z"+(
                editHistory.CanRedo ? "\n" + L10n.T(editHistory.RedoLabel) : "\n" + L10n.T("Aucune opération à rétablir.")
            )+"\n"+HistoryHelp(), 480);
        }
        /// <summary>
        /// Discards the returned Task. With no owner, the confirmation dialog uses the main window.
        /// </summary>
        private void DeleteSelection(string[] paths,bool permanent){ DeleteSelectionAsync(paths,permanent,null); }
        private async Task DeleteSelectionAsync(string[] paths,bool permanent,Window owner){
            // A busy state is reported with the same message as an empty selection.
            if(paths.Length==0||busy){ Status(L10n.T("Aucun élément à supprimer.")); return; }
            // `folders` is true if any path is a directory, and `manyFolders` if more than one is.
            // Example: [dirA, dirB, note.txt] gives many and manyFolders, so the first wording is
            // used with {0}=3.
            bool folders=paths.Any(Directory.Exists), many=paths.Length>1, manyFolders=paths.Count(Directory.Exists)>1;
            string subject=many ? L10n.F(manyFolders ? "Les {0} dossiers sélectionnés" : folders ? "Le dossier et les {0} autres éléments sélectionnés" : "Les {0} fichiers et dossiers sélectionnés",paths.Length) : L10n.T(folders ? "Le dossier " : "Le fichier ")+Desktop.BaseName(paths[0]);
            // Negative sizes are filtered out, so unknown items add nothing. Example: sizes 100,
            // -1 and 50 give 150.
            long size=paths.Select(Desktop.DisplaySize).Where(x=>x>=0).Sum();
            string host,sizeText;
            // Only the first path is tested. If it parses as an absolute URI whose local path has
            // a network host, the text says the data is shared and frees no space on this PC.
            sizeText=size>=0
                ? (System.Uri.TryCreate(paths[0],System.UriKind.Absolute,out System.Uri uri)&&NetworkPath.TryHost(uri.LocalPath,out host)
                    ? L10n.F(L10n.T("{0} de données partagées")+"\n"+L10n.T("Cette taille n’est pas ajoutée à l’espace libre de ce PC."),Ui.Bytes(size))
                    : L10n.F(L10n.T("{0} à supprimer"),Ui.Bytes(size)))
                : L10n.T("Taille inconnue — élément probablement déjà supprimé");

            // Title, message and accept button all depend on two things: whether the delete is
            // permanent, and whether the paths belong to an installed package.
            TaskDialogResult result=await Ui.TaskDialogAsync(owner ?? window,
                permanent ? L10n.T("Confirmer la suppression définitive")
                    : (PackageInstaller.BelongsToInstalledPackage(paths)
                        ? L10n.T("Les fichiers d’une application installée ne peuvent pas aller à la Corbeille")
                        : L10n.T("Confirmer la mise à la corbeille")),
                subject+" "+L10n.T(folders ? "sera" : "seront")+" "+L10n.T(permanent ? "supprimé définitivement." : (PackageInstaller.BelongsToInstalledPackage(paths)
                    ? "protégé(s), puis désinstallé(s) avec Windows."
                    : "déplacé(s) dans la corbeille. Vous pourrez le(s) restaurer tant que la corbeille n’est pas vidée."))+
                "\n\n"+sizeText+(permanent ? "\n\n"+L10n.T("Cette opération est irréversible.") : ""),
                TaskDialogCommonButtons.None,
                new[]{
                    new TaskDialogButton(Convert.ToInt32(permanent ? ButtonType.Yes : ButtonType.Ok),
                        L10n.T(permanent ? "Oui, supprimer" : (PackageInstaller.BelongsToInstalledPackage(paths) ? "Continuer avec le désinstalleur Windows" : "Mettre à la corbeille"))),
                    new TaskDialogButton(Convert.ToInt32(ButtonType.Cancel),L10n.T("Annuler"))},
                VistaTaskDialogIcon.Warning);
            // Permanent deletion accepts with Yes and the recycle bin with Ok; any other result,
            // including closing the dialog, aborts.
            if(result.ButtonId!=Convert.ToInt32(ButtonType.Yes)&&result.ButtonId!=Convert.ToInt32(ButtonType.Ok)) return;

            // Package files are handed to Windows uninstall; nothing is deleted here.
            if(PackageInstaller.BelongsToInstalledPackage(paths)){ PackageInstaller.RequestWindowsUninstall(owner ?? window,paths); return; }

            // The pane is captured now, so the finally block refreshes this pane even if the
            // active pane changes during the await.
            FilePane pane=activePane;
            if(pane==null||pane.HasPendingEdit){ Status(L10n.T("Enregistrez ou annulez d’abord la modification affichée.")); return; }
            // SetBusy(true) shows the progress text and blocks the other busy-gated actions until
            // the finally block.
            cancellation=new CancellationTokenSource(); SetBusy(true,L10n.T(permanent?"Suppression définitive…":"Mise à la corbeille…"));
            try{
                int success=0;
                await Task.Run(()=>{
                    for(int i=0;i<paths.Length;i++){
                        // Cancellation is checked only before each item, so the item in progress
                        // finishes and earlier items stay deleted.
                        cancellation.Token.ThrowIfCancellationRequested();
                        Dispatch(delegate{Status(L10n.F(permanent?L10n.T("Suppression définitive {0}/{1}"):L10n.T("Mise à la corbeille {0}/{1}"),i+1,paths.Length));});
                        if(permanent) MountUndoLog.DeletePermanently(paths[i]); else MountUndoLog.MoveToRecycleBin(paths[i]);
                        // Counts only items that returned without throwing. The first exception
                        // stops the loop and goes to the catch blocks, which skip the broadcast.
                        success++;
                    }
                    // Listeners are told about every path only after the whole loop succeeds.
                    Broadcast("PathsDeleted", paths);
                },cancellation.Token);
                Status(L10n.F(permanent?L10n.T("Suppression définitive de {0} élément(s)."):(PackageInstaller.BelongsToInstalledPackage(paths)?L10n.T("Désinstallation de {0} élément(s)."):L10n.T("Mise à la corbeille de {0} élément(s).")),success));
                // A history entry is added only for recycle-bin moves that include a path inside
                // an application folder.
                if(!permanent && paths.Any(PackageInstaller.IsInAppFolder))
                    editHistory.Add(L10n.T("désinstallation")+" · "+L10n.F(L10n.T("{0} élément(s)"),success),new HistoryAction("désinstallation",L10n.T("désinstallation"),L10n.F(L10n.T("{0} élément(s)"),success),paths,null,false));
            }catch(OperationCanceledException){Status(L10n.T("Suppression interrompue. Les éléments déjà traités peuvent être partiellement supprimés."));}
            catch(Exception ex){Status(L10n.T("Suppression ")+L10n.T(paths.Length==1?"élément":"éléments")+L10n.T(" impossible : ")+ex.Message);}
            finally{SetBusy(false,null);pane.Refresh();RefreshDriveSpaceAsync();BuildPlaces();Ui.CompactProcessMemory();}
        }
        private void OpenPlace(string path){
            // The store is consulted only for paths that have a host, so local paths never touch
            // it.
            string host; PersonalItem item=NetworkPath.HostOf(path)==null?null:store.Read().Find(path);
            // Network hosts, share roots and folders stored as directories are navigated without
            // checking the disk first. Local paths are then tried as a folder, then as a file, and
            // otherwise reported as unreachable.
            if(NetworkPath.TryHost(path,out host)|| NetworkPath.IsShareRoot(path) || (item!=null && item.Kind=="directory")){ activePane.Navigate(path,true); return; }
            if(Directory.Exists(path)){ activePane.Navigate(path,true); return; }
            if(File.Exists(path)){ activePane.OpenFile(path); return; }
            Status(L10n.T("L’élément n’est plus accessible : ")+path);
        }

        /// <summary>
        /// Builds a quick-access button: icon and caption, tooltips, context menu additions, and
        /// drag-and-drop handlers.
        /// </summary>
        private void DecorateFavorite(Button button,string caption,string path,Preferences settings) {
            PersonalItem configured=settings.Find(path);
            string host;
            bool network=NetworkPath.TryHost(path,out host);
            // Network entries are always folders. A local entry is a file only when the store says
            // "file", so entries without a stored kind start out as folders.
            bool directory=network || configured==null || configured.Kind!="file";
            FileItem item=new FileItem{ FullPath=path, Name=caption, IsDirectory=directory,
                IconColor=directory ? (configured!=null && !string.IsNullOrEmpty(configured.Color) ? configured.Color : "#B68932") : "#7A8796" };
            StackPanel row=new StackPanel { Orientation=Orientation.Horizontal };
            MenuItem folderMenu=null;
            Image icon;
            // Local folders get a thumbnail icon and the custom-icon menu at the top of the
            // context menu. That menu is disabled while busy.
            if(directory && !network) {
                icon=new ThumbnailImage { DataContext=item }; icon.SetValue(ThumbnailImage.IconOnlyProperty,true);
                Func<FileItem> selected=() => item; Func<Window> owner=() => window; Func<bool> usable=() => !busy;
                folderMenu=CustomFolderIcon.Menu(selected,owner,usable,Status);
                ((ItemsControl)button.ContextMenu).Items.Insert(0,folderMenu);
            } else
                icon=new Image { Source=network ? NetworkSidebar.ComputerIcon() : (ImageSource)new FileIcon().Convert(item,typeof(ImageSource),null,CultureInfo.CurrentCulture) };
            // Only the plain image gets a fixed 20×20 size.
            if(!(icon is ThumbnailImage)) icon.Width=icon.Height=20;
            icon.Margin=new Thickness(0,0,8,0);
            row.Children.Add(icon);
            // Un favori enregistré sans type s'affiche d'abord comme dossier ;
            // Windows est ensuite consulté pour le classer comme dossier ou fichier.
            if(folderMenu!=null && (configured==null || string.IsNullOrEmpty(configured.Kind)) && NetworkPath.HostOf(path)==null)
                ResolveLegacyFavoriteFile(button,row,item,folderMenu);
            TextBlock text=new TextBlock { Text=caption, VerticalAlignment=VerticalAlignment.Center };
            L10n.KeepData(text);
            row.Children.Add(text);
            button.Content=row;
            button.ToolTip=Ui.HelpTip(path+"\n"+L10n.T("Glissez avec le bouton gauche pour réordonner l’accès rapide."),480);
            if(network) {
                button.ToolTip=NetworkSidebar.HostTip(host);
                // The "ping" tag check stops the heading and ping entry from being added again
                // each time the menu opens.
                button.ContextMenuOpening += delegate {
                    if(button.ContextMenu.Items.OfType<MenuItem>().Any(i=>(string)i.Tag=="ping")) return;
                    NetworkSidebar.AddDeviceHeading(button.ContextMenu,caption,host);
                    MenuItem ping=new MenuItem{ Header=L10n.T("Effectuer un Ping…"), Tag="ping" }; ping.Click += delegate { PingDialog.Show(window,host,caption); };
                    ((ItemsControl)button.ContextMenu).Items.Add(ping);
                };
            }
            // Drag state lives in these captured locals, one set per button.
            button.AllowDrop=true; Point start=new Point(); bool pressed=false;
            button.PreviewMouseLeftButtonDown += (s,e) => { start=e.GetPosition(button); pressed=true; };
            button.PreviewMouseLeftButtonUp += (s,e) => pressed=false;
            button.PreviewMouseMove += (s,e) => {
                if(!pressed || e.LeftButton!=MouseButtonState.Pressed || busy) return;
                Point p=e.GetPosition(button);
                // A drag starts only once the pointer moves past the system threshold on at least
                // one axis. Example: with a threshold of 4, moves of 3 and 2 do not start one.
                if(Math.Abs(p.X-start.X)<SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(p.Y-start.Y)<SystemParameters.MinimumVerticalDragDistance) return;
                // Resetting `pressed` limits each press to one drag. Releasing capture lets
                // DoDragDrop track the mouse.
                pressed=false; button.ReleaseMouseCapture();
                DragDrop.DoDragDrop(button,new DataObject(QuickAccessDragFormat,path),DragDropEffects.Move);
                e.Handled=true;
            };
            QuickAccessGroup group=settings.QuickAccessGroupFor(path);
            // The drop target gets the favorite's group id, or null when it is ungrouped.
            EnableQuickAccessDrop(button,group==null?null:group.Id,path);
        }

        private async void ResolveLegacyFavoriteFile(Button button,StackPanel row,FileItem item,MenuItem folderMenu) {
            try {
                // Classification runs on the thread pool; a null kind means it could not be
                // determined, and the button stays as it is.
                string path=item.FullPath; string kind=await Task.Run(()=>ItemClassifier.ClassifyIfAvailable(path)); if(kind==null) return;
                // Bumping IconVersion lets bound icons redraw for the new IsDirectory value.
                bool directory=kind=="directory"; item.IsDirectory=directory; item.IconVersion++;
                // A confirmed folder only shows its menu again; the store is left without a kind
                // in that case.
                if(directory) { folderMenu.Visibility=Visibility.Visible; return; }
                folderMenu.Visibility=Visibility.Collapsed;
                // The first child is the icon built in DecorateFavorite; it is switched to a 20×20
                // file icon.
                if(row.Children.Count>0 && row.Children[0] is Image image) {
                    image.Source=(ImageSource)new FileIcon().Convert(item,typeof(ImageSource),null,CultureInfo.CurrentCulture);
                    image.Width=image.Height=20; image.Margin=new Thickness(0,0,8,0);
                }
                store.UpdateKind(path,kind);
                object pinned=button.Tag;
                if(pinned!=null) button.Tag=pinned.GetType().GetProperty("Path").GetValue(pinned,null)+"|"+kind;
            } catch { }
        }

        /// <summary>
        /// Returns the new full path, or null when nothing was renamed.
        /// </summary>
        private async Task<string> RenameItemAsync(FilePane pane,string path,string name) {
            string old=Desktop.BaseName(path), parent=Path.GetDirectoryName(path);
            // Names ending in ".RBDB" go through MountFileMetadata formatting; other names are
            // passed with the old name to RenameConventions.PreserveOriginal.
            string target=name.EndsWith(".RBDB",StringComparison.OrdinalIgnoreCase)
                ? MountFileMetadata.FormatManagedName(name)
                : RenameConventions.PreserveOriginal(old,name);
            // The comparison ignores case, so a case-only change such as "Report.txt" to
            // "report.txt" is treated as no change.
            if(string.Equals(target,old,StringComparison.OrdinalIgnoreCase)) return null;
            if(target.Length==0) { Status(L10n.T("Indiquez le nom du nouvel élément.")); return null; }
            // Read-only or offline items, or a missing rename permission, send the rename to the
            // privileged helper; otherwise it runs in-process.
            if((DesktopContextMenu.GetAttributes(path)&(FileAttributes.ReadOnly|FileAttributes.Offline))!=0 || !Ui.HasRenamePermission(path)) {
                // If elevation is declined, the status shows either a cancellation or the
                // decision's message filled in with the new name.
                PrivilegeDecision decision=await PrivilegeManager.DecideForFilesystemWriteAsync(window,store,new[]{target},true);
                if(!decision.Elevate) {
                    Status(decision.Cancelled ? L10n.T("Renommage annulé.") : L10n.F(decision.Message,target));
                    return null;
                }
                PrivilegedFilesystemRequest request=new PrivilegedFilesystemRequest();
                request.Operation="rename"; request.Paths=new[]{path}; request.DestinationDirectory=parent; request.NewNames=new[]{target};
                // The helper receives this process id along with the operation, source path,
                // folder and new name.
                request.ClientPid=System.Diagnostics.Process.GetCurrentProcess().Id;
                try { await PrivilegeManager.ExecuteAsync(request); }
                catch(Exception ex) {
                    // A protected-file refusal opens the administrator settings for the chosen
                    // strategy; other errors just report their message.
                    if(SecureCopyService.IsProtectedFileWrite(ex)) {
                        PrivilegeManager.OpenAdministratorSettings(decision.Strategy);
                        Status(L10n.F(L10n.T("Accès refusé. L’élévation administrateur est requise avec la stratégie {0}. Vérifiez l’environnement d’élévation puis réessayez."),PrivilegeManager.StrategyLabel(decision.Strategy)));
                    } else Status(L10n.F(L10n.T("Renommage refusé : {0}"),ex.Message));
                    return null;
                }
                FlaggedFolderStore.Invalidate();
                // After an elevated rename, the flagged-folder cache is invalidated and listeners
                // get a completion notice with an empty path list.
                Broadcast("CopyCompleted", System.Array.Empty<string>());
            } else {
                // The direct rename runs inside PreservingGroupAttributes.
                try { Ui.PreservingGroupAttributes(path,()=>Desktop.Rename(path,target)); }
                catch(Exception ex){Status(L10n.F(L10n.T("Renommage refusé : {0}"),ex.Message)); return null;}
            }
            PersonalItem exact = store.Read().Find(path);
            bool folder = Directory.Exists(Path.Combine(parent, target)), ok;
            // An exact store entry is renamed as is. Otherwise old and new paths are passed as
            // folder prefixes ending in a backslash. Example: "C:\A\Old" becomes "C:\A\Old\" →
            // "C:\A\New\".
            if (exact != null) ok = store.ReplaceForRename(path, Path.Combine(parent, target));
            else {
                ok = store.ReplaceForRename(path.TrimEnd('\\') + "\\", Path.Combine(parent, target).TrimEnd('\\') + "\\");
            }
            // The rename broadcast and the icon-folder rename happen only when the store reported
            // a replacement.
            if (ok) {
                Broadcast("PathRenamed", new object[] { path, Path.Combine(parent, target), folder ? "directory" : "file" });
                DesktopFolderCustomization.RenameIconFolder(path,Path.Combine(parent,target));
            }
            // The history entry is always recorded and references the store.
            editHistory.Add(L10n.T("renommage de ")+old, new HistoryAction("renommage",L10n.T("renommage"),L10n.F(L10n.T("{0} renommé en {1}"),old,target),new[]{path},new[]{Path.Combine(parent,target)},false){References=store});
            // The known old→new pair updates this pane without a rescan, then the renamed row is
            // selected.
            pane.ApplyKnownChanges(new[]{Tuple.Create(path,Path.Combine(parent,target))},new string[0],null,null,false);
            pane.SelectKnownPath(Path.Combine(parent,target));
            // Tabs showing the renamed folder follow the move, and the desktop folder sync entry
            // moves with it.
            FollowFolderMoves(new[]{Tuple.Create(path,Path.Combine(parent,target))});
            DesktopFolderSyncStore.Move(path,Path.Combine(parent,target));
            // Places are rebuilt only once the drive places panel exists.
            if(drivePlaces!=null) BuildPlaces();
            Status(L10n.F(L10n.T("{0} renommé en {1}"),old,target));
            return Path.Combine(parent,target);
        }
        private void ConfigureDiskTools() {
            Find<MenuItem>("DiskPartitionsMenu").Click += delegate { DiskLayoutDialog.Show(window,store); };
            // Only one disk usage window exists at a time. Its deletion callback removes the
            // deleted paths from every tab on both sides and rebuilds places. Each click restores
            // the window if minimized and activates it.
            Find<MenuItem>("DiskUsageMenu").Click += delegate { if(diskUsage==null){diskUsage=new DiskUsageDialog(window,activePane==null?null:activePane.CurrentPath,new Action<DiskUsageEntry>(UpdateMissing),paths=>{foreach(FilePane pane in left.All){pane.ApplyKnownChanges(new Tuple<string,string>[0],paths,null,null,false);}foreach(FilePane pane in right.All){pane.ApplyKnownChanges(new Tuple<string,string>[0],paths,null,null,false);}BuildPlaces();});diskUsage.Window.Closed+= delegate{diskUsage=null;};} diskUsage.Window.Show(); if(diskUsage.Window.WindowState==WindowState.Minimized)diskUsage.Window.WindowState=WindowState.Normal; diskUsage.Window.Activate(); };
        }
        private async Task<FilePane> OpenDiskUsageFolderAsync(string folder) {
            // Focus goes to activePane after the folder is opened.
            FilePane opened = await OpenFolderAsync(folder); activePane.FocusPane(); return opened;
        }
        private async void RevealDiskUsageEntry(DiskUsageEntry entry) {
            // Folders are opened directly; for a file, its parent folder is opened and the file is
            // then selected.
            FilePane pane=await OpenDiskUsageFolderAsync(entry.IsFolder ? entry.FullPath : Path.GetDirectoryName(entry.FullPath));
            if(!entry.IsFolder) pane.SelectKnownPath(entry.FullPath);
        }
        private DuplicateTab[] ScannableTabs(TabbedPane pane,string side) {
            // Keeps each tab of one side whose path is not blank and has no network host; the
            // tab's index and side label are kept for the results.
            return pane.All.Select((browser,index)=>new DuplicateTab(browser,side,index)).Where(tab=> !string.IsNullOrWhiteSpace(tab.Path) && !NetworkPath.TryHost(tab.Path,out string host)).ToArray();
        }
        private async void FindDuplicates() {
            if(busy) return;
            DuplicateTab[] leftTabs=ScannableTabs(left,DupStrings.Left), rightTabs=ScannableTabs(right,DupStrings.Right);
            if(leftTabs.Length==0 && rightTabs.Length==0){MessageBox.Show(window,DupStrings.NoFolders,L10n.T("Recherche de doublons"),MessageBoxButton.OK,MessageBoxImage.Information);return;}
            // When network access is unlocked, the user chooses how personal files are treated.
            // Include keeps only tabs with a machine path, Exclude keeps only tabs without one,
            // and Cancel stops the search.
            if(store.IsNetworkUnlocked) {DuplicateScanOptionsDialog.PersonalFilesBehavior rule=await Ui.AskPersonalFilesBehaviorAsync(window,L10n.T("Recherche de doublons")+" — " + L10n.T("emplacements du PC uniquement"),()=>store.Read()); if(rule==DuplicateScanOptionsDialog.PersonalFilesBehavior.Cancel) return; if(rule==DuplicateScanOptionsDialog.PersonalFilesBehavior.Include) { leftTabs=leftTabs.Where(tab=>Desktop.MachinePath(tab.Path)!=null).ToArray(); rightTabs=rightTabs.Where(tab=>Desktop.MachinePath(tab.Path)!=null).ToArray(); } else if(rule==DuplicateScanOptionsDialog.PersonalFilesBehavior.Exclude) { leftTabs=leftTabs.Where(tab=>Desktop.MachinePath(tab.Path)==null).ToArray(); rightTabs=rightTabs.Where(tab=>Desktop.MachinePath(tab.Path)==null).ToArray(); }}
            // Scans one folder: items hidden by pane permissions and items classified as links are
            // left out, guarded items are handled by IsGuarded, and the skip counts are returned.
            Func<string,bool,string,string[],List<DuplicateEntry>,PathPolicy.DirectoryScanLimit> scan=delegate(string path,bool includeSubfolders,string sidePrefix,string[] allowedExtensions,List<DuplicateEntry> entries){ ClassifiedDirectory classified=ItemClassifier.Classified(path); Dictionary<string,ClassifiedItem> kinds=classified.Items.ToDictionary(i=>i.Path,StringComparer.OrdinalIgnoreCase); DesktopItemPermissions permissions=new DesktopItemPermissions(DesktopItemPermissions.Pane); PathPolicy.DirectoryScanLimit skipped=new PathPolicy.DirectoryScanLimit(); AddDuplicateFiles(path,includeSubfolders,sidePrefix,allowedExtensions,entries,item=>{ClassifiedItem exact;return !permissions.ShouldHide(item) && (!kinds.TryGetValue(item.FullName,out exact) || !exact.IsLink);},skipped,item=>ItemClassifier.IsGuarded(path,item),activePane.AllowLimited); return skipped;};
            PathPolicy.DirectoryScanLimit skippedRoots=new PathPolicy.DirectoryScanLimit(),skippedDetails=new PathPolicy.DirectoryScanLimit();
            // The tab arrays go by ref, so preparation can narrow them; a null result means the
            // scan was abandoned.
            DuplicateScanCollection scanned=await PrepareDuplicateScanAsync(window,ref leftTabs,ref rightTabs,null,delegate(DuplicateTab tab,bool includeSubfolders,PathPolicy.DirectoryScanLimit skipped,List<DuplicateEntry> entries){return scan(tab.Path,includeSubfolders,tab.Side,null,entries);},skippedRoots,skippedDetails);
            if(scanned==null)return;
            var options=new DuplicateFilterOptions();
            List<DuplicateEntry> entries=scanned.Entries;
            // Filter choices come from the entries actually found.
            options.ExtensionGroups=ExtensionGroups(entries).ToArray();
            options.DateGroups=DateGroups(entries).ToArray();
            options.SizeRanges=SizeRanges(entries).ToArray();
            // The omitted count adds together the omitted roots and skipped items from the
            // collection and from both skip counters.
            DuplicateResultDialog.Show(window,leftTabs,rightTabs,options,CompareDuplicates,scanned.OmittedRoots+scanned.SkippedItems+skippedRoots.SkippedItems+skippedDetails.SkippedItems,(criteria,omitted,reusableEntries,title,progress,token)=>scanDatabaseDuplicatesAsync(criteria,title,reusableEntries,omitted,options.SameByteSize,ignoreCase:false,progress:progress,token:token));
        }
        private void RefreshKnownRenames(IEnumerable<Tuple<string,string>> moves,FilePane selectPane=null,string selectPath=null) {
            Tuple<string,string>[] changes=moves.ToArray();
            // Every tab on both sides gets the same moves, so any tab showing these items updates
            // without a rescan.
            foreach(FilePane tab in left.All.Concat(right.All)) tab.ApplyKnownChanges(changes,new string[0],null,null,false);
            FollowFolderMoves(changes);
            if(selectPane!=null) selectPane.SelectKnownPath(selectPath);
        }
        private void RefreshBatchRows(BatchTextOperation operation,bool forward) {
            // Name edits become path moves. Example: r.Path "C:\D\a.txt" with After "b.txt" maps
            // a.txt→b.txt when forward and b.txt→a.txt when reversed.
            if(operation.Key== "Name") { RefreshKnownRenames(operation.Applied.Select(r=>Tuple.Create(forward?r.Path:System.IO.Path.Combine(System.IO.Path.GetDirectoryName(r.Path),r.After),forward?System.IO.Path.Combine(System.IO.Path.GetDirectoryName(r.Path),r.After):r.Path))); return; }
            // Other keys update one column value per path, using After when forward and Before
            // when reversed.
            Dictionary<string,Dictionary<string,string>> changes=operation.Applied.ToDictionary(r=>r.Path,r=>new Dictionary<string,string>{{operation.Key,forward?r.After:r.Before}},StringComparer.OrdinalIgnoreCase);
            // Lengths use AfterLength when forward and the General value's length when reversed.
            var lengths=operation.Applied.ToDictionary(r=>r.Path,r=>forward?r.AfterLength:r.General.Length,StringComparer.OrdinalIgnoreCase);
            foreach(FilePane pane in left.All.Concat(right.All)) pane.ApplyKnownChanges(new Tuple<string,string>[0],new string[0],changes,lengths,false);
        }
        private void EditBatch(FilePane pane,string key) {
            // Does nothing while busy or with an empty selection; paths keep their display order
            // for the dialog.
            if(busy) return; string[] paths=pane.SelectedPathsInDisplayOrder(); if(paths.Length==0) return;
            // ExecuteTextPlanAsync applies the plan off the UI thread, refreshes the rows and
            // records the change in the history.
            BatchTextDialog.Show(window,paths,key,store,ExecuteTextPlanAsync);
        }
    }
}

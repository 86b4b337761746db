/*
 * Runs a paste, copy or move into a pane. The transfer is planned on the thread pool, conflicts
 * are asked about, and the copy runs with a journal. Afterwards the annotations and clipboard are
 * updated, the result is shown, and undo and redo are registered from that journal. The same
 * partial class disconnects a Wi-Fi mounted drive and handles window closing. The fields busy,
 * cancellation and closeAfterCopy link these paths: PasteOrMove's finally clears cancellation and
 * closes the window when OnClosing asked for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButtons = System.Windows.MessageBoxButton;

namespace ExplorateurPlus
{
    public sealed partial class ExplorerController {
        /// <summary>
        /// Returns without any message when another operation is busy or no pane is given.
        /// Clipboard pastes get extra clipboard handling, directMove is passed on to the engine,
        /// and duplicateInPlace makes the planner use the configured duplicate-file suffix.
        /// </summary>
        async Task PasteOrMove(FilePane destinationPane, string[] sources, string destination, bool move, bool fromClipboard, bool directMove = false, CancellationToken macroCancellation = default, bool duplicateInPlace = false){
            if(busy || destinationPane==null)
                return;
            // A blank destination, or one that NetworkPath.TryHost accepts, stops here with a
            // prompt to open a shared folder.
            if(string.IsNullOrWhiteSpace(destination) || NetworkPath.TryHost(destination, out string connectionError)){
                Status(L10n.T("Ouvrez un dossier partagé pour choisir la destination."));
                return;
            }
            // A null list becomes empty, and ToArray gives a new array, which is the one later
            // compared with the clipboard.
            sources=(sources??new string[]{}).ToArray();
            if(fromClipboard)
                HighlightClipboardAction("PasteButton");
            // A cancellable macro token is linked so that stopping the macro also stops this
            // transfer. The source is kept in the field that OnClosing tests to know whether a
            // transfer can be cancelled.
            cancellation=macroCancellation.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(macroCancellation) : new CancellationTokenSource();
            var token=cancellation.Token;
            SetBusy(true);
            lastResult=null;
            reportButton.Visibility=Visibility.Collapsed;
            SetText("TransferTitle", move ? "Préparation du déplacement…" : "Préparation de la copie…");
            SetText("CountLabel", "Analyse des fichiers et des conflits");
            SetText("PercentLabel", "…");
            SetText("SourceLabel", string.Join(" ; ", sources));
            SetText("DestinationLabel", destination);
            SetText("TransferDetail", "Calcul du nombre de fichiers et du volume à transférer…");
            // An animation running on Value would override a local value, so it is removed before
            // the bar is reset to zero.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value=0; bar.IsIndeterminate=true;
            Status((move ? "Préparation du déplacement vers " : "Préparation de la copie vers ")+destination);
            TransferJournal journal=null;
            CopyPlan plan=null; TransferAnnotations annotationBefore=null;
            try{
                var suffix=duplicateInPlace ? store.Read().DuplicateFileSuffix : null;
                // Planning runs off the UI thread and observes the token, so a cancel during the
                // scan ends in the OperationCanceledException handler.
                var plan2=await Task.Run(()=>CopyEngine.Plan(sources, destination, token, suffix));
                token.ThrowIfCancellationRequested();
                bar.IsIndeterminate=false;
                // The dialog appears only when the plan reports conflicts; otherwise a default
                // CopyPolicy is used. A null answer means the dialog was dismissed and is treated
                // as a cancellation.
                var policy=plan2.Conflicts>0 ? ConflictDialog.Ask(window, plan2) : new CopyPolicy();
                if(policy==null)
                    throw new OperationCanceledException();
                // Keeps remote drives whose mapped root is the destination or contains it. The
                // separator is appended so that a root "X:" matches "X:\a" but not "X:a".
                var ftpDrives=ftp.Active().Where(drive=>drive!=null && drive.Paths.Any(p=>{
                    var resultingSource=NormalizePath(p);
                    var destinationPath=NormalizePath(destination);
                    return destinationPath.Equals(resultingSource,PathComparison) || destinationPath.StartsWith(resultingSource+Path.DirectorySeparatorChar,PathComparison);
                })).ToArray();
                Action refreshTransferredRemote=null;
                Action<string,long,CancellationToken> verifyUpload=null;
                // Both callbacks stay null unless a remote drive covers the destination.
                if(ftpDrives.Length>0){
                    // This is posted to the window's dispatcher because the journal may call it
                    // from the copy thread. It refreshes both panes once if any matching drive is
                    // currently shown.
                    refreshTransferredRemote=()=>window.Dispatcher.BeginInvoke(new Action(()=>{foreach(var drive in ftpDrives) if(ftp.Shows(drive)){left.Refresh();right.Refresh();return;}}));
                    // The drive that holds the written file checks with the remote server that
                    // the upload arrived whole (FtpDrive.VerifyUpload); a failed verification
                    // throws for that file.
                    verifyUpload=(remotePath,expectedSize,cancelled)=>{foreach(var drive in ftpDrives){if(!ftp.Shows(drive))continue;if(!drive.Paths.Any(root=>remotePath.StartsWith(root,StringComparison.OrdinalIgnoreCase)))continue;drive.VerifyUpload(remotePath,expectedSize,cancelled);}};
                    // Panes are refreshed before the copy starts, and directMove is turned off for
                    // remote destinations whatever the caller asked.
                    refreshTransferredRemote();
                    directMove=false;
                }
                // The journal is created only after planning and the conflict dialog succeed. A
                // cancellation before this point leaves it null, so the finally block registers no
                // undo.
                journal=new TransferJournal(TemporaryStorage.HistoryRoot(Path.GetDirectoryName(store.FilePath)), refreshTransferredRemote, verifyUpload);
                plan=plan2;
                token.ThrowIfCancellationRequested();
                Activate(destinationPane);
                destinationPane.Files.Focus();
                SetText("TransferTitle", move ? "Déplacement en cours…" : "Copie en cours…");
                var progress=new Progress<CopyProgress>(OnProgress);
                // Copy runs on the thread pool, without upload verification; the quick access
                // is refreshed back on the window's thread once it ends.
                var r=await Task.Run(()=>CopyEngine.ExecuteAsync(plan2, policy, progress, token, move, journal, directMove));
                RefreshQuickAccess();
                lastResult=r;
                // The annotation snapshot is taken before CopyAnnotationsToDestination changes the
                // store, so undo can return to it.
                annotationBefore=new TransferAnnotations(store.Read(), plan2);
                try{
                    // A failure here does not abort the operation: it is added to the report and
                    // counted as one more failed item.
                    store.Update(preferences=>preferences.CopyAnnotationsToDestination(plan2));
                }catch(Exception transferAnnotationError){
                    lastResult.Messages.Add("Valeurs personnelles et couleurs non transférées : "+transferAnnotationError.Message); lastResult.Failed++;
                }
                if(move && lastResult.RemovedDirectories.Count>0)
                    FollowFolderMoves(lastResult.RemovedDirectories);
                if(move && fromClipboard){
                    try{
                        // The clipboard is touched only if it still holds the same paths in the
                        // same order, compared case-insensitively, and is still marked as a move.
                        // Sources that still exist stay on the clipboard as a move; when none
                        // remain, it is cleared. Clipboard errors are swallowed.
                        if(Clipboard.ContainsFileDropList() && ClipboardMove() && Clipboard.GetFileDropList().Cast<string>().SequenceEqual(sources, StringComparer.OrdinalIgnoreCase)){
                            var remaining=sources.Where(p=>File.Exists(p) || Directory.Exists(p)).ToArray();
                            if(remaining.Length==0){Clipboard.Clear();SetText("ClipboardLabel","Déplacement terminé");}
                            else SetFileClipboard(remaining,true);
                        }
                    }catch(Exception){}
                }
                bar.IsIndeterminate=false;
                bar.BeginAnimation(RangeBase.ValueProperty,null);
                // A cancelled transfer leaves the bar where progress stopped.
                if(!lastResult.Cancelled)
                    bar.Value=100;
                SetText("PercentLabel", lastResult.Cancelled ? "Arrêtée" : "100 %");
                var completed=move ? "Déplacement terminé" : "Copie terminée";
                SetText("TransferTitle", lastResult.Cancelled ? (move ? "Déplacement annulé" : "Copie annulée") : (lastResult.Failed>0 ? completed+" avec des erreurs" : completed));
                // The first figure is Moved for a move and Copied for a copy; skipped and failed
                // counts follow.
                SetText("CountLabel", string.Format(L10n.T("{0} {1} · {2} ignoré(s) · {3} erreur(s)"), move ? lastResult.Moved : lastResult.Copied, move ? "déplacé(s)" : "copié(s)", lastResult.Skipped, lastResult.Failed));
                SetText("SourceLabel", string.Join(" ; ", plan2.Sources));
                SetText("DestinationLabel", plan2.Destination);
                // The duration is shown with one decimal, so 2.34 s appears as "2.3 s". The
                // warning part is added only when the plan has notices.
                SetText("TransferDetail", string.Format(L10n.T("{0:0.0} s · {1} dossier(s) créé(s){2} · Le bilan détaille les fichiers ignorés et les erreurs."), lastResult.Duration.TotalSeconds, lastResult.DirectoriesCreated, plan2.Notices.Count>0?" · "+plan2.Notices.Count+" avertissement(s)":""));
                reportButton.ToolTip=Ui.LastOperationTip(lastResult);
                reportButton.Visibility=Visibility.Visible;
                // Cancellation takes priority; then any failure or plan notice points the user to
                // the report.
                Status(lastResult.Cancelled ? "Transfert annulé · Les fichiers déjà transférés sont conservés." : lastResult.Failed>0 || plan2.Notices.Count>0 ? "Opération terminée · Consultez le bilan pour les détails." : "Opération terminée.");
            }catch(OperationCanceledException){
                SetText("TransferTitle", "Collage annulé");SetText("CountLabel", "Aucun transfert démarré");SetText("TransferDetail", "Le collage a été annulé pendant sa préparation.");SetText("PercentLabel", "0 %");Status(L10n.T("Collage annulé."));
            }catch(Exception ex){
                SetText("TransferTitle", move ? "Déplacement impossible" : "Copie impossible");SetText("CountLabel", "L’opération n’a pas pu aboutir");SetText("TransferDetail", ex.Message);SetText("PercentLabel", "—");
                Status(L10n.T("Transfert impossible : ")+ex.Message);
            }finally{
                // Undo and redo are registered only when the journal recorded changes; a journal
                // without changes is disposed right away.
                if(journal!=null){
                    if(journal.HasChanges){
                        TransferAnnotations afterAnnotations=null;
                        // If this snapshot fails, afterAnnotations stays null, and undo and redo
                        // then skip restoring annotations.
                        try{afterAnnotations=new TransferAnnotations(store.Read(), plan);}catch(Exception annotationError){Status("Historique des valeurs personnelles indisponible : "+annotationError.Message);}
                        // The path pairs are removed directories plus moved entries as (source,
                        // destination). When the copy threw before producing a result, the list is
                        // empty.
                        var folders=(lastResult?.RemovedDirectories ?? new List<Tuple<string,string>>()).Concat((lastResult?.MovedEntries ?? new List<CopyEntry>()).Select(entry=>Tuple.Create(entry.Source, entry.Destination))).ToArray();
                        var recovery=journal;
                        // With true, references move from destination back to source, for undo.
                        // Pairs that involve remote drives also make those drives forget their cached
                        // listings (FtpMounts.RenameFavoriteTarget); the favourites follow every pair.
                        Action<bool> relocateFavorites=shortcutUndo=>{foreach(var moved in folders){FtpDrive fromDrive,toDrive;string fromRemote,toRemote;if(store.PathReferenceTransfer(moved.Item1,moved.Item2,ftp.Active(),out fromDrive,out fromRemote,out toDrive,out toRemote)){if(fromDrive!=null)ftp.RenameFavoriteTarget(fromDrive,fromRemote);if(toDrive!=null)ftp.RenameFavoriteTarget(toDrive,toRemote);}if(shortcutUndo?store.MovePathReferences(moved.Item2,moved.Item1):store.MovePathReferences(moved.Item1,moved.Item2))RefreshQuickAccess();}};
                        // Undo rolls the journal back on the thread pool, moves references back
                        // and restores the pre-transfer annotations. Redo replays, moves them
                        // forward and restores the post-transfer ones. The journal's Dispose is
                        // handed over with them.
                        editHistory.RecordApplied(move ? "le déplacement" : "la copie",
                            async()=>{await Task.Run(()=>recovery.Rollback());relocateFavorites(true);if(annotationBefore!=null&&afterAnnotations!=null)annotationBefore.Restore(store,afterAnnotations);},
                            async()=>{await Task.Run(()=>recovery.Replay());relocateFavorites(false);if(annotationBefore!=null&&afterAnnotations!=null)afterAnnotations.Restore(store,annotationBefore);},
                            recovery.Dispose);
                    }else journal.Dispose();
                }
                // These steps run on every exit path. Setting cancellation to null tells OnClosing
                // that no transfer can be cancelled any more. The window closes here when the user
                // confirmed closing during the transfer.
                bar.IsIndeterminate=false;
                SetBusy(false);
                cancellation.Dispose();cancellation=null;
                left.Refresh();right.Refresh();
                if(closeAfterCopy)window.Close();
            }
        }
        /// <summary>
        /// Refused while busy. The status message depends on whether DisconnectWifiMount returns
        /// true, and any exception is turned into a status message.
        /// </summary>
        async void DisconnectRemote(FreeboxStation device,string letter){
            if(busy){Status(L10n.T("Attendez la fin de l’opération avant de gérer les lecteurs réseau."));return;}
            SetBusy(true);
            try{
                var disconnected=await Task.Run(()=>DisconnectWifiMount(WifiDriveDialog.DeviceAddress(device),letter));
                RefreshMountedDrives();Status(string.Format(disconnected?BackupUi.T("Lecteur {0} déconnecté.","Drive {0} disconnected."):BackupUi.T("Le lecteur {0} n’est plus associé à cet équipement.","Drive {0} is no longer mapped to this device."),letter));
            }catch(Exception ex){Status(BackupUi.T("Déconnexion impossible · ","Could not disconnect · ")+ex.Message);}
            finally{SetBusy(false);}
        }
        /// <summary>
        /// Closing is handled in order: a running remote-drive disconnection, a pending backup
        /// report, then idle or busy.
        /// </summary>
        async void OnClosing(object s,System.ComponentModel.CancelEventArgs e){
            // While remote drives are being disconnected, every close request is refused.
            if(disconnectingFtp){e.Cancel=true;return;}
            if (window.Tag as string != "close-after-backup-abort" && backupManager != null && BackupManager.HasReportWorker)
            {
                // Tag is cleared first so that only a value set while the report runs queues the
                // second Close, and that Close skips this branch. BeginInvoke defers it because
                // WPF does not allow Close from inside Closing. e.Cancel is set before the await.
                e.Cancel = true;
                window.Tag = null;
                await backupManager.ReportWorkToAdministrator();
                if (window.Tag as string == "close-after-backup-abort")
                    window.Dispatcher.BeginInvoke(new Action(() => window.Close()));
                return;
            }
            // When idle without remote drives, the deferred sync copy is emitted and the settings
            // saved, ignoring errors, and the close goes ahead.
            if(!busy){
                var drives=ftp.Active();
                if(drives.Length==0){
                    try { DesktopFolderSyncStore.EmitDeferredSyncCopy(); store.Save(); } catch { }
                    return;
                }
                // With remote drives, the close is cancelled and every drive is disconnected in
                // the background; on success Close is called again, which runs this handler once
                // more. On failure a message is shown, the drive list is refreshed and the window
                // stays open.
                e.Cancel=true;disconnectingFtp=true;SetBusy(true);var closing=false;try{await Task.Run(()=>{foreach(var drive in drives)ftp.Disconnect(drive);});closing=true;}catch(Exception ex){WpfMessageBox.Show(window,ex.Message,BackupUi.T("Lecteurs distants","Remote drives"),WpfButtons.OK,System.Windows.MessageBoxImage.Information);RefreshMountedDrives();}finally{SetBusy(false);disconnectingFtp=false;}if(closing)window.Close();return;
            }
            e.Cancel=true;
            // Busy without a cancellation source means the work cannot be stopped, so only a
            // status is shown.
            if(cancellation==null){Status(L10n.T("Attendez la fin de l’opération avant de fermer Browser++."));return;}
            // Answering Yes sets closeAfterCopy and cancels, so the window closes from the finally
            // block of the running transfer once it stops.
            if(WpfMessageBox.Show(window,zipBusy ? BackupUi.T("Annuler la compression ZIP et fermer Browser++ ? L’archive précédente sera conservée.","Cancel ZIP compression and close Browser++? The previous archive will be preserved.") : L10n.T("Annuler la copie en cours et fermer l’explorateur ?\nLes fichiers déjà copiés seront conservés."),zipBusy ? "ZIP" : L10n.T("Copie en cours"),WpfButtons.YesNo,System.Windows.MessageBoxImage.Question)==MessageBoxResult.Yes){closeAfterCopy=true;Cancel();Status("L’application se fermera après l’arrêt du transfert.");}
        }
    }
}

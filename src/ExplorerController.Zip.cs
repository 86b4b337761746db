/*
 * Creates or updates a ZIP archive from a pane's selection, either in the current folder under a
 * default name or at a path chosen in a save dialog. A progress window stays open while a
 * background step plans the archive against the target. The user then confirms any replacement of
 * existing entries, and a second background step writes the archive and reports progress. Changes
 * go through a transfer journal, which is handed to the edit history for undo and redo once
 * creation succeeds. The shared busy flags and cancellation source are set for the run and reset
 * in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    public sealed partial class ExplorerController
    {
        public async Task CreateZipAsync(FilePane pane, bool quick)
        {
            // Does nothing while another operation is busy, or when there is no pane, no selection
            // or no current folder.
            if (busy||pane==null||pane.SelectedPaths().Length==0||pane.CurrentPath==null)return;
            var sources=pane.SelectedPaths();
            var selected=pane.Files.SelectedItem as FileItem;
            // The nullable flag is null when the selected list item is not a FileItem, so the
            // default name can rely on the sources alone.
            string defaultName=ZipFiles.DefaultName(sources,selected?.IsDirectory);
            string target;
            // Quick mode skips the dialog, and the target may already exist; if so, it is
            // completed rather than replaced.
            if(quick)target=Path.Combine(pane.CurrentPath,defaultName);
            else
            {
                // OverwritePrompt is off because an existing archive keeps its other entries;
                // conflicts are confirmed later, entry by entry, through the plan's replacement
                // count.
                var picker=new SaveFileDialog
                {
                    Title=BackupUi.T("Créer ou compléter un fichier ZIP","Create or update a ZIP file"),
                    Filter="ZIP (*.zip)|*.zip",
                    DefaultExt=".zip",AddExtension=true,OverwritePrompt=false,
                    FileName=defaultName,InitialDirectory=pane.CurrentPath
                };
                // Anything but true, whether cancel or a closed dialog, returns before any busy
                // state is set, so nothing needs resetting.
                if(picker.ShowDialog(window)!=true)return;
                target=picker.FileName;
            }

            // Kept in a field rather than a local so it can be reached outside this method;
            // finally disposes it and sets it back to null.
            cancellation=new CancellationTokenSource();
            var token=cancellation.Token;
            zipBusy=true;
            SetBusy(true);
            // Stays null until planning and confirmation succeed; a non-null journal in finally
            // means the history never took ownership, so it is disposed there.
            TransferJournal journal=null;
            bool dialogRunning=false;
            var dialog=Ui.Dialog(window,BackupUi.T("Compression ZIP","ZIP compression"),650);
            var panel=new StackPanel{Margin=new Thickness(22)};
            var label=Ui.Text(BackupUi.T("Analyse de la sélection…","Analyzing selection…"),14,"#192C43");
            panel.Children.Add(label);
            var bar=new ProgressBar{Height=9,IsIndeterminate=true,Margin=new Thickness(0,12,0,12)};
            panel.Children.Add(bar);
            panel.Children.Add(Ui.Text(target,12,"#64748B"));
            var cancel=Ui.Button(L10n.Cancel,CancelTransfer);
            panel.Children.Add(cancel);
            dialog.Content=panel;
            dialogRunning=true;
            // While the flag is set, every close attempt on the progress window is refused, so the
            // window only closes through finally.
            dialog.Closing+=(s,e)=>{if(dialogRunning)e.Cancel=true;};
            dialog.Show();

            try
            {
                Func<ZipPlan> analyze=()=>ZipFiles.Plan(sources,target,token);
                var plan=await Task.Run(analyze,token);
                // Rechecks after the plan returns, so a cancel requested during analysis stops
                // before any prompt or write.
                token.ThrowIfCancellationRequested();
                // Any answer other than Yes, including the default No, becomes a cancellation and
                // reaches the catch that reports the previous archive as kept.
                if(plan.Replacements>0 && MessageBox.Show(dialog,string.Format(BackupUi.T("{0} fichier(s) existent dans l’archive. Les remplacer ? Les autres entrées seront conservées.","{0} files already exist in the archive. Replace them? Other entries will be preserved."),plan.Replacements),BackupUi.T("Conflits ZIP","ZIP conflicts"),MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)
                    throw new OperationCanceledException();
                journal=new TransferJournal(TemporaryStorage.HistoryRoot(Path.GetDirectoryName(store.FilePath)),null,null);
                bar.IsIndeterminate=false;
                // Progress is built on the UI thread, so its callbacks run there; the percent is
                // clamped, e.g. 104 shows as 100 and -3 as 0.
                var progress=new Progress<ZipProgress>(value=>
                {
                    bar.Value=Math.Max(0,Math.Min(100,value.Percent));
                    label.Text=value.Phase+" · "+value.EntryIndex+"/"+value.EntryTotal+": "+value.Name;
                });
                await Task.Run(()=>ZipFiles.Create(plan,journal,progress,token),token);
                // From here the history owns the journal's undo, redo and disposal; clearing the
                // local stops finally from disposing it.
                editHistory.RecordApplied("la compression ZIP",journal.UndoAsync,journal.RedoAsync,journal.Dispose);
                journal=null;
                // Both panes are refreshed, then the originating pane reselects the new or updated
                // archive.
                left.Refresh();right.Refresh();
                await pane.RefreshAndSelectAsync(target);
                Status(BackupUi.T("Archive ZIP prête : ","ZIP archive ready: ")+target+(plan.Notices.Count>0?" · "+plan.Notices.Count+BackupUi.T(" élément(s) ignoré(s)"," skipped items"):""));
                if(plan.Notices.Count>0)MessageBox.Show(dialog,string.Join(Environment.NewLine,plan.Notices),BackupUi.T("Éléments ignorés","Skipped items"),MessageBoxButton.OK,MessageBoxImage.Information);
            }
            catch(OperationCanceledException){Status(BackupUi.T("Compression annulée. L’archive précédente est conservée.","Compression cancelled. The previous archive is preserved."));}
            catch(Exception ex){Status(BackupUi.T("Compression impossible : ","Compression failed: ")+ex.Message);MessageBox.Show(dialog,ex.Message,BackupUi.T("Compression ZIP","ZIP compression"),MessageBoxButton.OK,MessageBoxImage.Error);}
            finally
            {
                // The flag must be cleared before Close, otherwise the Closing handler would
                // cancel the close.
                dialogRunning=false;dialog.Close();
                if(journal!=null)journal.Dispose();
                zipBusy=false;
                SetBusy(false);
                cancellation.Dispose();
                cancellation=null;
                // This runs only after the busy state and cancellation source are cleared.
                if(closeAfterCopy)window.Close();
            }
        }

    }

}

/*
 * Builds the context menu for a file pane's column headers, runs the dialog that applies a saved
 * column profile to a directory tree, lists the file items behind realized list rows, and writes
 * item titles with undo support. The menu is rebuilt from the personal store each time it opens,
 * so profile entries and column check marks match the current state. Applying a profile scans
 * directories on a background task, then commits with cancellation refused, calls Restore with
 * false and notifies directory views. A cancellation arriving after the batch exists calls Restore
 * with true instead.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus {
    public sealed partial class FilePane:Border {
        void ShowHeaderMenu(GridViewColumnHeader header){
            // A header with no column takes its key from its Tag.
            string key=header.Column==null?(string)header.Tag:ColumnKey(header.Column);
            ContextMenu menu=new ContextMenu();
            // Runs on every opening and clears the menu first, so saved, renamed or deleted
            // profiles show up without rebuilding the menu by hand.
            Action populate=()=>{
                menu.Items.Clear();
                MenuItem fit=new MenuItem{Header=L10n.T("Ajuster la taille de la colonne")};
                fit.Click+=(s,e)=>FitColumn(key);
                menu.Items.Add(fit);
                MenuItem fitAll=new MenuItem{Header=L10n.T("Ajuster la taille de toutes les colonnes")};
                fitAll.Click+=(s,e)=>FitAllColumns();
                menu.Items.Add(fitAll);
                MenuItem saveLayout=new MenuItem{Header=L10n.T("Enregistrer le profil de colonnes…")};
                saveLayout.Click+=(s,e)=>AskSaveColumnProfile();
                menu.Items.Add(saveLayout);
                MenuItem applyLayout=new MenuItem{Header=L10n.T("Appliquer un profil de colonnes")};
                // If reading the profiles fails, only this submenu is disabled and the rest of the
                // menu still opens.
                try{
                    ColumnProfile[] profiles=personalStore.Read().ColumnProfiles.OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
                    foreach(ColumnProfile profile in profiles){
                        // Each click handler captures its own copy of the profile name.
                        string profileName=profile.Name;
                        MenuItem item=new MenuItem{Header=profileName};
                        L10n.KeepData(item);
                        // Failures while applying go to the status line instead of escaping the
                        // click handler.
                        item.Click+=(s,e)=>{try{AskApplyColumnProfile(profileName);}catch(Exception ex){status("Profil non appliqué : "+ex.Message);}};
                        applyLayout.Items.Add(item);
                    }
                    applyLayout.IsEnabled=profiles.Length>0;
                    // An empty profile list leaves the submenu disabled, with a tooltip saying a
                    // profile must be saved first.
                    if(profiles.Length==0)applyLayout.ToolTip=L10n.T("Enregistrez d’abord un profil de colonnes.");
                }catch{applyLayout.IsEnabled=false;}
                menu.Items.Add(applyLayout);
                MenuItem renameLayout=new MenuItem{Header=L10n.T("Renommer un profil de colonnes")};
                MenuItem deleteLayout=new MenuItem{Header=L10n.T("Supprimer un profil de colonnes")};
                foreach(ColumnProfile profile in personalStore.Read().ColumnProfiles.OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase)){
                    string name=profile.Name;
                    MenuItem rename=new MenuItem{Header=name,Icon=CommandIcons.Create("rename")};
                    L10n.KeepData(rename);rename.Click+=(s,e)=>AskRenameColumnProfile(name);
                    renameLayout.Items.Add(rename);
                    MenuItem delete=new MenuItem{Header=name,Icon=CommandIcons.Create("delete")};
                    L10n.KeepData(delete);
                    delete.Click+=(s,e)=>{
                        Window owner=Window.GetWindow(this);
                        // Any answer other than OK leaves the profile in place.
                        if(MessageBox.Show(owner,L10n.T("Supprimer le profil « ")+name+L10n.T(" » ? Les colonnes déjà appliquées aux dossiers seront conservées."),L10n.T("Supprimer un profil de colonnes"),MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK)return;
                        try{ChangeColumnProfiles(p=>p.RemoveColumnProfile(name));}catch(Exception ex){status(ex.Message);}
                    };
                    deleteLayout.Items.Add(delete);
                }
                renameLayout.IsEnabled=renameLayout.Items.Count>0;deleteLayout.IsEnabled=deleteLayout.Items.Count>0;
                menu.Items.Add(renameLayout);menu.Items.Add(deleteLayout);
                menu.Items.Add(new Separator());
                // Offers the first 15 known columns plus three columns found by key; every other
                // column is reached through the "Autres…" item.
                IEnumerable<FileColumn> basic=FileColumn.All.Take(15);
                FileColumn[] extra={FileColumn.Find("System.Media.Duration"),FileColumn.Find("Bitrate"),FileColumn.Find("System.Comment")};
                foreach(FileColumn f in basic.Concat(extra)){
                    string selected=f.Key;
                    // The Name column can never be unchecked, and each check mark reflects
                    // VisibleColumns at the moment the menu opened.
                    MenuItem entry=new MenuItem{Header=f.Label,IsCheckable=true,IsChecked=VisibleColumns.Contains(selected),IsEnabled=selected!="Name"};
                    // WPF toggles a checkable item before raising Click, so IsChecked already
                    // holds the new state.
                    entry.Click+=(s,e)=>SetColumnVisible(selected,entry.IsChecked);
                    menu.Items.Add(entry);
                }
                menu.Items.Add(new Separator());
                MenuItem moreCols=new MenuItem{Header=L10n.T("Autres…")};
                moreCols.Click+=(s,e)=>ChooseColumns();
                menu.Items.Add(moreCols);
            };
            menu.Opened+=delegate{populate();};
            // With no header, the menu is attached to the list itself.
            if(header!=null)header.ContextMenu=menu;else list.ContextMenu=menu;
        }
        sealed partial class ColumnProfileApplyDialog {
            public string target;
            public Window dialog;
            public RadioButton single, recursive;
            public string server;
            public TextBlock progress;
            public bool working, committing;
            public CancellationTokenSource cancellation;
            public Button apply, cancel;
            public FilePane pane;
            public string name;
            /// <summary>
            /// Idle closes the dialog, scanning requests cancellation, and committing ignores the
            /// request.
            /// </summary>
            public void Cancel(){
                if(!working){dialog.Close();return;}
                if(!committing)cancellation.Cancel();
            }
            /// <summary>
            /// Declared async void as a click handler, so every failure is caught below instead of
            /// reaching the caller.
            /// </summary>
            public async void Apply(){
                if(working)return;
                dialog.Title=L10n.T("Application du profil de colonnes…");
                working=true;apply.IsEnabled=single.IsEnabled=recursive.IsEnabled=false;cancel.Content=L10n.T("Annuler");
                cancellation=new CancellationTokenSource();
                CancellationToken token=cancellation.Token;
                // Reports are posted back to the UI context. The guard drops reports that arrive
                // after the commit starts or after the work ends.
                Progress<int> reports=new Progress<int>(count=>{if(working&&!committing)progress.Text=string.Format(L10n.T("{0} répertoire(s) trouvé(s)…"),count);});
                ColumnProfilePlan plan=null;
                ColumnProfileBatch batch=null;
                try{
                    // Cancelling during the scan surfaces here as OperationCanceledException,
                    // which closes the dialog without writing anything.
                    plan=await Task.Run(()=>ColumnProfileBatch.Scan(target,token,reports),token);
                    int total=plan.Paths.Count;
                    progress.Text=string.Format(L10n.T("Application du profil « {0} » à {1} répertoire(s)…"),name,total);
                    // Set before Apply starts, so none of the cancel paths can signal the token
                    // once writing begins.
                    committing=true;cancel.IsEnabled=false;
                    // Passing CancellationToken.None ensures the task always starts, while Apply
                    // itself still receives the scan's token.
                    batch=await Task.Run(()=>ColumnProfileBatch.Apply(pane.personalStore,name,plan.Paths,token),CancellationToken.None);
                    await Task.Run(()=>batch.Restore(pane.personalStore,false));
                    pane.personalStore.NotifyDirectoryViews(plan.Paths);
                    // Cleared before Close so that OnClosing does not veto the close.
                    working=committing=false;
                    dialog.DialogResult=true;dialog.Close();
                }catch(OperationCanceledException){
                    // batch is set only if ColumnProfileBatch.Apply returned, so the undo,
                    // Restore with true, runs only for a batch that was actually produced.
                    if(batch!=null){
                        await Task.Run(()=>batch.Restore(pane.personalStore,true));
                        pane.personalStore.NotifyDirectoryViews(plan.Paths);
                    }
                    // As on success, the flags are reset first or OnClosing would cancel the
                    // close.
                    working=committing=false;
                    dialog.DialogResult=false;dialog.Close();
                }catch(Exception ex){
                    // The source is disposed and set to null, so OnClosing and Escape skip it, and
                    // the controls are re-enabled so the user can retry or close.
                    working=committing=false;cancellation.Dispose();cancellation=null;
                    progress.Text=L10n.T("Application impossible : ")+ex.Message;
                    apply.IsEnabled=true;single.IsEnabled=recursive.IsEnabled=true;cancel.Content=L10n.T("Fermer");
                }
            }
            /// <summary>
            /// While work runs, closing is refused. During the scan it only requests cancellation,
            /// and the catch block then closes the dialog.
            /// </summary>
            public void OnClosing(object s,CancelEventArgs e){
                if(!working)return;
                e.Cancel=true;
                if(!committing&&cancellation!=null)cancellation.Cancel();
            }
            /// <summary>
            /// Mirrors Cancel for the Escape key and marks the key handled so it does not bubble
            /// further.
            /// </summary>
            public void Escape(object s,KeyEventArgs e){
                if(e.Key==Key.Escape){
                    if(!working)dialog.Close();
                    else if(!committing&&cancellation!=null)cancellation.Cancel();
                    e.Handled=true;
                }
            }
        }
        /// <summary>
        /// Walks the visual tree depth-first and yields the FileItem content of each ListViewItem
        /// found, without descending into it. Only rows that have containers in the tree are
        /// returned.
        /// </summary>
        static IEnumerable<FileItem> RealizedFiles(DependencyObject parent){
            int count=VisualTreeHelper.GetChildrenCount(parent);
            for(int i=0;i<count;i++){
                DependencyObject child=VisualTreeHelper.GetChild(parent,i);
                if(child is ListViewItem item){
                    if(item.Content is FileItem file)yield return file;
                }else
                    foreach(FileItem file in RealizedFiles(child))yield return file;
            }
        }
        /// <summary>
        /// Returns false without writing while a comment save is running. It returns true without
        /// writing when every distinct path already has the normalized title.
        /// </summary>
        async Task<bool> WriteTitlesAsync(FileItem[] selected,string text){
            if(savingComments)return false;
            string title=ItemComments.NormalizeTitle(text);
            string[] paths=selected.Select(item=>item.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Paths that differ only in case collapse into one entry, and the first item's comment
            // serves as the old value.
            Dictionary<string,string> oldComments=selected.GroupBy(item=>item.FullPath,StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group=>group.Key,group=>group.First().Comment,StringComparer.OrdinalIgnoreCase);
            if(oldComments.Values.All(comment=>ItemComments.ComparableTitle(comment)==title))return true;
            Dictionary<string,string> comments=paths.ToDictionary(path=>path,_=>title,StringComparer.OrdinalIgnoreCase);
            bool written=await WriteTitlesAsync(comments);
            // Nothing is recorded while history is replaying an undo or redo, and recording does
            // not depend on whether the write succeeded.
            if(History!=null&&!History.Running){
                Dictionary<string,string> undo=oldComments.Where(item=>ItemComments.ComparableTitle(item.Value)!=title).ToDictionary(item=>item.Key,item=>item.Value,StringComparer.OrdinalIgnoreCase);
                // Undo covers only paths whose title changed. For example, with old titles "A",
                // "B" and "new" and a new title "new", undo restores two paths, and redo writes
                // "new" to those same two paths.
                if(undo.Count>0)History.RecordApplied("les titres",()=>WriteTitlesAsync(undo),async()=>await WriteTitlesAsync(undo.ToDictionary(item=>item.Key,item=>title,StringComparer.OrdinalIgnoreCase)),null);
            }
            return written;
        }
    }
}

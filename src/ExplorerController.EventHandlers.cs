/*
 * Connects window, menu and splitter events to controller actions, and runs file operations that
 * keep the left and right tabbed pane groups in step. Deletion and renaming check and set a shared
 * busy flag through SetBusy, so neither starts while another operation is running. Afterwards they
 * push the known path changes into the panes. File system checks run on Task.Run, and UI changes
 * are sent back through the window's dispatcher. Closing the window saves its state, then cancels
 * pane work and disposes history, media and telemetry objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ExplorateurPlus {
public sealed partial class ExplorerController {
	#region Event handlers
	/// <summary>
	/// The batch editor opens on the Name field only when the active pane has a selection;
	/// otherwise a bilingual notice explains how to select and nothing else happens.
	/// </summary>
	private void OnFindReplaceClick(object s, RoutedEventArgs e){FilePane pane=activePane;if(pane==null||pane.SelectedPaths().Length==0){MessageBox.Show(window,BackupUi.T("Sélectionnez d’abord, dans le panneau actif, les fichiers ou dossiers à renommer (Ctrl ou Maj, ou Ctrl+A).","First select the files or folders to rename in the active pane (Ctrl or Shift, or Ctrl+A)."),BackupUi.T("Rechercher et remplacer","Find and replace"),MessageBoxButton.OK,MessageBoxImage.Information);return;}EditBatch(pane, "Name");}
	private void OnHelpClick(object s, RoutedEventArgs e){ShowHelp();}
	private void OnShortcutsClick(object s, RoutedEventArgs e){ShowShortcuts();}
	private void OnAboutClick(object s, RoutedEventArgs e){ShowAbout();}
	/// <summary>
	/// If an earlier Closing handler already cancelled the close, window state is not saved.
	/// </summary>
	private void OnWindowClosing(object s, CancelEventArgs e){if(!e.Cancel)SaveWindow();}
	private void OnTogglePrimaryPaneClick(object s, RoutedEventArgs e){TogglePane(true);}
	private void OnToggleSecondaryPaneClick(object s, RoutedEventArgs e){TogglePane(false);}
	/// <summary>
	/// SystemEvents raises this off the UI thread, so the theme is reapplied through the
	/// dispatcher, only in follow-the-system mode and never once shutdown has begun.
	/// </summary>
	private void OnSystemPreferenceChanged(object s, UserPreferenceChangedEventArgs e) { if(ThemeManager.Mode=="Système" && !window.Dispatcher.HasShutdownStarted) window.Dispatcher.BeginInvoke(new Action(()=>ThemeManager.Apply(window,"Système",null,null))); }
	private void OnWindowClosedDetachTheme(object s, EventArgs e) { SystemEvents.UserPreferenceChanged -= systemThemeChanged; }
	private void OnWindowClosed(object s, EventArgs e){systemTelemetry.Dispose();left.CancelBackgroundWork();right.CancelBackgroundWork();editHistory.Dispose();audio.Dispose();video.Dispose();slideshow.Dispose();}
	private void OnLeftSplitterDragCompleted(object s, System.Windows.Controls.Primitives.DragCompletedEventArgs e){SaveLayout();}
	private void OnRightSplitterDragCompleted(object s, System.Windows.Controls.Primitives.DragCompletedEventArgs e){SaveLayout();}
	/// <summary>
	/// Marking a double-click handled keeps the splitter from starting a drag while the split is
	/// reset.
	/// </summary>
	private void OnPanelsSplitterMouseDown(object s, MouseButtonEventArgs e){if(e.ClickCount==2){e.Handled=true;ResetPanelsSplit();}}
	#endregion

	/// <summary>
	/// An empty list returns before the busy flag is set, and any network share root refuses the
	/// whole batch. Only permanent deletion asks for confirmation. Exceptions are caught so
	/// reconciliation still runs: every selected path that no longer exists counts as removed,
	/// whatever the outcome. For example, if three items are selected and two are gone when an
	/// error occurs, those two leave every pane, places are rebuilt, both groups refresh and the
	/// error message is shown.
	/// </summary>
	private async Task DeleteAsync(string[] paths, bool permanent, Window owner){if(owner==null)owner=window;if(busy){Status(L10n.T("Attendez la fin de l’opération en cours."));return;}string[] validated=paths;if(validated.Length==0)return;if(validated.Any(NetworkPath.IsShareRoot)){Status(L10n.T("Un partage réseau ne peut pas être supprimé ici."));return;}SetBusy(true);try{string[] selection=validated;bool result=false;Exception failure=null;try{Status(BackupUi.T("Vérification des éléments à supprimer…","Checking items to delete…"));selection=await Task.Run(()=>FileDeletion.Validate(validated));if(permanent&&!FileDeletion.Confirm(owner,selection)){Status(BackupUi.T("Suppression annulée.","Deletion cancelled."));return;}Status(BackupUi.T("Suppression en cours…","Deleting…"));result=await FileDeletion.ExecuteAsync(owner,selection,permanent,false);}catch(Exception ex){failure=ex;}string[] remaining=await Task.Run(()=>selection.Where(path=>!File.Exists(path)&&!Directory.Exists(path)).ToArray());string[] removed=remaining;foreach(FilePane pane in left.All.Concat(right.All))pane.ApplyKnownChanges(new Tuple<string,string>[0],removed,null,null,false);if(removed.Length>0)BuildPlaces();if(!result){left.Refresh();right.Refresh();}Status(failure!=null?L10n.T("Suppression impossible : ")+failure.Message:result?permanent?"Suppression définitive terminée.":"Éléments envoyés à la corbeille Windows.":"Suppression annulée ou partiellement effectuée.");}finally{SetBusy(false);}}
	private static bool PathExists(string p) { return File.Exists(p) || Directory.Exists(p); }

	/// <summary>
	/// ConfigureAwait(false) resumes on a pool thread, hence the BeginInvoke. The entry starts out
	/// as a folder; when the path turns out to be a file, the icon in slot 0 is replaced and the
	/// folder submenu is removed.
	/// </summary>
	private async void RefreshPlaceEntry(Button button, StackPanel row, FileItem item, MenuItem folderMenu) { bool isFile = await Task.Run(() => File.Exists(item.FullPath)).ConfigureAwait(false); if (!isFile || button.Dispatcher.HasShutdownStarted) return; button.Dispatcher.BeginInvoke(new Action(() => { item.IsDirectory = false; var icon = new Image { Source = (ImageSource)new FileIcon().Convert(item, typeof(ImageSource), null, CultureInfo.CurrentCulture), Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0) }; row.Children.RemoveAt(0); row.Children.Insert(0, icon); button.ContextMenu.Items.Remove(folderMenu); })); }

	/// <summary>
	/// The dialog is captured before the await, so a dialog opened meanwhile is not hidden. A file
	/// entry opens its parent folder and selects the file.
	/// </summary>
	private async void UpdateMissing(DiskUsageEntry entry) { DiskUsageDialog sourceDialog = diskUsage; string targetPath = entry.FullPath; string folder = entry.IsFolder ? targetPath : Path.GetDirectoryName(targetPath); var targetPane = await OpenDiskUsageFolderAsync(folder); if (targetPane != null) { if (!entry.IsFolder) targetPane.SelectKnownPath(targetPath); if (diskUsage == sourceDialog && sourceDialog != null) sourceDialog.Window.Hide(); window.Activate(); } }

	/// <summary>
	/// Unlike deletion, a busy state throws. An unchanged name returns the path with no history
	/// entry. The undo and redo closures rerun the file change on the pool, then refresh panes with
	/// the pair reversed or restored.
	/// </summary>
	private async Task<string> RenameAsync(FilePane pane, string path, string name) { if (busy) throw new InvalidOperationException(L10n.T("Attendez la fin de l’opération en cours.")); if (Path.GetFileName(path) == name) return path; SetBusy(true); try { var operation = await Task.Run(() => RenameOperation.Apply(path, name, store)); editHistory.RecordApplied("le renommage", async () => { await Task.Run(() => operation.Undo()); RefreshKnownRenames(new[]{Tuple.Create(operation.Destination, operation.Original)}, pane, operation.Original); }, async () => { await Task.Run(() => operation.Redo()); RefreshKnownRenames(new[]{Tuple.Create(operation.Original, operation.Destination)}, pane, operation.Destination); }, null); RefreshKnownRenames(new[]{Tuple.Create(operation.Original, operation.Destination)}, pane, operation.Destination); Status(L10n.T("Élément renommé : ")+Path.GetFileName(operation.Destination)); return operation.Destination; } finally { SetBusy(false); } }
	/// <summary>
	/// A folder outside the active pane's lock opens in a new tab of the same group. The method
	/// returns null when navigation fails.
	/// </summary>
	private async Task<FilePane> OpenFolderAsync(string folder) { var target = activePane; if (target == null || folder == null) return null; if (!target.WithinLock(folder)) { TabbedPane container = right.Contains(target) ? right : left; target = container.AddTab(null); } return await target.NavigateAsync(folder, true) ? target : null; }

	private void CancelDuplicates() { cancellation.Cancel(); }
	/// <summary>
	/// The pane command runs only if selecting the result leaves exactly that path selected,
	/// compared case-insensitively; otherwise the file is reported as inaccessible.
	/// </summary>
	private void OpenDuplicatePane(string folder, DuplicateRow selected, DuplicateSearchDialog dialog, FilePane pane) { pane.SelectKnownPath(selected.Path); if (dialog.PaneCommand != null) { string[] selection = pane.SelectedPaths(); if (selection.Length == 1 && string.Equals(selection[0], selected.Path, StringComparison.OrdinalIgnoreCase)) dialog.PaneCommand(); else Status(BackupUi.T("Le fichier du résultat n’est plus accessible : ", "The file from the results is no longer accessible: ")+selected.Path); } }

	private static Tuple<string,string> ToPathPair(CopyEntry entry) { return Tuple.Create(entry.Source, entry.Destination); }
}
}

/*
 * Connects the window's left and right tab groups to media playback, session saving, theme, pane
 * visibility, quick-access pins and extension colours. SaveSession restarts sessionSaveTimer, so a
 * burst of calls leads to one save. PersistSession, whose (object, EventArgs) signature fits an
 * event handler, writes through store.UpdateAsync. SaveWindow waits for that write and then saves
 * synchronously. Theme, pin and colour changes go through editHistory.Execute with an apply
 * delegate and a revert delegate. Each delegate updates the store and then refreshes the affected
 * UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus {
public sealed partial class ExplorerController {

void StopMedia(){audio.Stop(false);video.Engine.Stop(false);slideshow.Close();}
void ClickMedia(string path){audio.Click(path);video.Engine.Click(path);}
/// <summary>
/// Only paths[0] decides between the video and audio players. A list that starts with a video goes
/// entirely to the video player. Any exception stops all media and reports the message in the
/// status bar.
/// </summary>
void PlayMedia(FilePane pane,string[] paths,bool sequence) {
 if(paths.Length==0)return;
 try {
  // Playback is stopped before audioPane and audioDirectory are reassigned, so the previous player
  // is halted first.
  StopMedia();audioPane=pane;audioDirectory=pane.CurrentPath;
  // The callback selects and scrolls to the pane's item whose FullPath matches, ignoring case. A
  // path that is not in the current listing is ignored.
  Action<string> reveal=delegate(string path){
   FileItem item=pane.Files.Items.Cast<FileItem>().FirstOrDefault(entry=>string.Equals(entry.FullPath,path,StringComparison.OrdinalIgnoreCase));
   if(item!=null) {pane.Files.SelectedItem=item;pane.Files.ScrollIntoView(item);}
  };
  if(MediaHints.Kind(paths[0])=="Vidéo") {
   // The folder list holds every non-directory item in the pane that is classed as video, not just
   // the requested paths.
   string[] folder=pane.Files.Items.Cast<FileItem>().Where(f=>!f.IsDirectory&&MediaHints.Kind(f.FullPath)=="Vidéo").Select(f=>f.FullPath).ToArray();
   if(sequence) video.PlaySequence(paths,reveal,folder);else video.Play(paths[0],folder,reveal);
  } else if(sequence) audio.PlaySequence(paths,reveal);else audio.Play(paths[0]);
 } catch(Exception ex){StopMedia();Status(L10n.T("Lecture impossible : ")+ex.Message);}
}

/// <summary>
/// Duplicate marks and zoom are refreshed on every call. The save is skipped while a session is
/// being restored or before both tab groups exist.
/// </summary>
void SaveSession() {
 UpdateDuplicateTabs();UpdateZoom();
 if(restoringSession || left==null || right==null) return;
 sessionSaveTimer.Stop();sessionSaveTimer.Start();
}

/// <summary>
/// Pane state is read now, and the returned delegate writes it into preferences later. A selected
/// index of -1 is clamped to 0.
/// </summary>
Action<Preferences> CaptureSession(){
 List<string> leftPaths=left.Paths.ToList(),rightPaths=right.Paths.ToList();
 int leftSelected=Math.Max(0,left.SelectedIndex),rightSelected=Math.Max(0,right.SelectedIndex);
 List<TabSessionSettings> leftSettings=left.SessionSettings,rightSettings=right.SessionSettings;
 List<TabAppearance> ld=left.Looks,rd=right.Looks;bool rightPane=right.Contains(activePane);
 List<FileViewSettings> leftViews=left.Views,rightViews=right.Views;
 return delegate(Preferences preferences){
  preferences.LeftTabs=leftPaths;preferences.RightTabs=rightPaths;
  preferences.LeftTabSettings=leftSettings;preferences.RightTabSettings=rightSettings;
  preferences.LeftSelectedTab=leftSelected;preferences.RightSelectedTab=rightSelected;
  preferences.RightPaneActive=rightPane;preferences.LeftLooks=ld;preferences.RightLooks=rd;
  preferences.LeftViews=leftViews;preferences.RightViews=rightViews;
 };
}

/// <summary>
/// Pending column widths are flushed before the snapshot so that it includes them.
/// </summary>
async void PersistSession(object sender,EventArgs args){
 foreach(FilePane pane in left.All.Concat(right.All))pane.SavePendingColumnWidths();
 Action<Preferences> snapshot=CaptureSession();
 Task write=store.UpdateAsync(delegate(Preferences preferences){
  WindowPlacement.Save(window,preferences);
  snapshot(preferences);
 });
 sessionWrite=write;
 await write;
 // The field is cleared only if no newer write replaced it. For example, if write A starts, then
 // write B starts, and A finishes, sessionWrite still holds B for SaveWindow to wait on.
 if(ReferenceEquals(sessionWrite,write))sessionWrite=null;
}

void UpdateDuplicateTabs() {
 if(left==null || right==null) return;
 // A pane that has not loaded yet uses its RequestedPath. Paths that are equal after
 // CopyEngine.Normalize, ignoring case, count as duplicates. For example, "C:\Data" open in a left
 // tab and "c:\data" open in a right tab are marked in both groups.
 string[] duplicates=left.All.Concat(right.All).Select(pane=>pane.CurrentPath ?? pane.RequestedPath)
  .Where(path=>!string.IsNullOrEmpty(path)).Select(CopyEngine.Normalize)
  .GroupBy(path=>path,StringComparer.OrdinalIgnoreCase).Where(group=>group.Count()>1).Select(group=>group.Key).ToArray();
 left.MarkDuplicatePaths(duplicates);right.MarkDuplicatePaths(duplicates);
}

void SaveWindow() {
 // Stopping the timer prevents a debounced save from firing after this point. Waiting on the
 // pending async write keeps it from overwriting the final write. A failed pending write is
 // reported but does not block the final write.
 sessionSaveTimer.Stop();
 try { if(sessionWrite!=null) sessionWrite.GetAwaiter().GetResult(); }
 catch(Exception ex){Status(L10n.T("Onglets non enregistrés : ")+ex.Message);}
 try {
  foreach(FilePane pane in left.All.Concat(right.All)) pane.SavePendingColumnWidths();
  Action<Preferences> snapshot=CaptureSession();
  store.UpdateSession(delegate(Preferences preferences){snapshot(preferences);WindowPlacement.Save(window,preferences);});
 } catch(Exception ex){Status(L10n.T("Position non enregistrée : ")+ex.Message);}
}

void SetSkin(string mode,bool tint,bool save,string skin=null,CustomThemeOptions custom=null) {
 if(save) {
  // Requests that save are ignored while busy. Otherwise the prior mode and tint are captured so
  // that undo restores them.
  if(busy) return;
  string before=ThemeManager.Mode;bool beforeTint=tintContent;
  // Each undo or redo step stores the theme and then re-enters SetSkin with save=false to apply
  // it.
  Action<string,bool> apply=delegate(string theme,bool content){
   store.Update(delegate(Preferences preferences){preferences.Theme=theme;preferences.TintContent=content;});
   SetSkin(theme,content,false);
  };
  editHistory.Execute("le thème",()=>apply(mode,tint),()=>apply(before,beforeTint));
  return;
 }
 tintContent=tint;ThemeManager.Apply(window,mode,skin,custom);left.SetContentColor(tint);right.SetContentColor(tint);
 Find<MenuItem>("TintContentMenu").IsChecked=tint;
 // The menu checks follow ThemeManager.Mode after Apply, not the mode string that was passed in.
 Find<MenuItem>("LightThemeMenu").IsChecked=ThemeManager.Mode=="Clair";
 Find<MenuItem>("DarkThemeMenu").IsChecked=ThemeManager.Mode=="Sombre";
 Find<MenuItem>("SystemThemeMenu").IsChecked=ThemeManager.Mode=="Système";
}

void TogglePane(bool isLeft) {
 ColumnDefinition leftColumn=Find<ColumnDefinition>("LeftColumn"),rightColumn=Find<ColumnDefinition>("RightColumn");
 // The split fraction is remembered only while both panes are visible. For example, widths of 600
 // and 400 give 0.6, which is restored later as 0.6* and 0.4*.
 if(!leftHidden && !rightHidden && leftColumn.ActualWidth+rightColumn.ActualWidth>0) visibleSplit=leftColumn.ActualWidth/(leftColumn.ActualWidth+rightColumn.ActualWidth);
 // Hiding one pane forces the other to show, so both panes are never hidden at once.
 if(isLeft) { leftHidden=!leftHidden;if(leftHidden)rightHidden=false; } else { rightHidden=!rightHidden;if(rightHidden)leftHidden=false; }
 // The 310 minimum width is dropped on a hidden column so it can collapse to zero.
 leftColumn.MinWidth=leftHidden?0:310; rightColumn.MinWidth=rightHidden?0:310;
 leftColumn.Width=leftHidden?new GridLength(0):new GridLength(rightHidden?1:visibleSplit,GridUnitType.Star);
 rightColumn.Width=rightHidden?new GridLength(0):new GridLength(leftHidden?1:(1-visibleSplit),GridUnitType.Star);
 Find<ContentControl>("LeftHost").Visibility=leftHidden?Visibility.Collapsed:Visibility.Visible;
 Find<ContentControl>("RightHost").Visibility=rightHidden?Visibility.Collapsed:Visibility.Visible;
 Find<GridSplitter>("PanelsSplitter").IsEnabled=!leftHidden && !rightHidden;
 Find<Button>("ToggleLeftPane").Content=leftHidden?"▶":"◀"; Find<Button>("ToggleRightPane").Content=rightHidden?"◀":"▶";
 Find<Button>("ToggleLeftPane").ToolTip=leftHidden?"Réafficher le panneau gauche":"Masquer temporairement le panneau gauche";
 Find<Button>("ToggleRightPane").ToolTip=rightHidden?"Réafficher le panneau droit":"Masquer temporairement le panneau droit";
 // Focus goes to the visible group when one pane is hidden, or to the toggled side when both are
 // visible.
 Activate(leftHidden?right.Active:rightHidden?left.Active:isLeft?left.Active:right.Active);
}

void FollowFolderMoves(IEnumerable<Tuple<string,string>> moves) {
 // Moves are ordered by longest source first, so the most specific move wins. For example, with
 // moves C:\A→D:\A and C:\A\B→E:\B, a pane at C:\A\B\C goes to E:\B\C.
 Tuple<string,string>[] completed=moves.OrderByDescending(p=>p.Item1.Length).ToArray();
 window.Dispatcher.BeginInvoke((Action)delegate(){
  foreach(FilePane pane in left.All.Concat(right.All)) {
   string current=pane.CurrentPath;
   // Locked panes keep their path.
   if(current!=null && pane.LockedPath==null) foreach(Tuple<string,string> completedMove in completed) {
    // The trailing backslash stops "C:\AB" from matching a move of "C:\A".
    string oldPrefix=completedMove.Item1.TrimEnd('\\')+"\\";
    if(string.Equals(current,completedMove.Item1,StringComparison.OrdinalIgnoreCase) || current.StartsWith(oldPrefix,StringComparison.OrdinalIgnoreCase)) { pane.Navigate(completedMove.Item2+current.Substring(completedMove.Item1.Length),false);break; }
   }
  }
  BuildPlaces();
 });
}

void Pin(string path) {
 try {
  string normalized=CopyEngine.Normalize(path);FileItem item=activePane==null?null:activePane.Files.Items.Cast<FileItem>().FirstOrDefault(i=>string.Equals(i.FullPath,normalized,StringComparison.OrdinalIgnoreCase));
  bool shareRoot=NetworkPath.TryHost(path,out _) || NetworkPath.IsShareRoot(path);
  // Share roots and hosts count as directories. A local path is probed with Directory.Exists when
  // it is not in the listing. Network paths are not probed.
  bool directory=shareRoot || (item!=null && item.IsDirectory) || (NetworkPath.HostOf(path)==null && Directory.Exists(path));
  if(!shareRoot && item==null && !directory && !File.Exists(path)) throw new FileNotFoundException("L’élément n’est plus accessible.");
  // An entry that is already pinned only shows a message and adds no history entry.
  if(store.Read().QuickAccess.Any(p=>string.Equals(p,normalized,StringComparison.OrdinalIgnoreCase))){Status(L10n.T("Ce dossier est déjà épinglé à l’accès rapide. Le clic droit permet de le désépingler."));return;}
  editHistory.Execute("l’épinglage à l’accès rapide",delegate{
   store.Update(delegate(Preferences preferences){preferences.Pin(normalized);preferences.Get(normalized).Kind=directory?"directory":"file";});BuildPlaces();
  },delegate{store.Update(delegate(Preferences preferences){preferences.Unpin(normalized);});BuildPlaces();});
  Status(L10n.T("Dossier épinglé à l’accès rapide."));
 } catch(Exception ex){Status(L10n.T("Épinglage impossible : ")+ex.Message);}
}

void Unpin(string path) {
 try {
  Preferences current=store.Read();QuickAccessGroup group=current.QuickAccessGroupFor(path);
  editHistory.Execute("le retrait de l’accès rapide",delegate{store.Update(delegate(Preferences preferences){preferences.Unpin(path);});BuildPlaces();},
   delegate{store.Update(delegate(Preferences preferences){preferences.QuickAccess=current.QuickAccess.ToList();if(group!=null)preferences.AssignQuickAccessGroup(path,group.Id);});BuildPlaces();});
 } catch(Exception ex){Status(L10n.T("Retrait impossible : ")+ex.Message);}
}

void ApplyDrives(bool visible,bool save) {
 // Persisting is optional. The UI is updated either way.
 if(save)store.Update(delegate(Preferences preferences){preferences.ShowDrives=visible;});
 drivesVisible=visible;Find<MenuItem>("ShowDrivesMenu").IsChecked=visible;driveCards.ShowDrives(visible);UpdateTransferLayout();
}

void UpdateTransferLayout() {
 bool expandable=drivesVisible && !busy;
 // Drive cards and transfer details are mutually exclusive. The details are visible only when
 // drives are hidden or a transfer is busy.
 Visibility expanded=expandable?Visibility.Collapsed:Visibility.Visible;
 Find<DockPanel>("TransferStats").Visibility=expanded;
 Find<ProgressBar>("TransferBar").Visibility=expanded;
 Find<Grid>("TransferPaths").Visibility=expanded;
 Find<TextBlock>("TransferDetail").Visibility=expanded;
 Find<TextBlock>("TransferTitle").ToolTip=expandable?"Les détails se déplient pendant la copie. Le bilan reste accessible après un transfert.":null;
 driveCards.Visibility=drivesVisible && !busy ? Visibility.Visible : Visibility.Collapsed;
}

void EditExtensionColor(string suffix) {
 try {
  FileExtensionOptions extensions=(store.Read().FileExtensions ?? new FileExtensionOptions()).Normalized();
  FileExtensionColor current=extensions.Rules.Find(rule=>rule.Extension==suffix);
  FileExtensionColor requested=ExtensionPreferencesPanel.EditRule(window,suffix,current==null?null:current.Color,suffix!=null,null);
  // A null result from the dialog leaves everything unchanged.
  if(requested==null) return;
  // The options are re-read after the dialog returns, so "before" reflects the stored state at the
  // moment of the change. It is looked up by requested.Extension, which may differ from suffix.
  extensions=(store.Read().FileExtensions ?? new FileExtensionOptions()).Normalized();
  FileExtensionColor before=extensions.Rules.Find(rule=>rule.Extension==requested.Extension);
  // No history entry is added when the colour is unchanged.
  if(before==null || before.Color!=requested.Color) editHistory.Execute(BackupUi.T("la couleur de l’extension","extension colour"),
   delegate(){SetExtensionColor(requested.Extension,requested);},delegate(){SetExtensionColor(requested.Extension,before);});
  Status(L10n.T(extensions.ShowExtensions && extensions.ColorExtensions ? "Couleur de l’extension enregistrée." : "Couleur enregistrée. Activez l’affichage et la coloration des extensions pour la voir."));
 }catch(Exception ex){Status(L10n.T("Couleur non enregistrée : ")+ex.Message);}
}

void SetExtensionColor(string suffix,FileExtensionColor rule) {
 FileExtensionOptions applied=null;
 store.Update(delegate(Preferences preferences){
  applied=(preferences.FileExtensions ?? new FileExtensionOptions()).Normalized();
  // Any existing rule for the suffix is replaced. A null rule only removes it, which is how undo
  // drops a newly added rule.
  applied.Rules.RemoveAll(entry=>entry.Extension==suffix);
  if(rule!=null) applied.Rules.Add(rule);
  preferences.FileExtensions=applied;
 });
 // The delegate assigns "applied" while the store updates, and labels are restyled with it
 // afterwards.
 FileNameLabel.ApplyOptions(window,applied);
}

static void SortSubmenus(MenuItem menu) {
 List<MenuItem> loaded=menu.Items.OfType<MenuItem>().ToList();
 // Sorting only happens when there are at least two items and every item is a MenuItem.
 if(loaded.Count<2 || loaded.Count!=menu.Items.Count) return;
 CompareInfo compare=CultureInfo.GetCultureInfo(L10n.Language=="en"?"en-GB":"fr-FR").CompareInfo;
 // Underscores mark access keys in WPF headers and are removed before comparing. Headers that are
 // not strings sort as empty.
 Func<MenuItem,string> label=item=>((item.Header as string) ?? "").Replace("_","");
 List<Tuple<MenuItem,int>> ordered=loaded.Select((item,index)=>Tuple.Create(item,index)).ToList();
 ordered.Sort(delegate(Tuple<MenuItem,int> a,Tuple<MenuItem,int> b){
  int result=compare.Compare(label(a.Item1),label(b.Item1),CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace);
  // Labels that compare equal keep their original order, which makes the sort stable.
  return result==0?a.Item2.CompareTo(b.Item2):result;
 });
 // A menu that is already in order is left untouched instead of being cleared and refilled.
 if(ordered.Select(entry=>entry.Item1).SequenceEqual(loaded)) return;
 menu.Items.Clear();
 foreach(Tuple<MenuItem,int> entry in ordered) menu.Items.Add(entry.Item1);
}
}
}

/*
 * Manages the column layout of the file list's GridView and the dialogs that edit comments and
 * titles of the selected items. CaptureView turns the sort key, sort direction, display mode, zoom
 * and column widths into settings, and RestoreView rebuilds or adjusts the columns from them.
 * Column show, hide, fit and sort requests end in RefreshColumnData and ChangedView. The
 * columnsChanging flag keeps programmatic column edits from raising ChangedView or restarting
 * widthSaveTimer. widthWatchers records each column's width handler so it can be detached.
 * ConfigureColumns must run first, because it creates fileView, which everything else uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using System.Speech.Synthesis;
namespace ExplorateurPlus {
 public sealed partial class FilePane:Border{
  /// <summary>
  /// When automaticLocation is set, locationColumn is left out. An auto-sized column (NaN width) is
  /// saved at its actual width, at least 32, with AutoSize set. For example, an auto column
  /// measuring 20 is saved as Width 32, AutoSize true.
  /// </summary>
  public FileViewSettings CaptureView(){return new FileViewSettings{SortKey=sortKey,Descending=descending,DisplayMode=displayMode,Zoom=zoom,Columns=fileView.Columns.Where(c=>!automaticLocation||c!=locationColumn).Select(c=>new ColumnSetting{Key=KeyOf(c),Width=double.IsNaN(c.Width)?Math.Max(32,c.ActualWidth):c.Width,AutoSize=double.IsNaN(c.Width)}).ToList()};}
  public void RestoreView(FileViewSettings settings){RestoreView(settings,null);}
  private void RestoreView(FileViewSettings settings,PanePreferences preferences){
   settings=settings??FileViewSettings.Default();
   // While the flag is set, the CollectionChanged and width handlers ignore the rebuild. The
   // finally block clears it even if a step throws.
   columnsChanging=true;
   try{
    // Null entries and keys unknown to FileColumn are dropped. For a duplicated key, only the
    // first occurrence is kept.
    var columns=(settings.Columns??new List<ColumnSetting>()).Where(c=>c!=null&&FileColumn.Find(c.Key)!=null).GroupBy(c=>c.Key).Select(g=>g.First()).ToList();
    // Name is always present. If the settings omit it, it goes first at width 280.
    if(!columns.Any(c=>c.Key=="Name"))columns.Insert(0,new ColumnSetting{Key="Name",Width=280});
    // If the key order already matches, the existing columns are kept and only their widths
    // change, so headers and watchers survive.
    bool sameColumns=fileView.Columns.Select(KeyOf).SequenceEqual(columns.Select(column=>column.Key));
    if(!sameColumns){
     // Watchers are detached before Clear, so removed columns keep no width handler.
     foreach(GridViewColumn column in widthWatchers.Keys.ToArray())UnwatchColumn(column);
     fileView.Columns.Clear();
    }
    automaticLocation=false;
    // A NaN, infinite or under-32 width falls back to the column definition's width, and anything
    // else is capped at 4000. For example, 10 becomes def.Width and 5000 becomes 4000.
    for(int i=0;i<columns.Count;i++){var setting=columns[i];FileColumn def=FileColumn.Find(setting.Key);double width=double.IsNaN(setting.Width)||double.IsInfinity(setting.Width)||setting.Width<32?def.Width:Math.Min(4000,setting.Width);if(!sameColumns)fileView.Columns.Add(MakeColumn(def,width));else if(!fileView.Columns[i].Width.Equals(width))fileView.Columns[i].Width=width;}
    sortKey=FileColumn.Find(settings.SortKey)==null?"Name":settings.SortKey;descending=settings.Descending;
    // An unknown mode becomes "Détails". A zoom of 0 counts as 100 before ClampZoom.
    string newMode=DisplayModes.Contains(settings.DisplayMode)?settings.DisplayMode:"Détails";int newZoom=ClampZoom(settings.Zoom==0?100:settings.Zoom);
    // UpdateDisplay runs only when the mode or zoom actually changed.
    bool modeChanged=displayMode!=newMode||zoom!=newZoom;displayMode=newMode;zoom=newZoom;
    if(modeChanged)UpdateDisplay();
    if(searching)UpdateSearchColumn(true);
    RefreshColumnData(preferences,true);
   }finally{columnsChanging=false;}
  }
  public void SetColumnVisible(string key,bool visible){
   // Unknown keys are ignored, and the Name column can never be hidden.
   FileColumn column=FileColumn.Find(key);if(column==null||(key=="Name"&&!visible))return;
   var current=fileView.Columns.FirstOrDefault(c=>KeyOf(c)==key);
   columnsChanging=true;
   try{
    if(visible&&current==null)fileView.Columns.Add(MakeColumn(column,column.Width));
    if(!visible&&current!=null){UnwatchColumn(current);fileView.Columns.Remove(current);}
    // Toggling the location column by hand turns off its automatic placement.
    if(key=="ParentPath")automaticLocation=false;
    // Hiding the sorted column resets sorting to Name, ascending.
    if(!visible&&sortKey==key){sortKey="Name";descending=false;}
   }finally{columnsChanging=false;}
   // This runs after the flag is cleared, so the change is reported exactly once.
   RefreshColumnData(null,true);ChangedView();
  }
  /// <summary>
  /// Pinning the column to its current width first makes the following NaN assignment a real
  /// property change even if the column was already auto-sized. UpdateLayout then measures the
  /// content, and the measured width is pinned again, at least 32.
  /// </summary>
  public void FitColumn(string key){var column=fileView.Columns.FirstOrDefault(c=>KeyOf(c)==key);if(column==null)return;column.Width=Math.Max(32,column.ActualWidth);column.Width=double.NaN;Files.UpdateLayout();column.Width=Math.Max(32,column.ActualWidth);ChangedView();}
  /// <summary>
  /// Same three steps as FitColumn, but all columns are released before a single UpdateLayout.
  /// </summary>
  public void FitAllColumns(){foreach(GridViewColumn c in fileView.Columns){c.Width=Math.Max(32,c.ActualWidth);c.Width=double.NaN;}Files.UpdateLayout();foreach(GridViewColumn c in fileView.Columns)c.Width=Math.Max(32,c.ActualWidth);ChangedView();}
  /// <summary>
  /// Clicking the active key flips the direction, and a new key starts ascending. For example, Name
  /// ascending then Name gives descending, and then Length gives ascending.
  /// </summary>
  public void SortBy(string key){if(FileColumn.Find(key)==null)return;descending=sortKey==key&&!descending;sortKey=key;RefreshColumnData(null,true);ChangedView();}
  /// <summary>
  /// Returns null when there is no item source or its default view is not a ListCollectionView.
  /// </summary>
  private System.Windows.Data.ListCollectionView ColumnSortView(){return Files.ItemsSource==null?null:System.Windows.Data.CollectionViewSource.GetDefaultView(Files.ItemsSource) as System.Windows.Data.ListCollectionView;}
  /// <summary>
  /// The ExtensionColor order depends on the color lookup, so the sort is reapplied when colors
  /// change.
  /// </summary>
  internal void RefreshExtensionColorSort(){if(fileView!=null&&sortKey=="ExtensionColor")ApplySort();}
  /// <summary>
  /// The comparer gets the color lookup only for the ExtensionColor key. Headers are refreshed even
  /// when no view exists, so the arrows stay in step with sortKey.
  /// </summary>
  private void ApplySort(){var view=ColumnSortView();if(view!=null)view.CustomSort=new FileItemComparer(sortKey,descending,sortKey=="ExtensionColor"?FileNameLabel.ColorLookup(this):null);foreach(GridViewColumn c in fileView.Columns)RefreshColumnHeader((GridViewColumnHeader)c.Header);}
  /// <summary>
  /// The header Tag holds the column key set in MakeColumn. The active column shows ▼ for
  /// descending and ▲ for ascending.
  /// </summary>
  private void RefreshColumnHeader(GridViewColumnHeader header){FileColumn c=FileColumn.Find((string)header.Tag);bool active=c.Key==sortKey;header.Content=c.Label+(active?(descending?" ▼":" ▲"):"");header.ToolTip=active?SortDirectionTip(c):L10n.T("Cliquer pour trier ; cliquer à nouveau pour inverser. Clic droit : colonnes.");}
  /// <summary>
  /// The specific keys are checked before the generic Numeric flag, so dates, sizes, dimensions,
  /// durations and colors get their own wording.
  /// </summary>
  private string SortDirectionTip(FileColumn column){
   if(column.Key=="Modified"||column.Key=="Created")return L10n.T(descending?"De la plus récente à la plus ancienne":"De la plus ancienne à la plus récente");
   if(column.Key=="Length")return L10n.T(descending?"De la plus grande à la plus petite":"De la plus petite à la plus grande");
   if(column.Key=="System.Image.Dimensions"||column.Key=="System.Media.Duration"||column.Key=="ExtensionColor")return L10n.T(descending?"Ordre décroissant":"Ordre croissant");
   if(column.Numeric)return L10n.T(descending?"Du plus grand au plus petit":"Du plus petit au plus grand");
   return L10n.T(descending?"De Z à A":"De A à Z");
  }
  /// <summary>
  /// VisibleColumns follows the current display order, which the user can change because reordering
  /// is allowed.
  /// </summary>
  public event Action ViewChanged;public bool IsColumnDataLoading{get;private set;}public string SortKey{get{return sortKey;}}public bool SortDescending{get{return descending;}}public string[] VisibleColumns{get{return fileView.Columns.Select(KeyOf).ToArray();}}
  /// <summary>
  /// The column key lives only in the header's Tag.
  /// </summary>
  static string KeyOf(GridViewColumn column){return(string)((GridViewColumnHeader)column.Header).Tag;}
  /// <summary>
  /// fileView must be assigned to Files before RestoreView. CollectionChanged is subscribed
  /// afterwards, so the initial restore raises no ViewChanged.
  /// </summary>
  void ConfigureColumns(DataTemplate template){
   nameTemplate=template;
   fileView=new GridView{AllowsColumnReorder=true};
   Files.View=fileView;
   Files.Loaded+=delegate{UpdateDisplay();};
   RestoreView(FileViewSettings.Default());
   fileView.Columns.CollectionChanged+=delegate{if(!columnsChanging)ChangedView();};
   widthSaveTimer.Tick+=delegate{ChangedView();};
   // Passing true also receives drag completions that were already handled, so a finished header
   // resize always reports the view as changed.
   Files.AddHandler(Thumb.DragCompletedEvent,new DragCompletedEventHandler(delegate{ChangedView();}),true);
   personalStore.DirectoryViewChanged+=OnDirectoryViewChanged;
   ThumbnailService.Changed+=UpdateDisplay;
   ConfigureComments();
   // Only vertical scrolling while column data is still loading reprioritizes metadata.
   Files.AddHandler(ScrollViewer.ScrollChangedEvent,new ScrollChangedEventHandler(delegate(object sender,ScrollChangedEventArgs e){if(IsColumnDataLoading&&e.VerticalChange!=0d)QueueMetadataPriority();}),true);
  }
  /// <summary>
  /// Selected items are queued before the realized rows, and folders are skipped. An item both
  /// selected and visible is enqueued twice. Nothing happens without a priority queue.
  /// </summary>
  void PrioritizeVisibleMetadata(){if(metadataPriority==null)return;foreach(FileItem item in System.Linq.Enumerable.Where(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Cast<FileItem>(Files.SelectedItems),RealizedFiles(Files)),f=>!f.IsDirectory))metadataPriority.Enqueue(item);}
  /// <summary>
  /// Loaded priority defers the work until after layout, when the realized rows match the new
  /// scroll position.
  /// </summary>
  void QueueMetadataPriority(){Dispatcher.BeginInvoke(DispatcherPriority.Loaded,(Action)PrioritizeVisibleMetadata);}
  System.Windows.Controls.GridViewColumn MakeColumn(FileColumn definition,double width){
   var header=new System.Windows.Controls.GridViewColumnHeader{Tag=definition.Key};RefreshColumnHeader(header);
   header.Click+=delegate(object sender,RoutedEventArgs args){SortBy(definition.Key);args.Handled=true;};
   ShowHeaderMenu(header);
   // Every ParentPath column uses the single locationColumn instance. The next line therefore
   // drops any earlier watcher before a new one is attached.
   var gridColumn=definition.Key=="ParentPath"?locationColumn:new System.Windows.Controls.GridViewColumn();
   UnwatchColumn(gridColumn);
   gridColumn.Header=header;gridColumn.Width=width;
   if(definition.Key=="Name")gridColumn.CellTemplate=NameCellTemplate();
   else if(definition.Key=="System.Rating")gridColumn.CellTemplate=RatingStars.CellTemplate();
   else if(definition.Key=="ExtensionColor")gridColumn.CellTemplate=FileNameLabel.ColorColumnTemplate();
   else if(definition.Key=="Length")gridColumn.CellTemplate=SizeCellTemplate();
   else if(definition.Key=="System.Comment")gridColumn.CellTemplate=ItemComments.CellTemplate();
   else gridColumn.DisplayMemberBinding=new System.Windows.Data.Binding("["+definition.Key+"]");
   // Each width change restarts the timer, so a drag ends in one save after the last change.
   // Changes made during a rebuild are ignored.
   EventHandler watcher=delegate{
    if(!columnsChanging){widthSaveTimer.Stop();widthSaveTimer.Start();}
   };
   var woc=DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.GridViewColumn.WidthProperty,typeof(System.Windows.Controls.GridViewColumn));
   woc.AddValueChanged(gridColumn,watcher);
   widthWatchers[gridColumn]=watcher;
   return gridColumn;
  }
  void CommentDialog(FileItem[] selected){
   var dialog=Ui.Dialog(Window.GetWindow(this),BackupUi.T("Modifier le commentaire","Edit comment"),560);
   var panel=new StackPanel{Margin=new Thickness(22)};
   panel.Children.Add(Ui.Text(selected.Length==1?selected[0].Name:string.Format(BackupUi.T("{0} éléments sélectionnés","{0} selected items"),selected.Length),18,"#192C43"));
   // The text box is prefilled only when every selected item has the same comment.
   string[] current=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(selected,CurrentComment)));
   var input=new TextBox{Text=current.Length==1?current[0]:"",Margin=new Thickness(0,8,0,8),AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=120,MaxHeight=320,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=10000};panel.Children.Add(input);
   string note=BackupUi.T("Le commentaire est écrit dans la propriété Windows Commentaires quand le format du fichier la prend en charge (MP3, JPEG, vidéos MP4, documents Office…). Pour les dossiers et les autres formats, Browser++ le garde lui-même ; il suit alors l’élément s’il est renommé ou déplacé dans Browser++. Laisser vide pour effacer.","The comment is written to the Windows Comments property when the file format supports it (MP3, JPEG, MP4 videos, Office documents…). For folders and other formats, Browser++ keeps it itself; it then follows the item when it is renamed or moved in Browser++. Leave empty to clear it.");
   if(selected.Length>1)note=(current.Length>1?BackupUi.T("Les commentaires actuels diffèrent. ","Current comments differ. "):"")+BackupUi.T("Le texte sera appliqué à tous les éléments sélectionnés. ","The text will be applied to all selected items. ")+note;
   var hint=Ui.Text(note,13,"#64748B");hint.TextWrapping=TextWrapping.Wrap;panel.Children.Add(hint);
   var buttonBar=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
   Button save=null,clear=null;
   // While saving, both buttons are disabled and savingComments makes the Closing handler cancel
   // any close. The finally block re-enables them even if saving throws.
   Func<string,System.Threading.Tasks.Task> run=async delegate(string text){
    savingComments=true;save.IsEnabled=false;clear.IsEnabled=false;
    bool saved;
    try{saved=await SaveCommentsAsync(selected,text);}
    finally{savingComments=false;save.IsEnabled=true;clear.IsEnabled=true;}
    // On failure, or if the dialog is no longer visible, the dialog stays as it is and no refresh
    // happens.
    if(!dialog.IsVisible||!saved)return;
    // Cached column values are cleared so the refresh reads the new comments again.
    foreach(FileItem item in selected)item.ClearColumnData();
    RefreshColumnData(null,true);dialog.Close();
   };
   save=Ui.Button(BackupUi.T("Enregistrer","Save"),delegate{run(input.Text);});
   clear=Ui.Button(BackupUi.T("Effacer le commentaire","Clear comment"),delegate{run("");});
   buttonBar.Children.Add(save);buttonBar.Children.Add(clear);
   var cancel=Ui.Button(L10n.Cancel,delegate{dialog.Close();});cancel.IsCancel=true;buttonBar.Children.Add(cancel);
   panel.Children.Add(buttonBar);dialog.Content=panel;
   dialog.Closing+=delegate(object sender,CancelEventArgs e){if(savingComments)e.Cancel=true;};
   dialog.Loaded+=delegate{input.Focus();input.CaretIndex=input.Text.Length;};
   dialog.ShowDialog();
  }
  async System.Threading.Tasks.Task<bool> WriteCommentsAsync(Dictionary<string,string> values){
   // The copy uses case-insensitive path keys and is detached from the caller's dictionary while
   // the save runs.
   var snapshot=values.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.OrdinalIgnoreCase);
   bool ok=await SaveCommentsAsync(snapshot);
   // Any refusal shows one warning, and false is passed back to the caller.
   if(!ok)Ui.Warning(this,BackupUi.T("Windows a refusé d’enregistrer le commentaire pour un élément sélectionné. Aucun commentaire n’a été écrit dans Browser++.","Windows refused to save the comment for one selected item. No comment was written by Browser++."),IsDarkTheme(this));
   return ok;
  }
  /// <summary>
  /// Only files with a path that MediaHints classifies as "Image" or "Vidéo" qualify. Folders and
  /// null items do not.
  /// </summary>
  internal static bool IsTitleCandidate(FileItem item){
   if(item==null||item.IsDirectory||string.IsNullOrEmpty(item.FullPath))return false;
   string kind=MediaHints.Kind(item.FullPath);return kind=="Image"||kind=="Vidéo";
  }
  string CurrentTitle(FileItem item){
   // A value already loaded for the column is used before the native properties are read from
   // disk.
   if(item.HasColumnData("System.Title"))return item["System.Title"];
   // If the read throws, the indexer's current value is returned instead.
   try{DetailField field=NativeProperties.Read(item.FullPath,personalStore).FirstOrDefault(f=>f.Key=="System.Title");return field==null?"":field.Value??"";}catch(Exception){return item["System.Title"];}
  }
  public void BeginTitleEdit(){
   // Nothing opens while a rename is in progress, and a pending rename timer is cancelled.
   renameTimer.Stop();if(IsRenaming)return;
   // Only title candidates from the selection are edited. If none remain, nothing opens.
   FileItem[] selected=Files.SelectedItems.Cast<FileItem>().Where(IsTitleCandidate).ToArray();if(selected.Length==0)return;
   if(StopAudio!=null)StopAudio();
   TitleDialog(selected);
  }
  void TitleDialog(FileItem[] selected){
   var dialog=Ui.Dialog(Window.GetWindow(this),BackupUi.T("Modifier le titre","Edit title"),560);
   var panel=new StackPanel{Margin=new Thickness(22)};
   panel.Children.Add(Ui.Text(selected.Length==1?selected[0].Name:string.Format(BackupUi.T("{0} éléments sélectionnés","{0} selected items"),selected.Length),18,"#192C43"));
   // As with comments, the text is prefilled only when all selected titles agree.
   string[] current=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(selected,CurrentTitle)));
   var input=new TextBox{Text=current.Length==1?current[0]:"",Margin=new Thickness(0,8,0,8),Padding=new Thickness(3),MaxLength=1000};panel.Children.Add(input);
   string note=BackupUi.T("Le titre est écrit dans la propriété Windows Titre quand le format du fichier la prend en charge (JPEG, TIFF, vidéos MP4…) ; l’Explorateur Windows le voit aussi. Pour les autres formats, Browser++ le garde lui-même ; il suit alors le fichier s’il est renommé ou déplacé dans Browser++. Laisser vide pour effacer.","The title is written to the Windows Title property when the file format supports it (JPEG, TIFF, MP4 videos…); Windows Explorer sees it too. For other formats, Browser++ keeps it itself; it then follows the file when it is renamed or moved in Browser++. Leave empty to clear it.");
   if(selected.Length>1)note=(current.Length>1?BackupUi.T("Les titres actuels diffèrent. ","Current titles differ. "):"")+BackupUi.T("Le texte sera appliqué à tous les éléments sélectionnés. ","The text will be applied to all selected items. ")+note;
   var hint=Ui.Text(note,13,"#64748B");hint.TextWrapping=TextWrapping.Wrap;panel.Children.Add(hint);
   var buttonBar=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
   Button save=null,clear=null;
   // This shares the savingComments flag with the comment dialog, so a title save also blocks
   // closing.
   Func<string,System.Threading.Tasks.Task> run=async delegate(string text){
    savingComments=true;save.IsEnabled=false;clear.IsEnabled=false;
    bool saved;
    try{saved=await SaveTitlesAsync(selected,text);}
    finally{savingComments=false;save.IsEnabled=true;clear.IsEnabled=true;}
    if(!dialog.IsVisible||!saved)return;
    foreach(FileItem item in selected)item.ClearColumnData();
    RefreshColumnData(null,true);dialog.Close();
   };
   // Save is the default button, so Enter in the single-line box saves.
   save=Ui.Button(BackupUi.T("Enregistrer","Save"),delegate{run(input.Text);});save.IsDefault=true;
   clear=Ui.Button(BackupUi.T("Effacer le titre","Clear title"),delegate{run("");});
   buttonBar.Children.Add(save);buttonBar.Children.Add(clear);
   var cancel=Ui.Button(L10n.Cancel,delegate{dialog.Close();});cancel.IsCancel=true;buttonBar.Children.Add(cancel);
   panel.Children.Add(buttonBar);dialog.Content=panel;
   dialog.Closing+=delegate(object sender,CancelEventArgs e){if(savingComments)e.Cancel=true;};
   dialog.Loaded+=delegate{input.Focus();input.CaretIndex=input.Text.Length;};
   dialog.ShowDialog();
  }
 }
}

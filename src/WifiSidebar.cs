/*
 * Shows the computer's Wi-Fi adapter state and the Wi-Fi devices reported by a FreeboxWifi client
 * in a WPF side panel. While the panel is loaded and visible, a timer calls Refresh. Refresh reads
 * the adapter on a worker thread, redraws the status row and signal bars, and then queries
 * stations at most every 25 seconds unless forced. Refresh and Associate share the single
 * `current` cancellation source, so only one of them runs at a time, and Stop cancels whichever is
 * active. Device rows carry context menus whose drive actions go through callbacks the host
 * assigns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace ExplorateurPlus {
internal sealed class WifiSidebar : StackPanel {
 readonly FreeboxWifi freebox=new FreeboxWifi(null,null);
 /// <summary>
 /// Each tick calls Refresh(false). Background priority lets ticks wait behind input and rendering
 /// work.
 /// </summary>
 readonly DispatcherTimer timer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromSeconds(10)};
 readonly Ellipse light=new Ellipse{Width=8,Height=8,Margin=new Thickness(0,0,7,0)};
 readonly TextBlock state=Label(11),connection=Label(11),deviceStatus=Label(11);
 readonly StackPanel signal=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,2,0,5)};
 readonly Grid devices=new Grid{Margin=new Thickness(0,3,0,0),Visibility=Visibility.Collapsed};
 readonly Button associate;
 WifiStatus status;
 /// <summary>
 /// Non-null while a Refresh or Associate is in flight. Both methods return at once when it is set,
 /// and their finally blocks clear it.
 /// </summary>
 CancellationTokenSource current;
 /// <summary>
 /// UTC time before which timer-driven refreshes skip the station query. It is pushed 25 seconds
 /// ahead before each query.
 /// </summary>
 DateTime nextStations;
 /// <summary>
 /// Last successful station list. Failed replaces it with an empty array, so KnownDevices never
 /// keeps stale entries after an error.
 /// </summary>
 FreeboxStation[] lastDevices=new FreeboxStation[0];
 /// <summary>
 /// Set only when a failure is a FreeboxException flagged NeedsAssociation. It stops station
 /// polling and keeps the association button visible until Associate completes.
 /// </summary>
 bool needsAssociation;
 /// <summary>
 /// The brush is frozen so every device row can share this one unmodifiable instance.
 /// </summary>
 static readonly Brush MountedNameBrush=CreateMountedNameBrush();
 static Brush CreateMountedNameBrush(){var result=new SolidColorBrush(Color.FromRgb(18,107,65));result.Freeze();return result;}
 internal FreeboxStation[] KnownDevices{get{return lastDevices;}}
 internal Func<ILookup<string,string>> ReadMountedLetters{get;set;}
 internal Action<FreeboxStation> ConnectDrive{get;set;}
 internal Action<FreeboxStation,string> DisconnectDrive{get;set;}
 internal WifiSidebar(){Margin=new Thickness(2,2,0,7);AutomationProperties.SetName(this,"Wi-Fi");
  var stateRow=new StackPanel{Orientation=Orientation.Horizontal};stateRow.Margin=new Thickness(0,2,0,3);stateRow.Children.Add(light);stateRow.Children.Add(state);Children.Add(stateRow);
  Children.Add(connection);Children.Add(signal);
  var title=Label(11);title.FontWeight=FontWeights.SemiBold;title.Text=L10n.T("Appareils Wi-Fi de la Freebox");title.Margin=new Thickness(0,3,0,3);Children.Add(title);Children.Add(deviceStatus);ConfigureTable(devices);Children.Add(devices);
  associate=Ui.Button("Associer la Freebox…",Associate);associate.HorizontalAlignment=HorizontalAlignment.Left;associate.Padding=new Thickness(7,4,7,4);associate.Margin=new Thickness(0,4,0,0);Children.Add(associate);
  // Runs before any read, so status is null here: the light starts gray with the "unavailable"
  // text, and the button shows if the client is not associated.
  UpdateStatus();UpdateAssociation();
  timer.Tick+=delegate{Refresh(false);};
  IsVisibleChanged+=delegate{WatchVisibility();};Loaded+=delegate{WatchVisibility();};Unloaded+=delegate{Stop();};}
 static TextBlock Label(int size){return new TextBlock{FontSize=size,TextWrapping=TextWrapping.Wrap};}
 /// <summary>
 /// A hidden or unloaded panel stops and cancels. Otherwise a forced refresh and the timer start
 /// only if the timer is not already running, so repeated Loaded/visibility events do not double
 /// the polling.
 /// </summary>
 void WatchVisibility(){if(!IsLoaded||!IsVisible){Stop();return;}if(timer.IsEnabled)return;Refresh(true);timer.Start();}
 /// <summary>
 /// Only signals cancellation; `current` stays set until the running operation's finally block
 /// clears it.
 /// </summary>
 void Stop(){timer.Stop();if(current!=null)current.Cancel();}
 /// <summary>
 /// Three-way light: green when enabled, red when disabled, gray when the state is unknown or no
 /// status was read.
 /// </summary>
 void UpdateStatus(){bool? enabled=status==null?(bool?)null:status.Enabled;light.Fill=enabled==true?Brushes.SeaGreen:enabled==false?Brushes.IndianRed:Brushes.Gray;
  // A connected status wins. Otherwise a missing adapter, then enabled/disabled, decide the text,
  // and an unknown Enabled value falls back to "unavailable".
  state.Text=status==null?L10n.T("État Wi-Fi indisponible"):!status.Connected?(status.AdapterPresent?(enabled==true?L10n.T("Activé · non connecté"):enabled==false?L10n.T("Désactivé"):L10n.T("État Wi-Fi indisponible")):L10n.T("Aucune carte Wi-Fi")):L10n.T("Connecté");
  connection.Visibility=status!=null&&status.Connected?Visibility.Visible:Visibility.Collapsed;signal.Children.Clear();signal.Visibility=connection.Visibility;
  if(connection.Visibility!=Visibility.Visible)return;
  var ssid=string.IsNullOrWhiteSpace(status.Ssid)?L10n.T("Nom du réseau indisponible"):status.Ssid;
  var address=string.IsNullOrWhiteSpace(status.Address)?L10n.T("Adresse IP indisponible"):status.Address;
  connection.Text=ssid+Environment.NewLine+address;L10n.KeepData(connection);
  if(status.Bars!=null){
  // Values above 5 are clamped. With Bars=3, bars 1–3 (heights 5, 7, 9) are teal at full opacity,
  // and bars 4–5 (11, 13) are slate at 0.48 opacity.
  var bars=Math.Min(5,(int)status.Bars.Value);
  for(int bar=1;bar<=5;bar++){signal.Children.Add(new Rectangle{Width=4,Height=3+bar*2,Margin=new Thickness(0,0,2,0),RadiusX=1,RadiusY=1,VerticalAlignment=VerticalAlignment.Bottom,Fill=Ui.Brush(bar<=bars?"#087F78":"#64748B"),Opacity=bar<=bars?1.0:.48});}
  signal.Children.Add(new TextBlock{Text=bars+"/5",FontSize=11,Margin=new Thickness(5,0,0,0)});
  AutomationProperties.SetName(signal,bars+"/5");} else {var unavailable=Label(11);unavailable.Text=L10n.T("Signal indisponible");signal.Children.Add(unavailable);AutomationProperties.SetName(signal,unavailable.Text);}
 }
 /// <summary>
 /// After a failure that requested association, the device prompt replaces whatever error text
 /// Failed wrote.
 /// </summary>
 void UpdateAssociation(){bool visible=!freebox.Associated||needsAssociation;associate.Visibility=visible?Visibility.Visible:Visibility.Collapsed;if(visible)deviceStatus.Text=L10n.T("Associez la Freebox pour voir ses appareils Wi-Fi.");}
 /// <summary>
 /// Columns are a fixed 23-pixel row number, a name column taking the remaining width, and an IPv4
 /// column sized to content up to 90 pixels.
 /// </summary>
 static void ConfigureTable(Grid table){
  table.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(23)});
  table.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  table.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto,MaxWidth=90});
  AutomationProperties.SetName(table,L10n.T("Appareils Wi-Fi de la Freebox"));
 }
 /// <summary>
 /// Rebuilds the grid from scratch. Row 0 is the header and device i goes in row i+1. An empty list
 /// collapses the grid with no header at all.
 /// </summary>
 internal static void RenderDevices(Grid table,FreeboxStation[] found,Func<FreeboxStation,string[],ContextMenu> actions=null,ILookup<string,string> mounted=null){
  table.Children.Clear();table.RowDefinitions.Clear();table.Visibility=found.Length==0?Visibility.Collapsed:Visibility.Visible;if(found.Length==0)return;
  AddDeviceRow(table,0,"#",L10n.T("Équipement"),"IPv4");
  for(int i=0;i<found.Length;i++){
   var device=found[i];
   // Only addresses that parse as IPv4 show in the column, and anything else shows a dash. The raw
   // Address still becomes the cell tooltip.
   IPAddress ip;string ipv4=IPAddress.TryParse(device.Address,out ip)&&ip.AddressFamily==AddressFamily.InterNetwork?ip.ToString():"—";
   string address=WifiDriveDialog.DeviceAddress(device);
   // ILookup returns an empty sequence for an unknown key, so unmounted devices get no letters.
   // Duplicates are removed and letters sorted, so ["Z","E","Z"] becomes ["E","Z"].
   string[] letters=mounted!=null&&address!=null?mounted[address].Distinct().OrderBy(letter=>letter).ToArray():new string[0];
   AddDeviceRow(table,i+1,(i+1).ToString(),device.Name,ipv4,device.Address,actions==null?null:actions(device,letters),letters);
  }
 }
 /// <summary>
 /// A border spanning all three columns sits behind the cells to draw the row line and stripe. The
 /// header uses ChromeBrush, even data rows MutedSurfaceBrush, and odd rows stay transparent.
 /// Resource references let theme changes restyle existing rows.
 /// </summary>
 static void AddDeviceRow(Grid table,int row,string number,string name,string ipv4,string address=null,ContextMenu menu=null,string[] letters=null){
  bool header=row==0;table.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  var stripe=new Border{BorderThickness=new Thickness(0,0,0,1),Background=Brushes.Transparent,ContextMenu=menu};
  stripe.SetResourceReference(Border.BorderBrushProperty,"BorderBrush");
  if(header||row%2==0)stripe.SetResourceReference(Border.BackgroundProperty,header?"ChromeBrush":"MutedSurfaceBrush");
  Grid.SetRow(stripe,row);Grid.SetColumnSpan(stripe,3);table.Children.Add(stripe);
  AddCell(table,row,0,number,null,menu);
  var nameCell=AddCell(table,row,1,name,header?null:name,menu);
  // Mounted devices get a white-on-green name cell, and the tooltip and automation help text list
  // their drive letters.
  if(letters!=null&&letters.Length>0){var help=BackupUi.T("Lecteur monté · ","Mounted drive · ")+string.Join(", ",letters);nameCell.Background=MountedNameBrush;nameCell.Foreground=Brushes.White;nameCell.FontWeight=FontWeights.SemiBold;nameCell.ToolTip=Ui.HelpTip(name+Environment.NewLine+help,260);AutomationProperties.SetHelpText(nameCell,help);}
  AddCell(table,row,2,ipv4,address,menu);
 }
 static TextBlock AddCell(Grid table,int row,int column,string value,string tooltip,ContextMenu menu){var cell=new TextBlock{Text=value,FontSize=11,Padding=new Thickness(3,4,3,4),TextTrimming=TextTrimming.CharacterEllipsis,FontWeight=row==0?FontWeights.SemiBold:FontWeights.Normal,TextAlignment=column==0?TextAlignment.Right:TextAlignment.Left,ContextMenu=menu};if(row>0)L10n.KeepData(cell);if(!string.IsNullOrEmpty(tooltip))cell.ToolTip=Ui.HelpTip(tooltip,260);Grid.SetRow(cell,row);Grid.SetColumn(cell,column);table.Children.Add(cell);return cell;}
 /// <summary>
 /// Ping is disabled when the device has no address; its tooltip explains why and still shows while
 /// disabled. Connect is disabled without a ConnectDrive callback. Disconnect appears only with a
 /// callback and at least one mounted letter.
 /// </summary>
 internal ContextMenu DeviceActions(FreeboxStation device,string[] letters=null){
  var menu=new ContextMenu();
  string address=WifiDriveDialog.DeviceAddress(device);
  var ping=new MenuItem{Header=L10n.T("Effectuer un Ping…"),IsEnabled=address!=null};
  if(address==null){ping.ToolTip=Ui.HelpTip(BackupUi.T("La Freebox n’a signalé aucune adresse IP pour cet équipement.","The Freebox has not reported an IP address for this device."),480);ToolTipService.SetShowOnDisabled(ping,true);}
  // The owner window is looked up at click time, and nothing opens if the panel is not in a
  // window.
  ping.Click+=delegate{var owner=Window.GetWindow(this);if(owner!=null&&address!=null)PingDialog.Show(owner,address,device.Name);};
  var connect=new MenuItem{Header=BackupUi.T("Connecter un lecteur réseau…","Connect a network drive…"),Icon=CommandIcons.Create("computer",null),IsEnabled=ConnectDrive!=null};
  connect.Click+=delegate{if(ConnectDrive!=null)ConnectDrive(device);};
  menu.Items.Add(ping);menu.Items.Add(connect);
  if(DisconnectDrive!=null&&letters!=null&&letters.Length>0){
   var disconnect=new MenuItem{Header=BackupUi.T("Déconnecter le lecteur","Disconnect drive")};
   foreach(var letter in letters){
    // One letter gives a single "Disconnect drive X" command, and several letters give a submenu
    // with one item each. Each foreach iteration captures its own letter.
    if(letters.Length==1){disconnect.Header+=" "+letter;disconnect.Click+=delegate{DisconnectDrive(device,letter);};}
    else{var item=new MenuItem{Header=letter};item.Click+=delegate{DisconnectDrive(device,letter);};disconnect.Items.Add(item);}
   }
   menu.Items.Add(disconnect);
  }
  return menu;
 }
 /// <summary>
 /// ReadMountedLetters is called only when it is assigned and there are devices to match.
 /// </summary>
 internal void UpdateMountedDevices(){RenderDevices(devices,lastDevices,DeviceActions,ReadMountedLetters==null||lastDevices.Length==0?null:ReadMountedLetters());}
 void ShowDevices(FreeboxStation[] found){
  lastDevices=found;UpdateMountedDevices();deviceStatus.Text=found.Length==0?L10n.T("Aucun appareil Wi-Fi connecté."):"";deviceStatus.Visibility=found.Length==0?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// Clears the table and renders it without menus, so no actions remain on devices from before the
 /// error.
 /// </summary>
 void Failed(Exception error){
  lastDevices=new FreeboxStation[0];
  RenderDevices(devices,lastDevices,null,null);
  needsAssociation=error is FreeboxException&&((FreeboxException)error).NeedsAssociation;UpdateAssociation();deviceStatus.Visibility=Visibility.Visible;
  deviceStatus.Text=error is FreeboxException?error.Message:L10n.T("Freebox inaccessible. Vérifiez la connexion au réseau local.");
 }
 /// <summary>
 /// Returns at once when the panel is not shown or another operation holds `current`.
 /// </summary>
 internal async void Refresh(bool force){if(!IsLoaded||!IsVisible||current!=null)return;var cancellation=new CancellationTokenSource();CancellationToken token=cancellation.Token;current=cancellation;
  // An adapter read error other than cancellation becomes a null status, shown as "unavailable".
  // Cancellation is rethrown to the outer catch.
  try{try{status=await Task.Run(()=>WindowsWifi.Read(),token);}catch(OperationCanceledException){throw;}catch(Exception){status=null;}
   // Stop may have fired during the await, so a cancelled run leaves the display untouched.
   if(token.IsCancellationRequested)return;
   UpdateStatus();
   // With a forced call at t=0, nextStations is 25 s. Ticks at 10 s and 20 s skip the query, and
   // the tick at 30 s queries again.
   if(!freebox.Associated||needsAssociation||(!force&&DateTime.UtcNow<nextStations))return;
   // Set before the query, so a failing query also waits 25 seconds before the next timer attempt.
   nextStations=DateTime.UtcNow.AddSeconds(25);
   var found=await Task.Run(()=>freebox.Stations(token),token);
   if(!token.IsCancellationRequested)ShowDevices(found);
  }catch(OperationCanceledException){}catch(Exception error){if(!token.IsCancellationRequested)Failed(error);}
  finally{current=null;cancellation.Dispose();}
 }
 /// <summary>
 /// Disables the button for its duration. Its finally block re-enables it, and after a cancellation
 /// it re-runs UpdateAssociation to restore the prompt.
 /// </summary>
 async void Associate(){
  if(current!=null)return;
  associate.IsEnabled=false;var cancellation=new CancellationTokenSource();CancellationToken token=cancellation.Token;current=cancellation;
  try{
   deviceStatus.Visibility=Visibility.Visible;deviceStatus.Text=L10n.T("Connexion à la Freebox…");
   // Progress is created on the UI thread, so reports arrive there. Reports after cancellation are
   // dropped.
   var progress=new Progress<string>(text=>{if(!token.IsCancellationRequested)deviceStatus.Text=text;});
   await Task.Run(()=>freebox.Associate(progress,token),token);
   // Cleared before the cancellation check, so an association that completed still lifts the block
   // even if the panel was hidden meanwhile.
   needsAssociation=false;
   if(token.IsCancellationRequested)return;
   // Stations are read right after association instead of waiting for the next eligible timer
   // tick.
   UpdateAssociation();deviceStatus.Text=L10n.T("Lecture des appareils Wi-Fi…");
   var found=await Task.Run(()=>freebox.Stations(token),token);
   if(!token.IsCancellationRequested)ShowDevices(found);
  }catch(OperationCanceledException){}catch(Exception error){if(!token.IsCancellationRequested)Failed(error);}
  finally{current=null;associate.IsEnabled=true;if(token.IsCancellationRequested)UpdateAssociation();cancellation.Dispose();}
 }
}
}

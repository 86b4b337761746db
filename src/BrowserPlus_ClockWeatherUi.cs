/*
 * Builds a settings panel for picking the weather city. It works on a private copy of the options
 * passed in. The user either searches the embedded city directory or asks Windows for a nearby
 * city, then picks a result, whose label and rounded coordinates are stored in that copy. Picking
 * a city raises CitySelected and Changed, and ticking the checkbox raises Changed. Apply later
 * writes the checkbox state and the stored city into a caller's options. Closing the hosting
 * window cancels any running lookup and stops further UI updates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace ExplorateurPlus{public sealed class ClockWeatherPreferences:StackPanel{
/// <summary>
/// active blocks overlapping lookups, disposed is set once the window closes, and lifetime's token
/// cancels a pending search or detection.
/// </summary>
readonly CheckBox enabled;readonly TextBox query;readonly ComboBox results;readonly TextBlock status;readonly WrapPanel buttons;readonly ClockOptions choice;readonly CancellationTokenSource lifetime=new CancellationTokenSource();bool active,disposed;
public event Action Changed;public event Action<string> CitySelected;
/// <summary>
/// choice is a copy, so nothing reaches the caller's options until Apply copies it back.
/// </summary>
public ClockWeatherPreferences(ClockOptions opts){choice=opts.Copy();Margin=new Thickness(0,14,0,12);Children.Add(Ui.Text(BackupUi.T("Ville et météo","City and weather"),17,"#192C43"));
enabled=BackupUi.Check(BackupUi.T("Afficher la météo (Internet)","Show weather (Internet)"),choice.WeatherEnabled);Children.Add(enabled);
// The search box shows the stored label without a trailing " (" suffix, so "Paris (FR)" becomes
// "Paris". A match at index 0 leaves the text whole.
string start=choice.WeatherCity??"";int comma=start.IndexOf(" (",StringComparison.Ordinal);if(comma>0)start=start.Substring(0,comma);
query=BackupUi.Input(start,double.NaN);query.MaxLength=100;Children.Add(query);
buttons=new WrapPanel();Children.Add(buttons);buttons.Children.Add(BackupUi.Button(BackupUi.T("Rechercher une ville","Search for a city"),()=>Run(false)));buttons.Children.Add(BackupUi.Button(BackupUi.T("Détecter ma position","Detect my location"),()=>Run(true)));
results=new ComboBox{MaxDropDownHeight=220,Padding=new Thickness(7)};Children.Add(results);status=Ui.Text("",12,"#64748B");Children.Add(status);
Children.Add(Ui.Text(BackupUi.T("La détection demande l’accès à la localisation Windows et propose une ville proche. Recherchez et choisissez une autre ville si nécessaire. Le répertoire GeoNames est embarqué : la position du PC n’est pas envoyée par Browser++. Seul le centre de la ville choisie est utilisé par Open-Meteo pour la météo. Actualisation au survol, au plus toutes les 15 minutes. Données de modèle ; Internet requis. Le fuseau de l’horloge reste réglable séparément.","Detection requests Windows location access and suggests a nearby city. Search and select another city if needed. The GeoNames city directory is embedded: the PC location is not sent by Browser++. Only the selected city centre is used by Open-Meteo for weather. Refreshes on hover, at most every 15 minutes. Model data; Internet required. The clock time zone remains a separate setting."),12,"#64748B"));
var attribution=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,8)};
// Each link opens its URL through the shell, and any failure to launch is ignored.
foreach(string[] attr in new[]{new[]{"Open-Meteo","https://open-meteo.com/"},new[]{"GeoNames","https://www.geonames.org/"},new[]{"CC BY 4.0","https://creativecommons.org/licenses/by/4.0/"}}){string url=attr[1];var link=new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(attr[0]));link.Foreground=ThemeManager.IsDark?new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124,198,255)):Ui.Brush("#087F78");link.Click+=(s,e)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}catch{}};attribution.Inlines.Add(link);attribution.Inlines.Add("  ");}Children.Add(attribution);
// A null selection, such as after the list is replaced, is ignored. Coordinates are kept to two
// decimals, so 48.8566 is stored as 48.86.
enabled.Click+=(s,e)=>Notify();results.SelectionChanged+=(s,e)=>{var city=results.SelectedItem as ClockCity;if(city==null)return;choice.WeatherCity=city.Label;choice.WeatherLatitude=Math.Round(city.Latitude,2);choice.WeatherLongitude=Math.Round(city.Longitude,2);status.Text=BackupUi.T("Ville choisie : ","Selected city: ")+city.Label;if(CitySelected!=null)CitySelected(city.Label);Notify();};
// The window is only reachable once the panel is in the visual tree. If there is none, lookups are
// never cancelled by closing.
Loaded+=(s,e)=>{var window=Window.GetWindow(this);if(window!=null)window.Closed+=(sender,args)=>{disposed=true;lifetime.Cancel();};};
status.Text=choice.HasWeatherCity?BackupUi.T("Ville choisie : ","Selected city: ")+choice.WeatherCity:BackupUi.T("Recherchez une ville, puis choisissez-la dans la liste.","Search for a city, then select it from the list.");
}
/// <summary>
/// The handler is async void, so the active flag both prevents re-entry and disables the buttons
/// and the list until the lookup ends.
/// </summary>
async void Run(bool locate){if(active||disposed)return;active=true;buttons.IsEnabled=results.IsEnabled=false;status.Text=locate?BackupUi.T("Recherche de position Windows…","Requesting Windows location…"):BackupUi.T("Recherche des villes…","Searching cities…");
try{ClockCity[] found;
// A detection that finds no city throws, so its message reaches the status line through the
// general catch.
if(locate)found=new[]{await ClockPosition.Detect(lifetime.Token)??throw new System.IO.IOException(BackupUi.T("Aucune ville proche répertoriée. Recherchez votre ville manuellement.","No nearby city in the directory. Search manually."))};
else{string text=query.Text;if(text.Trim().Length<2)throw new ArgumentException(BackupUi.T("Saisissez au moins deux caractères.","Enter at least two characters."));found=await Task.Run(()=>ClockCities.Search(text,lifetime.Token),lifetime.Token);}
// Detection or a single hit selects index 0, which fires SelectionChanged and stores the city at
// once. Several hits stay unselected until the user picks one.
if(disposed)return;results.ItemsSource=found;results.SelectedIndex=found.Length==1||locate?0:-1;
status.Text=found.Length==0?BackupUi.T("Aucune ville trouvée.","No city found."):locate?BackupUi.T("Ville proche proposée : ","Suggested nearby city: ")+found[0].Label:found.Length+BackupUi.T(" ville(s) : choisissez dans la liste."," cities: choose from the list.");
// Cancellation is silent, and other errors show their message. The finally block re-enables the
// controls unless the window has closed.
if(found.Length>1)results.IsDropDownOpen=true;}catch(OperationCanceledException){}catch(Exception ex){if(!disposed)status.Text=ex.Message;}finally{active=false;if(!disposed)buttons.IsEnabled=results.IsEnabled=true;}}
void Notify(){if(Changed!=null)Changed();}
/// <summary>
/// The city check applies only when validating with weather enabled, so a city-less, disabled state
/// is accepted.
/// </summary>
public void Apply(ClockOptions opts,bool validate){opts.WeatherEnabled=enabled.IsChecked==true;opts.WeatherCity=choice.WeatherCity;opts.WeatherLatitude=choice.WeatherLatitude;opts.WeatherLongitude=choice.WeatherLongitude;if(validate&&opts.WeatherEnabled&&!opts.HasWeatherCity)throw new ArgumentException(BackupUi.T("Choisissez une ville dans la liste avant d’activer la météo.","Select a city from the list before enabling weather."));}}}

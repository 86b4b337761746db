/*
 * Builds a settings panel for file extension display: two toggles and a list of per-extension
 * color rules. Rules live in an observable collection bound to the list, so the add, edit and
 * remove buttons only change that collection. The static EditRule dialog validates and normalizes
 * an extension and a #RRGGBB color, and it can also be called from other code. Apply loads options
 * into the controls, and Read builds normalized options from them. Export and import pass these
 * through JSON files.
 */
using System; using System.Collections.ObjectModel; using System.Linq; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; namespace ExplorateurPlus {
sealed class ExtensionPreferencesPanel : StackPanel {
readonly CheckBox showExtensions,colorExtensions;readonly ListBox list;readonly ObservableCollection<FileExtensionColor> rules;
internal ExtensionPreferencesPanel(Window owner,FileExtensionOptions current){
// A null current value falls back to default options, and both are passed through Normalized()
// before they seed the controls.
Margin=new Thickness(20);var state=(current??new FileExtensionOptions()).Normalized();
showExtensions=BackupUi.Check(L10n.T("Afficher les extensions de fichiers"),state.ShowExtensions);
colorExtensions=BackupUi.Check(L10n.T("Colorer les extensions dans les panneaux"),state.ColorExtensions);
Children.Add(showExtensions);Children.Add(colorExtensions);Children.Add(Ui.Text(L10n.T("Couleurs par extension"),16,"#192C43"));
// Copies the rules into a new collection, so edits stay in the panel until Read is called.
rules=new ObservableCollection<FileExtensionColor>(state.Rules);
list=new ListBox{ItemsSource=rules,Height=156,Margin=new Thickness(0,0,0,10),ItemTemplate=RuleTemplate(),Background=Ui.Brush("#FFFFFF"),Foreground=Ui.Brush("#192C43"),BorderBrush=Ui.Brush("#DCE3EB")};
AutomationProperties.SetName(list,L10n.T("Couleurs par extension"));Children.Add(list);
var buttons=new WrapPanel();buttons.Children.Add(Ui.Button(L10n.T("Ajouter une couleur…"),delegate{EditRule(owner,null);}));
var edit=Ui.Button(L10n.T("Modifier…"),delegate{EditRule(owner,list.SelectedItem as FileExtensionColor);});
var remove=Ui.Button(L10n.T("Supprimer"),delegate{var selected=list.SelectedItem as FileExtensionColor;if(selected!=null)rules.Remove(selected);});
// Edit and remove start disabled and are enabled only while a list item is selected.
list.SelectionChanged+=delegate{edit.IsEnabled=remove.IsEnabled=list.SelectedItem!=null;};edit.IsEnabled=remove.IsEnabled=false;
buttons.Children.Add(edit);buttons.Children.Add(remove);Children.Add(buttons);
var files=new WrapPanel{Margin=new Thickness(0,10,0,0)};
var status=Ui.Text("",13,"#64748B");
// Export writes Read(), which is the panel's current, possibly unsaved, state rather than the
// stored options.
files.Children.Add(Ui.Button(BackupUi.T("Exporter les extensions…","Export extensions…"),delegate{SettingsFileDialogs.Export(owner,"Browser++_ext.json",delegate(string path){SettingsJson.WriteExtensions(path,Read());
status.Text=BackupUi.T("Extensions exportées.","Extensions exported.");});}));
// Import only refills the controls through Apply, and the status text asks the user to save so the
// rules take effect.
files.Children.Add(Ui.Button(BackupUi.T("Importer les extensions…","Import extensions…"),delegate{SettingsFileDialogs.Import(owner,"Browser++_ext.json",delegate(string path){Apply(SettingsJson.ReadExtensions(path));
status.Text=BackupUi.T("Extensions importées. Enregistrez pour les appliquer.","Extensions imported. Save to apply them.");});}));
Children.Add(files);Children.Add(status);
}
/// <summary>
/// Builds each list row in code: the extension text clipped to 110 pixels with an ellipsis, a
/// 16-pixel swatch whose background is bound to the Color string, and the color text.
/// </summary>
static DataTemplate RuleTemplate(){
var panel=new FrameworkElementFactory(typeof(StackPanel));panel.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);
var extension=new FrameworkElementFactory(typeof(TextBlock));extension.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Extension"));
extension.SetValue(TextBlock.WidthProperty,110.0);extension.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);panel.AppendChild(extension);
var swatch=new FrameworkElementFactory(typeof(Border));swatch.SetBinding(Border.BackgroundProperty,new System.Windows.Data.Binding("Color"));
swatch.SetValue(WidthProperty,16.0);swatch.SetValue(HeightProperty,16.0);
swatch.SetValue(MarginProperty,new Thickness(0,1,8,1));panel.AppendChild(swatch);
var color=new FrameworkElementFactory(typeof(TextBlock));color.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Color"));panel.AppendChild(color);
return new DataTemplate(typeof(FileExtensionColor)){VisualTree=panel};
}
void EditRule(Window owner,FileExtensionColor original){
// The duplicate check skips the rule being edited, by reference, so saving it with the same
// extension is allowed. Other rules clash through a case-insensitive ordinal comparison.
var created=EditRule(owner,original==null?"":original.Extension,original==null?null:original.Color,false,suffix=>rules.Any(rule=>!ReferenceEquals(rule,original)&&string.Equals(rule.Extension,suffix,StringComparison.OrdinalIgnoreCase)));
// The edited rule replaces the original at the same index so the list order is kept. It is then
// selected, which keeps edit and remove enabled.
if(created==null)return;if(original==null)rules.Add(created);else rules[rules.IndexOf(original)]=created;list.SelectedItem=created;
}
internal static FileExtensionColor EditRule(Window owner,string suffix,string currentColor,bool fixedExtension=false,Func<string,bool>extensionInUse=null){
// A null currentColor means a new rule and selects the "add" title; otherwise the title is "edit".
var dialog=Ui.Dialog(owner,L10n.T(currentColor==null?"Ajouter une couleur":"Modifier la couleur"),398);
var body=new StackPanel{Margin=new Thickness(22)};var extension=BackupUi.Input(suffix);extension.IsReadOnly=fixedExtension;
var palette=ContrastColors.InkPalette(Ui.Brush("#FFFFFF"));
// A new rule starts with the first palette color, which was computed against a white background.
var initialColor=currentColor??palette[0];
var color=BackupUi.Input(initialColor);string extensionLabel=L10n.T("Extension (ex. .mp4)");string colorLabel=L10n.T("Couleur (code hexadécimal)");
AutomationProperties.SetName(extension,extensionLabel);AutomationProperties.SetName(color,colorLabel);
body.Children.Add(BackupUi.Label(extensionLabel));body.Children.Add(extension);body.Children.Add(BackupUi.Label(colorLabel));body.Children.Add(color);
var presets=new WrapPanel{Margin=new Thickness(0,4,0,8)};
foreach(var preset in palette){string value=preset;
// Each preset swatch writes its own palette value into the color box when clicked.
var swatch=ContrastColors.Swatch(value,delegate{color.Text=value;},"");swatch.Width=swatch.Height=26;swatch.Padding=new Thickness(0);presets.Children.Add(swatch);}body.Children.Add(presets);
// The picker opens on the typed color if it normalizes, otherwise on the initial color. A null
// result, such as a cancelled picker, leaves the text as it is.
Action chooseColor=()=>{var selected=Ui.ChooseColor(dialog,FileExtensionColor.NormalizeColor(color.Text)??initialColor);if(selected!=null)color.Text=selected;};
var custom=ContrastColors.Swatch(initialColor,chooseColor,L10n.T("Couleur personnalisée…"));custom.HorizontalAlignment=HorizontalAlignment.Left;
custom.ToolTip=L10n.T("Ouvrir le nuancier Windows pour renseigner le code hexadécimal.");
// A right-click on the custom swatch also opens the picker, and the event is marked handled so it
// goes no further.
custom.MouseRightButtonUp+=delegate(object sender,System.Windows.Input.MouseButtonEventArgs e){e.Handled=true;chooseColor();};
// Text that does not normalize leaves the swatch showing its last valid color. Only normalized
// values reach ColorConverter, and the text color on the swatch is chosen for contrast.
color.TextChanged+=delegate{var normalized=FileExtensionColor.NormalizeColor(color.Text);if(normalized==null)return;var brush=new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(normalized));
custom.Background=brush;custom.Foreground=ContrastColors.ReadableText(brush);};
body.Children.Add(custom);var error=new TextBlock{Foreground=Ui.Brush("#B9474B"),TextWrapping=TextWrapping.Wrap};body.Children.Add(error);
var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,8,0,0)};
// Checks run in order: extension, then color, then duplicates. The first failure shows its
// message, focuses the field at fault and keeps the dialog open.
FileExtensionColor result=null;var ok=Ui.Button(L10n.T("Valider"),delegate{var normalized=FileExtensionColor.NormalizeExtension(extension.Text);var normalizedColor=FileExtensionColor.NormalizeColor(color.Text);
if(normalized==null){error.Text=L10n.T("Saisissez une extension comme .txt ou .mp4.");extension.Focus();return;}
if(normalizedColor==null){error.Text=L10n.T("Saisissez une couleur au format #RRGGBB.");color.Focus();return;}
if(extensionInUse!=null&&extensionInUse(normalized)){error.Text=L10n.T("Une couleur existe déjà pour cette extension.");extension.Focus();return;}
// Setting DialogResult closes the dialog, and ShowDialog then returns true with the result.
result=new FileExtensionColor{Extension=normalized,Color=normalizedColor};dialog.DialogResult=true;});ok.IsDefault=true;
var cancel=Ui.Button(L10n.Cancel,delegate{dialog.Close();});cancel.IsCancel=true;buttons.Children.Add(ok);buttons.Children.Add(cancel);body.Children.Add(buttons);
// With a fixed, read-only extension, focus starts in the color box. SelectAll lets typing replace
// the preset value.
dialog.Content=body;var firstField=fixedExtension?color:extension;dialog.Loaded+=delegate{System.Windows.Input.Keyboard.Focus(firstField);firstField.SelectAll();};
// Cancel or closing the window yields null, which callers treat as "no change".
return dialog.ShowDialog()==true?result:null;
}
/// <summary>
/// Refills the existing bound collection rather than replacing it, so the ListBox keeps its
/// ItemsSource.
/// </summary>
internal void Apply(FileExtensionOptions options){showExtensions.IsChecked=options.ShowExtensions;colorExtensions.IsChecked=options.ColorExtensions;rules.Clear();foreach(var rule in options.Rules)rules.Add(rule);}
/// <summary>
/// IsChecked is nullable, and comparing with true maps an indeterminate null state to false.
/// </summary>
internal FileExtensionOptions Read(){var options=new FileExtensionOptions{ShowExtensions=showExtensions.IsChecked==true,ColorExtensions=colorExtensions.IsChecked==true,Rules=rules.ToList()};return options.Normalized();}
}
}

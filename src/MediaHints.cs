/*
 * Builds hover tooltip text for files and folders, and the list of detail fields shown for media
 * files. MediaHints sorts a path by extension into music, video, image or other file. For media it
 * reads a kind-specific set of shell property keys through NativeProperties, lets values from the
 * LocalStore record for that path replace them, and formats everything as newline-separated lines.
 * MediaToolTipConverter returns a tooltip holding a placeholder and runs MediaHints.Read on a
 * worker thread each time the tip opens, cancelling the previous read. DetailField is one editable
 * property row, and MediaCatalog.For builds those rows from the same extension lists.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Threading;using System.Threading.Tasks;using System.Windows.Controls;using System.Windows.Data;

namespace ExplorateurPlus {
/// <summary>
/// Divides the parsed value by 1000 and keeps up to three decimals, so "29970" gives "29.97" and
/// "30000" gives "30". Text that does not parse gives an empty string.
/// </summary>
public static class MediaHints{private const string TitleKey="System.Title";private const int DescriptionLength=600;public static string Fps(string raw){decimal value;return!decimal.TryParse(raw,NumberStyles.Number,CultureInfo.CurrentCulture,out value)?"":(value/1000m).ToString("0.###",CultureInfo.CurrentCulture);}
/// <summary>
/// The French labels returned here are matched literally by Format, Read and Described, so they
/// must be passed along untranslated. A path without a listed extension, or with none, gives
/// "Fichier".
/// </summary>
public static string Kind(string path){string x=Path.GetExtension(path).ToLowerInvariant();if(new[]{".mp3",".flac",".wav",".m4a",".aac",".ogg",".wma",".aiff",".opus",".alac"}.Contains(x))return"Musique";if(new[]{".mp4",".m4v",".mkv",".avi",".mov",".wmv",".mpg",".mpeg",".webm",".mts",".m2ts",".3gp",".ts"}.Contains(x))return"Vidéo";if(new[]{".jpg",".jpeg",".png",".gif",".bmp",".tif",".tiff",".webp",".heic",".heif",".avif",".raw",".cr2",".nef",".dng",".svg",".ico"}.Contains(x))return"Image";return"Fichier";}
/// <summary>
/// Compares the longer and shorter sides, so portrait frames match too: 1080 × 1920 gives "Full
/// HD". Non-numeric input, such as the "Indisponible" placeholder from Format, and unlisted sizes
/// give "".
/// </summary>
public static string FrameStandard(string width,string height){long w,h;if(!long.TryParse(width,out w)||!long.TryParse(height,out h))return"";long l=Math.Max(w,h),s=Math.Min(w,h);if(l==3840&&s==2160)return"4K UHD";if(l==4096&&s==2160)return"4K DCI";if(l==1920&&s==1080)return"Full HD";if(l==1280&&s==720)return"HD";if(l==2048&&s==1080)return"2K DCI";if(l==7680&&s==4320)return"8K UHD";if(l==8192&&s==4320)return"8K DCI";if(l==720&&(s==576||s==480))return"SD";return"";}
/// <summary>
/// Multiplies as decimal so large sides cannot overflow long arithmetic. For example, 4000 × 3000
/// gives "12,000,000 pixels" in an English culture. Zero, negative or unparsable sides give
/// "Indisponible".
/// </summary>
public static string PixelCount(string width,string height){long w,h;if(!long.TryParse(width,out w)||!long.TryParse(height,out h)||w<=0||h<=0)return"Indisponible";try{return((decimal)w*h).ToString("N0",CultureInfo.CurrentCulture)+" pixels";}catch(OverflowException){return"Indisponible";}}
/// <summary>
/// Tries the current culture first, then the invariant one. Text that parses in neither, such as
/// "Indisponible", is returned unchanged.
/// </summary>
static string CompactNumber(string value){decimal number;return decimal.TryParse(value,NumberStyles.Number,CultureInfo.CurrentCulture,out number)||decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out number)?number.ToString("0.###",CultureInfo.CurrentCulture):value;}
/// <summary>
/// Pixels divided by resolution gives a length in the resolution unit, which is then scaled to
/// millimetres. Unit "2" or a missing unit counts as inches (25.4) and "3" as centimetres (10); any
/// other unit gives "". Example: 3000 px at 300 per inch is 10 in, printed as 254 mm.
/// </summary>
public static string PrintDimensions(IDictionary<string,string>values){Func<string,string> value=key=>values.ContainsKey(key)?values[key]:"";decimal width,height,xResolution,yResolution;if(!decimal.TryParse(value("System.Image.HorizontalSize"),out width)||!decimal.TryParse(value("System.Image.VerticalSize"),out height)||!decimal.TryParse(value("System.Image.HorizontalResolution"),out xResolution)||!decimal.TryParse(value("System.Image.VerticalResolution"),out yResolution)||width<=0||height<=0||xResolution<=0||yResolution<=0)return"";string unit=value("System.Image.ResolutionUnit");decimal millimetersPerUnit=unit=="3"?10m:unit==""||unit=="2"?25.4m:0;if(millimetersPerUnit==0)return"";try{decimal x=width/xResolution*millimetersPerUnit,y=height/yResolution*millimetersPerUnit;return x.ToString("0.#")+" × "+y.ToString("0.#")+" mm";}catch(OverflowException){return"";}}
/// <summary>
/// Counts only the direct children of the folder, not deeper levels. Cancellation is checked before
/// the scan and again for each entry, and the resulting OperationCanceledException is left to the
/// caller.
/// </summary>
public static string FolderSummary(string path,CancellationToken token) {
token.ThrowIfCancellationRequested();
int folders=0,files=0;bool partial=false;
// The inner catch skips a child whose attributes cannot be read. The outer catch stops the scan
// when the folder itself fails, keeping the counts made so far. Either case sets partial.
try{var directory=new DirectoryInfo(path);foreach(var child in directory.EnumerateFileSystemInfos()){token.ThrowIfCancellationRequested();try{if((child.Attributes&FileAttributes.Directory)!=0)folders++;else files++;}
catch(IOException){partial=true;}catch(UnauthorizedAccessException){partial=true;}}}
catch(IOException){partial=true;}catch(UnauthorizedAccessException){partial=true;}
// Result: the path, one line with both counts, the scope note, and the partial-count warning when
// any entry failed.
return path+"\n"+folders+L10n.T(" dossier(s) · ")+files+L10n.T(" fichier(s)\nDans ce dossier, hors sous-dossiers.")+(partial?L10n.T("\nComptage partiel : certains éléments sont inaccessibles."):"");}
 /// <summary>
 /// Public entry point that adds no size line after the kind line.
 /// </summary>
 public static string Format(string path,string kind,IDictionary<string,string>values) { return Format(path,kind,values,null); }
static string Format(string heading,string kind,IDictionary<string,string>values,string size) {
// Missing or blank values become "Indisponible", and later steps use that text as a marker to skip
// optional lines such as genre and album.
Func<string,string> value=key=>values.ContainsKey(key)&&!string.IsNullOrWhiteSpace(values[key])?values[key]:"Indisponible";
// The localized kind always sits at index 1, even when no size line follows, because the genre is
// appended to lines[1].
var lines=new List<string>{heading,L10n.T(kind)};
if(size!=null)lines.Add(size);
if(kind=="Musique"){string genre=value("System.Music.Genre");if(genre!="Indisponible")lines[1]+=" · "+genre;
lines.Add(L10n.T("Durée : ")+value("System.Media.Duration")+" · BPM : "+CompactNumber(value("System.Music.BeatsPerMinute")));
string album=value("System.Music.AlbumTitle");if(album!="Indisponible")lines.Add("Album : "+album);lines.Add(L10n.T("Interprètes : ")+value("System.Music.Artist"));}
else if(kind=="Vidéo"){lines.Add(L10n.T("Durée : ")+value("System.Media.Duration")+" · FPS : "+CompactNumber(value("System.Video.FrameRate")));
// When width or height is "Indisponible", FrameStandard returns "" and no standard name is shown.
string width=value("System.Video.FrameWidth"),height=value("System.Video.FrameHeight");string standard=FrameStandard(width,height);lines.Add(L10n.T("Trame : ")+width+" × "+height+" px"+(standard!=""?" · "+standard:""));}
else if(kind=="Image"){string width=value("System.Image.HorizontalSize"),height=value("System.Image.VerticalSize");lines.Add("Dimensions : "+(width!="Indisponible"&&height!="Indisponible"?width+" × "+height:value("System.Image.Dimensions"))+" px");string print=PrintDimensions(values);if(print!="")lines.Add(L10n.T("Impression : ")+print);lines.Add("Total : "+PixelCount(width,height));}
return string.Join("\n",lines);}
/// <summary>
/// English uses ": "; every other language gets a space before the colon.
/// </summary>
internal static string SizeLine(FileItem item){return L10n.T("Taille")+(L10n.Language=="en"?": ":" : ")+item.SizeLabel;}
/// <summary>
/// Folders and network shares show only their path; other items add the size line.
/// </summary>
internal static string Header(FileItem item){return item.IsDirectory||item.IsNetworkShare?item.FullPath:item.FullPath+"\n"+SizeLine(item);}
/// <summary>
/// Folders get a child count, files of an unlisted type get header, size and modification date, and
/// media files go through the property read below.
/// </summary>
public static string Read(FileItem item,LocalStore personal,CancellationToken token=default) {
token.ThrowIfCancellationRequested();
if(item.IsDirectory)return FolderSummary(item.FullPath,token);
string kind=Kind(item.FullPath);
if(kind=="Fichier")return Header(item)+"\n"+L10n.T("Modifié le")+(L10n.Language=="en"?": ":" : ")+item.DateLabel;
// Both Musique and Fichier have been handled, so the final branch runs only for images.
string[] keys=kind=="Musique"?new[]{"System.Media.Duration","System.Music.Artist","System.Music.BeatsPerMinute","System.Music.Genre","System.Music.AlbumTitle"}:kind=="Vidéo"?new[]{"System.Media.Duration","System.Video.FrameRate","System.Video.FrameWidth","System.Video.FrameHeight"}:new[]{"System.Image.Dimensions","System.Image.HorizontalSize","System.Image.VerticalSize","System.Image.HorizontalResolution","System.Image.VerticalResolution","System.Image.ResolutionUnit"};
// Only images and videos also read title and comments, which are appended by Description.
bool described=Described(item.FullPath);if(described)keys=keys.Concat(new[]{TitleKey,"System.Comment"}).ToArray();
var values=NativeProperties.ReadColumns(item.FullPath,keys.Select(FileColumn.Find));var record=personal.Read().Find(item.FullPath);bool hasPersonal=false;
// A personal value replaces a read value only for a key already present in values. Overriding just
// the title or comment does not add the "personal values" marker.
if(record!=null)foreach(var custom in record.Values.Where(v=>values.ContainsKey(v.Key))){values[custom.Key]=custom.Value;if(custom.Key!=TitleKey&&custom.Key!="System.Comment")hasPersonal=true;}
// Checked again after the slow property read so a cancelled tooltip skips formatting.
token.ThrowIfCancellationRequested();
return Format(item.FullPath,kind,values,SizeLine(item))+(described?Description(values):"")+(hasPersonal?"\n* Valeurs personnelles":"");}
internal static bool Described(string path){string kind=Kind(path);return kind=="Image"||kind=="Vidéo";}
/// <summary>
/// Starts with "\n" so it can be appended straight after Format's output. Returns "" when there is
/// neither a title nor a comment.
/// </summary>
static string Description(IDictionary<string,string>values){string sep=L10n.Language=="en"?": ":" : ";var lines=new List<string>();string title=DescriptionText(values,TitleKey);if(title!="")lines.Add(L10n.T("Titre")+sep+title);string comments=DescriptionText(values,"System.Comment");if(comments!="")lines.Add(L10n.T("Commentaires")+sep+comments);return lines.Count==0?"":"\n"+string.Join("\n",lines);}
/// <summary>
/// After normalizing, text longer than 600 characters is cut to 600, trailing whitespace is
/// trimmed, and "…" is added. A 700-character comment therefore shows 600 characters plus the
/// ellipsis.
/// </summary>
static string DescriptionText(IDictionary<string,string>values,string key){string text;if(!values.TryGetValue(key,out text)||string.IsNullOrWhiteSpace(text))return"";text=ItemComments.Normalize(text);return text.Length<=DescriptionLength?text:text.Substring(0,DescriptionLength).TrimEnd()+"…";}
}
/// <summary>
/// Binding converter that makes a new tooltip per FileItem; non-FileItem values give null.
/// </summary>
public sealed class MediaToolTipConverter:IValueConverter{
 readonly LocalStore store;
 public MediaToolTipConverter(LocalStore personal){store=personal;}
 public object Convert(object value,Type targetType,object parameter,CultureInfo culture){
  FileItem item=value as FileItem;if(item==null)return null;
  ToolTip tip=Ui.HelpTip(MediaHints.Header(item)+"\n"+L10n.T("Lecture des informations au survol…"),480);bool loaded=false;
  CancellationTokenSource reading=null;
  // Closing the tip cancels any read still running, so its result is thrown away.
  tip.Closed+=delegate{if(reading!=null)reading.Cancel();};
  // Folders, images and videos are read again on every opening; other files stop re-reading once
  // loaded. The cast assumes HelpTip's content is a TextBlock.
  tip.Opened+=async delegate{if(!UiSettings.TooltipsEnabled){tip.IsOpen=false;return;}if(loaded&&!item.IsDirectory&&!MediaHints.Described(item.FullPath))return;if(reading!=null)reading.Cancel();var token=new CancellationTokenSource();reading=token;var text=(TextBlock)tip.Content;
   // The read runs off the UI thread, and text is written only if this read was not cancelled.
   // Other errors show the header plus the message. Finally, reading is cleared only if it still
   // points to this source, so a newer read is kept, and then the source is disposed.
   try{string detail=await Task.Run(()=>MediaHints.Read(item,store,token.Token));if(!token.IsCancellationRequested){text.Text=detail;loaded=true;}
    // The "calculating" line appears only if measuring has not already finished. Network shares
    // are not measured.
    if(!token.IsCancellationRequested&&item.IsDirectory&&!item.IsNetworkShare){var progress=FolderSizes.MeasureAsync(item.FullPath);if(!progress.IsCompleted)text.Text=detail+"\n"+L10n.T("Taille du contenu : calcul en cours…");var result=await progress;if(!token.IsCancellationRequested)text.Text=detail+"\n"+result.Describe();}}catch(OperationCanceledException){}
   catch(Exception x){if(!token.IsCancellationRequested)text.Text=MediaHints.Header(item)+"\n"+L10n.T("Informations indisponibles : ")+x.Message;}
   finally{if(ReferenceEquals(reading,token))reading=null;token.Dispose();}};
  return tip;}
 /// <summary>
 /// One-way converter; converting back always throws.
 /// </summary>
 public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture){throw new NotSupportedException();}
}
/// <summary>
/// Only Value raises PropertyChanged, so the other members should be set before the row is bound.
/// </summary>
public sealed class DetailField:System.ComponentModel.INotifyPropertyChanged{
 public string Section{get;set;}
 public string Label{get;set;}
 public string Key{get;set;}
 public bool Technical{get;set;}
 public bool Native{get;set;}
 public string Actual{get;set;}
 public ushort Type;
 /// <summary>
 /// Baseline for Changed; Changed is true whenever Value differs from it by ordinary string
 /// equality.
 /// </summary>
 public string Original;
 string value;
 public string Value{get{return value;}set{this.value=value;if(PropertyChanged!=null)PropertyChanged(this,new System.ComponentModel.PropertyChangedEventArgs("Value"));}}
 /// <summary>
 /// Localized label telling whether the value lives in the file or in the personal store.
 /// </summary>
 public string Storage{get{return L10n.T(Native?"Dans le fichier":"Personnelle · Browser++");}}
 public bool Changed{get{return Value!=Original;}}
 public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
}
public static class MediaCatalog {
 /// <summary>
 /// pairs alternates label and key, so its length must be even: a trailing label would make
 /// pairs[i+1] go out of range. Section and label are localized; the key is kept as given.
 /// </summary>
 static void Add(List<DetailField>list,string group,bool technical,params string[] pairs){for(int i=0;i<pairs.Length;i+=2)list.Add(new DetailField{Section=L10n.T(group),Label=L10n.T(pairs[i]),Key=pairs[i+1],Technical=technical});}
 public static List<DetailField> For(string path){
  var fields=new List<DetailField>();string x=System.IO.Path.GetExtension(path).ToLowerInvariant();
  bool image=new[]{".jpg",".jpeg",".png",".gif",".bmp",".tif",".tiff",".webp",".heic",".heif",".avif",".raw",".cr2",".nef",".dng",".svg",".ico"}.Contains(x);
  bool video=new[]{".mp4",".m4v",".mkv",".avi",".mov",".wmv",".mpg",".mpeg",".webm",".mts",".m2ts",".3gp",".ts"}.Contains(x);
  bool audio=new[]{".mp3",".flac",".wav",".m4a",".aac",".ogg",".wma",".aiff",".opus",".alac"}.Contains(x);
  // The Description section is added for every path, even non-media ones. Images use Subject where
  // other files use SubTitle.
  Add(fields,"Description",false,"Titre","System.Title",image?"Objet":"Sous-titre",image?"System.Subject":"System.Media.SubTitle","Notation (0 à 5)","System.Rating","Mots clés (séparés par ;)","System.Keywords","Commentaires","System.Comment");
  if(image){
   Add(fields,"Origine",false,"Auteurs","System.Author","Prise de vue","System.Photo.DateTaken","Nom du programme","System.ApplicationName","Date d’acquisition","System.DateAcquired","Copyright","System.Copyright");
   Add(fields,"Images",true,"ID de l’image","System.Image.ImageID","Dimensions","System.Image.Dimensions","Largeur","System.Image.HorizontalSize","Hauteur","System.Image.VerticalSize","Résolution horizontale","System.Image.HorizontalResolution","Résolution verticale","System.Image.VerticalResolution","Profondeur de couleur","System.Image.BitDepth","Compression","System.Image.CompressionText","Unité de résolution","System.Image.ResolutionUnit","Représentation des couleurs","System.Image.ColorSpace","Bits compressés/pixel","System.Image.CompressedBitsPerPixel");
   Add(fields,"Appareil photo",true,"Marque appareil photo","System.Photo.CameraManufacturer","Modèle d’appareil photo","System.Photo.CameraModel","Focale (nombre F)","System.Photo.FNumber","Temps d’exposition","System.Photo.ExposureTime","Sensibilité ISO","System.Photo.ISOSpeed","Compensation","System.Photo.ExposureBias","Distance focale","System.Photo.FocalLength","Ouverture maxi","System.Photo.MaxAperture","Mode de contrôle de logiciel","System.Photo.MeteringModeText","Distance au sujet","System.Photo.SubjectDistance","Mode flash","System.Photo.FlashText","Niveau de puissance du flash","System.Photo.FlashEnergy","Distance focale 35 mm","System.Photo.FocalLengthInFilm");
  }
  if(video)Add(fields,"Vidéo",true,"Durée","System.Media.Duration","Largeur de trame","System.Video.FrameWidth","Hauteur de trame","System.Video.FrameHeight","Débit de données","System.Video.EncodingBitrate","Débit total (en bits)","System.Video.TotalBitrate","Fréquence d’images","System.Video.FrameRate");
  if(audio){
   Add(fields,"Média",false,"Interprètes ayant participé","System.Music.Artist","Interprète de l’album","System.Music.AlbumArtist","Album","System.Music.AlbumTitle","Année","System.Media.Year","N° de piste","System.Music.TrackNumber","Genre","System.Music.Genre");
   // Duration goes in the same "Média" section but is flagged as technical.
   Add(fields,"Média",true,"Durée","System.Media.Duration");
  }
  // Audio properties are listed for both music and video files.
  if(audio||video)Add(fields,"Audio",true,"Débit binaire","System.Audio.EncodingBitrate","Chaînes","System.Audio.ChannelCount","Taux d’échantillonnage audio","System.Audio.SampleRate");
  if(audio){Add(fields,"Origine",false,"Éditeur","System.Media.Publisher","Encodé par","System.Media.EncodedBy","URL de l’auteur","System.AuthorUrl","Copyright","System.Copyright");
   Add(fields,"Contenu",false,"Motif du contrôle parental","System.ParentalRatingReason","Compositeurs","System.Music.Composer","Chefs d’orchestre","System.Music.Conductor","Description du groupe","System.Music.ContentGroupDescription","Ambiance","System.Music.Mood","Partie du coffret","System.Music.PartOfSet","Clé d’origine","System.Music.InitialKey","Battements par minute","System.Music.BeatsPerMinute");
   // The "Contenu" section mixes rows: only the protection flag is technical.
   Add(fields,"Contenu",true,"Protégé","System.DRM.IsProtected");
   Add(fields,"Contenu",false,"Partie d’une compilation","System.Music.IsCompilation");
  }
  // Sections keep insertion order: description, image, video, music, audio, origin, content.
  return fields;
 }
}
}

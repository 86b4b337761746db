/*
 * Holds the backup profile model: folder pairs, a schedule, and limits for copying, versioning and
 * deletion. XmlSerializer persists it, except LastResultText. BackupSchedule.Next finds the next
 * run within about a year, and NextText turns it into a display string. Validate normalizes paths
 * and subfolder lists in place. It throws ArgumentException with a French message on the first
 * rule broken, including any overlap between sources, destinations and the version folder.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;
namespace ExplorateurPlus
{
 /// <summary>Update copies new and changed files; Mirror also deletes at the destination what the source no longer has.</summary>
 public enum BackupMode{Update,Mirror}
 /// <summary>
 /// Maps one source folder to one destination, with optional included and excluded subfolders given
 /// relative to the source.
 /// </summary>
 public sealed class BackupPair
 {public string Id{get;set;}public string Source{get;set;}public string Destination{get;set;}public bool CustomSubfolders{get;set;}public List<string> IncludedSubfolders{get;set;}public List<string> ExcludedSubfolders{get;set;}
  /// <summary>
  /// The Id uses the 32-hex-digit "N" format, which is the format Validate requires.
  /// </summary>
  public BackupPair(){Id=Guid.NewGuid().ToString("N");Source=Destination="";IncludedSubfolders=new List<string>();ExcludedSubfolders=new List<string>();}
  /// <summary>
  /// A pair displays as its source path.
  /// </summary>
  public override string ToString(){return Source;}}
 public sealed class BackupSchedule
 {public bool Enabled{get;set;}public string Frequency{get;set;}public string Time{get;set;}public int Days{get;set;}public int MonthDay{get;set;}public bool CatchUp{get;set;}public bool Wake{get;set;}public bool NetworkRequired{get;set;}public bool NoBattery{get;set;}public bool ClosedSession{get;set;}public string Machine{get;set;}public string Account{get;set;}public string Executable{get;set;}
  /// <summary>
  /// Days is a bitmask with bit n for DayOfWeek n (Sunday is 0); 62 sets bits 1 to 5, Monday to
  /// Friday.
  /// </summary>
  public BackupSchedule(){Frequency="Daily";Time="22:00";Days=62;MonthDay=1;CatchUp=NetworkRequired=NoBattery=true;Machine=Account=Executable="";}
  /// <summary>
  /// Returns null when the schedule is disabled, when the frequency is Logon, or when Time does not
  /// parse exactly as hours:minutes.
  /// </summary>
  public DateTime? Next(DateTime now){if(!Enabled||Frequency=="Logon")return null;TimeSpan t;if(!TimeSpan.TryParseExact(Time,"hh\\:mm",CultureInfo.InvariantCulture,out t))return null;
   // Scans from today through 369 days ahead and skips times not strictly after now. A monthly day
   // past the month's end is clamped, e.g. MonthDay 31 in April fires on the 30th. An unknown
   // frequency falls through to null.
   for(int i=0;i<370;i++){var d=now.Date.AddDays(i);var at=d.Add(t);if(at<=now)continue;if(Frequency=="Daily"||(Frequency=="Weekly"&&(Days&(1<<(int)d.DayOfWeek))!=0)||(Frequency=="Monthly"&&d.Day==Math.Min(MonthDay,DateTime.DaysInMonth(d.Year,d.Month))))return at;}return null;}}

 public sealed class BackupProfile
 {
  public string Id{get;set;}public string Name{get;set;}public bool Enabled{get;set;}
  public List<BackupPair> Pairs{get;set;}
  public BackupMode Mode{get;set;}public string Include{get;set;}public string Exclude{get;set;}
  public bool Subdirectories{get;set;}public bool HiddenFiles{get;set;}public bool ContentComparison{get;set;}
  public bool VerifyCopy{get;set;}public int DateToleranceSeconds{get;set;}
  public bool KeepVersions{get;set;}public string VersionRoot{get;set;}public int KeepDays{get;set;}
  public int MaxVersions{get;set;}
  public int VersionLimitGB{get;set;}public int DeleteLimitCount{get;set;}
  public int DeleteLimitPercent{get;set;}public int FileRetries{get;set;}public int ScheduleRetries{get;set;}public int RetryMinutes{get;set;}
  public bool NotifyErrors{get;set;}public bool NotifySuccess{get;set;}public bool Validated{get;set;}
  public int EstimateMBps{get;set;}
  public BackupSchedule Schedule{get;set;}
  /// <summary>
  /// A runtime result only, never written to the XML.
  /// </summary>
  [XmlIgnore] public string LastResultText{get;set;}

  public BackupProfile()
  {
   Id=Guid.NewGuid().ToString("N");Name="Nouvelle sauvegarde";Enabled=Subdirectories=HiddenFiles=KeepVersions=NotifyErrors=true;
   Pairs=new List<BackupPair>();
   Include="*";Exclude="*.tmp;~*;Thumbs.db";VersionRoot="";KeepDays=30;MaxVersions=10;VersionLimitGB=200;
   DeleteLimitCount=20;DeleteLimitPercent=10;FileRetries=2;ScheduleRetries=3;RetryMinutes=15;EstimateMBps=50;
   Schedule=new BackupSchedule();
  }
  public string ModeText{get{return Mode==BackupMode.Mirror?"Miroir":"Mise à jour";}}
  public string DestinationText{get{return string.Join(" ; ",Pairs.Select(p=>p.Destination));}}
  /// <summary>
  /// The checks run in order: profile disabled, manual schedule, then a schedule set up on another
  /// machine. A null time with an enabled schedule is shown as "at logon".
  /// </summary>
  public string NextText{get{var n=Schedule.Next(DateTime.Now);
   if(!Enabled)return "Désactivé";
   if(!Schedule.Enabled)return "Manuelle";
   if(Schedule.Machine!=Environment.MachineName)return "À réactiver sur ce PC";
   return n!=null?n.Value.ToString("dd/MM/yyyy HH:mm"):"À l’ouverture de session";}}
  public void Validate()
  {
   Guid g;
   // The Id must be a GUID in the 32-hex-digit "N" format.
   if(!Guid.TryParseExact(Id,"N",out g))throw new ArgumentException("Identifiant de profil invalide.");
   // The trimmed name is written back; control characters, including line breaks, are rejected.
   Name=(Name??"").Trim();if(Name.Length==0||Name.Length>100||Name.Any(char.IsControl))throw new ArgumentException("Le nom doit contenir de 1 à 100 caractères, sans retour à la ligne.");
   if(Pairs==null||Pairs.Count==0)throw new ArgumentException("Ajoutez au moins une paire de dossiers.");
   if(!Enum.IsDefined(typeof(BackupMode),Mode))throw new ArgumentException("Mode de sauvegarde invalide.");
   // all collects every normalized source and destination across pairs for the overlap check; ids
   // catches duplicate pair ids.
   var all=new List<string>();var ids=new HashSet<string>();
   foreach(var pair in Pairs)
    {if(!Guid.TryParseExact(pair.Id,"N",out g)||!ids.Add(pair.Id))throw new ArgumentException("Identifiant de paire invalide ou dupliqué.");
     pair.Source=BackupPaths.Normalize(pair.Source);pair.Destination=BackupPaths.Normalize(pair.Destination);
     if(pair.IncludedSubfolders==null||pair.ExcludedSubfolders==null)throw new ArgumentException("Sélection de sous-dossiers invalide.");
     // Blank entries are rejected; the result of Join is discarded, so any exception it throws for
     // an entry propagates here.
     foreach(var r in pair.IncludedSubfolders.Concat(pair.ExcludedSubfolders)){if(string.IsNullOrWhiteSpace(r))throw new ArgumentException("Nom de sous-dossier vide.");BackupPaths.Join(pair.Source,r);}
     // Entries are rewritten as the relative form of the joined path and deduplicated ignoring
     // case, e.g. "Docs" and "docs" become one entry.
     pair.IncludedSubfolders=pair.IncludedSubfolders.Select(r=>BackupPaths.Relative(BackupPaths.Join(pair.Source,r),pair.Source)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
     pair.ExcludedSubfolders=pair.ExcludedSubfolders.Select(r=>BackupPaths.Relative(BackupPaths.Join(pair.Source,r),pair.Source)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
     // An empty relative form means the entry points at the source root itself.
     if(pair.IncludedSubfolders.Concat(pair.ExcludedSubfolders).Any(string.IsNullOrEmpty))throw new ArgumentException("Sélectionnez un sous-dossier, pas la racine.");
     if(BackupPaths.IsRoot(pair.Destination))throw new ArgumentException("Choisissez un dossier de destination, pas la racine du lecteur ou du partage.");
     // Each path is compared with every earlier one, including its own pair's source. A
     // destination nested in its source fails, and so does any overlap with another pair.
     foreach(var path in new[]{pair.Source,pair.Destination}){if(all.Any(p=>BackupPaths.Overlaps(path,p)))throw new ArgumentException("Les sources et destinations doivent être distinctes et non imbriquées, y compris entre les paires.");all.Add(path);}
    }
   // The version folder is checked only when versions are kept. It must not overlap any source or
   // destination and must not be a drive or share root.
   if(KeepVersions){VersionRoot=BackupPaths.Normalize(VersionRoot);if(all.Any(p=>BackupPaths.Overlaps(p,VersionRoot)))throw new ArgumentException("Le dossier des versions doit être séparé des sources et des destinations.");if(BackupPaths.IsRoot(VersionRoot))throw new ArgumentException("Choisissez un sous-dossier pour les anciennes versions.");}
   if(KeepDays<0||KeepDays>3650||MaxVersions<1||MaxVersions>1000||VersionLimitGB<1||VersionLimitGB>100000||DeleteLimitCount<0||DeleteLimitPercent<0||DeleteLimitPercent>100||DateToleranceSeconds<0||DateToleranceSeconds>10||FileRetries<0||FileRetries>5||ScheduleRetries<0||ScheduleRetries>10||RetryMinutes<1||RetryMinutes>1440)throw new ArgumentException("Une limite de sauvegarde est hors de la plage autorisée.");
   if(Schedule==null)throw new ArgumentException("Planification absente.");
   TimeSpan t;if(!TimeSpan.TryParseExact(Schedule.Time,"hh\\:mm",CultureInfo.InvariantCulture,out t))throw new ArgumentException("Heure attendue : HH:MM (exemple 22:00).");
   // Days&127 tests the seven weekday bits, so a weekly schedule needs at least one day; MonthDay
   // must be 1 to 31 whatever the frequency.
   if(!new[]{"Daily","Weekly","Monthly","Logon"}.Contains(Schedule.Frequency)||(Schedule.Frequency=="Weekly"&&(Schedule.Days&127)==0)||(Schedule.MonthDay<1||Schedule.MonthDay>31))throw new ArgumentException("Calendrier invalide : jours hebdomadaires ou jour mensuel (1 à 31).");
   // A blank Include becomes "*" and a null Exclude becomes empty, so the length check below never
   // sees null.
   Include=string.IsNullOrWhiteSpace(Include)?"*":Include;Exclude=Exclude??"";
   if(EstimateMBps<1||EstimateMBps>10000)throw new ArgumentException("Débit de référence : de 1 à 10000 Mo/s.");
   if(Include.Length>2000||Exclude.Length>2000)throw new ArgumentException("La liste de filtres est trop longue.");
  }
 }
}

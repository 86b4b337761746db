/*
 * Plans and runs copying or moving files and folders into one destination folder. Plan normalizes
 * the selection, refuses links, self-nesting and name clashes, then walks each tree to fill a
 * CopyPlan with directories, source/target directory pairs and file entries carrying size and
 * write time. ExecuteAsync consumes that plan: it creates the folders, copies each file through a
 * hidden temporary file, checks that source and destination are unchanged, then moves or replaces
 * the temporary file into place. When moving, it also deletes each source and then the emptied
 * source folders. CheckNoLinks is repeated at each stage because the disk can change between
 * planning and running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ExplorateurPlus {
public static class CopyEngine {
 // Each # run is replaced by the duplicate number, zero-padded to the run's length.
 internal const string DefaultDuplicateSuffix=" (#)";
 // Normalizes paths to avoid false containment and overly broad replacement.
 public static string Normalize(string path){
  string host;
  // When NetworkPath.TryHost recognises the path, the result is only two backslashes plus the
  // reported host, so any later segments are dropped.
  if(NetworkPath.TryHost(path,out host))return@"\\"+host;
  string full=Path.GetFullPath(path),root=Path.GetPathRoot(full);
  // A root keeps its separator: "C:\Data\" becomes "C:\Data", but "C:\" stays "C:\" because its
  // length equals the root's length.
  return full.Length<=root.Length?full:full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
 }
 static bool Same(string first,string second)=>String.Equals(Normalize(first),Normalize(second),StringComparison.OrdinalIgnoreCase);
 static bool Inside(string child, string parent) {
  // The added separator stops "C:\Data2" from counting as inside "C:\Data", and the TrimEnd keeps
  // a root "C:\" from becoming "C:\\". A path equal to the parent is not inside it, because the
  // normalized child has no trailing separator.
  string p=Normalize(parent).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
  return Normalize(child).StartsWith(p, StringComparison.OrdinalIgnoreCase);
 }
 // Refuses a link in path or parents before accessing their contents.
 public static void CheckNoLinks(string path){
  // Walks from the path up through each parent until GetParent returns null at the root; missing
  // items are skipped, so a target that does not exist yet is still checked through its existing
  // ancestors.
  for(string item=Normalize(path);!String.IsNullOrEmpty(item);){
   if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)
    throw new IOException("Lien symbolique, jonction ou fichier cloud non disponible localement : "+item);
   DirectoryInfo parent=Directory.GetParent(item);
   item=parent==null?null:parent.FullName;
  }
 }
 /// <summary>
 /// A usable suffix is non-empty, contains at least one #, has no invalid file-name characters, and
 /// does not end with a space or a dot.
 /// </summary>
 internal static bool ValidDuplicateSuffix(string suffix)=>!String.IsNullOrEmpty(suffix)&&suffix.IndexOf('#')>=0&&suffix.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!suffix.EndsWith(" ",StringComparison.Ordinal)&&!suffix.EndsWith(".",StringComparison.Ordinal);
 /// <summary>
 /// For target "C:\D\report.txt" and suffix " (##)", the first free candidate is "report (01).txt".
 /// PadLeft never truncates, so number 123 with one # gives "report (123).txt".
 /// </summary>
 static string DuplicateDestination(string target,string suffix,HashSet<string> reserved,CancellationToken token){
  var folder = Path.GetDirectoryName(target);
  var name = Path.GetFileNameWithoutExtension(target);
  var ext = Path.GetExtension(target);
  // For a name like ".gitignore", the name without extension is empty, so the whole name is
  // treated as the stem and the suffix goes at the end: ".gitignore (1)".
  if (name.Length == 0) {
   name = ext;
   ext = "";
  }
  // The checked increment throws OverflowException instead of wrapping to negative numbers.
  for (int number = 1; ; number = checked(number + 1)) {
   token.ThrowIfCancellationRequested();
   var marker = number.ToString(CultureInfo.InvariantCulture);
   var candidateName = name + Regex.Replace(suffix, "#+", run => marker.PadLeft(run.Length, '0')) + ext;
   PropertyEditor.ValidateName(candidateName);
   var candidate = Path.Combine(folder, candidateName);
   // Adding the candidate to reserved claims it, so two duplicates in one plan never receive the
   // same name. The caller seeds this set with every selection's plain target path.
   if (!File.Exists(candidate) && !Directory.Exists(candidate) && reserved.Add(candidate)) return candidate;
  }
 }
 // Scans selected trees, forbids recursion, reports conflicts, and preserves per-file metadata.
 public static CopyPlan Plan(IEnumerable<string> input,string target,CancellationToken token)=>Plan(input,target,token,null);
 /// <summary>
 /// When duplicateSuffix is null, a source already in the destination folder is an error; otherwise
 /// a single file gets a numbered copy.
 /// </summary>
 internal static CopyPlan Plan(IEnumerable<string> input,string target,CancellationToken token,string duplicateSuffix){
  string destination=Normalize(target);
  if(!Directory.Exists(destination))throw new DirectoryNotFoundException("Destination introuvable : "+destination);
  CheckNoLinks(destination);
  // Duplicates are removed case-insensitively after normalizing, so "C:\A" and "c:\a\" count once.
  var paths=input.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  if(paths.Length==0)throw new IOException("Aucun fichier à copier dans le presse-papiers.");
  foreach(var path in paths){token.ThrowIfCancellationRequested();
   if(!File.Exists(path)&&!Directory.Exists(path))throw new FileNotFoundException("Source introuvable : "+path);
   CheckNoLinks(path);
   // Rejects copying an item onto itself or a folder into its own subtree, which would otherwise
   // recurse without end.
   if(Same(path,destination)||(Directory.Exists(path)&&Inside(destination,path)))throw new IOException("Impossible de copier un dossier dans lui-même ou dans un de ses sous-dossiers : "+path);
  }
  // Keep only top-level selections; contained selections are already covered.
  paths=paths.Where(p=>!paths.Any(other=>!Same(p,other)&&Directory.Exists(other)&&Inside(p,other))).ToArray();
  var plan=new CopyPlan{Destination=destination,Sources=paths};var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // This set exists only when duplicating; it holds the plain target names so generated names
  // avoid them.
  var final=duplicateSuffix==null?null:new HashSet<string>(paths.Select(path=>Path.Combine(destination,Path.GetFileName(path))),StringComparer.OrdinalIgnoreCase);
  foreach(var root in paths){
   // A drive root has an empty file name, so it has no name to recreate under the destination.
   string name=Path.GetFileName(root);if(String.IsNullOrEmpty(name))throw new IOException("Sélectionnez un dossier du lecteur plutôt que le lecteur entier.");string rootTarget=Path.Combine(destination,name);
   bool replace=Same(root,rootTarget);
   // Only files can be duplicated in place. An invalid suffix falls back to the default " (#)".
   if(replace){if(duplicateSuffix==null||!File.Exists(root))throw new IOException("La source et la destination sont identiques : "+root);rootTarget=DuplicateDestination(rootTarget,ValidDuplicateSuffix(duplicateSuffix)?duplicateSuffix:DefaultDuplicateSuffix,final,token);}
   // An explicit stack of (source, target) pairs replaces recursion, so deep trees cannot overflow
   // the call stack.
   var stack=new Stack<Tuple<string,string>>();stack.Push(Tuple.Create(root,rootTarget));
   while(stack.Count>0){ token.ThrowIfCancellationRequested();var pair=stack.Pop();
    // Copy neither the link nor the item it names.
    if((File.GetAttributes(pair.Item1)&FileAttributes.ReparsePoint)!=0){plan.Notices.Add("Lien ou fichier cloud ignoré : "+pair.Item1);continue;}
    CheckNoLinks(pair.Item2);
    // A folder fails if a file already exists, or is planned, at its target, or if two selections
    // map to the same target folder. Otherwise its children are queued with targets under the new
    // folder.
    if(Directory.Exists(pair.Item1)){if(File.Exists(pair.Item2)||files.Contains(pair.Item2))throw new IOException("Un fichier empêche la création du dossier : "+pair.Item2);if(!folders.Add(pair.Item2))throw new IOException("Deux sources ont le même nom à destination : "+pair.Item2);plan.Directories.Add(pair.Item2);plan.DirectoryPairs.Add(pair);foreach(var child in Directory.EnumerateFileSystemEntries(pair.Item1))stack.Push(Tuple.Create(child,Path.Combine(pair.Item2,Path.GetFileName(child))));continue;}
    // Files are checked the same way against folders. Existing target files are counted as
    // conflicts for the policy to resolve later, except for duplicates, which must land on a new
    // name. TotalBytes is checked against overflow.
    if(Directory.Exists(pair.Item2)||folders.Contains(pair.Item2))throw new IOException("Un dossier occupe le chemin d'un fichier : "+pair.Item2);if(!files.Add(pair.Item2))throw new IOException("Deux sources ont le même nom à destination : "+pair.Item2);var info=new FileInfo(pair.Item1);plan.Files.Add(new CopyEntry{Source=pair.Item1,Destination=pair.Item2,Length=info.Length,ModifiedUtc=info.LastWriteTimeUtc,RequireNewDestination=replace});plan.TotalBytes=checked(plan.TotalBytes+info.Length);if(!replace&&File.Exists(pair.Item2))plan.Conflicts++;
   }
  }
  return plan;
 }
 // Copies through a temporary file, verifies its length, then replaces the target.
 public static async Task<CopyResult> ExecuteAsync(CopyPlan plan,CopyPolicy policy,IProgress<CopyProgress>progress,CancellationToken token,bool move=false,TransferJournal journal=null,bool directMove=false,Action<string,long,CancellationToken>verifyUpload=null){
  // lastReport starts at -1000 so the first unforced report is not throttled.
  var result=new CopyResult{IsMove=move,Sources=(plan.Sources??new string[0]).ToArray(),Destination=plan.Destination};result.Messages.AddRange(plan.Notices);var watch=Stopwatch.StartNew();long processedBytes=0,transferredBytes=0;int processed=0;long lastReport=-1000;
  // Unforced reports are limited to one every 65 ms. ProcessedBytes adds the current file's
  // partial progress, and the rate divides by at least 0.1 s so early reports stay finite.
  Action<CopyEntry,long,bool>report=(entry,current,force)=>{if(progress==null||!force&&watch.ElapsedMilliseconds-lastReport<65)return;lastReport=watch.ElapsedMilliseconds;progress.Report(new CopyProgress{TotalFiles=plan.Files.Count,Processed=processed,Copied=result.Copied,Skipped=result.Skipped,Failed=result.Failed,TotalBytes=plan.TotalBytes,ProcessedBytes=processedBytes+current,TransferredBytes=transferredBytes,Source=entry==null?String.Join(" ; ",plan.Sources):entry.Source,Destination=entry==null?plan.Destination:entry.Destination,BytesPerSecond=transferredBytes/Math.Max(.1,watch.Elapsed.TotalSeconds)});};
  try{
   report(null,0,true);
   CheckNoLinks(plan.Destination);
   // Create empty desired directories.
   foreach(var folder in plan.Directories){token.ThrowIfCancellationRequested();CheckNoLinks(folder);if(!Directory.Exists(folder)){Directory.CreateDirectory(folder);result.DirectoriesCreated++;if(journal!=null)journal.DirectoryCreated(folder);}}
   // Constant memory and prompt cancellation both matter.
   var buffer=new byte[1048576];
   foreach(var entry in plan.Files){
    token.ThrowIfCancellationRequested();
    string temp=null;TransferJournal.Pending pending=null;
    try{
     // Rechecks only after parents exist.
     CheckNoLinks(entry.Source);CheckNoLinks(entry.Destination);
     bool exists=File.Exists(entry.Destination);
     // A duplicate name taken by something else since planning fails this entry rather than
     // overwriting it.
     if(entry.RequireNewDestination&&exists)throw new IOException(BackupUi.T("Le nom de la copie vient d’être occupé. Relancez la duplication.","The copy name was just taken. Try duplicating again."));
     // Snapshot of the existing destination, compared again just before replacing it.
     var destination=exists?new FileInfo(entry.Destination):null;long original=exists?destination.Length:0;DateTime originalTime=exists?destination.LastWriteTimeUtc:DateTime.MinValue;
     // A direct move is tried only when moving, allowed, the destination is absent, the source is
     // not a network path and both share a root. If TryDirectMove returns false, control falls
     // through to the copy branch, since exists is false.
     if(move&&directMove&&!exists&&!entry.Source.StartsWith(@"\\",StringComparison.Ordinal)&&String.Equals(Path.GetPathRoot(entry.Source),Path.GetPathRoot(entry.Destination),StringComparison.OrdinalIgnoreCase)&&TransferJournal.TryDirectMove(entry,journal,token)){result.Transferred.Add(entry);result.MovedEntries.Add(entry);result.Moved++;}
     else if(exists&&!policy.Allows(entry.Length,entry.ModifiedUtc,original,originalTime)){result.Skipped++;result.Record(CopyOutcome.Skipped,entry.Source,entry.Destination,"Conservé à destination : "+entry.Destination);}
     else{
     // The temporary name starts with a dot and sits in the destination folder, so the later Move
     // or Replace stays on the same volume.
     temp=Path.Combine(Path.GetDirectoryName(entry.Destination),"."+String.Format(CultureInfo.InvariantCulture,"explorateurplus-{0:N}.tmp",Guid.NewGuid()));
     long copied=0;
     using(var input=new FileStream(entry.Source,FileMode.Open,FileAccess.Read,FileShare.Read,buffer.Length,true)){
      // Source may have changed.
      if(input.Length!=entry.Length||File.GetLastWriteTimeUtc(entry.Source)!=entry.ModifiedUtc)throw new IOException("La source a changé depuis la préparation. Relancez la copie.");
      // CreateNew fails instead of overwriting if the temporary name already exists.
      using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,buffer.Length,true)){
       int read;
       // Prompt between blocks for cancel.
       while((read=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))!=0){await output.WriteAsync(buffer,0,read,token).ConfigureAwait(false);copied+=read;transferredBytes+=read;report(entry,copied,copied==read);}
       // Flush(true) also asks the system to write its buffers to disk before the file is placed.
       await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);
      }
      // Belt and braces.
      if(copied!=entry.Length)throw new IOException("La taille de la source a changé pendant la copie.");
      // Timestamps are set on the temporary file so the placed file carries the source's times.
      File.SetLastWriteTimeUtc(temp,entry.ModifiedUtc);
      File.SetCreationTimeUtc(temp,File.GetCreationTimeUtc(entry.Source));
      token.ThrowIfCancellationRequested();
      CheckNoLinks(entry.Destination);
      // The optional verifier can reject the temporary file by throwing, which records the entry
      // as failed.
      if(verifyUpload!=null)verifyUpload(temp,entry.Length,token);
      if(journal!=null)pending=journal.Prepare(entry,temp,exists,token);
      // The existing destination is replaced only if its length and write time still match the
      // snapshot. Clearing temp afterwards keeps the finally block from deleting the placed file.
      if(exists){var actual=new FileInfo(entry.Destination);if(!actual.Exists||actual.Length!=original||actual.LastWriteTimeUtc!=originalTime)throw new IOException("La destination a changé pendant la copie ; elle est conservée.");File.Replace(temp,entry.Destination,null);}else File.Move(temp,entry.Destination);temp=null;
      if(journal!=null)journal.Committed(pending);
      result.Copied++;result.Transferred.Add(entry);
     }
     if(move){
      // Before the source is deleted, it must still exist with its planned size and write time.
      token.ThrowIfCancellationRequested();CheckNoLinks(entry.Source);var afterSource=new FileInfo(entry.Source);
      // Source must still be stable.
      if(!afterSource.Exists||afterSource.Length!=entry.Length||afterSource.LastWriteTimeUtc!=entry.ModifiedUtc)throw new IOException("La source a changé ; la copie est conservée et la source n’est pas retirée.");
      File.Delete(entry.Source);if(journal!=null)journal.SourceRemoved(pending);
      result.Moved++;result.MovedEntries.Add(entry);
     }
     }
    }catch(OperationCanceledException){throw;}catch(Exception ex){if(!(ex is IOException)&&!(ex is UnauthorizedAccessException)&&!(ex is SecurityException))throw;
     result.Failed++;
     result.Record(CopyOutcome.Error,entry.Source,entry.Destination,"ERREUR : "+entry.Source+" → "+entry.Destination+" : "+ex.Message);
    }finally{
     // Unwritten temp file goes too.
     if(temp!=null){try{if(File.Exists(temp))File.Delete(temp);}catch(Exception cleanup){result.Messages.Add("Fichier temporaire à retirer : "+temp+" : "+cleanup.Message);}}
    }
    // Skipped and failed entries still count toward processed files and bytes, so the progress
    // totals reach the plan's totals.
    processed++;processedBytes+=entry.Length;report(entry,0,true);
   }
   // Remove emptied source folders, deepest first.
   if(move)foreach(var folder in plan.DirectoryPairs.OrderByDescending(p=>p.Item1.Length)){
    token.ThrowIfCancellationRequested();
    // Only empty folders are deleted, without recursion. A folder that cannot be removed is kept
    // and noted, and the loop continues.
    try{CheckNoLinks(folder.Item1);if(Directory.Exists(folder.Item1)&&!Directory.EnumerateFileSystemEntries(folder.Item1).Any()){Directory.Delete(folder.Item1,false);result.RemovedDirectories.Add(folder);if(journal!=null)journal.DirectoryRemoved(folder.Item1);}}catch(IOException p){result.Messages.Add("Dossier source conservé : "+folder.Item1+" : "+p.Message);}catch(UnauthorizedAccessException p){result.Messages.Add("Dossier source conservé : "+folder.Item1+" : "+p.Message);}
   }
  }catch(OperationCanceledException){result.Cancelled=true;}
  catch(Exception ex){result.Failed++;result.Record(CopyOutcome.Error,null,null,"ERREUR : "+ex.Message);}
  // Duration and completion time are filled in even when the run was cancelled or failed.
  watch.Stop();result.Duration=watch.Elapsed;result.CompletedAtUtc=DateTime.UtcNow;return result;
 }
}}

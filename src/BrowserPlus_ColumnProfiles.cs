/*
 * Holds two pieces of column and folder-view logic. ColumnMetadataCache remembers extracted column
 * text per file and reuses it only while the file's length and times match. A caller-supplied
 * reader produces the values that are missing. ColumnProfileBatch.Scan walks a folder tree to list
 * target folders. Apply then stamps a named column profile onto each folder's view inside one
 * LocalStore update, recording old and new settings. Restore replays either list to undo or redo
 * the batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace ExplorateurPlus{
/// <summary>
/// Works as an LRU keyed case-insensitively by path with at most 2048 files. Blank values expire
/// after 15 seconds so they get retried, and other values live as long as the file metadata
/// matches.
/// </summary>
internal sealed class ColumnMetadataCache{const int Capacity=2048;static readonly TimeSpan BlankLifetime=TimeSpan.FromSeconds(15);
sealed class Entry{internal readonly string Path;internal readonly long Length;internal readonly DateTime Modified,Created;internal readonly Dictionary<string,CachedValue> Values=new Dictionary<string,CachedValue>();
internal Entry(string path,long length,DateTime modified,DateTime created){Path=path;Length=length;Modified=modified;Created=created;}
/// <summary>
/// A file counts as unchanged only if length, modified and created times are all equal.
/// </summary>
internal bool Matches(long length,DateTime modified,DateTime created){return Length==length&&Modified==modified&&Created==created;}}
struct CachedValue{internal string Text;internal DateTime Expiration;}
readonly Dictionary<string,LinkedListNode<Entry>> entries=new Dictionary<string,LinkedListNode<Entry>>(StringComparer.OrdinalIgnoreCase);
readonly LinkedList<Entry> recent=new LinkedList<Entry>();
internal void Forget(string path){lock(entries){LinkedListNode<Entry> node;if(!entries.TryGetValue(path,out node))return;recent.Remove(node);entries.Remove(path);}}
internal Dictionary<string,string> Read(FileItem file,FileColumn[] columns,Func<string,FileColumn[],Dictionary<string,string>> reader,CancellationToken token){
var values=new Dictionary<string,string>();DateTime now=DateTime.UtcNow;
string path=file.FullPath;long length=file.Length;DateTime modified=file.Modified,created=file.Created;
// On a hit the node moves to the front. Expired values are skipped, so those columns get re-read.
lock(entries)if(entries.TryGetValue(path,out var node)&&node.Value.Matches(length,modified,created)){recent.Remove(node);recent.AddFirst(node);foreach(FileColumn column in columns){CachedValue cached;if(node.Value.Values.TryGetValue(column.Key,out cached)&&cached.Expiration>now)values.Add(column.Key,cached.Text);}}
// When every column is cached, the reader is never called.
FileColumn[] missing=values.Count==0?columns:columns.Where(column=>!values.ContainsKey(column.Key)).ToArray();if(missing.Length==0)return values;
// The reader runs outside the lock so slow extraction does not block other lookups. The blank
// expiry is measured from when extraction finishes.
var extracted=reader(path,missing);DateTime blankExpires=DateTime.UtcNow+BlankLifetime;
// Cancellation is checked before storing, so a cancelled read caches nothing. A changed file gets
// a fresh Entry, dropping its older values. Because the new node is at the front, eviction removes
// the least recent tail, never itself.
lock(entries){token.ThrowIfCancellationRequested();LinkedListNode<Entry> node;if(entries.TryGetValue(path,out node)){recent.Remove(node);if(!node.Value.Matches(length,modified,created))node.Value=new Entry(path,length,modified,created);recent.AddFirst(node);}else{node=recent.AddFirst(new Entry(path,length,modified,created));entries.Add(path,node);if(entries.Count>Capacity){entries.Remove(recent.Last.Value.Path);recent.RemoveLast();}}
// Every key the reader returns is cached and returned, including keys that were not requested.
foreach(KeyValuePair<string,string> pair in extracted){node.Value.Values[pair.Key]=new CachedValue{Text=pair.Value,Expiration=string.IsNullOrWhiteSpace(pair.Value)?blankExpires:DateTime.MaxValue};values[pair.Key]=pair.Value;}}
return values;}}
public sealed class ColumnProfilePlan{public readonly List<string> Paths=new List<string>();public int Skipped;}
public sealed class ColumnProfileBatch{
public readonly List<DirectoryViewSetting> Before=new List<DirectoryViewSetting>();public readonly List<DirectoryViewSetting> After=new List<DirectoryViewSetting>();
/// <summary>
/// Walks depth-first with an explicit stack and adds each popped folder to Paths. Progress is
/// reported for the first folder and every hundredth.
/// </summary>
public static ColumnProfilePlan Scan(string root,CancellationToken token,IProgress<int> progress=null){
root=CopyEngine.Normalize(root);if(!Directory.Exists(root))throw new DirectoryNotFoundException(root);var plan=new ColumnProfilePlan();var pending=new Stack<string>();pending.Push(root);
while(pending.Count>0){token.ThrowIfCancellationRequested();string folder=pending.Pop();plan.Paths.Add(folder);if(progress!=null&&(plan.Paths.Count==1||plan.Paths.Count%100==0))progress.Report(plan.Paths.Count);
// Only the root can reach this check as a reparse or offline folder. It is then both listed and
// counted as skipped, as is any folder whose listing fails.
try{if((File.GetAttributes(folder)&(FileAttributes.ReparsePoint|FileAttributes.Offline))!=0){plan.Skipped++;continue;}
// Reparse and offline subfolders are not descended into, which avoids following links.
foreach(string subfolder in Directory.EnumerateDirectories(folder)){token.ThrowIfCancellationRequested();try{if((File.GetAttributes(subfolder)&(FileAttributes.ReparsePoint|FileAttributes.Offline))==0)pending.Push(subfolder);else plan.Skipped++;}catch(IOException){plan.Skipped++;}catch(UnauthorizedAccessException){plan.Skipped++;}catch(System.Security.SecurityException){plan.Skipped++;}}
}catch(IOException){plan.Skipped++;}catch(UnauthorizedAccessException){plan.Skipped++;}catch(System.Security.SecurityException){plan.Skipped++;}}
token.ThrowIfCancellationRequested();return plan;}
/// <summary>
/// Duplicate paths collapse case-insensitively, and the last setting wins.
/// </summary>
static Dictionary<string,DirectoryViewSetting> Map(Preferences p){return p.DirectoryViews.GroupBy(v=>v.Path,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Last(),StringComparer.OrdinalIgnoreCase);}
public static ColumnProfileBatch Apply(LocalStore store,string name,IEnumerable<string> paths,CancellationToken token){
// Targets are normalized and deduplicated, so each folder gets one Before and one After entry.
var result=new ColumnProfileBatch();var targets=paths.Select(CopyEngine.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
store.Update(p=>{token.ThrowIfCancellationRequested();var profile=p.ColumnProfiles.FirstOrDefault(c=>string.Equals(c.Name,name,StringComparison.OrdinalIgnoreCase));if(profile==null||profile.View==null)throw new ArgumentException(L10n.T("Profil introuvable."));
var map=Map(p);
// The profile's columns are copied, but DisplayMode and Zoom come from the folder's existing view,
// or the defaults if it has none. Before holds a null View when no setting existed.
foreach(string path in targets){token.ThrowIfCancellationRequested();DirectoryViewSetting existing;var oldView=map.TryGetValue(path,out existing)&&existing.View!=null?existing.View.Copy():null;var v=profile.View.Copy();var source=oldView??FileViewSettings.Default();v.DisplayMode=source.DisplayMode;v.Zoom=source.Zoom;result.Before.Add(new DirectoryViewSetting{Path=path,View=oldView});var setting=new DirectoryViewSetting{Path=path,View=v};result.After.Add(setting);map[path]=setting;}
p.DirectoryViews=map.Values.ToList();token.ThrowIfCancellationRequested();});return result;}
/// <summary>
/// A null View removes the folder's setting, which undoes an Apply on a folder that had none. Views
/// are copied so the batch's lists stay unchanged.
/// </summary>
public void Restore(LocalStore store,bool before){store.Update(p=>{var map=Map(p);foreach(DirectoryViewSetting item in before?Before:After)if(item.View==null)map.Remove(item.Path);else map[item.Path]=new DirectoryViewSetting{Path=item.Path,View=item.View.Copy()};p.DirectoryViews=map.Values.ToList();});}}
/// <summary>
/// Only holds a column, an operator string and a value; no behaviour is defined here.
/// </summary>
sealed class ColumnCondition{internal FileColumn Column;internal string Operator;internal string Value;}}

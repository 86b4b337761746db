/*
 * Keeps bounded undo and redo stacks of reversible actions. Execute or RecordApplied pushes an
 * entry and releases and clears the redo stack. Undo and Redo replay the top entry and move it to
 * the opposite stack only after its delegate completes. While a replay runs, Running rejects new
 * records and further replays, and Changed fires when it starts and when it ends so listeners can
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Automation.Peers;
namespace ExplorateurPlus{public sealed partial class EditHistory:IDisposable{
readonly List<Entry> undo=new List<Entry>(),redo=new List<Entry>();int limit=30;public event Action Changed;public bool Running{get;private set;}
public int Limit{get{return limit;}set{limit=Math.Max(1,Math.Min(100,value));if(!Running)Trim();Notify();}}
public bool CanUndo{get{return !Running&&(undo.Count>0||fileUndo.Count>0);}}public bool CanRedo{get{return !Running&&(redo.Count>0||fileRedo.Count>0);}}
public string UndoLabel=>undo.Count>0?undo[undo.Count-1].Label:fileUndo.Count>0?fileUndo[fileUndo.Count-1].Title:"";public string RedoLabel=>redo.Count>0?redo[redo.Count-1].Label:fileRedo.Count>0?fileRedo[fileRedo.Count-1].Title:"";
void Notify(){if(Changed!=null)Changed();}
static void Release(Entry entry){if(entry.Release!=null)entry.Release();}
/// <summary>
/// Drops the oldest entries, undo first, until both stacks together fit the limit, releasing each
/// one. Example: limit 30 with 28 undo and 4 redo entries drops the two oldest undo entries.
/// </summary>
void Trim(){while(undo.Count+redo.Count>limit){var stack=undo.Count>0?undo:redo;Release(stack[0]);stack.RemoveAt(0);}}
public void Execute(string label,Action apply,Action revert){
if(Running)throw new InvalidOperationException("Une annulation est en cours.");apply();
RecordApplied(label,delegate{revert();return Task.FromResult(0);},delegate{apply();return Task.FromResult(0);});}
public void RecordApplied(string label,Func<Task>revert,Func<Task>apply,Action release=null){
if(Running)throw new InvalidOperationException("Une annulation est en cours.");
foreach(var obsolete in redo)Release(obsolete);redo.Clear();undo.Add(new Entry{Label=label,Undo=revert,Redo=apply,Release=release});
Trim();Notify();}
public bool Undo(){return UndoAsync().GetAwaiter().GetResult();}public bool Redo(){return RedoAsync().GetAwaiter().GetResult();}
public Task<bool>UndoAsync(){return Replay(false);}
public Task<bool>RedoAsync(){return Replay(true);}
async Task<bool>Replay(bool forward){
var from=forward?redo:undo;var target=forward?undo:redo;if(Running||from.Count==0)return false;var item=from[from.Count-1];Running=true;Notify();
// If the delegate throws, the entry stays on its source stack and the exception propagates. The
// finally block still clears Running and trims, which catches up on any Limit change made during
// the replay.
try{await(forward?item.Redo():item.Undo());from.RemoveAt(from.Count-1);target.Add(item);return true;}
finally{Running=false;Trim();Notify();}
}
public void Dispose(){foreach(var pair in undo)Release(pair);foreach(var pair in redo)Release(pair);undo.Clear();redo.Clear();Notify();}
sealed class Entry{public string Label;public Func<Task>Undo,Redo;public Action Release;}
}}

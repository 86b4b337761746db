using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// File actions recorded apart from the in-memory entries: the controller undoes those first
    /// and turns to these when none are left.
    /// </summary>
    public sealed partial class EditHistory
    {
        readonly List<HistoryAction> fileUndo = new List<HistoryAction>(), fileRedo = new List<HistoryAction>();

        /// <summary>Records a file action already done; the redo list is dropped.</summary>
        public void Add(string label, HistoryAction action)
        {
            if (Running) throw new InvalidOperationException("Une annulation est en cours.");
            action.Title = label;
            fileUndo.Add(action); fileRedo.Clear();
            // The same limit as the other entries, the oldest first.
            while (fileUndo.Count > limit) fileUndo.RemoveAt(0);
            Notify();
        }

        /// <summary>Reverts the last file action; null when there is none.</summary>
        public Task<HistoryAction> UndoFileAction() { return ReplayFile(fileUndo, fileRedo, false); }

        /// <summary>Applies again the last reverted file action; null when there is none.</summary>
        public Task<HistoryAction> RedoFileAction() { return ReplayFile(fileRedo, fileUndo, true); }

        async Task<HistoryAction> ReplayFile(List<HistoryAction> from, List<HistoryAction> target, bool forward)
        {
            if (Running || from.Count == 0) return null;
            var action = from[from.Count - 1];
            Running = true; Notify();
            // As for the other entries, the action changes lists only once it has succeeded.
            try
            {
                await Task.Run(() => { if (forward) action.Apply(); else action.Revert(); });
                from.RemoveAt(from.Count - 1); target.Add(action);
                return action;
            }
            finally { Running = false; Notify(); }
        }
    }
}

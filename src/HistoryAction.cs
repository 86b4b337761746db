using System;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    /// <summary>
    /// A file action of the edit history: each source went to the destination of the same index.
    /// Reverting moves the destinations back; an action without destinations (items sent to the
    /// recycle bin or to the uninstaller) cannot be reverted from here.
    /// </summary>
    public sealed class HistoryAction
    {
        public string Label { get; private set; }
        public string[] Sources { get; private set; }
        public string[] Destinations { get; private set; }
        public bool Irreversible { get; private set; }
        /// <summary>The history's label, set when the action is recorded.</summary>
        public string Title { get; internal set; }
        /// <summary>
        /// The store whose comments, colours and pins follow each moved item, as they did when
        /// the action was made (LocalStore.MovePathReferences).
        /// </summary>
        internal LocalStore References { get; set; }
        public int Count { get { return Sources == null ? 0 : Sources.Length; } }

        /// <summary>kind and detail name the action for its recorder; the history tells Label.</summary>
        public HistoryAction(string kind, string label, string detail, string[] sources, string[] destinations, bool irreversible)
        {
            Label = label;
            Sources = sources ?? new string[0]; Destinations = destinations; Irreversible = irreversible;
        }

        internal void Revert() { Move(Destinations, Sources); }
        internal void Apply() { Move(Sources, Destinations); }

        void Move(string[] from, string[] to)
        {
            if (Irreversible || Destinations == null)
                throw new InvalidOperationException(L10n.T("Les éléments mis à la corbeille se restaurent depuis la corbeille Windows."));
            for (int i = 0; i < from.Length && i < to.Length; i++)
            {
                // Moving to the same path in another letter case goes through a temporary name.
                if (string.Equals(from[i], to[i], StringComparison.Ordinal)) continue;
                bool folder = Directory.Exists(from[i]);
                if (string.Equals(from[i], to[i], StringComparison.OrdinalIgnoreCase))
                {
                    string step = from[i] + "." + Guid.NewGuid().ToString("N");
                    if (folder) { Directory.Move(from[i], step); Directory.Move(step, to[i]); }
                    else { File.Move(from[i], step); File.Move(step, to[i]); }
                }
                else if (folder) Directory.Move(from[i], to[i]);
                else File.Move(from[i], to[i]);
                if (References != null) References.MovePathReferences(from[i], to[i]);
            }
        }
    }
}

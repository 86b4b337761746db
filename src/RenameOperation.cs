using System;
using System.IO;

namespace ExplorateurPlus
{
    /// <summary>
    /// One rename of a file or folder in its own folder, kept so that the edit history can undo
    /// and redo it. Personal values, views and pins follow the item to its new path.
    /// </summary>
    public sealed class RenameOperation
    {
        private readonly LocalStore store;
        public string Original { get; private set; }
        public string Destination { get; private set; }

        private RenameOperation(string original, string destination, LocalStore store)
        {
            Original = original;
            Destination = destination;
            this.store = store;
        }

        /// <summary>
        /// Renames path to name and returns the operation. Throws when the name is invalid, the
        /// item is gone or another item already holds the name; a change of letter case alone is
        /// allowed.
        /// </summary>
        public static RenameOperation Apply(string path, string name, LocalStore store)
        {
            PropertyEditor.ValidateName(name);
            string original = CopyEngine.Normalize(path);
            string folder = System.IO.Path.GetDirectoryName(original);
            if (folder == null) throw new IOException(L10n.T("Une racine ne peut pas être renommée."));
            var operation = new RenameOperation(original, System.IO.Path.Combine(folder, name), store);
            operation.Move(operation.Original, operation.Destination);
            return operation;
        }

        public void Undo() { Move(Destination, Original); }

        public void Redo() { Move(Original, Destination); }

        private void Move(string from, string to)
        {
            CopyEngine.CheckNoLinks(from);
            bool folder = Directory.Exists(from);
            if (!folder && !File.Exists(from)) throw new FileNotFoundException(L10n.T("Élément introuvable : ") + from, from);
            bool caseOnly = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
            if (caseOnly && string.Equals(from, to, StringComparison.Ordinal)) return;
            if (!caseOnly && (File.Exists(to) || Directory.Exists(to)))
                throw new IOException(L10n.T("Le nom de destination existe déjà.") + " " + to);
            Place(from, to, folder, caseOnly);
            if (store == null) return;
            // The item is moved back when its settings cannot follow, so the store and the disk
            // never disagree.
            try { store.Update(preferences => preferences.Relocate(from, to, true, true)); }
            catch { Place(to, from, folder, caseOnly); throw; }
        }

        private static void Place(string from, string to, bool folder, bool caseOnly)
        {
            if (!caseOnly) { MoveItem(from, to, folder); return; }
            // A change of case alone goes through a free temporary name, because the file system
            // sees both names as the same item.
            string step = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(from), ".explorateurplus-" + Guid.NewGuid().ToString("N") + ".tmp");
            MoveItem(from, step, folder);
            try { MoveItem(step, to, folder); }
            catch { MoveItem(step, from, folder); throw; }
        }

        private static void MoveItem(string from, string to, bool folder)
        {
            if (folder) Directory.Move(from, to);
            else File.Move(from, to);
        }
    }
}

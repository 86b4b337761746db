using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// Record of one transfer (copy, move, ZIP creation or native property edit) that lets the
    /// edit history undo and redo it. A destination that gets replaced is first copied into a
    /// private workspace under the history folder; the workspace goes with Dispose. Undo and redo
    /// check that each file is still as the transfer left it, and stop with an IOException
    /// otherwise, putting back the steps they had already done.
    /// </summary>
    public sealed class TransferJournal : IDisposable
    {
        /// <summary>One file written by the transfer, between Prepare and Committed.</summary>
        public sealed class Pending
        {
            internal CopyEntry Entry;
            internal bool Existed, SourceRemoved;
            // Copy of the replaced destination, and of the written file while it is undone.
            internal string Backup, Written;
            internal long BackupLength, Length;
            internal DateTime BackupModifiedUtc, BackupCreatedUtc, ModifiedUtc;
            internal FileAttributes BackupAttributes;
        }

        private sealed class Step
        {
            internal string CreatedFolder, RemovedFolder;
            internal Pending File;
        }

        private readonly object gate = new object();
        private readonly List<Step> steps = new List<Step>();
        private readonly string root;
        private readonly Action refresh;
        private readonly Action<string, long, CancellationToken> verifyUpload;
        private string workspace;
        private bool disposed;

        public TransferJournal(string historyRoot, Action refresh, Action<string, long, CancellationToken> verifyUpload)
        {
            root = historyRoot;
            this.refresh = refresh;
            this.verifyUpload = verifyUpload;
        }

        public bool HasChanges { get { lock (gate) return steps.Count > 0; } }

        public void DirectoryCreated(string folder) { Add(new Step { CreatedFolder = folder }); }

        public void DirectoryRemoved(string folder) { Add(new Step { RemovedFolder = folder }); }

        /// <summary>
        /// Called once the new content stands complete in temporary, before it replaces or takes
        /// the destination. An existing destination is copied aside so that undo can restore it.
        /// </summary>
        public Pending Prepare(CopyEntry entry, string temporary, bool exists, CancellationToken token)
        {
            var pending = new Pending { Entry = entry, Existed = exists, Length = new FileInfo(temporary).Length };
            if (!exists) return pending;
            var current = new FileInfo(entry.Destination);
            pending.BackupLength = current.Length;
            pending.BackupModifiedUtc = current.LastWriteTimeUtc;
            pending.BackupCreatedUtc = current.CreationTimeUtc;
            pending.BackupAttributes = current.Attributes;
            pending.Backup = NewWorkFile();
            try { CopyFile(entry.Destination, pending.Backup, token); }
            catch { Delete(pending.Backup); throw; }
            return pending;
        }

        /// <summary>The destination now holds the new content.</summary>
        public void Committed(Pending pending)
        {
            var written = new FileInfo(pending.Entry.Destination);
            pending.Length = written.Length;
            pending.ModifiedUtc = written.LastWriteTimeUtc;
            Add(new Step { File = pending });
        }

        /// <summary>The source of a move was deleted after its copy was committed.</summary>
        public void SourceRemoved(Pending pending) { lock (gate) pending.SourceRemoved = true; }

        /// <summary>
        /// Moves entry.Source to a free entry.Destination in one rename and records it. Returns
        /// false when the rename fails with the source still in place, so the caller copies
        /// instead; throws IOException when the source changed since the plan.
        /// </summary>
        public static bool TryDirectMove(CopyEntry entry, TransferJournal journal, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var source = new FileInfo(entry.Source);
            if (!source.Exists || source.Length != entry.Length || source.LastWriteTimeUtc != entry.ModifiedUtc)
                throw new IOException(L10n.T("La source a changé depuis la préparation. Relancez la copie."));
            if (File.Exists(entry.Destination) || Directory.Exists(entry.Destination)) return false;
            try { File.Move(entry.Source, entry.Destination); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                if (File.Exists(entry.Source) && !File.Exists(entry.Destination)) return false;
                throw;
            }
            if (journal != null)
            {
                var moved = new FileInfo(entry.Destination);
                journal.Add(new Step { File = new Pending { Entry = entry, SourceRemoved = true, Length = moved.Length, ModifiedUtc = moved.LastWriteTimeUtc } });
            }
            return true;
        }

        /// <summary>Undoes the recorded steps, newest first.</summary>
        public void Rollback() { Run(false); }

        /// <summary>Does the recorded steps again, oldest first.</summary>
        public void Replay() { Run(true); }

        public Task UndoAsync() { return Task.Run((Action)Rollback); }

        public Task RedoAsync() { return Task.Run((Action)Replay); }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                try { if (workspace != null) TemporaryStorage.RemoveWorkspace(root, workspace); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                workspace = null;
            }
        }

        private void Add(Step step)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(TransferJournal));
                steps.Add(step);
            }
        }

        private void Run(bool forward)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(TransferJournal));
                var done = new List<Step>();
                try
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        Step step = steps[forward ? i : steps.Count - 1 - i];
                        Apply(step, forward);
                        done.Add(step);
                    }
                }
                catch
                {
                    // The steps already done are put back, newest first, so a failed undo leaves
                    // the transfer whole and can be tried again.
                    for (int i = done.Count - 1; i >= 0; i--)
                    {
                        try { Apply(done[i], !forward); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    throw;
                }
                finally { if (refresh != null) refresh(); }
            }
        }

        private void Apply(Step step, bool forward)
        {
            if (step.CreatedFolder != null) { if (forward) Directory.CreateDirectory(step.CreatedFolder); else RemoveEmpty(step.CreatedFolder); }
            else if (step.RemovedFolder != null) { if (forward) RemoveEmpty(step.RemovedFolder); else Directory.CreateDirectory(step.RemovedFolder); }
            else if (forward) Redo(step.File);
            else Undo(step.File);
        }

        private void Undo(Pending file)
        {
            string destination = file.Entry.Destination;
            CopyEngine.CheckNoLinks(destination);
            var current = new FileInfo(destination);
            if (!current.Exists || current.Length != file.Length || current.LastWriteTimeUtc != file.ModifiedUtc)
                throw new IOException(L10n.T("Le fichier a changé depuis le transfert : ") + destination);
            if (file.SourceRemoved)
            {
                if (File.Exists(file.Entry.Source) || Directory.Exists(file.Entry.Source))
                    throw new IOException(L10n.T("Un élément occupe déjà l’emplacement d’origine : ") + file.Entry.Source);
                Directory.CreateDirectory(Path.GetDirectoryName(file.Entry.Source));
                File.Move(destination, file.Entry.Source);
            }
            else
            {
                if (file.Written == null) file.Written = NewWorkFile();
                File.Move(destination, file.Written);
            }
            if (file.Existed)
            {
                File.Move(file.Backup, destination);
                File.SetCreationTimeUtc(destination, file.BackupCreatedUtc);
                File.SetAttributes(destination, file.BackupAttributes);
            }
        }

        private void Redo(Pending file)
        {
            string destination = file.Entry.Destination;
            CopyEngine.CheckNoLinks(destination);
            string content = file.SourceRemoved ? file.Entry.Source : file.Written;
            var stored = new FileInfo(content);
            if (!stored.Exists || stored.Length != file.Length || stored.LastWriteTimeUtc != file.ModifiedUtc)
                throw new IOException(L10n.T("Le fichier a changé depuis l’annulation : ") + content);
            if (file.Existed)
            {
                var original = new FileInfo(destination);
                if (!original.Exists || original.Length != file.BackupLength || original.LastWriteTimeUtc != file.BackupModifiedUtc)
                    throw new IOException(L10n.T("Le fichier a changé depuis l’annulation : ") + destination);
                // A read-only original could not be moved back over later.
                File.SetAttributes(destination, FileAttributes.Normal);
                File.Move(destination, file.Backup);
            }
            else if (File.Exists(destination) || Directory.Exists(destination))
                throw new IOException(L10n.T("Le nom de destination existe déjà.") + " " + destination);
            File.Move(content, destination);
            if (verifyUpload != null) verifyUpload(file.Entry.Destination, file.Length, CancellationToken.None);
        }

        private static void RemoveEmpty(string folder)
        {
            if (!Directory.Exists(folder)) return;
            CopyEngine.CheckNoLinks(folder);
            // A folder that something else filled since is kept.
            using (IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator())
                if (entries.MoveNext()) return;
            Directory.Delete(folder, false);
        }

        private string NewWorkFile()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(TransferJournal));
                if (workspace == null)
                {
                    Directory.CreateDirectory(root);
                    workspace = TemporaryStorage.CreateWorkspace(root);
                }
                return Path.Combine(workspace, Guid.NewGuid().ToString("N") + ".bak");
            }
        }

        private static void CopyFile(string source, string destination, CancellationToken token)
        {
            var buffer = new byte[1048576];
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
                output.Flush(true);
            }
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        }

        private static void Delete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

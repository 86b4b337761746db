/*
 * Applies a previewed batch text change to a list of rows and keeps what is needed to undo and
 * redo it. Apply walks the changed rows one by one. For renames it records a RenameOperation per
 * row. For native properties it writes a staged copy and swaps it in through a TransferJournal.
 * For other fields it only checks the personal store, then writes every personal value in one
 * SavePersonal pass at the end. Replay later runs the same three paths forward or backward using
 * the recorded renames, the journal and the Applied rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    public sealed class BatchTextOperation : IDisposable
    {
        /// <summary>
        /// One entry per row renamed by Apply, in apply order; Replay runs them in that order
        /// forward and in reverse order backward.
        /// </summary>
        private readonly List<RenameOperation> renames = new List<RenameOperation>();
        /// <summary>
        /// Rows that were fully applied; SavePersonal and Replay work only on these, and HasChanges
        /// is true when it is non-empty.
        /// </summary>
        public readonly List<BatchTextRow> Applied = new List<BatchTextRow>();
        private readonly LocalStore store;
        /// <summary>
        /// Null for renames and for batches with no native-field row, so Replay and the rollback
        /// paths test it before use.
        /// </summary>
        private readonly TransferJournal journal;
        public readonly string Key;

        public bool HasChanges {
            get { return Applied.Count > 0; }
        }

        public bool Cancelled {
            get;
            private set;
        }

        public string RetainedWorkspace {
            get;
            private set;
        }

        private BatchTextOperation(string key, LocalStore personal, TransferJournal recovery)
        {
            Key = key;
            store = personal;
            journal = recovery;
        }

        /// <summary>
        /// Checks that the store still holds the personal value this step expects before it is
        /// written. Forward, the value must be present exactly when the row had one before, and
        /// must equal PersonalBefore. Backward, it must be present exactly when After differs from
        /// the field's Actual value, and must equal After. Any mismatch in presence or value throws
        /// IOException.
        /// </summary>
        private static void CheckPersonal(Preferences preferences, BatchTextRow row, string key, bool forward)
        {
            PersonalItem item = preferences.Find(row.Path);
            PersonalValue value = item == null ? null : item.Values.FirstOrDefault(delegate(PersonalValue candidate) {
                return candidate.Key == key;
            });
            bool madePersonal = forward ? row.HasPersonalBefore : row.After != row.Field.Actual;
            string expected = forward ? row.PersonalBefore : row.After;
            if ((value == null) == madePersonal || (value != null && value.Value != expected))
                throw new IOException(BackupUi.T("La valeur personnelle a changé : ", "The personal value has changed: ") + row.Path);
        }

        /// <summary>
        /// Writes the personal (non-native) values of all applied rows inside one store.Update.
        /// Every row is checked before any row is modified. Each row then has its entries for Key
        /// removed. Forward adds After only when it differs from Actual. Backward restores
        /// PersonalBefore only when the row had one.
        /// </summary>
        private void SavePersonal(bool forward)
        {
            BatchTextRow[] personal = Applied.Where(delegate(BatchTextRow row) {
                return row.Field != null && !row.Field.Native;
            }).ToArray();
            // With no personal rows the store is left untouched.
            if (personal.Length == 0) return;
            store.Update(delegate(Preferences preferences) {
                foreach (BatchTextRow row in personal) CheckPersonal(preferences, row, Key, forward);
                foreach (BatchTextRow row in personal) {
                    PersonalItem item = preferences.Get(row.Path);
                    item.Values.RemoveAll(delegate(PersonalValue value) { return value.Key == Key; });
                    bool enabled = forward ? row.After != row.Field.Actual : row.HasPersonalBefore;
                    if (enabled) item.Values.Add(new PersonalValue { Key = Key, Value = forward ? row.After : row.PersonalBefore });
                }
            });
        }

        /// <summary>
        /// Runs the preview's changed rows in order and returns an operation that can be replayed.
        /// Each row failure is recorded in that row's Status and Error, and the loop goes on with
        /// the next row. Cancellation stops the loop and sets Cancelled. Personal values are saved
        /// once after the loop. If that save fails, journalled native writes are undone, Applied is
        /// cleared and the error rethrown. Any escaping exception disposes the operation.
        /// </summary>
        public static BatchTextOperation Apply(BatchTextPlan plan, LocalStore store, CancellationToken token, IProgress<string> progress = null)
        {
            if (!plan.CanApply) throw new InvalidOperationException(BackupUi.T("Actualisez et corrigez l’aperçu avant d’appliquer.", "Refresh and correct the preview before applying."));
            BatchTextRow[] changed = plan.Rows.Where(delegate(BatchTextRow row) { return row.Changed; }).ToArray();
            // A journal is created only when the key is not Name and at least one changed row has
            // a native field, which is the only branch that uses it at the Prepare call below.
            TransferJournal recovery = plan.Key == "Name" || !changed.Any(delegate(BatchTextRow row) { return row.Field.Native; }) ? null : new TransferJournal(TemporaryStorage.HistoryRoot(Path.GetDirectoryName(store.FilePath)), null, null);
            BatchTextOperation operation = new BatchTextOperation(plan.Key, store, recovery);
            MetadataWorkspace metadata = null;
            try {
                // Single snapshot of the personal store, used for the per-row forward check;
                // SavePersonal checks again against the live store.
                Preferences before = store.Read();
                int done = 0;
                foreach (BatchTextRow row in changed) {
                    if (token.IsCancellationRequested) { operation.Cancelled = true; break; }
                    // phase names the step in progress so an error status can say where the row
                    // failed.
                    string stage = null, publication = null; string phase = BackupUi.T("Contrôle de l’élément", "Checking item");
                    try {
                        done++; if (progress != null) progress.Report(done.ToString() + "/" + changed.Length + " · " + row.Path);
                        CopyEngine.CheckNoLinks(row.Path);
                        GeneralProperties current = GeneralProperties.Read(row.Path);
                        // Compares length, dates and attributes with the values captured at
                        // preview time, so a file changed since the preview is rejected before
                        // anything is written.
                        if (current.Length != row.General.Length || current.Modified != row.General.Modified || current.Created != row.General.Created || current.Attributes != row.General.Attributes)
                            throw new IOException(BackupUi.T("L’élément a changé depuis l’aperçu.", "The item has changed since the preview."));
                        if (plan.Key == "Name") operation.renames.Add(RenameOperation.Apply(row.Path, row.After, store));
                        else if (row.Field.Native) {
                            if (!row.Stamp.Same(BackupStamp.Read(row.Path, true, token))) throw new IOException(BackupUi.T("Le fichier a changé depuis l’aperçu.", "The file has changed since the preview."));
                            phase = BackupUi.T("Préparation des métadonnées", "Preparing metadata"); if (metadata == null) metadata = new MetadataWorkspace();
                            stage = metadata.Payload(row.Path);
                            // Only an .mp3 year goes through Id3Year. When that returns false, the
                            // generic property writer below handles the file instead.
                            bool written = plan.Key == "System.Media.Year" && Path.GetExtension(row.Path).Equals(".mp3", StringComparison.OrdinalIgnoreCase) && Id3Year.TryWrite(row.Path, stage, row.After, token);
                            if (!written) {
                                // The stage is a fresh copy with its attributes cleared, so the
                                // property writer can open a read-only original's copy; the
                                // original is not touched here.
                                File.Copy(row.Path, stage, false); File.SetAttributes(stage, FileAttributes.Normal);
                                OperationFiles.Retry(delegate { NativeProperties.Write(stage, new DetailField[] { row.Field }); }, token, 2500);
                            } else {
                                string saved = NativeProperties.Single(stage, plan.Key);
                                uint expected, actual;
                                // An empty After requires an empty read-back. Otherwise both
                                // strings must parse as uint and be equal, so "2021" written and
                                // "2021" read passes while an unreadable or different year throws.
                                if (row.After.Length == 0 ? saved.Length != 0 : !uint.TryParse(row.After, out expected) || !uint.TryParse(saved, out actual) || expected != actual)
                                    throw new IOException(BackupUi.T("L’année écrite n’a pas été relue correctement. Original conservé.", "The saved year could not be verified. Original preserved."));
                            }
                            phase = BackupUi.T("Publication du fichier", "Publishing file");
                            // The publication copy sits in the same directory as the target so
                            // File.Replace can swap it in on the same volume.
                            publication = Path.Combine(Path.GetDirectoryName(row.Path), ".explorateurplus-" + Guid.NewGuid().ToString("N") + ".tmp");
                            OperationFiles.Retry(delegate { File.Copy(stage, publication, true); }, token, 2500);
                            // Dates and attributes are copied from the pre-write state, so the
                            // replaced file keeps its original creation time, write time and
                            // attributes.
                            File.SetCreationTime(publication, current.Created); File.SetLastWriteTime(publication, current.Modified); File.SetAttributes(publication, current.Attributes);
                            // Registers the replacement with the journal before the swap, so it
                            // can be undone and redone later.
                            TransferJournal.Pending record = operation.journal.Prepare(new CopyEntry { Source = row.Path, Destination = row.Path }, publication, true, token);
                            OperationFiles.Retry(delegate {
                                CopyEngine.CheckNoLinks(row.Path);
                                GeneralProperties now = GeneralProperties.Read(row.Path);
                                // Checked again inside the retry, just before the swap, because
                                // the file may have changed while the stage was being prepared.
                                if (now.Attributes != current.Attributes || now.Created != current.Created || !row.Stamp.Same(BackupStamp.Read(row.Path, true, token))) throw new IOException(BackupUi.T("Le fichier a changé pendant la préparation.", "The file changed during preparation."));
                                File.Replace(publication, row.Path, null);
                            }, token, 2500);
                            // Clearing publication stops the finally block from treating the
                            // consumed copy as a leftover.
                            publication = null; operation.journal.Committed(record);
                        } else CheckPersonal(before, row, plan.Key, true);
                        // Native rows take the new on-disk length. Renames and personal-only rows
                        // keep the preview length because their file content is unchanged.
                        row.AfterLength = plan.Key != "Name" && row.Field.Native ? new FileInfo(row.Path).Length : row.General.Length; operation.Applied.Add(row); row.Status = BackupUi.T("Modifié", "Changed");
                    } catch (OperationCanceledException) { operation.Cancelled = true; break; }
                    catch (Exception error) { row.Error = true; row.Status = BackupUi.T("Erreur : ", "Error: ") + phase + " — " + error.Message; }
                    finally {
                        // The stage is removed whether the row succeeded or failed.
                        OperationFiles.RemoveOwnFile(stage);
                        // When RemoveOwnFile returns false for the publication copy, its path is
                        // added to the row status.
                        if (!OperationFiles.RemoveOwnFile(publication)) row.Status += BackupUi.T(" · Copie provisoire conservée : ", " · Staging copy retained: ") + publication;
                    }
                }
                // Personal values are written only after the file loop, so a failure here must
                // also undo the native writes already journalled.
                try { operation.SavePersonal(true); }
                catch { if (operation.journal != null && operation.journal.HasChanges) operation.journal.UndoAsync().GetAwaiter().GetResult(); operation.Applied.Clear(); throw; }
                return operation;
            }
            catch { operation.Dispose(); throw; }
            finally { if (metadata != null) { metadata.Dispose(); if (metadata.Retained) operation.RetainedWorkspace = metadata.Folder; } }
        }

        /// <summary>
        /// Re-applies (forward) or reverts (backward) a finished operation. Renames are replayed
        /// one by one, and the ones already done are compensated in reverse if one fails. For other
        /// keys the personal values are checked first, then the journal is redone or undone, then
        /// personal values are saved. A save failure runs the journal the opposite way before
        /// rethrowing.
        /// </summary>
        public void Replay(bool forward)
        {
            if (Key == "Name")
            {
                List<RenameOperation> done = new List<RenameOperation>();
                try { foreach (RenameOperation rename in forward ? renames : renames.AsEnumerable().Reverse()) { if (forward) rename.Redo(); else rename.Undo(); done.Add(rename); } }
                catch { foreach (RenameOperation rename in done.AsEnumerable().Reverse()) { if (forward) rename.Undo(); else rename.Redo(); } throw; }
            }
            else
            {
                Preferences before = store.Read();
                // Checking before touching the journal means a conflicting personal value aborts
                // the replay with no file changed.
                foreach (BatchTextRow row in Applied.Where(delegate(BatchTextRow item) { return !item.Field.Native; })) CheckPersonal(before, row, Key, forward);
                if (journal != null) { if (forward) journal.RedoAsync().GetAwaiter().GetResult(); else journal.UndoAsync().GetAwaiter().GetResult(); }
                try { SavePersonal(forward); }
                catch { if (journal != null) { if (forward) journal.UndoAsync().GetAwaiter().GetResult(); else journal.RedoAsync().GetAwaiter().GetResult(); } throw; }
            }
        }

        public void Dispose()
        {
            if (journal != null) journal.Dispose();
        }
    }
}

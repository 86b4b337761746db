/*
 * Builds and carries out a backup plan between source and destination folder pairs. Compare walks
 * both sides of each pair with Scan, matches relative paths, and turns the differences into a
 * signed list of entries. Run holds a machine-wide mutex, redoes that comparison, checks it
 * against an approved preview, and then works through the entries in a fixed order with retries,
 * pause and cancel support, progress and a report that is saved as it goes. Every file write goes
 * through CopyAtomic, which copies into a temporary file and commits it only if both stamps still
 * match. Replaced or deleted files can be archived as versions, which Purge trims and Restore
 * brings back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    public static class BackupEngine
    {
        /// <summary>
        /// Result of one Scan, keyed by path relative to the scanned root and compared without
        /// regard to case. Protected lists the entries that filters, rules or reparse points kept
        /// out; Compare treats them and everything under them as untouchable.
        /// </summary>
        sealed class Inventory
        {
            public readonly Dictionary<string, BackupStamp> Files = new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Directories = new(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Protected = [];
        }

        /// <summary>
        /// Sends a plain text message and does nothing when no progress sink was given.
        /// </summary>
        static void Report(IProgress<BackupProgress> progress, string text) { if (progress != null) progress.Report(new BackupProgress { Message = text }); }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, so deep trees cannot overflow the
        /// call stack. It checks cancellation before each folder and each entry, and wraps listing
        /// or stamping failures in an IOException that names the path.
        /// </summary>
        static Inventory Scan(string root, BackupProfile profile, BackupPair selection, CancellationToken token, IProgress<BackupProgress> progress, List<string> notices)
        {
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Dossier inaccessible : " + root);
            CopyEngine.CheckNoLinks(root);
            var inventory = new Inventory(); var stack = new Stack<string>(); stack.Push(root); int items = 0;
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested(); var dir = stack.Pop(); CopyEngine.CheckNoLinks(dir);
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(dir); }
                catch (IOException ex) { throw new IOException("Analyse du dossier " + dir + " : " + ex.Message, ex); }
                catch (UnauthorizedAccessException ex) { throw new IOException("Analyse du dossier " + dir + " : " + ex.Message, ex); }
                foreach (var path in entries)
                {
                    token.ThrowIfCancellationRequested(); var rel = BackupPaths.Relative(path, root); var attrs = File.GetAttributes(path);
                    bool directory = (attrs & FileAttributes.Directory) != 0;
                    // An entry is protected if any of these hold: it is a reparse point, it
                    // matches an Exclude pattern, it is hidden or system while HiddenFiles is off,
                    // it is a folder that is not traversed, or it is a file whose parent folder is
                    // not selected. A protected folder is never pushed, so nothing below it is
                    // listed.
                    if ((attrs & FileAttributes.ReparsePoint) != 0 || BackupPaths.Excluded(rel, profile.Exclude) || (!profile.HiddenFiles && (attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        || directory && (!profile.Subdirectories || !BackupSubfolderRules.Traverse(selection, rel))
                        || !directory && !BackupSubfolderRules.Selected(selection, Path.GetDirectoryName(rel)))
                    {
                        inventory.Protected.Add(rel);
                        if ((attrs & FileAttributes.ReparsePoint) != 0) notices.Add("Lien, jonction ou fichier cloud ignoré : " + path);
                        continue;
                    }
                    // A folder that passes the rules is recorded and pushed for later listing. A
                    // file that fails Include is protected instead of left out, so the mirror step
                    // will not delete its destination copy.
                    if (directory) { inventory.Directories.Add(rel); stack.Push(path); }
                    else if (!BackupPaths.Included(rel, profile.Include)) inventory.Protected.Add(rel);
                    else
                    {
                        // The stamp holds a content hash only when ContentComparison is on, and
                        // Compare relies on that field in that case.
                        try { CopyEngine.CheckNoLinks(path); inventory.Files.Add(rel, BackupStamp.Read(path, profile.ContentComparison, token)); }
                        catch (IOException ex) { throw new IOException("Analyse du fichier " + path + " : " + ex.Message, ex); }
                        catch (UnauthorizedAccessException ex) { throw new IOException("Analyse du fichier " + path + " : " + ex.Message, ex); }
                    }
                    // Sends a progress report after every hundred entries handled, counting
                    // protected ones that reach this line.
                    if (++items % 100 == 0) Report(progress, "Analyse : " + items + " éléments · " + root);
                }
            }
            return inventory;
        }

        /// <summary>
        /// Every source, destination and version root is first resolved and checked for overlap.
        /// Then each pair is scanned on both sides and gets its entries: folder creations, then
        /// files as New, Replace, Unchanged or Excluded, then deletions that only apply in Mirror
        /// mode, then the protected source entries. A final guard on how many files would be
        /// deleted can reject the plan.
        /// </summary>
        public static BackupPlan Compare(BackupProfile original, CancellationToken token, IProgress<BackupProgress> progress = null)
        {
            // Works on the profile returned by BackupStore.Clone, validates it and keeps it as
            // plan.Profile.
            var profile = BackupStore.Clone(original); profile.Validate(); var plan = new BackupPlan { Profile = profile };
            var roots = new List<string>();
            // Each resolved root is checked against every root accepted so far. A source equal to,
            // inside, or containing another pair's destination, or the version root, stops the
            // process before anything is scanned.
            foreach (var item in profile.Pairs.SelectMany(pair => new[] { pair.Source, pair.Destination }).Concat(profile.KeepVersions ? new[] { profile.VersionRoot } : new string[0]))
            {
                token.ThrowIfCancellationRequested();
                var real = BackupPathIdentity.Resolve(item);
                if (roots.Any(other => BackupPaths.Overlaps(real, other))) throw new IOException("Deux dossiers pointent vers le même emplacement ou une arborescence imbriquée après résolution des noms Windows.");
                roots.Add(real);
            }
            foreach (var pair in profile.Pairs)
            {
                token.ThrowIfCancellationRequested(); Report(progress, "Analyse de la source : " + pair.Source);
                // When custom subfolders are in use, every selected subfolder must still exist
                // under the source. A missing one stops the comparison rather than being read as
                // an empty folder.
                if (profile.Subdirectories && pair.CustomSubfolders) foreach (var child in pair.IncludedSubfolders.Where(r => BackupSubfolderRules.Selected(pair, r)))
                {
                    var child_path = BackupPaths.Join(pair.Source, child);
                    if (!Directory.Exists(child_path)) throw new DirectoryNotFoundException("Sous-dossier sélectionné introuvable : " + child_path);
                    CopyEngine.CheckNoLinks(child_path);
                }
                var source = Scan(pair.Source, profile, pair, token, progress, plan.Notices);
                var destination = Scan(pair.Destination, profile, pair, token, progress, plan.Notices);
                // Protected paths from both sides are merged, so anything filtered on either side
                // is kept untouched on both.
                var paths = new HashSet<string>(source.Protected.Concat(destination.Protected), StringComparer.OrdinalIgnoreCase);
                // Checks the path and then each parent in turn. For "a\b\c.txt" it tests
                // "a\b\c.txt", "a\b" and "a", and stops when GetDirectoryName returns an empty
                // string.
                Func<string, bool> protectedPath = path => { while (!string.IsNullOrEmpty(path)) { if (paths.Contains(path)) return true; path = Path.GetDirectoryName(path); } return false; };
                // Shortest paths come first, so a parent folder is always planned before its
                // children.
                foreach (var directory in source.Directories.OrderBy(s => s.Length))
                {
                    if (protectedPath(directory)) continue;
                    // A destination file with the same name as a source folder would block
                    // creating that folder, so the comparison stops.
                    if (destination.Files.ContainsKey(directory)) throw new IOException("Un fichier empêche la création d’un dossier : " + BackupPaths.Join(pair.Destination, directory));
                    if (!destination.Directories.Contains(directory)) plan.Entries.Add(Entry(pair, directory, BackupAction.CreateDirectory, null, null));
                }
                foreach (var file in source.Files.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
                {
                    destination.Files.TryGetValue(file.Key, out var old); if (destination.Directories.Contains(file.Key)) throw new IOException("Un dossier empêche la copie du fichier : " + BackupPaths.Join(pair.Destination, file.Key));
                    // With content comparison only the hashes count. Otherwise a length change, or
                    // a time gap beyond the tolerance, means Replace. Example: same length, times
                    // 1.5 s apart, tolerance 2 gives Unchanged; a 3 s gap gives Replace.
                    BackupAction action = old == null ? BackupAction.New : (profile.ContentComparison ? file.Value.Hash != old.Hash : file.Value.Length != old.Length || Math.Abs((file.Value.ModifiedUtc - old.ModifiedUtc).TotalSeconds) > profile.DateToleranceSeconds) ? BackupAction.Replace : BackupAction.Unchanged;
                    // Protection wins over any computed action, so a protected file is never
                    // copied.
                    if (protectedPath(file.Key)) action = BackupAction.Excluded;
                    plan.Entries.Add(Entry(pair, file.Key, action, file.Value, old));
                }
                // Files found only at the destination are deleted only in Mirror mode and only
                // when not protected; otherwise they are listed as Excluded. A source folder with
                // the same name is skipped here, because the folder loop has already stopped the
                // comparison in that case.
                foreach (var file in destination.Files.Where(f => !source.Files.ContainsKey(f.Key)))
                    if (!source.Directories.Contains(file.Key)) plan.Entries.Add(Entry(pair, file.Key, profile.Mode == BackupMode.Mirror && !protectedPath(file.Key) ? BackupAction.Delete : BackupAction.Excluded, null, file.Value));
                // Deepest folders come first, so children are removed before their parents. Run
                // still deletes only folders that are empty by then.
                if (profile.Mode == BackupMode.Mirror) foreach (var directory in destination.Directories.Where(d => !source.Directories.Contains(d) && !protectedPath(d)).OrderByDescending(s => s.Length)) plan.Entries.Add(Entry(pair, directory, BackupAction.DeleteDirectory, null, null));
                foreach (var path in source.Protected) plan.Entries.Add(Entry(pair, path, BackupAction.Excluded, null, null));
            }
            // The guard fires only when both limits are passed. Example: limits of 100 files and
            // 10 %, with 150 deletions among 1000 planned entries that have a destination stamp.
            // That is 15 %, so the whole plan is rejected and nothing is written.
            if (plan.Entries.Count(e => e.Action == BackupAction.Delete) > profile.DeleteLimitCount)
            {
                int destinationItems = plan.Entries.Count(e => e.BeforeDestination != null);
                if (destinationItems > 0 && plan.Deletes * 100.0 / destinationItems > profile.DeleteLimitPercent) throw new IOException("Protection miroir : " + plan.Deletes + " suppressions dépassent les seuils (" + profile.DeleteLimitCount + " fichiers ET " + profile.DeleteLimitPercent + " %). Vérifiez la source et ajustez volontairement les limites du profil si nécessaire. Aucune écriture effectuée.");
            }
            return plan;
        }

        /// <summary>
        /// Builds absolute source and destination paths from the pair roots. A reason is filled in
        /// only for Excluded entries.
        /// </summary>
        static BackupEntry Entry(BackupPair pair, string relative, BackupAction action, BackupStamp source, BackupStamp destination)
            => new() { PairId = pair.Id, Relative = relative, Source = BackupPaths.Join(pair.Source, relative), Destination = BackupPaths.Join(pair.Destination, relative), Action = action, BeforeSource = source, BeforeDestination = destination, Reason = action == BackupAction.Excluded ? "Filtre, lien ou fichier conservé uniquement à destination" : "" };

        /// <summary>
        /// Fails if the item at the path no longer matches what the comparison saw. With a null
        /// expectation the path must still be free, with no file and no folder. With an expected
        /// hash it reads a hash too, so a change in content alone is caught.
        /// </summary>
        static void CheckStamp(string path, BackupStamp expected, CancellationToken token)
        {
            CopyEngine.CheckNoLinks(path); var actual = BackupStamp.Read(path, expected != null && !string.IsNullOrEmpty(expected.Hash), token);
            if (expected == null ? actual != null || Directory.Exists(path) : !expected.Same(actual)) throw new IOException("L’élément a changé depuis la comparaison, relancez l’analyse : " + path);
        }

        /// <summary>
        /// The report is saved at the start, about every 5 s while running, and at the end. Errors
        /// on single entries go into the report as lines. Failures before or around the entry loop
        /// set the state to Failed, and cancellation sets Cancelled; none of these escape to the
        /// caller.
        /// </summary>
        public static BackupReport Run(BackupStore store, BackupProfile profile, BackupPlan approved, CancellationToken token, BackupRunControl control = null, IProgress<BackupProgress> progress = null, bool scheduled = false)
        {
            var report = new BackupReport { ProfileId = profile.Id, ProfileName = profile.Name, Mode = profile.ModeText, StartedUtc = DateTime.UtcNow, Scheduled = scheduled };
            var watch = Stopwatch.StartNew(); double lastSave = 0; bool locked = false; ScheduledBackupProgress responsiveReport = null;
            // A named global mutex lets only one backup run at a time across all processes on the
            // machine.
            using var execution_gate = new Mutex(false, "Global\\BraviNix_BackupExecution");
            try
            {
                Report(progress, "Attente de la fin de toute autre sauvegarde Browser++…");
                while (!locked)
                {
                    token.ThrowIfCancellationRequested();
                    // The short timeout lets cancellation be checked while waiting. An abandoned
                    // mutex is still acquired, so it counts as locked.
                    try { locked = execution_gate.WaitOne(200); }
                    catch (AbandonedMutexException) { locked = true; }
                }
                profile.Validate(); if (!profile.Enabled) throw new IOException("Ce profil est désactivé.");
                // The profile given must serialize exactly like the stored one. A profile edited
                // or deleted during the wait is refused.
                var current = store.Get(profile.Id); if (current == null || BackupStore.Serialize(current) != BackupStore.Serialize(profile))
                    throw new IOException("Le profil a changé ou a été supprimé pendant l’attente. Relancez l’opération depuis ses réglages actuels.");
                store.SaveReport(report);
                // Scheduled runs replace the caller's progress sink with one built on the store
                // and the report. It is disposed in the finally block.
                if (scheduled) { responsiveReport = new ScheduledBackupProgress(store, report); progress = responsiveReport; Report(progress, "Démarrage de la sauvegarde…"); }
                var comparison = Compare(profile, token, progress);
                // The comparison is redone under the lock, and its signature must match the
                // preview the user approved. A null approval skips this check.
                if (approved != null && approved.Signature != comparison.Signature) throw new IOException("La comparaison a changé depuis l’aperçu. Relancez Comparer avant de valider la sauvegarde.");
                foreach (var pair in profile.Pairs)
                {
                    if (BackupPathIdentity.Overlaps(pair.Source, store.Root) || BackupPathIdentity.Overlaps(pair.Destination, store.Root)) throw new IOException("Les données internes sont imbriquées dans la sauvegarde.");
                    if (profile.KeepVersions) { if (BackupPathIdentity.Overlaps(profile.VersionRoot, store.Root)) throw new IOException("L’archive est imbriquée dans les données internes."); CopyEngine.CheckNoLinks(profile.VersionRoot); }
                }
                foreach (var notice in comparison.Notices) report.Lines.Add(new BackupReportLine { Outcome = "Ignored", Message = notice });
                // Order of work: folder creations, then copies, then unchanged and excluded
                // entries, then file deletions, then folder deletions. OrderBy keeps the order
                // Compare gave within each group, so folders stay shallow-first for creation and
                // deep-first for removal.
                var ordered = comparison.Entries.OrderBy(e => e.Action == BackupAction.CreateDirectory ? 0 : e.Action is BackupAction.New or BackupAction.Replace ? 1 : e.Action == BackupAction.Delete ? 3 : e.Action == BackupAction.DeleteDirectory ? 4 : 2).ToArray();
                long transferred = 0; int done = 0, copied = 0, failed = 0; int total = comparison.Copies; long totalBytes = comparison.Bytes;
                var execution = Stopwatch.StartNew();
                report.PlannedWorkBytes = BackupEstimate.WorkBytes(comparison); report.PlannedOperations = BackupEstimate.Operations(comparison);
                double plannedWork = BackupEstimate.WorkWeight(report.PlannedWorkBytes, report.PlannedOperations);
                var completedWork = 0.0;
                var earlierPause = control == null ? 0.0 : control.PausedSeconds;
                // Elapsed time leaves out only the pause time added since this run began. The byte
                // rate counts the bytes of the file in progress; for example, 50 MB done in 10 s
                // gives 5 MB/s.
                Action<string, long> update = (message, amount) => { if (progress == null) return; double seconds = execution.Elapsed.TotalSeconds - (control == null ? 0.0 : control.PausedSeconds - earlierPause); progress.Report(new BackupProgress { PlanReady = true, Done = done, Total = total, Copied = copied, Failed = failed, TotalBytes = totalBytes, Transferred = transferred + amount, Message = message, BytesPerSecond = seconds > 0 ? (transferred + amount) / seconds : 0, RemainingSeconds = BackupEstimate.RemainingSeconds(seconds, completedWork + amount, plannedWork) }); };
                // Each finished entry adds its estimated work, counted as one operation, and then
                // refreshes the progress report.
                Action<BackupEntry> completeWork = entry => { completedWork += BackupEstimate.WorkWeight(BackupEstimate.WorkBytes(entry, profile), 1); update(entry.Relative, 0); };
                update(total == 0 ? "Aucun fichier à copier." : "Copie des fichiers…", 0);
                foreach (var entry in ordered)
                {
                    Wait(control, token);
                    // Once any error is in the report, all later mirror deletions are skipped and
                    // logged as Ignored.
                    if ((entry.Action == BackupAction.Delete || entry.Action == BackupAction.DeleteDirectory) && report.Lines.Any(l => l.Outcome == "Error")) { Add(report, entry, "Ignored", "Nettoyage miroir suspendu après une erreur."); completeWork(entry); continue; }
                    bool count = entry.Action is BackupAction.New or BackupAction.Replace;
                    if (count || entry.Action == BackupAction.Delete || entry.Action == BackupAction.DeleteDirectory) update(entry.Relative, 0);
                    bool success = false;
                    // FileRetries = 2 gives up to three attempts. Only IO and access errors are
                    // retried, after a 500 ms wait that ends early on cancellation. Cancellation
                    // is always rethrown.
                    for (int attempt = 0; attempt <= profile.FileRetries && !success; attempt++)
                    {
                        try
                        {
                            Wait(control, token);
                            switch (entry.Action)
                            {
                                case BackupAction.CreateDirectory: CopyEngine.CheckNoLinks(entry.Destination); if (File.Exists(entry.Destination)) throw new IOException("Un fichier empêche la création du dossier."); Directory.CreateDirectory(entry.Destination); Add(report, entry, "Directory", "Dossier créé."); break;
                                case BackupAction.New: case BackupAction.Replace:
                                    // Archiving runs as the pre-commit step. If it throws, the old
                                    // destination file stays in place and the temporary copy is
                                    // removed.
                                    CopyAtomic(entry.Source, entry.Destination, entry.BeforeSource, entry.BeforeDestination, profile.VerifyCopy, token, control,
                                               bytes => update(entry.Relative, bytes),
                                               () => { if (profile.KeepVersions && entry.BeforeDestination != null) Archive(profile, entry, token); });
                                    // Counts the planned length from the stamp, not the bytes
                                    // read. CopyAtomic has already checked that the two are equal.
                                    transferred += entry.BeforeSource.Length; copied++; Add(report, entry, "Copied", entry.Action == BackupAction.New ? "Nouveau fichier copié." : "Fichier remplacé."); break;
                                case BackupAction.Delete:
                                    {
                                        // A missing source root blocks the deletion, so an
                                        // unreachable source is not read as a source whose files
                                        // were all deleted.
                                        var owner = profile.Pairs.Single(p => p.Id == entry.PairId); if (!Directory.Exists(owner.Source)) throw new IOException("La source n’est plus accessible : suppression bloquée.");
                                        CopyEngine.CheckNoLinks(entry.Source); if (File.Exists(entry.Source) || Directory.Exists(entry.Source)) throw new IOException("L’élément est réapparu à la source : suppression bloquée.");
                                        // The stamp is checked before archiving and again just
                                        // before the delete, so a file changed while it was being
                                        // archived is not removed.
                                        CheckStamp(entry.Destination, entry.BeforeDestination, token);
                                        if (profile.KeepVersions) Archive(profile, entry, token);
                                        token.ThrowIfCancellationRequested();
                                        CheckStamp(entry.Destination, entry.BeforeDestination, token);
                                        File.Delete(entry.Destination); Add(report, entry, "Deleted", "Fichier absent de la source retiré de la destination."); break;
                                    }
                                case BackupAction.DeleteDirectory:
                                    {
                                        var owner = profile.Pairs.Single(p => p.Id == entry.PairId);
                                        if (!Directory.Exists(owner.Source)) throw new IOException("Source inaccessible : nettoyage suspendu.");
                                        CopyEngine.CheckNoLinks(entry.Destination); CopyEngine.CheckNoLinks(entry.Source);
                                        // Deletion is not recursive: only a folder that is empty
                                        // and still missing from the source is removed. Anything
                                        // else is kept and logged as Ignored.
                                        if (Directory.Exists(entry.Destination) && !Directory.Exists(entry.Source) && !Directory.EnumerateFileSystemEntries(entry.Destination).Any()) { Directory.Delete(entry.Destination, false); Add(report, entry, "Directory", "Dossier vide retiré."); }
                                        else Add(report, entry, "Ignored", "Dossier conservé (non vide ou présent à la source).");
                                        break;
                                    }
                                // Unchanged and excluded entries need no file work and are only
                                // logged.
                                default: Add(report, entry, "Ignored", entry.Action == BackupAction.Unchanged ? "Fichier inchangé." : entry.Reason); break;
                            }
                            success = true;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) when (attempt < profile.FileRetries && ex is IOException or UnauthorizedAccessException) { update("Nouvel essai : " + entry.Relative, 0); token.WaitHandle.WaitOne(500); token.ThrowIfCancellationRequested(); }
                        catch (Exception ex) { Add(report, entry, "Error", ex.Message); if (count) failed++; break; }
                    }
                    if (count) done++;
                    // Entries that count as an operation add their estimated work to the progress
                    // figures.
                    if (BackupEstimate.IsOperation(entry)) completeWork(entry);
                    if (watch.Elapsed.TotalSeconds - lastSave >= 5) { store.SaveReport(report); lastSave = watch.Elapsed.TotalSeconds; }
                }
                // Execution time is reported as 0 when the run was paused at any point.
                report.State = report.Lines.Any(l => l.Outcome == "Error") ? "Partial" : "Success"; report.ExecutionSeconds = control != null && control.WasPaused ? 0 : execution.Elapsed.TotalSeconds;
                // Old versions are purged only after a fully successful run. A purge failure makes
                // the run Partial; cancellation is rethrown and ends as Cancelled.
                if (report.State == "Success" && profile.KeepVersions) { try { update("Vérification des anciennes versions…", 0); Purge(profile, token); } catch (OperationCanceledException) { throw; } catch (Exception ex) { report.Lines.Add(new BackupReportLine { Outcome = "Error", Message = "Purge des versions : " + ex.Message }); report.State = "Partial"; } }
            }
            catch (OperationCanceledException) { report.State = "Cancelled"; } catch (Exception ex) { report.State = "Failed"; report.Lines.Add(new BackupReportLine { Outcome = "Error", Message = ex.Message }); }
            finally { if (locked) { report.EndedUtc = DateTime.UtcNow; try { store.SaveReport(report); } finally { if (responsiveReport != null) responsiveReport.Dispose(); execution_gate.ReleaseMutex(); } } }
            // Covers a run cancelled or failed before the mutex was taken: it records the end time
            // and saves the report here.
            if (report.EndedUtc == default) { report.EndedUtc = DateTime.UtcNow; store.SaveReport(report); }
            return report;
        }

        static void Add(BackupReport report, BackupEntry e, string outcome, string message) => report.Lines.Add(new BackupReportLine { Source = e.Source, Destination = e.Destination, Relative = e.Relative, Outcome = outcome, Message = message });

        static void Wait(BackupRunControl control, CancellationToken token) { token.ThrowIfCancellationRequested(); control?.Wait(token); }

        /// <summary>
        /// Copies into a randomly named temporary file in the destination folder. The copy is
        /// committed only after both stamps are checked again before and after beforeCommit. An
        /// existing destination is swapped with File.Replace, while a new one uses File.Move, which
        /// fails if a file has appeared. On any failure the temporary file is deleted.
        /// </summary>
        internal static void CopyAtomic(string source, string destination, BackupStamp expectedSource, BackupStamp expectedDestination, bool verify, CancellationToken token, BackupRunControl control, Action<long> progress, Action beforeCommit)
        {
            CopyEngine.CheckNoLinks(source); CopyEngine.CheckNoLinks(destination);
            CheckStamp(source, expectedSource, token); CheckStamp(destination, expectedDestination, token);
            string folder = Path.GetDirectoryName(destination); Directory.CreateDirectory(folder); CopyEngine.CheckNoLinks(folder);
            string temp = Path.Combine(folder, ".rbdb-backup-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Opening with FileShare.Read lets other handles only read while the copy runs.
                // Length and write time are then compared with the expected stamp.
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
                if (input.Length != expectedSource.Length || File.GetLastWriteTimeUtc(source) != expectedSource.ModifiedUtc) throw new IOException("La source a changé avant sa lecture.");
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
                {
                    var buffer = new byte[1024 * 1024]; int read; long copied = 0;
                    // Pause and cancellation are checked after each 1 MB read. The progress
                    // callback gets the running total of bytes copied for this file.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { Wait(control, token); output.Write(buffer, 0, read); copied += read; progress?.Invoke(copied); }
                    // Flush(true) writes buffered data through to disk before the size check and
                    // the commit.
                    output.Flush(true);
                    if (copied != expectedSource.Length) throw new IOException("Taille copiée incorrecte.");
                }
                if (verify && BackupPaths.HashFile(source, token) != BackupPaths.HashFile(temp, token)) throw new IOException("La vérification du contenu copié a échoué.");
                // The temporary file gets the source's recorded write time, so later comparisons
                // by date see the two as equal.
                File.SetLastWriteTimeUtc(temp, expectedSource.ModifiedUtc); File.SetCreationTimeUtc(temp, File.GetCreationTimeUtc(source));
                Wait(control, token); CheckStamp(destination, expectedDestination, token);
                beforeCommit?.Invoke(); Wait(control, token); CheckStamp(destination, expectedDestination, token);
                if (expectedDestination != null) File.Replace(temp, destination, null); else File.Move(temp, destination);
                temp = null;
            }
            finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Copies the current destination file into a new version folder as contenu.bin, checking
        /// the content. Passing a null destination stamp means that payload path must not exist
        /// yet. The payload's hash is then stored in version.xml next to it.
        /// </summary>
        static BackupVersion Archive(BackupProfile profile, BackupEntry entry, CancellationToken token)
        {
            var version = new BackupVersion { Id = Guid.NewGuid().ToString("N"), ProfileId = profile.Id, ProfileName = profile.Name, PairId = entry.PairId, Relative = entry.Relative, Original = entry.Destination, ArchivedUtc = DateTime.UtcNow, Length = entry.BeforeDestination.Length, ModifiedUtc = entry.BeforeDestination.ModifiedUtc };
            string folder = BackupStore.VersionFolder(profile.VersionRoot, version.Id); CopyEngine.CheckNoLinks(folder); Directory.CreateDirectory(folder); version.Payload = Path.Combine(folder, "contenu.bin");
            CopyAtomic(entry.Destination, version.Payload, entry.BeforeDestination, null, true, token, null, null, null); version.Hash = BackupPaths.HashFile(version.Payload, token);
            BackupStore.Write(Path.Combine(folder, "version.xml"), version); return version;
        }

        /// <summary>
        /// Loads every version of this profile found in the version root. A version is removed only
        /// if it is older than the KeepDays cutoff and also beyond the MaxVersions newest for the
        /// same pair and path. If the size cap is still exceeded, the oldest remaining versions
        /// past the cutoff go next. Newer versions are never removed, so the cap can remain
        /// exceeded.
        /// </summary>
        internal static void Purge(BackupProfile profile, CancellationToken token)
        {
            if (!Directory.Exists(profile.VersionRoot)) return; CopyEngine.CheckNoLinks(profile.VersionRoot);
            var versions = new List<BackupVersion>();
            foreach (var folder in Directory.GetDirectories(profile.VersionRoot, "rbdb-version-*"))
            {
                CopyEngine.CheckNoLinks(folder);
                // Folders without version.xml are skipped. Each one found is validated against the
                // version root before use.
                string control = Path.Combine(folder, "version.xml"); if (!File.Exists(control)) continue;
                var version = BackupStore.Read<BackupVersion>(control); BackupStore.ValidateVersion(profile.VersionRoot, version);
                if (version.ProfileId == profile.Id) versions.Add(version);
            }
            var remove = new HashSet<string>(); var cutoff = DateTime.UtcNow.AddDays(-profile.KeepDays);
            foreach (var group in versions.GroupBy(v => v.PairId + "|" + v.Relative, StringComparer.OrdinalIgnoreCase))
            {
                // Example: with MaxVersions 3 and five versions, only the fourth and fifth newest
                // can go, and each only if archived before the cutoff.
                int rank = 0; foreach (var version in group.OrderByDescending(v => v.ArchivedUtc)) if (++rank > profile.MaxVersions && version.ArchivedUtc < cutoff) remove.Add(version.Id);
            }
            // The cap is VersionLimitGB in bytes. For example, 2 becomes 2 147 483 648.
            long size = versions.Where(v => !remove.Contains(v.Id)).Sum(v => v.Length); long limit = profile.VersionLimitGB * 1024L * 1024L * 1024L;
            foreach (var version in versions.Where(v => !remove.Contains(v.Id) && v.ArchivedUtc < cutoff).OrderBy(v => v.ArchivedUtc))
            {
                if (size <= limit) break; remove.Add(version.Id); size -= version.Length;
            }
            foreach (var version in versions.Where(v => remove.Contains(v.Id)))
            {
                token.ThrowIfCancellationRequested(); BackupStore.ValidateVersion(profile.VersionRoot, version);
                string folder = BackupStore.VersionFolder(profile.VersionRoot, version.Id); File.Delete(version.Payload); File.Delete(Path.Combine(folder, "version.xml"));
                // A version folder is removed only when nothing else is left in it.
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
            }
            // The removals above have already happened when this error is thrown.
            if (size > limit) throw new IOException("Plafond de versions dépassé : les " + profile.KeepDays + " derniers jours restent protégés. Augmentez le plafond ou réduisez volontairement la conservation.");
        }

        /// <summary>
        /// Restores one version under outputRoot at its relative path and returns the full path
        /// written. The payload must still match its stored hash. An existing file is replaced only
        /// when overwrite is set, and it is archived as a new version first.
        /// </summary>
        public static string Restore(BackupVersion version, string outputRoot, CancellationToken token, bool overwrite = false)
        {
            outputRoot = BackupPaths.Normalize(outputRoot); if (!Directory.Exists(outputRoot)) throw new DirectoryNotFoundException(outputRoot);
            // The payload sits in a version folder directly under the archive root, so the root is
            // two levels up.
            string archiveRoot = Path.GetDirectoryName(Path.GetDirectoryName(version.Payload));
            BackupStore.ValidateVersion(archiveRoot, version);
            if (BackupPaths.Overlaps(outputRoot, archiveRoot)) throw new IOException("La restauration doit être faite hors du dossier des versions.");
            if (BackupPaths.HashFile(version.Payload, token) != version.Hash) throw new IOException("L’archive a été modifiée ou endommagée.");
            string destination = BackupPaths.Join(outputRoot, version.Relative);
            // A folder at the target always blocks the restore. An existing file blocks it unless
            // overwrite is set.
            if (Directory.Exists(destination) || (!overwrite && File.Exists(destination))) throw new IOException("Le fichier existe déjà. Choisissez un dossier de restauration vide pour conserver les deux copies.");
            var previous = BackupStamp.Read(destination, true, token);
            CopyAtomic(version.Payload, destination, BackupStamp.Read(version.Payload, false, token), previous, true, token, null, null, () =>
            {
                if (previous != null)
                {
                    // The file being overwritten is archived in the same archive root under the
                    // version's profile, pair and relative path.
                    var owner = new BackupProfile { Id = version.ProfileId, Name = version.ProfileName, VersionRoot = archiveRoot };
                    Archive(owner, new BackupEntry { PairId = version.PairId, Relative = version.Relative, Destination = destination, BeforeDestination = previous }, token);
                }
            });
            // Sets the restored file's write time to the one recorded in the version.
            File.SetLastWriteTimeUtc(destination, version.ModifiedUtc);
            return destination;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// Creates a ZIP archive from a selection, or adds the selection to an existing archive. Plan
    /// lists the entries and the replacements before anything is written; Create writes the
    /// archive through a temporary file that the transfer journal records, so it can be undone.
    /// </summary>
    public static class ZipFiles
    {
        /// <summary>
        /// The archive name offered for a selection: a single folder keeps its whole name, a single
        /// file loses its extension, several items take the name of the folder holding them.
        /// isDirectory tells whether the focused item is a folder (unknown: the disk is asked).
        /// </summary>
        public static string DefaultName(string[] sources, bool? isDirectory)
        {
            sources = (sources ?? new string[0]).Where(path => !string.IsNullOrEmpty(path)).ToArray();
            string name = null;
            if (sources.Length == 1)
            {
                string single = sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                bool folder = isDirectory ?? Directory.Exists(single);
                name = folder ? Path.GetFileName(single) : Path.GetFileNameWithoutExtension(single);
            }
            else if (sources.Length > 1)
            {
                string parent = Path.GetDirectoryName(sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                name = parent == null ? null : Path.GetFileName(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            if (string.IsNullOrWhiteSpace(name)) name = "Archive";
            return FileOperations.SafeName(name) + ".zip";
        }

        /// <summary>
        /// Lists the entries that the selection gives, each under its name relative to the folder
        /// that holds the selected item. Links are left out with a notice, and so is the archive
        /// itself when it lies inside a selected folder. When the archive exists, Before keeps its
        /// stamp and Replacements counts the files that would replace one of its entries.
        /// </summary>
        public static ZipPlan Plan(IEnumerable<string> sources, string target, CancellationToken token)
        {
            string destination = Path.GetFullPath(target);
            var plan = new ZipPlan { Destination = destination };
            string[] roots = sources.Select(path => CopyEngine.Normalize(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (roots.Length == 0) throw new IOException(L10n.T("Aucun élément à compresser."));
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                token.ThrowIfCancellationRequested();
                if (!File.Exists(root) && !Directory.Exists(root)) throw new FileNotFoundException(L10n.T("Source introuvable : ") + root);
                string rootName = Path.GetFileName(root);
                if (string.IsNullOrEmpty(rootName)) throw new IOException(L10n.T("Sélectionnez un dossier du lecteur plutôt que le lecteur entier."));
                var pending = new Stack<Tuple<string, string>>();
                pending.Push(Tuple.Create(root, rootName));
                while (pending.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    var item = pending.Pop();
                    if (string.Equals(item.Item1, destination, StringComparison.OrdinalIgnoreCase)) { plan.Notices.Add(L10n.T("L’archive elle-même est ignorée : ") + item.Item1); continue; }
                    FileAttributes attributes = File.GetAttributes(item.Item1);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) { plan.Notices.Add(L10n.T("Lien ou fichier cloud ignoré : ") + item.Item1); continue; }
                    bool folder = (attributes & FileAttributes.Directory) != 0;
                    string entry = folder ? item.Item2 + "/" : item.Item2;
                    if (!names.Add(entry)) { plan.Notices.Add(L10n.T("Nom en double dans l’archive, ignoré : ") + item.Item1); continue; }
                    plan.Sources.Add(new ZipSource { Path = item.Item1, Name = entry, Directory = folder, Stamp = folder ? null : BackupStamp.Read(item.Item1, false, token) });
                    if (!folder) continue;
                    foreach (string child in Directory.EnumerateFileSystemEntries(item.Item1).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase))
                        pending.Push(Tuple.Create(child, item.Item2 + "/" + Path.GetFileName(child)));
                }
            }
            if (File.Exists(destination))
            {
                plan.Before = BackupStamp.Read(destination, false, token);
                using (ZipArchive existing = ZipFile.OpenRead(destination))
                {
                    var present = new HashSet<string>(existing.Entries.Select(e => e.FullName), StringComparer.OrdinalIgnoreCase);
                    plan.Replacements = plan.Sources.Count(source => !source.Directory && present.Contains(source.Name));
                }
            }
            else if (Directory.Exists(destination)) throw new IOException(L10n.T("Un dossier porte déjà le nom de l’archive : ") + destination);
            return plan;
        }

        /// <summary>
        /// Writes the planned entries into a temporary copy of the archive (or a new one), replacing
        /// the entries of the same name and keeping the others, checks that every file went in whole,
        /// then puts the temporary file in place through the journal. A source or an archive that
        /// changed since the plan stops the work, and the archive stays as it was.
        /// </summary>
        public static void Create(ZipPlan plan, TransferJournal journal, IProgress<ZipProgress> progress, CancellationToken token)
        {
            string destination = plan.Destination;
            string folder = Path.GetDirectoryName(destination);
            bool exists = File.Exists(destination);
            if (exists != (plan.Before != null) || (exists && !plan.Before.Same(BackupStamp.Read(destination, false, token))))
                throw new IOException(L10n.T("L’archive a changé depuis l’analyse. Relancez la compression."));
            string temp = Path.Combine(folder, ".rbdb-zip-" + Guid.NewGuid().ToString("N") + ".tmp");
            long total = Math.Max(1, plan.Sources.Sum(source => source.Stamp == null ? 0 : source.Stamp.Length)), done = 0;
            int count = plan.Sources.Count;
            try
            {
                if (exists) File.Copy(destination, temp);
                using (var stream = new FileStream(temp, exists ? FileMode.Open : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(stream, exists ? ZipArchiveMode.Update : ZipArchiveMode.Create))
                {
                    var buffer = new byte[81920];
                    for (int i = 0; i < count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        ZipSource source = plan.Sources[i];
                        if (progress != null) progress.Report(new ZipProgress { Name = source.Name, Phase = L10n.T("Compression"), EntryIndex = i + 1, EntryTotal = count, Percent = 90.0 * done / total });
                        if (exists)
                        {
                            ZipArchiveEntry old = archive.GetEntry(source.Name);
                            if (old != null) { if (source.Directory) continue; old.Delete(); }
                        }
                        if (source.Directory) { archive.CreateEntry(source.Name).LastWriteTime = Directory.GetLastWriteTime(source.Path); continue; }
                        if (!source.Stamp.Same(BackupStamp.Read(source.Path, false, token)))
                            throw new IOException(L10n.T("La source a changé depuis l’analyse. Relancez la compression : ") + source.Path);
                        ZipArchiveEntry entry = archive.CreateEntry(source.Name, CompressionLevel.Optimal);
                        entry.LastWriteTime = File.GetLastWriteTime(source.Path);
                        using (var input = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (Stream output = entry.Open())
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); done += read; }
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                using (ZipArchive written = ZipFile.OpenRead(temp))
                {
                    for (int i = 0; i < count; i++)
                    {
                        ZipSource source = plan.Sources[i];
                        if (progress != null) progress.Report(new ZipProgress { Name = source.Name, Phase = L10n.T("Vérification"), EntryIndex = i + 1, EntryTotal = count, Percent = 90 + 10.0 * (i + 1) / count });
                        ZipArchiveEntry entry = written.GetEntry(source.Name);
                        if (entry == null || (!source.Directory && entry.Length != source.Stamp.Length))
                            throw new IOException(L10n.T("L’archive écrite est incomplète : ") + source.Name);
                    }
                }
                token.ThrowIfCancellationRequested();
                var copy = new CopyEntry { Source = destination, Destination = destination, Length = new FileInfo(temp).Length, ModifiedUtc = DateTime.UtcNow };
                TransferJournal.Pending pending = journal == null ? null : journal.Prepare(copy, temp, exists, token);
                if (exists) File.Replace(temp, destination, null); else File.Move(temp, destination);
                temp = null;
                if (journal != null) journal.Committed(pending);
            }
            finally
            {
                if (temp != null) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
    }
}

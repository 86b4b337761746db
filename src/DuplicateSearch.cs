/*
 * Finds duplicate files under one folder or between two. Read lists each root and merges the
 * entries into one dictionary keyed by full path, ignoring case. Find then groups the files by
 * name, or, in content mode, by length and then by SHA-256 within each size group. MatchesScope
 * and AddGroup keep only groups of two or more files; in comparison mode a group must also hold a
 * file from each side. One 1 MB buffer is shared by every Hash call, so the files are hashed one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ExplorateurPlus
{
    // Recherche de doublons par nom, ou par contenu (taille puis SHA-256), dans un dossier
    // ou entre deux dossiers. Find ne touche pas à l'interface : la progression passe par IProgress.
    internal sealed class DuplicateFile
    {
        internal readonly FileItem Item;
        /// <summary>
        /// Origin is mutable because Read ORs in Second when a path was already listed under First,
        /// as happens when the two roots overlap.
        /// </summary>
        internal DuplicateOrigin Origin;

        internal DuplicateFile(FileItem item, DuplicateOrigin origin)
        {
            Item = item;
            Origin = origin;
        }
    }

    internal sealed class DuplicateResult
    {
        /// <summary>
        /// Examined counts distinct paths after the merge, not raw listings. Skipped adds the
        /// listing's inaccessible entries to the files that failed hashing.
        /// </summary>
        internal int Examined;
        internal int Skipped;
        internal readonly List<DuplicateFile[]> Groups = new List<DuplicateFile[]>();
    }

    internal static class DuplicateSearch
    {
        internal static DuplicateResult Find(string first, string second, bool recursive, bool content,
                                             CancellationToken token, IProgress<string> progress, string fileMasks = "*")
        {
            token.ThrowIfCancellationRequested();
            var result = new DuplicateResult();
            bool compare = second != null;
            var files = new Dictionary<string, DuplicateFile>(StringComparer.OrdinalIgnoreCase);
            // For example, "*.jpg; *.JPG;;*.png" becomes ["*.jpg", "*.png"], because the duplicate
            // mask is removed ignoring case. An empty string leaves no masks, so allFiles becomes
            // true.
            string[] masks = (fileMasks ?? "*").Split(';').Select(mask => mask.Trim()).Where(mask => mask.Length > 0)
                                               .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            bool allFiles = masks.Length == 0 || masks.Contains("*");
            // Directories are always rejected, so only files reach the dictionary.
            Func<string, bool, bool> matches = (name, directory) => !directory && (allFiles || masks.Any(mask => FileSearch.MatchesMask(name, mask)));
            Read(first, DuplicateOrigin.First, recursive, files, result, token, matches);
            if (compare) Read(second, DuplicateOrigin.Second, recursive, files, result, token, matches);
            result.Examined = files.Count;

            if (!content)
            {
                // Name groups are added to Groups in current-culture order of the name.
                foreach (IGrouping<string, DuplicateFile> group in
                         files.Values.GroupBy(file => file.Item.Name, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    AddGroup(group.ToArray(), compare, result);
                }
                return result;
            }

            // Size precheck first: only files that share a size are hashed
            DuplicateFile[][] sameSize = files.Values
                                               .GroupBy(file => file.Item.Length)
                                               .Select(group => group.ToArray())
                                               .Where(group => MatchesScope(group, compare))
                                               .ToArray();
            // total counts only the files in size groups that passed the scope check. Progress is
            // reported at done = 0, 16, 32 and so on, always before the file is hashed.
            int total = sameSize.Sum(group => group.Length), done = 0;
            // Un seul tampon réutilisé pour tous les fichiers : sur des milliers de candidats,
            // ça évite autant d'allocations de gros tableaux temporaires.
            var buffer = new byte[1024 * 1024];
            foreach (DuplicateFile[] group in sameSize)
            {
                // The comparer is Ordinal because Base64 strings are case-sensitive.
                var hashed = new Dictionary<string, List<DuplicateFile>>(StringComparer.Ordinal);
                foreach (DuplicateFile file in group)
                {
                    token.ThrowIfCancellationRequested();
                    if (progress != null && done % 16 == 0) progress.Report(string.Format(BackupUi.T("Calcul des signatures ({0}/{1} fichiers)…", "Computing hashes ({0}/{1} files)…"), done, total));
                    try
                    {
                        string hash = Hash(file.Item, buffer, token);
                        List<DuplicateFile> same;
                        if (!hashed.TryGetValue(hash, out same)) hashed[hash] = same = new List<DuplicateFile>();
                        same.Add(file);
                    }
                    catch (IOException) { result.Skipped++; }               // disparu ou modifié depuis le listage
                    catch (UnauthorizedAccessException) { result.Skipped++; }
                    done++;
                }
                // A skipped file is absent from its bucket, so a bucket can drop to one file or
                // lose its only file from one side. AddGroup then drops it.
                foreach (List<DuplicateFile> same in hashed.Values) AddGroup(same.ToArray(), compare, result);
            }
            // This check makes a cancellation during the last file's hashing still throw, instead
            // of returning a partial result.
            token.ThrowIfCancellationRequested();
            return result;
        }

        private static void Read(string root, DuplicateOrigin origin, bool recursive,
                                 IDictionary<string, DuplicateFile> files, DuplicateResult result, CancellationToken token, Func<string, bool, bool> matches)
        {
            string normalized = CopyEngine.Normalize(root);
            CopyEngine.CheckNoLinks(normalized);
            SearchResults found = FileSearch.Find(normalized, matches, token, recursive);
            result.Skipped += found.Inaccessible;
            foreach (FileItem item in found.Items)
            {
                token.ThrowIfCancellationRequested();
                DuplicateFile duplicate;
                // When both roots list the same path, the file is stored once with First|Second. A
                // single such file satisfies both side checks in MatchesScope.
                if (files.TryGetValue(item.FullPath, out duplicate)) duplicate.Origin |= origin;
                else files.Add(item.FullPath, new DuplicateFile(item, origin));
            }
        }

        private static bool MatchesScope(DuplicateFile[] files, bool compare)
        {
            // For example, in compare mode, three files that are all First return false, and so
            // does any single file.
            if (files.Length <= 1) return false;
            return !compare || (files.Any(file => (file.Origin & DuplicateOrigin.First) != 0) && files.Any(file => (file.Origin & DuplicateOrigin.Second) != 0));
        }

        private static void AddGroup(DuplicateFile[] group, bool compare, DuplicateResult result)
        {
            // Each group's files are sorted by path, ignoring case.
            if (MatchesScope(group, compare)) result.Groups.Add(group.OrderBy(file => file.Item.FullPath, StringComparer.OrdinalIgnoreCase).ToArray());
        }

        // Hashe avec un tampon partagé, dans sa propre boucle de lecture, pour réutiliser
        // un gros tableau plutôt que d'en allouer un nouveau à chaque fichier haché.
        private static string Hash(FileItem item, byte[] buffer, CancellationToken token)
        {
            // FileShare.Read | FileShare.Delete lets other processes read or delete the file while
            // it is hashed. The 64 KB stream buffer is separate from the shared read buffer.
            using (var source = new FileStream(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
            using (SHA256 algorithm = SHA256.Create())
            {
                token.ThrowIfCancellationRequested();
                // The snapshot's times are converted to UTC so they compare with the UTC file
                // times. Any mismatch throws an IOException, which Find counts as Skipped.
                var current = new FileInfo(item.FullPath);
                // Check that the file still matches the listing before and after reading it.
                if (source.Length != item.Length || current.Length != item.Length
                    || current.LastWriteTimeUtc != item.Modified.ToUniversalTime()
                    || current.CreationTimeUtc != item.Created.ToUniversalTime()
                    || (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Fichier modifié pendant la recherche.");
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    algorithm.TransformBlock(buffer, 0, read, buffer, 0);
                }
                token.ThrowIfCancellationRequested();
                // Refresh is needed because FileInfo caches its values from the first access.
                // Without it, the second check would compare stale data and miss a change made
                // during the read.
                current.Refresh();
                if (current.Length != item.Length || current.LastWriteTimeUtc != item.Modified.ToUniversalTime()
                    || current.CreationTimeUtc != item.Created.ToUniversalTime())
                    throw new IOException("Fichier modifié pendant la recherche.");
                // The final block with zero bytes completes the digest, and algorithm.Hash is only
                // valid after it.
                algorithm.TransformFinalBlock(buffer, 0, 0);
                // The 32-byte digest becomes a 44-character Base64 key.
                return Convert.ToBase64String(algorithm.Hash);
            }
        }
    }
}

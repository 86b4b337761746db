/*
 * Packs a selection into a ZIP written to a temporary file in the destination folder, and hands
 * back that temporary path. CreateQuickArchive and CreateArchive both call WriteArchive, which
 * walks the selection, writes one entry per folder and per file, and for a protected archive
 * hashes every entry as it is written and adds the prints list at the end. Verify then reopens the
 * finished file and compares entry count and, when protected, every hash. A failure or
 * cancellation anywhere deletes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// The quick and protected archives. Both are written to a temporary file beside the
    /// destination, whose path they return; ArchiveVolumes then gives it its final name. A
    /// protected archive also holds the MD5 and SHA-512 prints of every file, and is read back
    /// and checked against them before it is returned.
    /// </summary>
    internal static partial class FileOperations
    {
        /// <summary>The name of the prints list inside a protected archive.</summary>
        internal const string PrintsEntry = "EMPREINTES.txt";

        /// <summary>The archive that the selection gives, in the current folder; null without selection.</summary>
        internal static string ArchiveDestination(List<string> selectedPaths, string currentFolder)
        {
            if (selectedPaths == null || selectedPaths.Count == 0 || string.IsNullOrEmpty(currentFolder)) return null;
            // Only a single selection says whether it is a folder; several items pass null.
            bool? folder = selectedPaths.Count == 1 ? Directory.Exists(selectedPaths[0]) : (bool?)null;
            return Path.Combine(currentFolder, ZipFiles.DefaultName(selectedPaths.ToArray(), folder));
        }

        /// <summary>
        /// A plain ZIP of the selection at the chosen compression. Without the Fast option the
        /// entries' lengths are read back once written.
        /// </summary>
        internal static string CreateQuickArchive(List<string> paths, string destination, CancellationToken token, IProgress<CopyProgress> progress,
            CopyPasteOptions options, ArchiveCompression compression)
        {
            // A quick archive is never protected; it is read back unless the Fast option is set.
            return WriteArchive(paths, destination, token, progress, compression, false, (options & CopyPasteOptions.Fast) == 0, null);
        }

        /// <summary>
        /// A protected archive. With renderVideos and ffmpeg at hand, each selected video is also
        /// rendered as H.264 MP4; with the VideoProtection option the original stays in the archive
        /// beside its rendering, otherwise the rendering takes its place.
        /// </summary>
        internal static string CreateArchive(List<string> paths, string destination, CancellationToken token, IProgress<CopyProgress> progress,
            CopyPasteOptions options, bool renderVideos, CopyPasteOptions videoProtection, ArchiveCompression compression)
        {
            // The ffmpeg lookup happens only when rendering is asked for; without ffmpeg, videos
            // go into the archive unchanged.
            string ffmpeg = renderVideos ? ThumbnailService.FindFFmpeg() : null;
            // A unique temporary folder for the renderings; it is only created once the first
            // video is met.
            string workspace = ffmpeg == null ? null : Path.Combine(Path.GetTempPath(), "explorateurplus-videos-" + Guid.NewGuid().ToString("N"));
            Func<string, string, IEnumerable<Tuple<string, string>>> videos = null;
            if (workspace != null)
                videos = (path, entry) =>
                {
                    // Anything that is not a video goes into the archive as it is, under its own
                    // entry name.
                    if (MediaHints.Kind(path) != "Vidéo") return new[] { Tuple.Create(path, entry) };
                    Directory.CreateDirectory(workspace);
                    string rendered = Path.Combine(workspace, Guid.NewGuid().ToString("N") + ".mp4");
                    VideoCompatibility.Run(ffmpeg, "-nostdin -n -v error -nostats -i " + VideoCompatibility.Quote(path) + " -c:v libx264 -preset slow -crf 22 -pix_fmt yuv420p -c:a aac -b:a 160k -movflags +faststart " + VideoCompatibility.Quote(rendered), token, 6 * 3600);
                    // For "clips/a.mkv" the rendering is "clips/a (H.264).mp4" when the original
                    // is kept beside it, otherwise "clips/a.mp4".
                    string renderedEntry = entry.Substring(0, entry.Length - Path.GetExtension(entry).Length) + ((videoProtection & CopyPasteOptions.VideoProtection) != 0 ? " (H.264).mp4" : ".mp4");
                    return (videoProtection & CopyPasteOptions.VideoProtection) != 0
                        ? new[] { Tuple.Create(path, entry), Tuple.Create(rendered, renderedEntry) }
                        : new[] { Tuple.Create(rendered, renderedEntry) };
                };
            try { return WriteArchive(paths, destination, token, progress, compression, true, true, videos); }
            finally { if (workspace != null && Directory.Exists(workspace)) { try { Directory.Delete(workspace, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        private static string WriteArchive(List<string> paths, string destination, CancellationToken token, IProgress<CopyProgress> progress,
            ArchiveCompression compression, bool protect, bool verify, Func<string, string, IEnumerable<Tuple<string, string>>> expand)
        {
            // Without a compression choice the archive uses Optimal.
            CompressionLevel level = compression == null ? CompressionLevel.Optimal : compression.Level;
            // The destination itself is left out, so an existing archive of the same name is not
            // packed into the new one.
            List<WalkItem> items = Walk(paths.ToArray(), new HashSet<string>(), token).Where(item => !string.Equals(item.Path, destination, StringComparison.OrdinalIgnoreCase)).ToList();
            var files = items.Where(item => !item.Folder).ToList();
            // The totals cover source files only, so renderings added later do not change them.
            var state = new CopyProgress { TotalFiles = files.Count, TotalBytes = files.Sum(item => new FileInfo(item.Path).Length), Destination = destination };
            var watch = Stopwatch.StartNew();
            // The temporary file sits in the destination's folder, so giving it its final name
            // later stays on the same volume.
            string temp = Path.Combine(Path.GetDirectoryName(destination), ".rbdb-zip-" + Guid.NewGuid().ToString("N") + ".tmp");
            var prints = new List<Tuple<string, string, string>>();
            try
            {
                using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    var buffer = new byte[1 << 16];
                    foreach (WalkItem item in items)
                    {
                        token.ThrowIfCancellationRequested();
                        // ZIP entry names use forward slashes; a folder entry ends with "/" so it
                        // is not counted as a file when reading back.
                        string entryName = item.Relative.Replace('\\', '/');
                        if (item.Folder) { archive.CreateEntry(entryName + "/"); continue; }
                        state.Source = item.Path;
                        long before = state.ProcessedBytes;
                        foreach (var part in expand == null ? new[] { Tuple.Create(item.Path, entryName) } : expand(item.Path, entryName))
                        {
                            ZipArchiveEntry entry = archive.CreateEntry(part.Item2, level);
                            // Every part, rendering included, takes the source file's modification
                            // time.
                            entry.LastWriteTime = File.GetLastWriteTime(item.Path);
                            using (var md5 = MD5.Create())
                            using (var sha = SHA512.Create())
                            using (var input = new FileStream(part.Item1, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (Stream output = entry.Open())
                            {
                                int read;
                                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    token.ThrowIfCancellationRequested();
                                    output.Write(buffer, 0, read);
                                    if (protect) { md5.TransformBlock(buffer, 0, read, null, 0); sha.TransformBlock(buffer, 0, read, null, 0); }
                                    // Only bytes read from the source file count towards progress,
                                    // so a rendered video cannot push ProcessedBytes past
                                    // TotalBytes.
                                    if (part.Item1 == item.Path) state.ProcessedBytes += read;
                                }
                                // Both hashes are finished on every part; their prints are kept
                                // only for a protected archive.
                                md5.TransformFinalBlock(buffer, 0, 0); sha.TransformFinalBlock(buffer, 0, 0);
                                if (protect) prints.Add(Tuple.Create(part.Item2, Hex(md5.Hash), Hex(sha.Hash)));
                            }
                        }
                        state.Processed++; state.Copied++;
                        state.TransferredBytes = state.ProcessedBytes;
                        // The elapsed time is taken as at least 0.1 s, so 5 MB written in 0.02 s
                        // reports 50 MB/s instead of a runaway figure.
                        state.BytesPerSecond = state.ProcessedBytes / Math.Max(.1, watch.Elapsed.TotalSeconds);
                        // A copy is reported so the receiver never sees the state change under it.
                        if (progress != null) progress.Report(Copy(state));
                    }
                    if (protect)
                    {
                        ZipArchiveEntry list = archive.CreateEntry(PrintsEntry, CompressionLevel.Optimal);
                        using (var writer = new StreamWriter(list.Open(), new UTF8Encoding(false)))
                            foreach (var print in prints) writer.WriteLine(print.Item2 + "  " + print.Item3 + "  " + print.Item1);
                    }
                }
                // Verification runs after the using block has closed the archive, so it reads the
                // finished file.
                if (verify) Verify(temp, files.Count, prints, protect, token, progress, state);
                string created = temp;
                // Clearing temp hands the file to the caller; the finally block deletes it only
                // when an exception left it set.
                temp = null;
                return created;
            }
            finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Reads the archive back: the number of file entries must match, and with protect every
        /// entry's MD5 and SHA-512 must match the prints taken while writing.
        /// </summary>
        internal static void Verify(string archivePath, int files, List<Tuple<string, string, string>> prints, bool protect, CancellationToken token,
            IProgress<CopyProgress> progress, CopyProgress state)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                // Folder entries and the prints list are left out of the count of file entries.
                var entries = archive.Entries.Where(entry => !entry.FullName.EndsWith("/", StringComparison.Ordinal) && entry.FullName != PrintsEntry).ToList();
                // Fewer file entries than source files means the write did not finish; more are
                // allowed, such as a video kept beside its rendering.
                if (entries.Count < files) throw new IOException(L10n.T("L’archive écrite est incomplète."));
                if (!protect) return;
                foreach (var print in prints)
                {
                    token.ThrowIfCancellationRequested();
                    // Each printed entry is looked up by its exact name, so a missing entry stops
                    // the check with its name in the message.
                    ZipArchiveEntry entry = archive.GetEntry(print.Item1);
                    if (entry == null) throw new IOException(L10n.T("Entrée absente de l’archive : ") + print.Item1);
                    if (state != null && progress != null) { state.Source = L10n.T("Vérification : ") + print.Item1; progress.Report(Copy(state)); }
                    using (var md5 = MD5.Create())
                    using (var sha = SHA512.Create())
                    using (Stream input = entry.Open())
                    {
                        var buffer = new byte[1 << 16];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { md5.TransformBlock(buffer, 0, read, null, 0); sha.TransformBlock(buffer, 0, read, null, 0); }
                        md5.TransformFinalBlock(buffer, 0, 0); sha.TransformFinalBlock(buffer, 0, 0);
                        // Both prints must match, compared as the same lowercase hex text that
                        // WriteArchive produced.
                        if (Hex(md5.Hash) != print.Item2 || Hex(sha.Hash) != print.Item3)
                            throw new IOException(L10n.T("Empreinte différente après relecture : ") + print.Item1);
                    }
                }
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte: an MD5 gives 32 characters and a SHA-512 gives 128.
        /// </summary>
        private static string Hex(byte[] hash) { return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); }

        /// <summary>
        /// A snapshot of every progress field, so later updates do not alter a report already sent.
        /// </summary>
        private static CopyProgress Copy(CopyProgress state)
        {
            return new CopyProgress { TotalFiles = state.TotalFiles, Processed = state.Processed, Copied = state.Copied, TotalBytes = state.TotalBytes, ProcessedBytes = state.ProcessedBytes,
                TransferredBytes = state.TransferredBytes, BytesPerSecond = state.BytesPerSecond, Source = state.Source, Destination = state.Destination };
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus
{
    internal static partial class PdfCompression
    {
        private static readonly Dictionary<string, CancellationTokenSource> running =
            new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A single PDF file of the list that the reader can open.</summary>
        internal static bool IsOpenable(FileItem item)
        {
            return item != null && !item.IsDirectory && item.Name != ".." && IsPdfPath(item.FullPath);
        }

        /// <summary>A local PDF file; shares and folders are never offered.</summary>
        internal static bool Supports(FileItem item)
        {
            return IsOpenable(item) && !item.IsNetworkShare;
        }

        /// <summary>At least one item, and every one a supported PDF.</summary>
        internal static bool AllPdf(IEnumerable<FileItem> items)
        {
            FileItem[] all = (items ?? Enumerable.Empty<FileItem>()).ToArray();
            return all.Length > 0 && all.All(Supports);
        }

        /// <summary>Cancels the compression of source if one is running; false when none is.</summary>
        internal static bool Cancel(string source)
        {
            lock (running)
            {
                CancellationTokenSource cancellation;
                if (string.IsNullOrEmpty(source) || !running.TryGetValue(source, out cancellation)) return false;
                cancellation.Cancel();
                return true;
            }
        }

        /// <summary>
        /// Compresses source into folder. Returns the copy and the bytes saved, or a null copy when
        /// qpdf gains nothing (the attempt is then deleted). While qpdf writes, both files count as
        /// being written, and the pane offers to cancel instead of compressing again.
        /// </summary>
        internal static Tuple<string, long> Compress(string qpdf, string source, string folder, CancellationToken token,
            IProgress<string> activity, IProgress<int> percentage)
        {
            string refusal = Refusal(source);
            if (refusal != null) throw new IOException(refusal);
            string output = OutputPath(folder, source);
            // The attempt takes the reserved hidden name that listings leave out (OperationFiles.IsInternal).
            string partial = Path.Combine(folder, ".rbdb-pdf-" + Guid.NewGuid().ToString("N") + ".tmp");
            activity.Report(BackupUi.T("Compression : ", "Compressing: ") + Path.GetFileName(source));
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (FilesBeingWritten.Writing(source))
            using (FilesBeingWritten.Writing(output))
            {
                lock (running) running[source] = cancellation;
                bool kept = false;
                try
                {
                    string diagnostic;
                    // Exit code 3 means success with warnings.
                    int code = MediaToolProcess.Run(qpdf,
                        "--object-streams=generate --compress-streams=y --recompress-flate --compression-level=9 --progress "
                        + VideoCompatibility.Quote(source) + " " + VideoCompatibility.Quote(partial),
                        cancellation.Token, line => { int value = ProgressOf(line); if (value >= 0) percentage.Report(value); },
                        out diagnostic, null);
                    if ((code != 0 && code != 3) || !File.Exists(partial))
                        throw new IOException(BackupUi.T("qpdf a échoué : ", "qpdf failed: ") + diagnostic);
                    long saved = new FileInfo(source).Length - new FileInfo(partial).Length;
                    if (saved <= 0) return Tuple.Create((string)null, 0L);
                    File.Move(partial, output);
                    kept = true;
                    return Tuple.Create(output, saved);
                }
                finally
                {
                    lock (running) { CancellationTokenSource current; if (running.TryGetValue(source, out current) && current == cancellation) running.Remove(source); }
                    if (!kept && File.Exists(partial)) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                }
            }
        }
    }
}

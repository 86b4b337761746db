/*
 * Re-encodes selected videos to H.264/AAC MP4 copies named after each source with "_compress", in
 * a folder the user picks. Show checks for FFmpeg, picks the remembered or source folder, and
 * passes a callback to MediaBatchDialog that saves the folder choice and runs MediaBatch over the
 * paths. For each file, Compress reads the duration with ffprobe for percentage reports, picks an
 * unused output name and runs FFmpeg through a local Run that reads its output line by line.
 * Failed or cancelled outputs are deleted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus {
    internal static class VideoCompressionDialog {
        /// <summary>
        /// Lowercase entries, matched against the lowercased extension in Supports.
        /// </summary>
        static readonly string[] extensions = { ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".mpg", ".mpeg", ".webm", ".mts", ".m2ts", ".3gp", ".ts", ".flv" };

        /// <summary>
        /// Folders and network shares are refused even with a video extension.
        /// </summary>
        internal static bool Supports(FileItem item) { return item != null && !item.IsDirectory && !item.IsNetworkShare && extensions.Contains(Path.GetExtension(item.Name).ToLowerInvariant()); }
        internal static string Caption(int count) { return count <= 1 ? BackupUi.T("Compresser la vidéo (H.264, YouTube)…", "Compress video (H.264, YouTube)…") : BackupUi.T("Compresser les vidéos (H.264, YouTube)…", "Compress videos (H.264, YouTube)…"); }

        internal static bool Show(System.Windows.Window owner, string[] paths, string currentFolder, LocalStore store) {
            if (paths == null || paths.Length == 0) return false;
            string title = BackupUi.T("Compresser pour YouTube", "Compress for YouTube");
            string ffmpeg = ThumbnailService.FindFFmpeg(), probe = ffmpeg == null ? null : Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
            // The install offer is started without waiting for it, and the dialog does not open.
            if (ffmpeg == null || !File.Exists(ffmpeg)) { System.Windows.MessageBox.Show(owner, BackupUi.T("FFmpeg est nécessaire pour compresser les vidéos. Browser++ va proposer de l’installer.", "FFmpeg is required to compress videos. Browser++ will offer to install it."), title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); FfmpegSetup.OfferAsync(owner, true); return false; }
            string remembered = null;
            // Any error while reading settings leaves remembered null, so the source folder is
            // used.
            try { remembered = store.Read().VideoCompressionFolder; } catch (Exception) { }
            // The first file's folder is the default target for the whole batch.
            string source = Path.GetDirectoryName(paths[0]);
            if (string.IsNullOrWhiteSpace(remembered) || !Directory.Exists(remembered)) remembered = source;
            string name = paths.Length == 1 ? Path.GetFileName(paths[0]) : string.Format(BackupUi.T("{0} vidéos à compresser", "{0} videos to compress"), paths.Length);
            string description = BackupUi.T("Réencodage H.264 (CRF 22, preset slow, yuv420p) et son AAC 160 kb/s, démarrage rapide pour le Web : prêt pour YouTube. La qualité reste visuellement quasi identique, mais ce n’est pas une compression sans perte. Les originaux sont conservés ; chaque copie reprend le nom d’origine suivi de _compress (.mp4). Le dossier source est proposé par défaut ; un autre dossier choisi est mémorisé. L’opération peut être longue.", "H.264 re-encoding (CRF 22, slow preset, yuv420p) with AAC 160 kb/s audio and fast start for the web: ready for YouTube. Quality stays visually almost identical, but this is not lossless compression. The originals are kept; each copy keeps the original name followed by _compress (.mp4). The source folder is suggested by default; another chosen folder is remembered. This can take a long time.");
            // Store updates from the batch callback are marshalled through this dispatcher with
            // Invoke.
            System.Windows.Threading.Dispatcher dispatcher = owner == null ? System.Windows.Application.Current.Dispatcher : owner.Dispatcher;
            return MediaBatchDialog.Show(owner, title, name, description, BackupUi.T("Compresser", "Compress"), paths.Length, remembered, true, (folder, token, activity, updates, unusedOption) => {
                // Choosing the source folder saves an empty string, so the next batch defaults to
                // its own source folder again; save errors are ignored.
                try { string savedFolder = SameFolder(folder, source) ? "" : folder; dispatcher.Invoke(() => store.Update(p => p.VideoCompressionFolder = savedFolder)); } catch (Exception) { }
                // Each file yields its output and the bytes saved, clamped at zero: a 100 MB
                // source giving a 120 MB copy counts 0.
                return MediaBatch.Run(paths, token, updates, (path, percentage) => { string output = Compress(ffmpeg, probe, path, folder, token, activity, percentage); return Tuple.Create(output, Math.Max(0, new FileInfo(path).Length - new FileInfo(output).Length)); });
            }, null);
        }

        /// <summary>
        /// Full paths are compared case-insensitively without a trailing backslash; an invalid path
        /// counts as different.
        /// </summary>
        static bool SameFolder(string first, string second) {
            try { return string.Equals(Path.GetFullPath(first).TrimEnd('\\'), Path.GetFullPath(second).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Example: clip.mov gives clip_compress.mp4, then clip_compress (2).mp4, (3) and so on
        /// while those names exist.
        /// </summary>
        static string UniqueOutput(string folder, string source) {
            string root = Path.GetFileNameWithoutExtension(source) + "_compress";
            string result = Path.Combine(folder, root + ".mp4"); int suffix = 2;
            while (File.Exists(result)) { result = Path.Combine(folder, root + " (" + suffix + ").mp4"); suffix++; }
            return result;
        }

        /// <summary>
        /// ffprobe missing or unparsable output gives 0, which turns off percentage reports;
        /// cancellation still propagates.
        /// </summary>
        static double Duration(string probe, string path, CancellationToken token) {
            if (probe == null || !File.Exists(probe)) return 0;
            try { string text = Run(probe, "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 " + VideoCompatibility.Quote(path), token, null); double value; return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0; }
            catch (OperationCanceledException) { throw; } catch (Exception) { return 0; }
        }

        static string Compress(string ffmpeg, string probe, string path, string folder, CancellationToken token, IProgress<string> activity, IProgress<int> percentage) {
            double duration = Duration(probe, path, token);
            // Pick a free output name; never overwrite an existing file.
            string output = UniqueOutput(folder, path);
            activity.Report(BackupUi.T("Compression : ", "Compressing: ") + Path.GetFileName(path));
            bool complete = false;
            try {
                // -n makes FFmpeg refuse to overwrite a file that appears at the chosen name after
                // UniqueOutput checked it.
                Run(ffmpeg, "-nostdin -n -v error -nostats -progress pipe:1 -i " + VideoCompatibility.Quote(path) + " -c:v libx264 -preset slow -crf 22 -pix_fmt yuv420p -c:a aac -b:a 160k -movflags +faststart " + VideoCompatibility.Quote(output), token, line => {
                    long value;
                    // Example: out_time_us=30000000 for a 120-second video reports 25; capped at
                    // 99.
                    if (duration > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.Substring(12), out value)) percentage.Report(Math.Min(99, Math.Max(0, (int)(value / 1000000.0 / duration * 100))));
                });
                token.ThrowIfCancellationRequested();
                complete = true;
                return output;
            } finally { if (!complete && File.Exists(output)) { try { File.Delete(output); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        /// <summary>
        /// Reads standard output on the calling thread while standard error drains in the
        /// background; with a line callback the returned text is empty. Cancellation kills the
        /// process, and the check after exit turns that into OperationCanceledException.
        /// </summary>
        static string Run(string executable, string arguments, CancellationToken token, Action<string> lines) {
            token.ThrowIfCancellationRequested();
            using (Process process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true })) {
                using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } })) {
                    Task<string> error = process.StandardError.ReadToEndAsync(); StringBuilder output = new StringBuilder(); string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) { if (lines != null) lines(line); else output.AppendLine(line); }
                    process.WaitForExit(); token.ThrowIfCancellationRequested(); string trace = error.GetAwaiter().GetResult();
                    // Only the first 600 characters of standard error are kept in the message.
                    if (process.ExitCode != 0) throw new IOException(BackupUi.T("FFmpeg a échoué : ", "FFmpeg failed: ") + trace.Substring(0, Math.Min(trace.Length, 600)));
                    return output.ToString();
                }
            }
        }
    }
}

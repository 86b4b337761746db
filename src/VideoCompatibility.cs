/*
 * Probes videos with ffprobe and caches what it learns for each path. When a file needs it, FFmpeg
 * writes a playable H.264/AAC MP4 copy into a private cache folder and the source stays untouched.
 * PrepareAsync queues Prepare on the thread pool and records each task so Dispose can wait for it.
 * Prepare fills the metadata, then reuses or creates a copy keyed by the source's size and write
 * time. The dictionaries, the job list and the disposed flag are all guarded by one lock, and
 * Dispose deletes the cache folders once the recorded jobs have finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus {
    /// <summary>
    /// Ephemeral, private copies of videos remuxed or re-encoded by FFmpeg. The originals remain untouched.
    /// </summary>
    public sealed class VideoCompatibility : IDisposable {
        /// <summary>
        /// Single lock for metadata, converted, jobs, folders and disposed, since Prepare runs on
        /// pool threads while callers query FrameRate or Information.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Latest probe result for each source path, compared case-insensitively; Prepare fills it
        /// even when no conversion follows.
        /// </summary>
        readonly Dictionary<string, VideoInfo> metadata = new Dictionary<string, VideoInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps folder, path, length and write ticks to a finished copy, so a modified source
        /// produces a new key and a new conversion.
        /// </summary>
        readonly Dictionary<string, string> converted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every task started by PrepareAsync; entries are never removed, so Dispose waits on all
        /// of them.
        /// </summary>
        readonly List<Task> jobs = new List<Task>();
        /// <summary>
        /// One cache folder name per resolved temporary root; CleanUp deletes a folder only if its
        /// parent still equals that root.
        /// </summary>
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool disposed;

        /// <summary>
        /// The first read for a given root invents a name with a fresh GUID suffix, and later reads
        /// return that name; only Prepare creates the directory. PrepareAsync reads this while
        /// already holding gate, which works because Monitor locks are reentrant.
        /// </summary>
        internal string CacheFolder {
            get {
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException("VideoCompatibility");
                    string root = Path.GetFullPath(TemporaryStorage.VideoRoot);
                    string folder;
                    if (!folders.TryGetValue(root, out folder)) folders[root] = folder = Path.Combine(root, "BraviNix-video-" + Guid.NewGuid().ToString("N"));
                    return folder;
                }
            }
        }

        /// <summary>
        /// Gives 0 both for an unprobed or null path and for a probe that found no rate.
        /// </summary>
        public double FrameRate(string path) {
            lock (gate) { VideoInfo info; return path != null && metadata.TryGetValue(path, out info) ? info.Fps : 0; }
        }

        public VideoInfo Information(string path) {
            // Returns the stored VideoInfo instance itself, or null for a null or unprobed path.
            lock (gate) { VideoInfo information; return path != null && metadata.TryGetValue(path, out information) ? information : null; }
        }

        /// <summary>
        /// Reads key=value lines; lines without '=' are skipped, later keys overwrite earlier ones,
        /// and unparsable numbers leave the field unchanged.
        /// </summary>
        internal static VideoInfo Parse(string text) {
            VideoInfo information = new VideoInfo();
            foreach (string line in text.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                int separator = line.IndexOf('=');
                if (separator < 0) continue;
                string key = line.Substring(0, separator), value = line.Substring(separator + 1);
                if (key == "codec_name") information.Codec = value;
                if (key == "pix_fmt") information.PixelFormat = value;
                double duration;
                if (key == "duration" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out duration)) information.Duration = duration;
                // Because && binds tighter than ||, avg_frame_rate is always applied, while
                // r_frame_rate only fills an Fps still at 0.
                if (key == "avg_frame_rate" || key == "r_frame_rate" && information.Fps == 0) {
                    string[] ratio = value.Split('/');
                    double n, d;
                    // Example: "30000/1001" gives about 29.97; "0/0" or a value without a slash
                    // leaves Fps as it was, since d must be positive.
                    if (ratio.Length == 2 && double.TryParse(ratio[0], NumberStyles.Float, CultureInfo.InvariantCulture, out n) && double.TryParse(ratio[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) information.Fps = n / d;
                }
            }
            return information;
        }
        internal static string Quote(string path) {
            // Quotes are rejected rather than escaped, so no path can close the quoted argument
            // early.
            if (path.IndexOf('"') >= 0) throw new ArgumentException("Invalid path");
            return "\"" + path + "\"";
        }

        /// <summary>
        /// With a callback, each line goes to it and the result is empty, so callers get either
        /// live lines or the whole text, never both.
        /// </summary>
        static async Task<string> ReadOutput(Process process, Action<string> progress) {
            if (progress == null) return await process.StandardOutput.ReadToEndAsync();
            string line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null) progress(line);
            return "";
        }

        /// <summary>
        /// Runs an external tool with hidden redirected I/O, cancellation and a timeout.
        /// </summary>
        internal static string Run(string executable, string arguments, CancellationToken token, int seconds, Action<string> progress = null) {
            // An already cancelled token stops the call before any process starts.
            token.ThrowIfCancellationRequested();
            using (Process process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true })) {
                // The kill runs on the token's callback; InvalidOperationException covers a
                // process that is already gone.
                using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } })) {
                    // Both pipes are drained concurrently before waiting, so a chatty tool cannot
                    // block on a full pipe while this thread polls.
                    Task<string> output = ReadOutput(process, progress);
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    Stopwatch elapsed = Stopwatch.StartNew();
                    try {
                        // Polling every 100 ms lets cancellation and the limit of seconds be
                        // checked between waits.
                        while (!process.WaitForExit(100)) {
                            token.ThrowIfCancellationRequested();
                            if (elapsed.Elapsed.TotalSeconds > seconds) throw new TimeoutException(L10n.T("Préparation vidéo trop longue."));
                        }
                        // A kill from the token also ends the process; this check reports it as
                        // cancellation instead of a non-zero exit error.
                        token.ThrowIfCancellationRequested();
                        string result = output.GetAwaiter().GetResult(), trace = error.GetAwaiter().GetResult();
                        // Only the first 600 characters of standard error go into the message.
                        if (process.ExitCode != 0) throw new IOException(L10n.T("Préparation vidéo impossible : ") + trace.Substring(0, Math.Min(trace.Length, 600)));
                        return result;
                    } finally {
                        // After a timeout or cancellation the process may still run; it is killed
                        // and given up to 3 seconds before the handle is released.
                        if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
                    }
                }
            }
        }

        /// <summary>ffprobe sits next to FFmpeg; returns null when either is missing.</summary>
        internal static string FindProbe() {
            string ffmpeg = ThumbnailService.FindFFmpeg();
            string probe = ffmpeg == null ? null : Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
            // File.Exists returns false for a null path, covering the case where FFmpeg was not
            // found.
            return File.Exists(probe) ? probe : null;
        }

        /// <summary>Duration, in seconds, of a file that holds an audio stream.
        /// Returns 0 when no audio stream exists.</summary>
        internal static double ReadAudioDuration(string probe, string path, CancellationToken token) {
            try {
                // Asks only for the first audio stream's type and the container duration, within 8
                // seconds, with ffprobe limited to file and pipe protocols.
                string text = Run(probe, "-v error -protocol_whitelist file,pipe -select_streams a:0 -show_entries stream=codec_type:format=duration -of xml " + Quote(path), token, 8);
                VideoInfo information = VideoInfo.ParseXml(text);
                // The container duration is returned only when an audio stream is listed;
                // cancellation is not caught and propagates.
                return information.Streams.Any(s => s.Kind == "audio") ? information.Duration : 0;
            } catch (IOException) { return 0; }
            catch (System.Xml.XmlException) { return 0; }
            catch (TimeoutException) { return 0; }
        }

        /// <summary>Probes the file and, when needed, prepares a compatible copy in the background.</summary>
        public Task<string> PrepareAsync(string path, bool force, CancellationToken token, Action<string> progress) {
            lock (gate) {
                // Checking disposed and adding the job under one lock keeps Dispose from taking
                // its snapshot between the two steps.
                if (disposed) throw new ObjectDisposedException("VideoCompatibility");
                // The folder is fixed here, so a later change of temporary root does not move this
                // job's output.
                string folder = CacheFolder;
                // Passing the token means an already cancelled token yields a cancelled task
                // without running Prepare.
                Task<string> task = Task.Run(() => Prepare(path, force, token, progress, folder), token);
                jobs.Add(task);
                return task;
            }
        }

        string Prepare(string path, bool force, CancellationToken token, Action<string> progress, string folder) {
            string ffmpeg = ThumbnailService.FindFFmpeg();
            VideoInfo info = new VideoInfo();
            string probe = ffmpeg == null ? null : Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
            if (probe != null && File.Exists(probe)) {
                // Malformed XML is ignored; a tool failure or timeout is rethrown only when force
                // is set, otherwise the remaining info is used.
                try {
                    info = VideoInfo.ParseXml(Run(probe, "-v error -show_entries format=format_name,format_long_name,duration:format_tags=major_brand:stream=index,codec_type,codec_name,pix_fmt,profile,level,width,height,sample_aspect_ratio,display_aspect_ratio,avg_frame_rate,r_frame_rate,bit_rate,sample_rate,channels:stream_tags=language -of xml " + Quote(path), token, 15));
                }
                catch (OperationCanceledException) { throw; }
                catch (System.Xml.XmlException) { }
                catch (IOException) { if (force) throw; }
                catch (TimeoutException) { if (force) throw; }
            }
            // ffprobe/FFmpeg may fail to identify a few MP4 flow or aspect details
            // that Windows Explorer knows; retrieve only the missing properties.
            if (info.Fps == 0 || info.Width == 0 || info.Height == 0)
                try {
                    // Any failure here, including a missing key in the returned dictionary, is
                    // swallowed and the zero fields stay zero.
                    Dictionary<string, string> native = NativeProperties.ReadColumns(path, new FileColumn[] { FileColumn.Find("System.Video.FrameRate"), FileColumn.Find("System.Video.FrameWidth"), FileColumn.Find("System.Video.FrameHeight") });
                    double frameRate;
                    int width, height;
                    // Parsed with the current culture, unlike the ffprobe values, which use the
                    // invariant culture.
                    if (info.Fps == 0 && double.TryParse(native["System.Video.FrameRate"], NumberStyles.Float, CultureInfo.CurrentCulture, out frameRate)) info.Fps = frameRate;
                    if (info.Width == 0 && int.TryParse(native["System.Video.FrameWidth"], out width)) info.Width = width;
                    if (info.Height == 0 && int.TryParse(native["System.Video.FrameHeight"], out height)) info.Height = height;
                    if (info.Aspect.Length == 0) info.Aspect = VideoInfo.DisplayAspect("", "", info.Width, info.Height);
                } catch (Exception) { }
            // Stored before deciding on conversion, so queries work for files that play directly
            // or that later fail to convert.
            lock (gate) metadata[path] = info;
            if (!force && !info.NeedsConversion) return path;
            if (ffmpeg == null) throw new NotSupportedException(L10n.T("Ce format nécessite FFmpeg pour préparer une copie de lecture compatible. Le fichier original reste inchangé."));
            // Retain one conversion per source version.
            FileInfo source = new FileInfo(path);
            // Editing the source changes its length or write ticks and so requires a new copy; the
            // earlier copy stays in the folder until disposal.
            string key = folder + "|" + path + "|" + source.Length + "|" + source.LastWriteTimeUtc.Ticks;
            lock (gate) {
                string existing;
                // A recorded copy is reused only while the file still exists; otherwise a fresh
                // conversion runs.
                if (converted.TryGetValue(key, out existing) && File.Exists(existing)) return existing;
            }
            if (progress != null) progress(L10n.T("Préparation d’une copie vidéo compatible avec FFmpeg… Échap pour annuler."));
            CopyEngine.CheckNoLinks(folder);
            Directory.CreateDirectory(folder);
            // A random name per conversion keeps simultaneous jobs from writing to the same file.
            string output = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp4");
            bool registered = false;
            try {
                Stopwatch reports = Stopwatch.StartNew();
                // Keeps the first video stream and the first audio stream if present, drops
                // subtitles and data, and shrinks to fit 1920x1080 with even sides without
                // upscaling, within 600 seconds; -progress pipe:1 sends key=value lines to the
                // callback.
                Run(ffmpeg, "-nostdin -v error -nostats -progress pipe:1 -threads 2 -i " + Quote(path) + " -map 0:v:0 -map 0:a:0? -sn -dn -vf \"scale=w='min(1920,iw)':h='min(1080,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2\" -c:v libx264 -preset ultrafast -crf 20 -pix_fmt yuv420p -threads 2 -c:a aac -b:a 192k -movflags +faststart " + Quote(output), token, 600, (string line) => {
                    long microseconds;
                    // Reports at most every 500 ms and caps at 99 %; example: out_time_us=15000000
                    // with a 60-second duration gives 25 %.
                    if (progress != null && info.Duration > 0 && reports.ElapsedMilliseconds >= 500 && line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.Substring(12), out microseconds)) { progress(string.Format(L10n.T("Préparation vidéo : {0} % · Échap pour annuler."), Math.Min(99, Math.Max(0, (int)(microseconds / 1000000.0 / info.Duration * 100))))); reports.Restart(); }
                });
                token.ThrowIfCancellationRequested();
                // After Dispose the copy is not registered, so the finally block deletes it
                // instead of handing it out.
                lock (gate) { if (disposed) throw new OperationCanceledException(); converted[key] = output; registered = true; }
                return output;
            } finally {
                // Failure, timeout or cancellation removes the partial file; a file that cannot be
                // deleted is left behind.
                if (!registered && File.Exists(output)) { try { File.Delete(output); } catch (IOException) { } }
            }
        }

        /// <summary>
        /// Runs without the lock once disposed is set, when CacheFolder can no longer add entries.
        /// </summary>
        void CleanUp() {
            foreach (KeyValuePair<string, string> item in folders) {
                string path = Path.GetFullPath(item.Value);
                // Both sides drop a trailing backslash so a root given with or without one still
                // matches.
                string parent = Path.GetDirectoryName(path).TrimEnd('\\');
                if (!StringComparer.OrdinalIgnoreCase.Equals(parent, item.Key.TrimEnd('\\'))) continue;
                string name = Path.GetFileName(path);
                // Never delete through a link.
                if (name.StartsWith("BraviNix-video-", StringComparison.Ordinal) && Directory.Exists(path)) {
                    try {
                        CopyEngine.CheckNoLinks(path);
                        // IO or access errors leave the folder in place.
                        Directory.Delete(path, true);
                    } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Sets disposed first so no new job or registration can start, then waits up to 2 seconds
        /// on the snapshot of jobs.
        /// </summary>
        public void Dispose() {
            Task[] pending;
            lock (gate) {
                if (disposed) return;
                disposed = true;
                pending = jobs.ToArray();
            }
            // Other tasks may still use the cache: clean up only once every known job is complete.
            try {
                if (Task.WaitAll(pending, 2000)) { CleanUp(); return; }
            }
            catch (AggregateException) {
                // WaitAll throws when any job faulted or was cancelled; cleanup still proceeds if
                // every job has ended.
                if (pending.All(t => t.IsCompleted)) { CleanUp(); return; }
            }
            // Otherwise cleanup waits in a continuation for every job to end, whatever its
            // outcome, and Dispose returns at once.
            Task.WhenAll(pending).ContinueWith(_ => CleanUp(), TaskScheduler.Default);
        }

    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>A Blender rendering shared in segments between this PC and a render agent of the network.</summary>
    internal static partial class SlideshowVideo
    {
        /// <summary>Lines that the Blender script prints: the segment it starts, and each frame Blender appends.</summary>
        private static readonly Regex LocalBlenderSegment = new Regex(@"^Browser\+\+ segment (\d+)", RegexOptions.CultureInvariant);
        private static readonly Regex LocalBlenderFrame = new Regex(@"Video append frame (\d+)", RegexOptions.CultureInvariant);
        /// <summary>The scene files the Blender script reads, the ones sent to an agent.</summary>
        private static readonly Regex BlenderSceneFile = new Regex(@"^(?:scene\.json|frames\.jsonl|(?:texture|normal)-[0-9]{1,6}\.png)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Frames of one Blender segment: 5 seconds.</summary>
        private static int BlenderChunkFrames { get { return (int)Math.Ceiling(5 * Fps); } }

        /// <summary>"Blender crashed (code …)" for the progress line and the error file.</summary>
        private static string ShortBlenderFailure(int code, string detail)
        {
            // 0xC0000005 and 0xC0000409 are Windows crashes; others are Blender's own exit codes.
            if (code == unchecked((int)0xC0000005) || code == unchecked((int)0xC0000409))
                return string.Format(CultureInfo.CurrentCulture, T("Blender a planté (code 0x{0:X8})", "Blender crashed (code 0x{0:X8})"), code);
            return string.Format(CultureInfo.CurrentCulture, T("Blender s’est arrêté (code {0})", "Blender stopped (code {0})"), code);
        }

        /// <summary>Whether a Blender rendering asks the network PC for help: remote help chosen and more than one
        /// segment to share.</summary>
        internal static bool BlenderShareWanted(SlideshowVideoSettings settings, int frameCount)
        {
            return RemoteWanted(settings) && frameCount > BlenderChunkFrames;
        }

        /// <summary>
        /// Renders the Blender scene of the workspace in segments: Blender on this PC takes them from the first,
        /// the agent from the last; then the segments are joined into the backdrop.
        /// </summary>
        internal static async Task RenderBlenderSharedAsync(SlideshowBlender blender, string executable, string script,
            SlideshowVideoSettings settings, int frameCount, string engine, Action<double, string> progress, CancellationToken token)
        {
            string folder = Path.Combine(blender.Workspace, "render");
            Directory.CreateDirectory(folder);
            int chunkSize = BlenderChunkFrames;
            BlenderShare share = new BlenderShare
            {
                Workspace = blender.Workspace, Folder = folder, Version = SlideshowBlender.VersionOf(executable),
                Frames = frameCount, ChunkSize = chunkSize, Chunks = (frameCount + chunkSize - 1) / chunkSize,
                Files = Directory.GetFiles(blender.Workspace).Select(Path.GetFileName).Where(f => BlenderSceneFile.IsMatch(f)).ToArray()
            };
            Func<int, string> segmentFile = c => Path.Combine(folder, c.ToString("D5", CultureInfo.InvariantCulture) + ".mkv");
            Action<string> log = line => Debug.WriteLine(line);
            BlenderRunner runner = new BlenderRunner(executable, blender.Workspace, script, folder, frameCount, chunkSize, false, log);
            RemoteRenderSession session = RemoteRenderSession.StartBlender(settings.RemoteHost, share, () => File.Exists(StopFile(folder)));
            try
            {
                runner.Start();
                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        File.WriteAllText(StopFile(folder), "");
                        token.ThrowIfCancellationRequested();
                    }
                    int done = Enumerable.Range(0, share.Chunks).Count(c => File.Exists(DoneFile(folder, c)) && File.Exists(segmentFile(c)));
                    if (done == share.Chunks) break;
                    if (runner.Stopped)
                    {
                        if (runner.Failure != null) throw new IOException(T("Blender n’a pas terminé le rendu. ", "Blender did not finish rendering. ") + runner.Failure);
                        // Blender ended with nothing left to claim; segments that the agent gave back are rendered here.
                        bool unclaimed = Enumerable.Range(0, share.Chunks).Any(c => !File.Exists(DoneFile(folder, c)) && !File.Exists(ClaimFile(folder, c)));
                        if (unclaimed)
                        {
                            runner = new BlenderRunner(executable, blender.Workspace, script, folder, frameCount, chunkSize, false, log);
                            runner.Start();
                        }
                        else if (!session.HasOutstanding)
                            throw new IOException(T("Des tronçons Blender manquent.", "Blender segments are missing."));
                    }
                    int current, inCurrent, local;
                    runner.Read(out current, out inCurrent, out local);
                    int frames = Math.Min(frameCount, local + session.Frames);
                    session.Overall = frames / (double)frameCount;
                    blender.RemoteSummary = session.Describe();
                    progress(blender.RenderShare * Math.Min(1, frames / (double)frameCount),
                        string.Format(CultureInfo.CurrentCulture, T("Rendu {0} · tronçons {1} sur {2}", "{0} rendering · segments {1} of {2}"),
                            engine, done, share.Chunks) + session.ProgressText());
                    await Task.Delay(500);
                }
            }
            finally
            {
                runner.Stop();
                session.Dispose();
            }

            // The segments are joined without encoding again.
            string list = Path.Combine(folder, "liste.txt");
            File.WriteAllLines(list, Enumerable.Range(0, share.Chunks).Select(c => "file '" + segmentFile(c).Replace("\\", "/") + "'"),
                new UTF8Encoding(false));
            string ffmpeg = ThumbnailService.FindFFmpeg();
            if (ffmpeg == null) throw new IOException(T("ffmpeg est introuvable.", "ffmpeg was not found."));
            await Task.Run(() => VideoCompatibility.Run(ffmpeg, "-hide_banner -loglevel error -y -f concat -safe 0 -i " + Quote(list) +
                " -c copy " + Quote(blender.Backdrop), token, 600), token);
            if (!File.Exists(blender.Backdrop) || new FileInfo(blender.Backdrop).Length == 0)
                throw new IOException(T("Les tronçons Blender n’ont pas pu être assemblés.", "The Blender segments could not be joined."));
        }

        /// <summary>The last frame of the newest segment in folder, saved as apercu-N.jpg for the agent's core tile.</summary>
        internal static void BlenderPreview(string ffmpeg, string folder, int core)
        {
            if (ffmpeg == null) return;
            try
            {
                FileInfo newest = new DirectoryInfo(folder).GetFiles("*.mkv").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (newest == null || newest.Length == 0) return;
                string preview = Path.Combine(folder, "apercu-" + core.ToString(CultureInfo.InvariantCulture) + ".jpg");
                string temporary = Path.Combine(folder, "apercu-" + core.ToString(CultureInfo.InvariantCulture) + ".tmp.jpg");
                VideoCompatibility.Run(ffmpeg, "-hide_banner -loglevel error -y -sseof -0.5 -i " + Quote(newest.FullName) +
                    " -frames:v 1 -vf scale=320:-2 " + Quote(temporary), CancellationToken.None, 20);
                if (!File.Exists(temporary)) return;
                if (File.Exists(preview)) File.Delete(preview);
                File.Move(temporary, preview);
            }
            catch (Exception) { }
        }
    }
}

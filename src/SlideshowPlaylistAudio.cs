/*
 * Builds one seamless looping audio file from a playlist with ffmpeg. Prepare probes each track's
 * duration, writes a filter graph that crossfades the tracks in order and then back into the first
 * track, runs ffmpeg to produce a temporary FLAC, and returns an instance that owns that file.
 * AudioGraph then gives a filter fragment that plays an intro from the first track before the
 * loop, and Dispose deletes the FLAC.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ExplorateurPlus
{
    internal sealed class SlideshowPlaylistAudio : IDisposable
    {
        /// <summary>
        /// Every input is converted to 48 kHz stereo, so all streams reach the crossfades in one
        /// common format.
        /// </summary>
        private const string Stereo = "aformat=sample_rates=48000:channel_layouts=stereo";
        internal readonly string LoopFile;
        internal readonly string FirstTrack;
        internal readonly double IntroSeconds;
        private SlideshowPlaylistAudio(string loopFile, string firstTrack, double introSeconds)
        {
            LoopFile = loopFile;
            FirstTrack = firstTrack;
            IntroSeconds = introSeconds;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in filter arguments, so 2.5
        /// becomes "2.5", never "2,5". Up to six decimals are kept and trailing zeros are dropped.
        /// </summary>
        private static string Number(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
        internal static SlideshowPlaylistAudio Prepare(string ffmpeg, string[] paths, CancellationToken token)
        {
            string probeProgram = VideoCompatibility.FindProbe();
            if (probeProgram == null) throw new InvalidOperationException(BackupUi.T("FFprobe est nécessaire pour préparer le fondu entre les morceaux.", "FFprobe is required to prepare the crossfade between tracks."));
            // A duration of zero or less means the track could not be read. The error names the
            // first such track.
            double[] durations = paths.Select(path => VideoCompatibility.ReadAudioDuration(probeProgram, path, token)).ToArray();
            int missingIndex = Array.FindIndex(durations, duration => duration <= 0);
            if (missingIndex >= 0) throw new InvalidOperationException(SlideshowMusic.TrackUnavailable(paths[missingIndex]));
            double loopOverlap = SlideshowMusic.Crossfade(durations[durations.Length - 1], durations[0]);
            StringBuilder arguments = new StringBuilder("-nostdin -v error -y ");
            StringBuilder graph = new StringBuilder();
            // La première piste est rejouée comme fantôme final : le fondu boucle l'album sans silence.
            for (int index = 0; index <= paths.Length; index++)
            {
                // The loop runs once more than there are paths, so the first path is added again
                // as input number N.
                string path = index == paths.Length ? paths[0] : paths[index];
                arguments.Append("-protocol_whitelist file,pipe -i ").Append(VideoCompatibility.Quote(path)).Append(' ');
                graph.Append('[').Append(index).Append(":a:0]").Append(Stereo).Append("[track").Append(index).Append("];");
            }
            // The chain folds left: mix1 = track0 ⨯ track1, mix2 = mix1 ⨯ track2, and so on. The
            // final step crossfades with only the first loopOverlap seconds of the repeated first
            // track ([head]).
            string accumulated = "[track0]";
            for (int index = 1; index <= paths.Length; index++)
            {
                bool last = index == paths.Length;
                double overlap = last ? loopOverlap : SlideshowMusic.Crossfade(durations[index - 1], durations[index]);
                string next = "[mix" + index + "]";
                if (last) graph.Append("[track").Append(index).Append("]atrim=duration=").Append(Number(loopOverlap)).Append("[head];");
                graph.Append(accumulated).Append(last ? "[head]" : "[track" + index + "]").Append("acrossfade=d=").Append(Number(overlap)).Append(next).Append(';');
                accumulated = next;
            }
            // Le cycle commence après le fondu de bouclage.
            graph.Append(accumulated).Append("atrim=start=").Append(Number(loopOverlap)).Append(",asetpts=PTS-STARTPTS[cycle]");
            // A GUID makes each run's graph and output paths unique.
            string stem = Path.Combine(Path.GetTempPath(), "Browser-playlist-" + Guid.NewGuid().ToString("N"));
            string graphFile = stem + ".txt";
            string output = stem + ".flac";
            try
            {
                // The graph goes into a file read by -filter_complex_script, so it stays off the
                // command line.
                File.WriteAllText(graphFile, graph.ToString(), new UTF8Encoding(false));
                arguments.Append("-filter_complex_script ").Append(VideoCompatibility.Quote(graphFile)).Append(" -map [cycle] -c:a flac ").Append(VideoCompatibility.Quote(output));
                VideoCompatibility.Run(ffmpeg, arguments.ToString(), token, 600, null);
                // The cycle starts loopOverlap seconds into the first track and ends crossfading
                // into those same seconds, so it repeats without a gap. IntroSeconds records that
                // trimmed span.
                return new SlideshowPlaylistAudio(output, paths[0], loopOverlap);
            }
            catch { Delete(output); throw; }
            finally { Delete(graphFile); }
        }
        /// <summary>
        /// Assumes input 1 is LoopFile and input 2 is the first track. The intro supplies the first
        /// IntroSeconds that the cycle dropped, so intro + cycle plays the first track from its
        /// beginning. effects must be a valid filter chain, and the result is labelled [sound].
        /// </summary>
        internal string AudioGraph(string effects)
        {
            return "[2:a:0]" + Stereo + ",atrim=duration=" + Number(IntroSeconds) +
                   ",asetpts=PTS-STARTPTS[intro];[intro][1:a:0]concat=n=2:v=0:a=1," + effects + "[sound]";
        }
        /// <summary>
        /// Only I/O and access errors are ignored. Any other exception still propagates.
        /// </summary>
        private static void Delete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Deletes the FLAC created by Prepare. The instance owns that file.
        /// </summary>
        public void Dispose() { Delete(LoopFile); }
    }
}

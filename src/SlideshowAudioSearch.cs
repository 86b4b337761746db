/*
 * Finds music files under a folder whose audio length is close to a target duration. Files walks
 * the tree lazily with its own stack, and Find measures each music file with FFprobe through
 * VideoCompatibility. Find then keeps files within the tolerance and sorts them by closeness to
 * the target. Cancellation is checked on every directory and entry, and during each duration read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ExplorateurPlus {
    internal static class SlideshowAudioSearch {
        internal sealed class Match {
            internal string Path;
            internal double Duration;
        }

        internal static Match[] Find(string folder, double duration, int tolerance,
            IProgress<int> progress, CancellationToken token) {
            // The probe is resolved once, before any directory is walked, so a missing FFprobe
            // fails at once instead of after a long scan.
            string probe = VideoCompatibility.FindProbe();
            if (probe == null) {
                throw new InvalidOperationException(BackupUi.T(
                    "FFprobe est nécessaire à la recherche audio. Installez FFmpeg depuis la compression vidéo de Browser++.",
                    "The audio search requires FFprobe. Install FFmpeg from Browser++ video compression."));
            }
            List<Match> matches = new List<Match>();
            int examined = 0;
            foreach (string path in Files(folder, token)) {
                if (MediaHints.Kind(path) == "Musique") {
                    double actual = VideoCompatibility.ReadAudioDuration(probe, path, token);
                    // A duration of zero or less means the file could not be measured and is
                    // dropped. With duration 120 and tolerance 3, 117.5 matches and 123.5 does
                    // not.
                    if (actual > 0 && Math.Abs(actual - duration) <= tolerance) {
                        matches.Add(new Match { Path = path, Duration = actual });
                    }
                    // Only music files are counted, so progress is reported at the 20th, 40th and
                    // later examined tracks, not per file seen.
                    if (++examined % 20 == 0 && progress != null) progress.Report(examined);
                }
            }
            // Cancellation can also land inside the last duration read, so the token is checked
            // again here and a partial result is never returned.
            token.ThrowIfCancellationRequested();
            // The closest durations come first; ties are ordered by path, ignoring case.
            return matches.OrderBy(m => Math.Abs(m.Duration - duration))
                .ThenBy(m => m.Path, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        static IEnumerable<string> Files(string folder, CancellationToken token) {
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            // A stack gives a depth-first walk with no recursion, and entries come back in
            // file-system order, not sorted.
            pending.Push(new DirectoryInfo(folder));
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested();
                FileSystemInfo[] entries;
                try {
                    entries = pending.Pop().GetFileSystemInfos();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    continue;
                }
                foreach (FileSystemInfo entry in entries) {
                    token.ThrowIfCancellationRequested();
                    DirectoryInfo child = entry as DirectoryInfo;
                    if (child == null) yield return entry.FullName;
                    else if ((child.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                }
            }
        }
    }
}

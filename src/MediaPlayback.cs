using System;
using System.Linq;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>What a pane's playback started from: the selected files.</summary>
    internal enum MediaPlaybackMode { Selection }

    /// <summary>
    /// Plays music and videos from a pane's context menu through the pane's host, which owns the
    /// audio preview and the media decks, and remembers what it started so the menu can show it
    /// checked. Whether playback is still going is read back from the host each time.
    /// </summary>
    internal static class MediaPlayback
    {
        private static FilePane pane;
        private static string file, folder;
        private static bool sequence;
        private static MediaPlaybackMode detail;

        private static string[] Audible()
        {
            FilePane source = pane;
            string[] paths = source == null || source.AudioPlayingPaths == null ? null : source.AudioPlayingPaths();
            return paths ?? new string[0];
        }

        internal static bool Active { get { return Audible().Length > 0; } }

        /// <summary>The file heard now; in a sequence it moves on with the tracks.</summary>
        internal static string ActiveFile { get { return Audible().FirstOrDefault() ?? (Active ? file : null); } }

        internal static string ActiveFolder { get { return Active ? folder : null; } }
        internal static bool Sequence { get { return Active && sequence; } }
        internal static MediaPlaybackMode Detail { get { return detail; } }

        /// <summary>
        /// Plays start alone, or, as a sequence, the music or videos of the pane in display order
        /// from start on (only the selected ones when several are selected).
        /// </summary>
        internal static Task PlayFolder(FilePane from, FileItem start, Action<string> status, MediaPlaybackMode mode, bool sequential)
        {
            if (from == null || start == null) return Task.FromResult(0);
            FileItem[] shown = from.Files.Items.OfType<FileItem>().ToArray();
            string[] paths;
            if (!sequential) paths = new[] { start.FullPath };
            else
            {
                FileItem[] selected = from.Files.SelectedItems.OfType<FileItem>().ToArray();
                paths = AudioPreview.Sequence(selected.Length > 1 ? shown.Where(selected.Contains) : shown, start.FullPath);
            }
            if (paths.Length == 0)
            {
                status(BackupUi.T("Aucun média lisible dans la sélection.", "No playable media in the selection."));
                return Task.FromResult(0);
            }
            Action<string> play = from.PlayRequested;
            Action<string[]> playSequence = from.PlaySequenceRequested;
            if (sequential ? playSequence == null : play == null)
            {
                status(BackupUi.T("Lecture indisponible dans cette fenêtre.", "Playback unavailable in this window."));
                return Task.FromResult(0);
            }
            pane = from; file = paths[0]; folder = from.CurrentPath; sequence = sequential; detail = mode;
            if (sequential) playSequence(paths); else play(paths[0]);
            return Task.FromResult(0);
        }

        /// <summary>Stops what the last pane started, through that pane's host.</summary>
        internal static void Stop()
        {
            FilePane source = pane;
            pane = null; file = folder = null; sequence = false;
            if (source != null && source.StopAudio != null) source.StopAudio();
        }
    }
}

/*
 * Plays background music for a slideshow on WPF MediaPlayer instances: a generated style track, a
 * shuffled music folder, or the user's own tracks. StartAsync builds the queue and StartTrack
 * opens the current entry. When that track opens, PrepareNext can preload the next one at volume
 * zero. A 30 ms timer then runs Mix, which crossfades the two and calls Promote to make the
 * incoming player active. The request ticket lets Stop or a newer start discard an older start
 * that is still awaiting. Static helpers give the end-of-slideshow fade both as a live gain and as
 * an FFmpeg filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal sealed class SlideshowMusic : IDisposable
    {
        /// <summary>
        /// Keys line up with Labels by position, and the empty key means no music.
        /// </summary>
        public static readonly string[] Keys = { "", "jazz", "classical", "electronic", "folder", SingleTrack };
        public static string[] Labels
        {
            get { return new[] { L10n.T("Aucune"), L10n.T("Jazz (Browser++)"), L10n.T("Classique (Browser++)"), L10n.T("Électronique (Browser++)"), L10n.T("Mon dossier de musique"), BackupUi.T("Mon morceau de musique", "My music track") }; }
        }
        public const string None = "";
        public const string Jazz = "jazz";
        public const string Classical = "classical";
        public const string Electronic = "electronic";
        public const string Folder = "folder";
        public const string SingleTrack = "singleTrack";
        internal event Action<string> PlaybackFailed;
        /// <summary>
        /// player is the audible track, and incoming is the next track preloaded for a crossfade.
        /// </summary>
        private MediaPlayer player, incoming;
        private readonly DispatcherTimer mixer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        private List<string> queue = new List<string>();
        private int index, nextIndex;
        /// <summary>
        /// failures counts consecutive failures of the active player; nextFailures counts failed
        /// preload attempts.
        /// </summary>
        private int failures, nextFailures;
        /// <summary>
        /// Raised by both Stop and StartAsync, so an awaiting start that sees a different value
        /// knows it was superseded.
        /// </summary>
        private int request;
        /// <summary>
        /// The output level is volume times endGain, further split by blend during a crossfade.
        /// </summary>
        private double volume = 0.5, endGain = 1.0;
        private bool paused, disposed;
        private bool playingLocalFile;
        private bool incomingReady, mixing;
        /// <summary>
        /// blend runs from 0 to 1 over a crossfade; fadeStart is the active position where the fade
        /// began and activeFade its length in seconds.
        /// </summary>
        private double blend, fadeStart, activeFade;
        internal const double EndFadeSeconds = 10, EndFadeDecibels = -48;
        internal static bool IsLocalTrackAvailable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase);
        }
        internal static string[] PersonalTracks(string[] tracks, string legacyTrack)
        {
            // The track list wins when non-empty, with blank entries dropped; otherwise the single
            // older setting is used if present.
            if (tracks != null && tracks.Length > 0) return tracks.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
            return string.IsNullOrWhiteSpace(legacyTrack) ? new string[0] : new[] { legacyTrack };
        }
        internal static string PersonalLabel(bool multiple)
        {
            return multiple ? BackupUi.T("Mes morceaux de musique", "My music tracks")
                : BackupUi.T("Mon morceau de musique", "My music track");
        }
        internal static string TrackUnavailable(string path)
        {
            return string.IsNullOrEmpty(path) ? BackupUi.T("Choisissez un morceau MP3 ou WAV.", "Choose an MP3 or WAV track.") :
                BackupUi.T("Morceau introuvable ou non pris en charge · ", "Track missing or unsupported · ") + Path.GetFileName(path);
        }
        internal static double Crossfade(double first, double second)
        {
            // Half the shorter track, capped at 2 s: tracks of 3 s and 10 s give 1.5 s, and tracks
            // of 30 s and 60 s give 2 s.
            return Math.Min(2.0, Math.Min(first, second) / 2.0);
        }
        internal static double EndFadeGain(double remaining)
        {
            if (double.IsNaN(remaining) || remaining >= EndFadeSeconds) return 1;
            // The fade is linear in decibels: 5 s left gives progress 0.5, so -24 dB, a gain of
            // about 0.063; 0 s left gives -48 dB, about 0.004.
            double progress = 1 - Math.Max(0, remaining) / EndFadeSeconds;
            return Math.Pow(10, EndFadeDecibels * progress / 20);
        }
        internal static string EndFadeFilter(double duration)
        {
            double width = Math.Min(EndFadeSeconds, duration);
            if (width <= 0) return null;
            Func<double, string> number = x => x.ToString("0.###", CultureInfo.InvariantCulture);
            // The same curve as an FFmpeg volume expression over the last min(10, duration)
            // seconds. For a 60 s duration this is pow(10,-2.4*clip((t-50)/10,0,1)), evaluated per
            // frame.
            return "volume='pow(10," + number(EndFadeDecibels / 20) + "*clip((t-" + number(duration - width) + ")/" + number(width) + ",0,1))':eval=frame";
        }
        public double Volume { get { return volume; } set { volume = Math.Max(0, Math.Min(1, value)); SetVolumes(); } }
        public double EndGain { get { return endGain; } set {
            value = Math.Max(0, Math.Min(1, value));
            // Changes under one millionth are ignored, so setting the same gain repeatedly does
            // not touch the players.
            if (Math.Abs(value - endGain) < .000001) return;
            endGain = value;
            SetVolumes();
        } }
        public SlideshowMusic() { mixer.Tick += (s, e) => Mix(); }
        public static List<string> FolderTracks(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new List<string>();
            // Searches subfolders too, keeps music files sorted by name ignoring case, and takes
            // at most 2000; any exception yields an empty list.
            try { return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(p => MediaHints.Kind(p) == "Musique")
                    .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).Take(2000).ToList(); }
            catch (Exception) { return new List<string>(); }
        }
        public async System.Threading.Tasks.Task<string> StartAsync(string key, string folder, string[] personalTracks)
        {
            Stop();
            // Stop has already bumped request, and this takes a fresh ticket, so any earlier call
            // still awaiting fails the check below. Returns null on success or silence, otherwise
            // a message.
            int ticket = ++request;
            if (string.IsNullOrEmpty(key)) return null;
            List<string> selection;
            if (key == SingleTrack)
            {
                List<string> chosen = personalTracks.Where(IsLocalTrackAvailable).ToList();
                // Unavailable paths are dropped; if none remain, the message names the first given
                // path, or asks for a track when none was given.
                if (chosen.Count == 0) return TrackUnavailable(personalTracks.FirstOrDefault());
                selection = chosen;
            }
            else if (key == Folder)
            {
                List<string> tracks = await System.Threading.Tasks.Task.Run(() => FolderTracks(folder));
                if (tracks.Count == 0) return string.IsNullOrWhiteSpace(folder)
                        ? L10n.T("Aucun dossier de musique : choisissez-le dans Préférences → Général.")
                        : L10n.T("Aucun morceau lisible dans le dossier de musique : ") + folder;
                Random random = new Random();
                // Shuffles by sorting on random keys.
                selection = tracks.OrderBy(t => random.Next()).ToList();
            }
            else
            {
                string t;
                // Preparation runs off the UI thread; its failure becomes a returned message
                // instead of an exception.
                try { t = await System.Threading.Tasks.Task.Run(() => MusicSynth.Prepare(key)); }
                catch (Exception ex) { return L10n.T("Musique indisponible : ") + ex.Message; }
                selection = new List<string> { t };
            }
            if (disposed || ticket != request) return null;
            queue = selection;
            // Only personal tracks set playingLocalFile, which is what enables crossfading in
            // PrepareNext and failure reporting.
            index = 0; failures = 0; playingLocalFile = key == SingleTrack; StartTrack();
            return null;
        }
        private void StartTrack()
        {
            ClosePlayers();
            if (disposed || queue.Count == 0) return;
            player = new MediaPlayer();
            AttachActive(player);
            player.Volume = volume * endGain;
            player.Open(new Uri(queue[index]));
            // The track is opened even while paused, so SetPaused(false) can start it.
            if (!paused) player.Play();
        }
        private void AttachActive(MediaPlayer active)
        {
            active.MediaOpened += (s, e) => {
                // Each handler checks that its player is still current, so events from closed or
                // replaced players are ignored.
                if (!ReferenceEquals(player, active)) return;
                failures = 0; PrepareNext(); };
            active.MediaEnded += (s, e) => { if (ReferenceEquals(player, active)) Next(); };
            active.MediaFailed += (s, e) => {
                if (!ReferenceEquals(player, active)) return;
                // Skips ahead until every track has failed in a row: with 3 tracks, failures 1 and
                // 2 advance, and the third stops. Only personal tracks then raise PlaybackFailed.
                if (++failures < queue.Count) Next();
                else if (playingLocalFile && PlaybackFailed != null) PlaybackFailed(BackupUi.T(
                    "Morceau illisible · ", "Unable to play track · ") + Path.GetFileName(queue[index]));
            };
        }
        private void PrepareNext()
        {
            nextIndex = index;
            nextFailures = 0;
            // Folder and style music play back to back through MediaEnded instead of crossfading.
            if (playingLocalFile && queue.Count > 1) OpenIncoming();
        }
        private void OpenIncoming()
        {
            MediaPlayer next = new MediaPlayer { Volume = 0 };
            incoming = next; incomingReady = false;
            // Wraps around: from index 2 of 3 the next is 0.
            nextIndex = (nextIndex + 1) % queue.Count;
            next.MediaOpened += (s, e) => {
                if (!ReferenceEquals(incoming, next)) return;
                incomingReady = true;
                if (!paused) mixer.Start(); };
            next.MediaFailed += (s, e) => {
                if (!ReferenceEquals(incoming, next)) return;
                incoming = null; next.Close(); incomingReady = mixing = false; blend = 0; SetVolumes();
                // A failed preload is discarded and the following track is tried, at most
                // queue.Count - 1 times, which covers every other track once.
                if (++nextFailures < queue.Count - 1) OpenIncoming(); };
            next.Open(new Uri(queue[nextIndex]));
        }
        private void Mix()
        {
            // Both durations must be known before a fade window can be computed.
            if (paused || player == null || !incomingReady || !player.NaturalDuration.HasTimeSpan || !incoming.NaturalDuration.HasTimeSpan) return;
            double duration = player.NaturalDuration.TimeSpan.TotalSeconds;
            double position = player.Position.TotalSeconds;
            if (!mixing)
            {
                double crossfade = Crossfade(duration, incoming.NaturalDuration.TimeSpan.TotalSeconds);
                // With 180 s and a 2 s crossfade, the fade starts once position is in [178, 180).
                // activeFade is the time left, so blend reaches 1 as the active track ends.
                if (position < duration - crossfade || position >= duration) return;
                fadeStart = position; activeFade = duration - position; mixing = true; incoming.Play();
            }
            // For example, at position 179 with fadeStart 178 and activeFade 2, blend is 0.5.
            blend = Math.Max(0, Math.Min(1, (position - fadeStart) / activeFade));
            SetVolumes();
            if (blend >= 1) Promote();
        }
        private void SetVolumes()
        {
            if (player != null) player.Volume = volume * endGain * (1 - blend);
            if (incoming != null) incoming.Volume = volume * endGain * blend;
        }
        private void Promote()
        {
            MediaPlayer old = player;
            // Clearing incoming makes the promoted player's own preload handlers ignore later
            // events; AttachActive gives it active-player handlers instead.
            player = incoming; incoming = null;
            old.Close();
            index = nextIndex; incomingReady = mixing = false; blend = 0; mixer.Stop();
            AttachActive(player); player.Volume = volume * endGain; if (!paused) player.Play();
            PrepareNext();
        }
        private void Next()
        {
            if (disposed || queue.Count == 0) return;
            // If the active track ends before the fade finishes, a ready incoming track takes over
            // at once.
            if (incomingReady) { Promote(); return; }
            // A one-track queue loops by rewinding.
            if (queue.Count == 1) { player.Position = TimeSpan.Zero; if (!paused) player.Play(); }
            else { index = (index + 1) % queue.Count; StartTrack(); }
        }
        public void SetPaused(bool value)
        {
            // Stored even with no player, so a later StartTrack respects it.
            paused = value;
            if (player == null) return;
            if (paused)
            {
                // Stopping the timer freezes blend mid-fade until playback resumes.
                mixer.Stop(); player.Pause();
                if (mixing && incoming != null) incoming.Pause();
            }
            else
            {
                player.Play();
                if (mixing && incoming != null) incoming.Play();
                if (incomingReady) mixer.Start();
            }
        }
        private void ClosePlayers()
        { mixer.Stop(); MediaPlayer old = player, oldIncoming = incoming;
          // Fields are cleared before Close, so handlers of the closing players fail their
          // reference checks.
          player = incoming = null; if (old != null) old.Close(); if (oldIncoming != null) oldIncoming.Close();
          incomingReady = mixing = false; blend = 0; }
        public void Stop()
        { request++; playingLocalFile = false; queue.Clear(); ClosePlayers(); }
        /// <summary>
        /// Repeat calls do nothing, and the disposed flag stops a pending StartAsync or a later
        /// Next from starting playback.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; Stop(); }
    }
}

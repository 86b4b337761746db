/*
 * Previews audio or video files through a pluggable media player (IMediaDeck), either one file or
 * a playlist that moves to the next track after a set number of seconds, with an optional
 * crossfade between two players. Play and PlaySequence reset everything through Stop. Open then
 * builds a Deck, wires its opened, failed and ended handlers, and opens the file directly or
 * through SourceResolver. A 20 ms dispatcher timer drives open timeouts, fade volumes and the
 * advance decision. SwitchNext either cuts straight to the preloaded deck or starts a fade that
 * CompleteFade finishes. Late callbacks are dropped through Owns, which rejects closed decks, and
 * through a generation counter that Stop bumps so that posted work is ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Threading;

namespace ExplorateurPlus
{
    // Audio et vidéo aperçus par les codecs Windows, avec deux lecteurs superposés pour un croisement progressif.
    public sealed class AudioPreview : IDisposable
    {
        /// <summary>
        /// State of one player. Opened is set by MediaOpened, Started once Play was called, Ended
        /// by MediaEnded, and Closed once Close ran; Closed never goes back to false. NormalStart
        /// is the media position from which the auto-play seconds are counted. Preparing is true
        /// while the resolver is awaited. Retried means a failure or a blank video should be
        /// reported rather than resolved again. Opening feeds the 10 s open timeout in Tick.
        /// </summary>
        sealed class Deck
        {
            public IMediaDeck Player; public string Path;
            public int Index;
            public bool Opened, Started, Ended, Closed;
            public double NormalStart; public bool Preparing, Retried;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public readonly Stopwatch Opening = Stopwatch.StartNew();
        }

        /// <summary>
        /// Captured at construction; Post queues its work on this dispatcher.
        /// </summary>
        readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        readonly DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(20) };
        /// <summary>
        /// Measures elapsed fade time; Pause stops it so the fade picks up where it left off.
        /// </summary>
        readonly Stopwatch fadeClock = new Stopwatch();
        readonly Action<string> status;
        readonly string kind;
        /// <summary>
        /// current is the main audible deck; incoming is the next playlist track, opened ahead of
        /// time and held at -30 dB until a fade or a cut.
        /// </summary>
        Deck current, incoming;
        readonly PreProcessInputEventHandler escape;
        /// <summary>
        /// Bumped by Stop; Post compares it so that callbacks queued before a stop never run.
        /// </summary>
        string[] playlist; int generation;
        /// <summary>
        /// nextIndex advances when an open is attempted, not when it succeeds, so a failed track is
        /// skipped rather than tried again.
        /// </summary>
        int nextIndex, autoPlaySeconds = 5;
        int crossfadeSeconds;
        /// <summary>
        /// Keeps more than one Preload from being queued at a time.
        /// </summary>
        bool fading, pendingPreload;
        double fadeDuration;
        Action<string> trackChanged;
        double speed = 1;
        public double Volume
        {
            get { return volume; }
            set
            {
                // Clamped to 0..1, then pushed to both decks at once.
                volume = Math.Max(0, Math.Min(1, value));
                ApplyVolumes();
            }
        }
        double volume = 1;
        bool paused;
        /// <summary>
        /// Recomputes deck volumes from the master volume and fade progress. For example, at
        /// progress 0.5 both decks get Gain(-15) ≈ 0.178 × volume. Outside a fade the preloaded
        /// deck stays at Gain(-30) ≈ 0.032.
        /// </summary>
        void ApplyVolumes()
        {
            if (current != null && !current.Closed)
                current.Player.Volume = volume * (fading ? Gain(-30 * TransitionProgress) : 1);
            if (incoming != null && !incoming.Closed)
                incoming.Player.Volume = volume * (fading ? Gain(-30 * (1 - TransitionProgress)) : Gain(-30));
        }

        public Func<string, bool, CancellationToken, Task<string>> SourceResolver { get; set; }
        public Func<IMediaDeck> PlayerFactory { get; set; }
        public string FailurePrefix { get; set; }
        public string LastError { get; private set; }
        public bool IsPaused { get { return paused; } }
        public double Speed
        {
            get { return speed; }
            set
            {
                // Only 2 and 4 are kept; any other value, such as 3 or 0.5, resets to normal
                // speed.
                speed = value == 2 || value == 4 ? value : 1;
                foreach (Deck deck in new[] { current, incoming })
                    if (deck != null && deck.Opened && !deck.Closed) deck.Player.SpeedRatio = speed;
                Notify();
            }
        }
        // Le dernier lecteur lancé expose seul position et durée : à l’écoute ces valeurs restent continues.
        Deck ActiveDeck { get { return fading ? incoming : current; } }
        public TimeSpan Position
        {
            get
            {
                var deck = ActiveDeck;
                return deck != null && deck.Opened && !deck.Closed ? deck.Player.Position : TimeSpan.Zero;
            }
        }
        public TimeSpan Duration
        {
            get
            {
                var deck = ActiveDeck;
                return deck != null && deck.Opened && !deck.Closed && deck.Player.NaturalDuration.HasTimeSpan
                    ? deck.Player.NaturalDuration.TimeSpan
                    : TimeSpan.Zero;
            }
        }
        /// <summary>
        /// Only decks that were started get paused, so an idle preloaded deck is left alone.
        /// </summary>
        public void Pause()
        {
            if (!IsPlaying || paused) return;
            paused = true; fadeClock.Stop();
            foreach (Deck deck in new[] { current, incoming })
                if (deck != null && deck.Started && !deck.Closed) deck.Player.Pause();
            Notify();
        }
        /// <summary>
        /// Restarts current, and restarts incoming only during a fade, so a preloaded deck does not
        /// become audible early.
        /// </summary>
        public void Resume()
        {
            if (!paused) return;
            paused = false;
            foreach (Deck deck in new[] { current, incoming })
                if (deck != null && deck.Opened && !deck.Closed && (deck == current || fading))
                { deck.Player.SpeedRatio = speed; deck.Player.Play(); deck.Started = true; }
            if (fading) fadeClock.Start();
            Notify();
        }
        /// <summary>
        /// A running fade is finished first, so the seek applies to the new track. The target is
        /// clamped just before the end: for a 200 s track, 250 s becomes 199.99 s. NormalStart
        /// moves to the seek point so the auto-play count starts again from there.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            if (fading) CompleteFade();
            if (current == null || !current.Opened || current.Closed || Duration <= TimeSpan.Zero) return;
            double seconds = Math.Max(0, Math.Min(Duration.TotalSeconds - 0.01, position.TotalSeconds));
            current.Player.Position = TimeSpan.FromSeconds(seconds);
            current.NormalStart = seconds; current.Ended = false; Notify();
        }

        // Bornes et mise en forme de l’auto-lecture, extraites pour permettre une vérification sans support audio ni dépendance WPF.
        public static int ClampDuration(int value) { return Math.Max(3, Math.Min(15, value)); }
        public static int ClampFade(int value) { return Math.Max(0, Math.Min(5, value)); }
        /// <summary>
        /// Converts decibels, clamped to -30..0, into a linear amplitude: -30 gives about 0.032, -6
        /// about 0.5, and 0 gives 1.
        /// </summary>
        public static double Gain(double decibels) { return Math.Pow(10, Math.Max(-30d, Math.Min(0d, decibels)) / 20); }
        public int AutoPlaySeconds
        {
            get { return autoPlaySeconds; }
            set { autoPlaySeconds = ClampDuration(value); Notify(); }
        }
        public int CrossfadeSeconds
        {
            get { return crossfadeSeconds; }
            set { crossfadeSeconds = ClampFade(value); Notify(); }
        }
        public static string SequenceCaption(int seconds) { return string.Format(L10n.T("Lecture de {0} secondes et passer au suivant"), ClampDuration(seconds)); }
        public event Action Changed, FrameChanged;
        /// <summary>
        /// Null until the current deck has opened and started, so views only read a player that is
        /// producing frames.
        /// </summary>
        public IMediaDeck OutgoingPlayer { get { return current == null || !current.Opened || !current.Started || current.Closed ? null : current.Player; } }
        public IMediaDeck IncomingPlayer { get { return fading && incoming != null && incoming.Started && !incoming.Closed ? incoming.Player : null; } }
        /// <summary>
        /// Example: with fadeDuration 4 and 1 s elapsed, this gives 0.25, capped at 1. A fade only
        /// starts above 0.05 s, so the division never uses zero.
        /// </summary>
        public double TransitionProgress { get { return fading ? Math.Min(1, fadeClock.Elapsed.TotalSeconds / fadeDuration) : 0; } }
        /// <summary>
        /// FrameChanged is raised before Changed.
        /// </summary>
        void Notify() { if (FrameChanged != null) FrameChanged(); if (Changed != null) Changed(); }
        public string PlayingPath { get; private set; }
        /// <summary>
        /// Stays true while a playlist is set, even in the gap between two decks.
        /// </summary>
        public bool IsPlaying { get { return current != null || playlist != null; } }
        public bool IsSequence { get { return playlist != null; } }
        // En fondu, les deux pistes audibles doivent apparaître ensemble dans l’afficheur Son.
        public string[] AudiblePaths
        { get { return !paused ? new[] { current, incoming }.Where(d => d != null && d.Opened && d.Started && !d.Ended && !d.Closed).Select(d => d.Path).ToArray() : new string[0]; } }
        internal bool IsCrossfading { get { return fading; } }
        internal double FadeDuration { get { return fadeDuration; } }
        internal double OutgoingVolume { get { return current != null && !current.Closed ? current.Player.Volume : 0; } }
        internal double IncomingVolume { get { return incoming != null && !incoming.Closed ? incoming.Player.Volume : 0; } }

        /// <summary>
        /// The Escape handler is attached to the global InputManager and only detached by Dispose.
        /// Each timer tick runs Tick.
        /// </summary>
        public AudioPreview(Action<string> onStatus, string mediaKind = "Musique")
        {
            status = onStatus; kind = mediaKind;
            // Checks both the key-down and preview key-down events, and marks the key handled so
            // Escape only stops playback.
            escape = (s, e) =>
            {
                KeyEventArgs key = e.StagingItem.Input as KeyEventArgs;
                if (IsPlaying && key != null && (key.RoutedEvent == Keyboard.KeyDownEvent || key.RoutedEvent == Keyboard.PreviewKeyDownEvent) && key.Key == Key.Escape)
                { Stop(); key.Handled = true; }
            };
            InputManager.Current.PreProcessInput += escape;
            timer.Tick += (s, e) => Tick();
        }

        public bool IsCurrent(string path, bool sequence) { return IsPlaying && IsSequence == sequence && string.Equals(PlayingPath, path, StringComparison.OrdinalIgnoreCase); }
        // Une vraie playlist suit l’ordre affiché ; la famille ne sert qu’à choisir ce qui est lisible.
        public static string[] Sequence(IEnumerable<FileItem> displayed, string start)
        {
            var items = displayed.ToArray(); int first = Array.FindIndex(items, i => string.Equals(i.FullPath, start, StringComparison.OrdinalIgnoreCase)); string family = MediaHints.Kind(start);
            return first < 0 || (family != "Musique" && family != "Vidéo") ? new string[0] : items.Skip(first).Where(i => !i.IsDirectory && MediaHints.Kind(i.FullPath) == family).Select(i => i.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Stop(false) clears the previous playback silently. The path is checked for existence and
        /// kind, and if Open throws, Stop runs again so no half-built state is left before the
        /// exception is rethrown.
        /// </summary>
        public void Play(string path)
        {
            Stop(false);
            if (!File.Exists(path)) throw new FileNotFoundException(L10n.T("Fichier introuvable : ") + path);
            if (MediaHints.Kind(path) != kind) throw new ArgumentException(L10n.T("Ce fichier n’est pas un média reconnu de ce type."));
            try { Open(path, 0, false); }
            catch { Stop(false); throw; }
        }

        /// <summary>
        /// Tracks of another kind are filtered out. If nothing remains, the method just returns,
        /// with playback already stopped. select is called with each track that becomes the
        /// selection.
        /// </summary>
        public void PlaySequence(IEnumerable<string> paths, Action<string> select = null)
        {
            Stop(false);
            string[] tracks = paths.Where(p => MediaHints.Kind(p) == kind).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (tracks.Length == 0) return;
            playlist = tracks; trackChanged = select;
            nextIndex = 0; timer.Start(); OpenFirst();
        }

        /// <summary>
        /// Opens the next playlist entry as the current deck. If that fails, the next entry is
        /// tried through Post rather than by recursion, so a run of bad files is walked one
        /// dispatcher turn at a time. Past the end, the sequence finishes.
        /// </summary>
        void OpenFirst()
        {
            if (playlist == null) return;
            if (nextIndex >= playlist.Length) { Finish(); return; }
            int index = nextIndex++;
            try { Open(playlist[index], index, false); }
            catch (Exception ex) { status(L10n.T("Lecture impossible : ") + ex.Message); Post(OpenFirst); }
        }

        /// <summary>
        /// Drops the action if Stop ran or the playlist was cleared before the dispatcher got to
        /// it.
        /// </summary>
        void Post(Action action)
        {
            int pending = generation;
            dispatcher.BeginInvoke(new Action(() => { if (pending == generation && playlist != null) action(); }));
        }

        bool Owns(Deck deck)
        {
            return !deck.Closed && (deck == current || deck == incoming);
        }

        /// <summary>
        /// With preload, the new deck fills the incoming slot at -30 dB. Otherwise it becomes
        /// current, updates PlayingPath and the selection, and announces the opening. If the open
        /// throws, the deck is closed and its slot cleared before rethrowing.
        /// </summary>
        void Open(string path, int index, bool preload)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            Deck deck = new Deck { Path = CopyEngine.Normalize(path), Index = index, Player = PlayerFactory != null ? PlayerFactory() : new WindowsMediaDeck() };
            if (preload) incoming = deck; else current = deck;
            deck.Player.Volume = volume * (preload ? Gain(-30) : 1);
            // A video deck that opens with zero width while a resolver exists gets one forced
            // retry, then a failure. An opened preloaded deck is paused at zero to wait for its
            // turn.
            deck.Player.MediaOpened += delegate
            {
                if (!Owns(deck)) return;
                deck.Opened = true;
                if (deck.Player.SpeedRatio != speed) deck.Player.SpeedRatio = speed;
                if (kind == "Vidéo" && deck.Player.NaturalVideoWidth == 0 && SourceResolver != null)
                {
                    if (!deck.Retried) Retry(deck);
                    else Failed(deck, L10n.T("Aucune image vidéo décodée."));
                }
                else if (deck == current)
                {
                    if (!paused) { deck.Player.Play(); deck.Started = true; }
                    Announce(deck);
                    QueuePreload();
                    Notify();
                }
                else { deck.Player.Pause(); deck.Player.Position = TimeSpan.Zero; }
            };
            // The first failure is retried through the resolver when one is set; a second failure,
            // or any failure without a resolver, is reported.
            deck.Player.MediaFailed += delegate(string reason)
            { if (Owns(deck)) { if (SourceResolver != null && !deck.Retried) Retry(deck); else Failed(deck, reason); } };
            // During a fade, only the incoming deck ending matters: the fade is completed and the
            // playlist advances without a new fade. Outside a fade, a single file stops while a
            // playlist advances.
            deck.Player.MediaEnded += delegate
            {
                if (!Owns(deck)) return;
                deck.Ended = true;
                Notify();
                if (fading)
                {
                    if (deck == incoming)
                    {
                        CompleteFade();
                        if (playlist != null) SwitchNext(false);
                    }
                }
                else if (deck == current)
                {
                    if (playlist == null) { Stop(false); status(L10n.T("Lecture terminée.")); }
                    else SwitchNext(false);
                }
            };
            if (!preload)
            {
                PlayingPath = deck.Path;
                status(L10n.T(kind == "Vidéo" ? "Ouverture vidéo : " : "Ouverture audio : ") + Path.GetFileName(path));
                SelectTrack(deck);
            }
            // The timer also runs for a single file, so the open timeout in Tick applies to it
            // too.
            timer.Start(); LastError = null;
            try
            {
                if (SourceResolver == null) deck.Player.Open(new Uri(deck.Path, UriKind.Absolute));
                else ResolveAndOpen(deck, false);
            }
            catch
            {
                Close(deck);
                if (preload) incoming = null; else current = null;
                throw;
            }
        }

        /// <summary>
        /// Preparing prevents two resolves from overlapping. The player is closed and the file is
        /// resolved again with force.
        /// </summary>
        void Retry(Deck deck)
        {
            if (deck.Preparing) return;
            deck.Retried = true; deck.Opened = deck.Started = false; deck.Player.Close();
            ResolveAndOpen(deck, true); Notify();
        }

        /// <summary>
        /// Errors are handled here, because nothing awaits this async void method. Retried is also
        /// set when the resolver returns a different source, so a later failure is reported instead
        /// of retried. Opening restarts so the 10 s timeout counts from the real open; Tick also
        /// skips decks that are still Preparing.
        /// </summary>
        async void ResolveAndOpen(Deck deck, bool force)
        {
            deck.Preparing = true;
            try
            {
                string source = await SourceResolver(deck.Path, force, deck.Cancellation.Token);
                // Close cancels the token, but a resolver may still return afterwards; this check
                // drops that result.
                if (!Owns(deck)) return;
                deck.Retried = force || !string.Equals(source, deck.Path, StringComparison.OrdinalIgnoreCase);
                deck.Preparing = false; deck.Opening.Restart();
                deck.Player.Open(new Uri(source, UriKind.Absolute));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Owns(deck)) { deck.Preparing = false; Failed(deck, ex.Message); } }
        }

        void Announce(Deck deck) { status((IsSequence ? string.Format(L10n.T("Lecture {0} s : "), AutoPlaySeconds) : L10n.T("Lecture : ")) + Path.GetFileName(deck.Path) + L10n.T(" · Échap pour arrêter.")); }
        void SelectTrack(Deck deck) { PlayingPath = deck.Path; if (trackChanged != null) trackChanged(deck.Path); Notify(); }

        /// <summary>
        /// Keeps at most one track preloaded, and only once the current deck has opened.
        /// </summary>
        void QueuePreload()
        {
            if (playlist == null || incoming != null || pendingPreload || current == null || !current.Opened || nextIndex >= playlist.Length) return;
            pendingPreload = true;
            Post(delegate { pendingPreload = false; Preload(); });
        }

        /// <summary>
        /// Conditions are checked again because state can change between the Post and this call. A
        /// failed preload moves on to the following entry.
        /// </summary>
        void Preload()
        {
            if (playlist == null || incoming != null || current == null || nextIndex >= playlist.Length) return;
            int index = nextIndex++;
            try { Open(playlist[index], index, true); }
            catch (Exception ex) { status(L10n.T("Lecture impossible : ") + ex.Message); QueuePreload(); }
        }

        /// <summary>
        /// The open timeout is checked first, even while paused. Then fade volumes are stepped, or
        /// else the auto-advance point is tested.
        /// </summary>
        void Tick()
        {
            if (!IsPlaying) return;
            foreach (Deck deck in new[] { current, incoming })
                if (deck != null && !deck.Preparing && !deck.Opened && deck.Opening.Elapsed.TotalSeconds > 10)
                { Failed(deck, L10n.T("Délai d’ouverture du média dépassé.")); return; }
            if (paused) return;
            if (fading)
            {
                double ratio = Math.Min(1, fadeClock.Elapsed.TotalSeconds / fadeDuration);
                if (current != null && !current.Closed) current.Player.Volume = volume * Gain(-30 * ratio);
                if (incoming != null && !incoming.Closed) incoming.Player.Volume = volume * Gain(-30 * (1 - ratio));
                if (ratio >= 1) CompleteFade();
                else if (FrameChanged != null) FrameChanged();
                return;
            }
            if (playlist == null || current == null || !current.Opened) return;
            QueuePreload();
            // En fondu, le changement anticipe la fin effective pour que le fondu couvre la transition sans attendre la fin du média.
            double elapsed = current.Player.Position.TotalSeconds - current.NormalStart;
            double limit = AutoPlaySeconds;
            if (CrossfadeSeconds > 0 && incoming != null && current.Player.NaturalDuration.HasTimeSpan)
                limit = Math.Min(limit, Math.Max(0, current.Player.NaturalDuration.TimeSpan.TotalSeconds - current.NormalStart - CrossfadeSeconds * speed));
            if (current.Ended || elapsed >= limit) SwitchNext(true);
        }

        /// <summary>
        /// Does nothing during a fade. With no incoming deck, it queues a preload and only finishes
        /// when no track is left and no preload is pending. If incoming has not opened yet, it
        /// returns and a later Tick tries again.
        /// </summary>
        void SwitchNext(bool allowFade)
        {
            if (playlist == null || fading) return;
            // Si le média suivant a pris du retard, le média en cours continue : aucun saut de progression.
            if (incoming == null)
            {
                QueuePreload();
                if (nextIndex >= playlist.Length && !pendingPreload) Finish();
                return;
            }
            if (!incoming.Opened) return;
            // No fade when called from MediaEnded or when current has already ended.
            double fade = allowFade && current != null && !current.Ended ? CrossfadeSeconds : 0;
            // The fade is capped, in real seconds, by the time left in current and by the whole
            // length of incoming. Example: crossfade 5, 4 media seconds left at speed 2 gives 2 s.
            if (fade > 0 && current.Player.NaturalDuration.HasTimeSpan)
                fade = Math.Min(fade, Math.Max(0, current.Player.NaturalDuration.TimeSpan.TotalSeconds - current.Player.Position.TotalSeconds) / speed);
            if (fade > 0 && incoming.Player.NaturalDuration.HasTimeSpan)
                fade = Math.Min(fade, incoming.Player.NaturalDuration.TimeSpan.TotalSeconds / speed);
            // Fades of 0.05 s or less become a hard cut.
            if (fade > 0.05)
            {
                fadeDuration = fade; fading = true; fadeClock.Restart();
                current.Player.Volume = volume; incoming.Player.Volume = volume * Gain(-30);
                incoming.Player.Play(); incoming.Started = true; SelectTrack(incoming);
                status(string.Format(L10n.T(kind == "Vidéo" ? "Fondu vidéo ({0:0.#} s) : " : "Fondu audio ({0:0.#} s) : "), fade) + Path.GetFileName(current.Path) + " → " + Path.GetFileName(incoming.Path) + L10n.T(" · Échap pour arrêter."));
                return;
            }
            // Hard cut. The preloaded deck was paused at zero, so NormalStart is 0.
            Close(current); current = incoming; incoming = null;
            current.Player.Volume = volume;
            current.NormalStart = 0;
            current.Player.Play(); current.Started = true;
            SelectTrack(current);
            Announce(current); QueuePreload();
        }

        /// <summary>
        /// Promotes incoming to current. NormalStart takes the position reached during the fade, so
        /// the auto-play seconds count from the end of the fade.
        /// </summary>
        void CompleteFade()
        {
            if (!fading || incoming == null) return;
            Close(current); current = incoming; incoming = null; fading = false; fadeClock.Reset();
            current.Player.Volume = volume;
            current.NormalStart = current.Player.Position.TotalSeconds;
            Announce(current); QueuePreload(); Notify();
        }

        /// <summary>
        /// If the preloaded deck fails, it is dropped, any fade is cancelled with current restored
        /// to full volume and reselected, and the next track is preloaded. If current fails,
        /// incoming is promoted. When incoming has not opened yet, its own MediaOpened will now see
        /// it as current and start it. With no incoming, the next entry is opened.
        /// </summary>
        void Failed(Deck deck, string reason)
        {
            status(L10n.T(FailurePrefix ?? "Lecture impossible avec les codecs Windows : ") + reason);
            if (deck == incoming)
            {
                Close(incoming); incoming = null;
                if (fading)
                {
                    fading = false; fadeClock.Reset();
                    if (current != null) { current.Player.Volume = volume; SelectTrack(current); }
                }
                QueuePreload();
            }
            else
            {
                fading = false; fadeClock.Reset();
                Close(current); current = null;
                if (playlist == null) Stop(false);
                else if (incoming != null)
                {
                    current = incoming; incoming = null;
                    current.Player.Volume = volume;
                    SelectTrack(current);
                    if (current.Opened)
                    { current.Player.Play(); current.Started = true; Announce(current); QueuePreload(); Notify(); }
                }
                else Post(OpenFirst);
            }
            // Set after the Stop above, which clears LastError, so the reason survives.
            LastError = reason; Notify(); // Les liens vers le dossier des logs et les codecs indisponibles doivent s’afficher sans attendre un autre changement d’état
        }

        /// <summary>
        /// Runs only once per deck thanks to Closed, and cancels any pending resolve.
        /// </summary>
        static void Close(Deck deck)
        {
            if (deck != null && !deck.Closed)
            { deck.Closed = true; deck.Cancellation.Cancel(); deck.Player.Stop(); deck.Player.Close(); }
        }

        void Finish()
        {
            Stop(false);
            status(L10n.T(kind == "Vidéo" ? "Parcours vidéo terminé." : "Parcours audio terminé."));
        }

        // Une validation du média en cours n’interrompt pas sa lecture ; une validation d’un autre fichier l’arrête.
        public void Click(string path)
        {
            if (IsPlaying && !string.IsNullOrEmpty(path) && !string.Equals(PlayingPath, path, StringComparison.OrdinalIgnoreCase)) Stop();
        }
        /// <summary>
        /// Bumping generation makes every posted callback a no-op. All state is cleared and both
        /// decks are closed. The "stopped" message is shown only if something was playing and
        /// announce is true.
        /// </summary>
        public void Stop(bool announce = true) { bool was = IsPlaying; generation++; timer.Stop(); fadeClock.Reset(); fading = pendingPreload = false; paused = false; LastError = null; playlist = null; trackChanged = null; PlayingPath = null; Close(current); Close(incoming); current = incoming = null; Notify(); if (was && announce) status(L10n.T("Lecture arrêtée.")); }
        /// <summary>
        /// Detaches the global Escape handler and stops playback without a message.
        /// </summary>
        public void Dispose() { InputManager.Current.PreProcessInput -= escape; Stop(false); }
    }
}

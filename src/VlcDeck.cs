/*
 * Drives one libvlc media player that draws into a VlcSurface's native window and exposes it
 * through the IMediaDeck members. Open resets the per-clip flags and starts a 40 ms dispatcher
 * timer. Tick creates the player once the surface has a window, then polls the player state to
 * raise MediaOpened, MediaEnded or MediaFailed and to apply a seek, rate or play request stored
 * before the media was ready. Shutdown hands the old player to a background task, and
 * WaitForReleases can wait on these tasks through a static list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    // Decoding and rendering are entirely VLC's job: the deck is a HWND and
    // player.set_hwnd() makes VLC draw into it.
    //
    // Shutdown detaches the player and runs releases on a worker: stop()/release()
    // may block, and the UI must never wait on that.
    public sealed class VlcDeck : IMediaDeck
    {
        /// <summary>
        /// Compared against libvlc_media_player_get_state in Tick; only these four states drive the
        /// deck's events.
        /// </summary>
        const int StatePlaying = 3, StatePaused = 4, StateEnded = 6, StateError = 7;
        readonly VlcSurface surface;
        /// <summary>
        /// Captured at construction so that release continuations, which run on pool threads, can
        /// post the surface counter decrement back to the thread that built the deck.
        /// </summary>
        readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Ticks run on the dispatcher thread every 40 ms, so state changes in VLC are only noticed
        /// at that interval.
        /// </summary>
        readonly DispatcherTimer poll = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// Shared by every deck and guarded by locking the list itself; Shutdown adds each release
        /// task and its continuation removes it.
        /// </summary>
        static readonly List<Task> releases = new List<Task>();
        /// <summary>
        /// Zero until Start succeeds and again after Shutdown; most members test it before calling
        /// into libvlc.
        /// </summary>
        nint player;
        string source;
        /// <summary>A source that is not a file (a stream address) is opened by VLC as a location.</summary>
        bool location;
        bool opened;
        bool ended;
        bool failed;
        bool closed;
        /// <summary>
        /// Set by Play and cleared by Pause, so a request made before opening is honoured when Tick
        /// unpauses the media.
        /// </summary>
        bool playRequested;
        double volume = 1, rate = 1;
        /// <summary>
        /// Seek target in milliseconds, stored while the player is not opened or has ended; -1
        /// means none, and Tick applies it once on opening.
        /// </summary>
        long requestedTime = -1;

        public event Action MediaOpened;
        public event Action MediaEnded;
        public event Action<string> MediaFailed;

        public VlcSurface Surface { get { return surface; } }

        public VlcDeck(VlcSurface target)
        {
            surface = target;
            // Shutdown clears the owner only if this deck still holds it, so a newer deck on the
            // same surface keeps its claim.
            surface.Owner = this;
            poll.Tick += delegate { Tick(); };
        }

        public bool IsShowingPicture { get { return player != IntPtr.Zero && opened && !closed; } }

        public void Open(Uri uri)
        {
            // Passing true detaches any previous player without marking the deck closed or
            // dropping subscribers, so one deck can open clip after clip.
            Shutdown(true);
            opened = false;
            ended = false;
            failed = false;
            playRequested = false;
            requestedTime = -1;
            // Files reach VLC as a local path and anything else as the original URI string; Start
            // picks the media constructor from the location flag.
            source = uri.IsFile ? uri.LocalPath : uri.OriginalString;
            location = !uri.IsFile;
            _ = VlcRuntime.Instance;
            poll.Start();
            // The native window usually exists already: start now rather than
            // waiting for the next timer tick.
            Tick();
        }

        void Start()
        {
            IntPtr media = location ? VlcRuntime.Native.libvlc_media_new_location(VlcRuntime.Instance, VlcRuntime.Utf8(source)) : VlcRuntime.Native.libvlc_media_new_path(VlcRuntime.Instance, VlcRuntime.Utf8(source));
            // Fail stops the timer, so after a failed media creation Tick never retries Start for
            // this clip.
            if (media == IntPtr.Zero) { Fail(L10n.T("VLC ne peut pas ouvrir ce fichier.")); return; }
            // Open the media paused; Tick resumes it once the player is ready and
            // playback was requested.
            VlcRuntime.Native.libvlc_media_add_option(media, VlcRuntime.Utf8(":start-paused"));
            player = VlcRuntime.Native.libvlc_media_player_new_from_media(media);
            // The player keeps its own reference to the media, so the local one is released right
            // after the player is built, whether or not that worked.
            VlcRuntime.Native.libvlc_media_release(media);
            if (player == IntPtr.Zero) { Fail(L10n.T("VLC ne peut pas ouvrir ce fichier.")); return; }
            // Keys and mouse belong to the player's own controls, not to VLC.
            VlcRuntime.Native.libvlc_video_set_key_input(player, 0);
            VlcRuntime.Native.libvlc_video_set_mouse_input(player, 0);
            // The window handle is set before play so VLC draws into the surface instead of
            // opening a window of its own.
            VlcRuntime.Native.libvlc_media_player_set_hwnd(player, surface.Window);
            VlcRuntime.Native.libvlc_audio_set_volume(player, VolumePercent);
            // A nonzero return from play counts as failure; otherwise the start-paused media waits
            // until Tick sees Playing or Paused.
            if (VlcRuntime.Native.libvlc_media_player_play(player) != 0) Fail(L10n.T("VLC ne peut pas lire ce fichier."));
        }

        /// <summary>
        /// Volume is clamped to 0..1 and scaled: 0.456 gives 45.6, rounded to 46, and 1.3 clamps to
        /// 100.
        /// </summary>
        int VolumePercent { get { return (int)Math.Round(Math.Max(0, Math.Min(1, volume)) * 100); } }

        void Tick()
        {
            // Closed or failed decks stop polling, which also ends any further Start attempts.
            if (closed || failed) { poll.Stop(); return; }
            if (player == IntPtr.Zero)
            {
                // While the surface has no native window each tick just waits; the tick that
                // creates the player returns, so the state is first read on the next one.
                if (surface.Window != IntPtr.Zero) Start();
                return;
            }
            int state = VlcRuntime.Native.libvlc_media_player_get_state(player);
            // Opening is detected once per player, when VLC first reports Playing or Paused; a
            // replay after the end clears opened so this block runs again.
            if (!opened && (state == StatePlaying || state == StatePaused))
            {
                opened = true;
                // Rate and seek requested earlier are applied only now, because those setters skip
                // libvlc while opened is false.
                if (rate != 1) VlcRuntime.Native.libvlc_media_player_set_rate(player, (float)rate);
                if (requestedTime >= 0)
                {
                    VlcRuntime.Native.libvlc_media_player_set_time(player, requestedTime);
                    requestedTime = -1;
                }
                // Start was held until the media was ready; without this the clip
                // would open at frame one and pause there.
                if (playRequested) VlcRuntime.Native.libvlc_media_player_set_pause(player, 0);
                if (MediaOpened != null) MediaOpened();
                // A MediaOpened handler may have closed the deck and zeroed the player, so the
                // rest of the tick is skipped.
                if (closed) return;
            }
            // Keep VLC's volume in line with the deck's own setting.
            int native = VlcRuntime.Native.libvlc_audio_get_volume(player);
            // A negative reading is left alone; otherwise any drift is corrected, e.g. native 80
            // with volume 1.0 is set back to 100.
            if (native >= 0 && native != VolumePercent) VlcRuntime.Native.libvlc_audio_set_volume(player, VolumePercent);
            // The ended flag keeps MediaEnded from firing on every tick while VLC stays in the
            // Ended state.
            if (state == StateEnded && !ended)
            {
                ended = true;
                if (MediaEnded != null) MediaEnded();
            }
            else if (state == StateError) Fail(L10n.T("VLC ne peut pas lire ce fichier."));
        }

        void Fail(string reason)
        {
            // Only the first failure of a clip is reported and a closed deck reports none; Open
            // clears the flag for the next clip.
            if (failed || closed) return;
            failed = true;
            poll.Stop();
            if (MediaFailed != null) MediaFailed(reason);
        }

        public void Play()
        {
            playRequested = true;
            // Before opening only the request is recorded; Tick unpauses the player once it is
            // ready.
            if (player == IntPtr.Zero || !opened) return;
            if (ended)
            {
                ended = false;
                // Play after an end replays from the start, like the other decks.
                VlcRuntime.Native.libvlc_media_player_stop(player);
                VlcRuntime.Native.libvlc_media_player_play(player);
                // Let the next tick re-raise MediaOpened once the player is ready again.
                opened = false; return;
            }
            VlcRuntime.Native.libvlc_media_player_set_pause(player, 0);
        }

        public void Pause()
        {
            playRequested = false;
            if (player != IntPtr.Zero && opened) VlcRuntime.Native.libvlc_media_player_set_pause(player, 1);
        }

        /// <summary>
        /// Stop does not rewind: it only pauses and clears the play request.
        /// </summary>
        public void Stop() { Pause(); }
        /// <summary>
        /// Close marks the deck closed and drops its event subscribers, unlike the reopening
        /// shutdown done by Open.
        /// </summary>
        public void Close() { Shutdown(false); }

        void Shutdown(bool reopening)
        {
            // The timer is stopped first so no tick reaches the player while it is being detached.
            poll.Stop();
            if (!reopening)
            {
                closed = true;
                MediaOpened = null; MediaEnded = null; MediaFailed = null;
            }
            IntPtr old = player;
            // The field is cleared before the release task starts, so later calls on this deck see
            // no player and never touch the handle being released.
            player = IntPtr.Zero;
            opened = false;
            if (!reopening && surface.Owner == this) surface.Owner = null;
            if (old == IntPtr.Zero) return;
            // Counts releases still running for this surface; the decrement is posted to the
            // deck's dispatcher when the task ends, however it ended.
            surface.PendingReleases++;
            // Captured locally so the continuation decrements the surface the release was started
            // for.
            VlcSurface target = surface;
            Task task = Task.Run(delegate
            {
                VlcRuntime.Native.libvlc_media_player_stop(old);
                VlcRuntime.Native.libvlc_media_player_release(old);
            });
            // Adding before the continuation is attached means the Remove can never run ahead of
            // the Add, even if the task has already finished.
            lock (releases) { releases.Add(task); }
            task.ContinueWith(delegate(Task t)
            {
                lock (releases) { releases.Remove(task); }
                dispatcher.BeginInvoke(new Action(delegate { target.PendingReleases--; }));
            });
        }

        // Waits, up to the limit, for pending releases so the process does not
        // finish while one is still inside the engine.
        public static void WaitForReleases(TimeSpan limit)
        {
            Task[] pending;
            // The snapshot is taken under the lock so tasks that finish during the wait can still
            // remove themselves.
            lock (releases) { pending = releases.ToArray(); }
            // The timeout result is ignored, so the limit only caps the wait; a faulted release
            // surfaces here as an AggregateException.
            if (pending.Length > 0) Task.WaitAll(pending, limit);
        }

        public double Volume
        {
            get { return volume; }
            // The value is stored even with no player; Start and every tick push VolumePercent to
            // VLC.
            set { volume = value; if (player != IntPtr.Zero) VlcRuntime.Native.libvlc_audio_set_volume(player, VolumePercent); }
        }

        public double SpeedRatio
        {
            get { return rate; }
            set
            {
                // Zero or negative speeds fall back to 1; the rate reaches VLC now if opened,
                // otherwise Tick applies it on opening.
                rate = value <= 0 ? 1 : value;
                if (player != IntPtr.Zero && opened) VlcRuntime.Native.libvlc_media_player_set_rate(player, (float)rate);
            }
        }

        public TimeSpan Position
        {
            get
            {
                // Reads zero before opening, and a negative time from VLC also reads as zero.
                if (player == IntPtr.Zero || !opened) return TimeSpan.Zero;
                long t = VlcRuntime.Native.libvlc_media_player_get_time(player);
                return t < 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(t);
            }
            set
            {
                // Negative positions clamp to 0; 1.5 s becomes 1500 ms.
                long t = (long)Math.Max(0, value.TotalMilliseconds);
                if (player == IntPtr.Zero || !opened) { requestedTime = t; return; }
                // After the end the target is stored and Play restarts the media; Tick seeks there
                // when the restarted media reports it is open.
                if (ended) { requestedTime = t; Play(); return; }
                VlcRuntime.Native.libvlc_media_player_set_time(player, t);
            }
        }

        public Duration NaturalDuration
        {
            get
            {
                // Automatic marks an unknown length, also returned while VLC still reports zero or
                // less.
                if (player == IntPtr.Zero) return Duration.Automatic;
                long length = VlcRuntime.Native.libvlc_media_player_get_length(player);
                return length <= 0 ? Duration.Automatic : new Duration(TimeSpan.FromMilliseconds(length));
            }
        }

        public int NaturalVideoWidth
        {
            // Size of video track 0; zero when there is no player or the size query does not
            // return 0.
            get { uint w, h; return player != IntPtr.Zero && VlcRuntime.Native.libvlc_video_get_size(player, 0, out w, out h) == 0 ? (int)w : 0; }
        }

        public int NaturalVideoHeight
        {
            get { uint w, h; return player != IntPtr.Zero && VlcRuntime.Native.libvlc_video_get_size(player, 0, out w, out h) == 0 ? (int)h : 0; }
        }
    }
}

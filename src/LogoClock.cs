/*
 * Shows a ClockFace in a popup below a logo element while the pointer hovers over either of them.
 * A one-second timer repaints the face, plays the tick sound and triggers weather refreshes when
 * they are due. A 180 ms timer delays closing so the pointer can move between the logo and the
 * popup. Apply replaces the options and invalidates in-flight weather reads through a generation
 * counter and a fresh cancellation source. A right-click on the face speaks the time using
 * synthesis run off the UI thread. Dispose, which also runs when the owner window closes, cancels
 * this work and unhooks every handler it attached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>Small, self-contained clock anchored below the logo.</summary>
    public sealed class LogoClock : System.IDisposable
    {
        /// <summary>
        /// Replaced as a whole by Apply. Speech captures the current reference, so a later Apply
        /// does not change a phrase already being synthesized.
        /// </summary>
        ClockOptions options = new ClockOptions();
        readonly FrameworkElement logo;
        readonly Window owner;
        public readonly ClockFace Face = new ClockFace();
        public readonly Popup Popup;
        readonly DispatcherTimer tick, leave;
        readonly ClockWeatherClient weather;
        readonly ClockAudio sounds;
        /// <summary>
        /// Token for weather reads; Apply replaces it and Dispose cancels it.
        /// </summary>
        CancellationTokenSource request = new CancellationTokenSource();
        CancellationTokenSource speechRequest;
        /// <summary>
        /// Incremented by Apply and Dispose. A weather read records it before awaiting and drops
        /// its result if the value has changed.
        /// </summary>
        int generation;
        /// <summary>
        /// loading blocks overlapping weather reads. It is cleared either by the read that set it,
        /// when the generation still matches, or by Apply.
        /// </summary>
        bool loading, disposed;
        /// <summary>
        /// UTC time after which the tick handler starts another weather refresh.
        /// </summary>
        DateTime nextWeather;
        public bool Running { get { return tick.IsEnabled; } }

        public LogoClock(Window window, FrameworkElement target,
            ClockWeatherClient provider = null)
            : this(window, target, provider, new ClockAudio(new ClockPlayback(), null)) { }

        internal LogoClock(Window window, FrameworkElement target,
            ClockWeatherClient provider, ClockAudio audio)
        {
            owner = window; logo = target; sounds = audio;
            weather = provider ?? new ClockWeatherClient(null);
            // StaysOpen is true, so the popup does not close on outside clicks by itself. Closing
            // comes from the leave timer, window deactivation, Escape, Apply or Dispose.
            Popup = new Popup { PlacementTarget = logo, Placement = PlacementMode.Bottom,
                AllowsTransparency = true, StaysOpen = true, Focusable = false,
                Child = Face, VerticalOffset = 6 };
            tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            tick.Tick += (s, e) =>
            {
                Face.InvalidateVisual();
                // A repaint can happen after the popup has closed; the sound and weather work run
                // only while it is open.
                if (!Popup.IsOpen) return;
                sounds.Tick();
                if (options.WeatherEnabled && DateTime.UtcNow >= nextWeather) RefreshWeather();
            };
            // Entering either element stops this timer, so crossing the 6-unit gap from the logo
            // into the face does not close the popup.
            leave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            leave.Tick += (s, e) =>
            {
                leave.Stop();
                // Rechecks both elements, since the pointer may be over either one when the delay
                // ends.
                if (!logo.IsMouseOver && !Face.IsMouseOver) Close();
            };
            // Only the logo opens the popup; entering the face just cancels a pending close.
            logo.MouseEnter += Enter; logo.MouseLeave += Leave;
            Face.MouseEnter += Enter; Face.MouseLeave += Leave;
            owner.Deactivated += Deactivate;
            owner.PreviewKeyDown += Key;
            owner.Closed += Closed;
            Popup.Opened += (s, e) => sounds.Tick();
            // Every way of closing, including the popup's own close, stops both timers and the
            // tick sound.
            Popup.Closed += (s, e) => { tick.Stop(); leave.Stop(); sounds.StopTick(); };
            Face.PreviewMouseRightButtonUp += SpeakOnRightClick;
        }

        async void SpeakOnRightClick(object sender, MouseButtonEventArgs e)
        {
            if (disposed || !Popup.IsOpen) return;
            e.Handled = true;
            // A new right-click cancels any phrase still being synthesized, so only the latest one
            // plays.
            if (speechRequest != null) speechRequest.Cancel();
            var cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            speechRequest = cancellation;

            // Synchronous native Microsoft Speech calls can block briefly while opening
            // the selected SAPI voice. Run them away from the logo rendering thread.
            var local = sounds.LocalNow;
            // Time, options and language are captured before the await, so changes made during
            // synthesis do not affect this phrase.
            var spokenOptions = options;
            bool english = Face.English;
            try
            {
                var clip = await Task.Run(() => ClockSpeech.SynthesizeAsync(
                    local, english, spokenOptions.Use24Hour,
                    spokenOptions.SpokenVoice, token), token);
                // The continuation resumes on the UI thread. A phrase cancelled or outlived by
                // Dispose plays nothing.
                if (token.IsCancellationRequested || disposed) return;
                if (clip == null)
                    ShowAudioMessage(BackupUi.T(
                        "La voix choisie n’est pas installée dans Windows pour cette langue.",
                        "The selected voice is not installed in Windows for this language."));
                else if (!sounds.Play(clip))
                    ShowAudioMessage(ClockAudioMessage.OutputUnavailable);
            }
            catch (OperationCanceledException)
            {
                // A newer request or the horloge shutdown replaced this phrase.
            }
            catch
            {
                // Errors from a superseded or disposed request are silent.
                if (!token.IsCancellationRequested && !disposed)
                    ShowAudioMessage(BackupUi.T(
                        "La synthèse vocale Windows est indisponible.",
                        "Windows speech synthesis is unavailable."));
            }
            finally
            {
                // A newer click may already have stored its own source, which must not be cleared
                // here.
                if (ReferenceEquals(speechRequest, cancellation)) speechRequest = null;
                cancellation.Dispose();
            }
        }

        void ShowAudioMessage(string message)
        {
            MessageBox.Show(owner, message, BackupUi.T("Horloge", "Clock"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void Enter(object sender, MouseEventArgs e) { leave.Stop(); if (sender == logo) Open(); }
        void Leave(object sender, MouseEventArgs e) { leave.Stop(); leave.Start(); }
        void Deactivate(object sender, System.EventArgs e) { Close(); }
        void Key(object sender, KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape && Popup.IsOpen) Close(); }
        void Closed(object sender, System.EventArgs e) { Dispose(); }
        public void Apply(ClockOptions value)
        {
            if (disposed) return;
            // Bumping the generation and swapping the token means any read still awaited will
            // discard its result. Clearing loading lets a fresh refresh start at once.
            generation++; request.Cancel(); request.Dispose();
            request = new CancellationTokenSource();
            if (speechRequest != null) speechRequest.Cancel();
            loading = false;
            options = (value ?? new ClockOptions()).Normalized();
            sounds.Apply(options);
            Face.Options = options; Face.English = L10n.Language == "en";
            Face.Width = Face.Height = options.Size;
            // Shows cached weather right away, while a refresh (if the popup is open) fetches
            // newer data.
            Face.Weather = options.WeatherEnabled ? weather.Cached(options) : null;
            Face.WeatherState = null;
            Face.InvalidateVisual();
            if (!options.Enabled) Close();
            else if (Popup.IsOpen) RefreshWeather();
        }
        public void Open()
        {
            // Does nothing when disabled or disposed, or when the owner window is hidden or
            // minimized.
            if (disposed || !options.Enabled || !owner.IsVisible || owner.WindowState == WindowState.Minimized) return;
            Face.English = L10n.Language == "en"; Face.InvalidateVisual();
            Popup.IsOpen = true; tick.Start();
            RefreshWeather();
        }
        async void RefreshWeather()
        {
            if (disposed || loading || !options.WeatherEnabled) return;
            // The next attempt is scheduled before any early return, so a missing city is
            // re-checked about every 15 minutes.
            nextWeather = DateTime.UtcNow.AddMinutes(15);
            if (!options.HasWeatherCity)
            {
                Face.WeatherState = Face.English
                    ? "Choose a city in Preferences" : "Choisissez une ville dans Préférences";
                Face.InvalidateVisual();
                return;
            }
            loading = true; int expected = generation; var token = request.Token;
            Face.Weather = weather.Cached(options);
            Face.WeatherState = Face.English ? "Updating weather…" : "Actualisation météo…";
            Face.InvalidateVisual();
            try
            {
                // Reads with a copy of the options, so a later Apply cannot change the request
                // while it is in flight.
                var result = await weather.Read(options.Copy(), token, DateTime.UtcNow);
                if (disposed || expected != generation) return;
                Face.Weather = result;
                // A successful reading is refreshed 15 minutes after it was fetched, and a null
                // result is retried after 1 minute. The state text only shows when Weather is
                // null.
                nextWeather = result == null
                    ? DateTime.UtcNow.AddMinutes(1) : result.FetchedUtc.AddMinutes(15);
                Face.WeatherState = Face.English ? "Weather unavailable" : "Météo indisponible";
            }
            catch (Exception exception)
            {
                // Stale failures are dropped, as the newer generation owns the face.
                if (disposed || expected != generation) return;
                Face.Weather = null;
                nextWeather = DateTime.UtcNow.AddMinutes(1);
                Face.WeatherState = ClockWeatherErrors.Describe(exception, Face.English);
            }
            finally
            {
                // When the generation changed, Apply has already reset loading, and a newer read
                // may own the flag.
                if (!disposed && expected == generation)
                {
                    loading = false; Face.InvalidateVisual();
                }
            }
        }
        public void Close()
        {
            // Safe to call when already closed; setting IsOpen false also raises the popup's
            // Closed handler when it was open.
            Popup.IsOpen = false;
            tick.Stop(); leave.Stop();
        }
        public void Dispose()
        {
            // Idempotent. The generation bump makes pending weather continuations return without
            // touching the face.
            if (disposed) return;
            disposed = true; generation++; request.Cancel(); request.Dispose();
            if (speechRequest != null) speechRequest.Cancel();
            Close(); sounds.Dispose();
            logo.MouseEnter -= Enter; logo.MouseLeave -= Leave;
            Face.MouseEnter -= Enter; Face.MouseLeave -= Leave;
            Face.PreviewMouseRightButtonUp -= SpeakOnRightClick;
            owner.Deactivated -= Deactivate;
            owner.PreviewKeyDown -= Key; owner.Closed -= Closed;
        }
    }
}

/*
 * Adapts the WPF MediaPlayer to IMediaDeck. Each property and method forwards straight to the
 * single wrapped player. The constructor relays the player's opened, ended and failed events to
 * the deck's own events, so callers can subscribe to the deck without touching the player.
 */
using System;
using System.Windows.Media;

namespace ExplorateurPlus
{
    /// <summary>
    /// Implémentation de <see cref="IMediaDeck"/> adossée à
    /// <see cref="MediaPlayer"/> — lecteur préinstallé de Windows.
    ///
    /// Le MediaPlayer est exposé en lecture seule (<see cref="Player"/>)
    /// pour permettre d’y attacher un VideoDrawing.
    /// </summary>
    public sealed class WindowsMediaDeck : IMediaDeck
    {
        public readonly MediaPlayer Player = new MediaPlayer();

        public WindowsMediaDeck()
        {
            // Each relay reads the event when the player raises it. Handlers added after
            // construction are therefore still called, and with none attached the raise is
            // skipped.
            Player.MediaOpened += (s, e) => MediaOpened?.Invoke();
            Player.MediaEnded += (s, e) => MediaEnded?.Invoke();
            // Failures reach subscribers only as the exception's message text, not the exception
            // object.
            Player.MediaFailed += (s, e) => MediaFailed?.Invoke(e.ErrorException.Message);
        }

        public event Action MediaOpened;
        public event Action MediaEnded;
        public event Action<string> MediaFailed;

        public double Volume { get => Player.Volume; set => Player.Volume = value; }
        public double SpeedRatio { get => Player.SpeedRatio; set => Player.SpeedRatio = value; }
        public TimeSpan Position { get => Player.Position; set => Player.Position = value; }
        public System.Windows.Duration NaturalDuration => Player.NaturalDuration;
        public int NaturalVideoWidth => Player.NaturalVideoWidth;
        public int NaturalVideoHeight => Player.NaturalVideoHeight;

        public void Open(Uri source) => Player.Open(source);
        public void Play() => Player.Play();
        public void Pause() => Player.Pause();
        public void Stop() => Player.Stop();
        public void Close() => Player.Close();
    }
}

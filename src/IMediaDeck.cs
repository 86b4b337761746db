using System;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// Lecteur piloté par AudioPreview et l’aperçu vidéo : WindowsMediaDeck (codecs Windows)
    /// ou VlcDeck (VLC). L’ouverture est asynchrone ; durée et taille vidéo valent après MediaOpened.
    /// </summary>
    public interface IMediaDeck
    {
        event Action MediaOpened;
        event Action MediaEnded;
        event Action<string> MediaFailed;

        double Volume { get; set; }
        double SpeedRatio { get; set; }
        TimeSpan Position { get; set; }
        Duration NaturalDuration { get; }
        int NaturalVideoWidth { get; }
        int NaturalVideoHeight { get; }

        void Open(Uri source);
        void Play();
        void Pause();
        void Stop();
        void Close();
    }
}

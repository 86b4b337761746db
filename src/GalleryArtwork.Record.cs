using System.Windows;

namespace ExplorateurPlus {
    // An artwork rebuilt as it was read elsewhere: a chunk worker takes the parent's artworks from the job file
    // instead of reading the pictures and their labels again.
    internal sealed partial class GalleryArtwork {
        internal GalleryArtwork(string path, string title, string comment, string sale, Size size, ArtworkSupport support,
                bool keepBackground, bool marquetry, int place) {
            Path = path;
            Title = title;
            Comment = comment;
            Sale = sale;
            Size = size;
            Support = support;
            KeepBackground = keepBackground;
            Marquetry = marquetry;
            Place = place;
        }
    }
}

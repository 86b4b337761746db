using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// What a chunk worker (<c>--rendu-mp4 job.xml index</c>) needs to render its chunks, written by the parent as
    /// XML in the chunk folder and sent as it is to a render agent. Public with public fields for XmlSerializer.
    /// </summary>
    public sealed class SlideshowChunkJob
    {
        /// <summary>One artwork of the gallery as the parent read it.</summary>
        public sealed class ArtworkRecord
        {
            public string Path, Title, Comment, Sale;
            public double Width, Height;
            public int Support, Place;
            public bool KeepBackground, Marquetry;

            internal static ArtworkRecord From(GalleryArtwork artwork)
            {
                return new ArtworkRecord { Path = artwork.Path, Title = artwork.Title, Comment = artwork.Comment, Sale = artwork.Sale,
                    Width = artwork.Size.Width, Height = artwork.Size.Height, Support = (int)artwork.Support, Place = artwork.Place,
                    KeepBackground = artwork.KeepBackground, Marquetry = artwork.Marquetry };
            }

            internal GalleryArtwork ToArtwork()
            {
                return new GalleryArtwork(Path, Title, Comment, Sale, new Size(Width, Height), (ArtworkSupport)Support,
                    KeepBackground, Marquetry, Place);
            }
        }

        public string[] Paths;
        public ArtworkRecord[] Artworks;
        public SlideshowTitle Title, EndingCard;
        public SlideshowCommentOptions FileTitle, Comment;
        public SlideshowGalleryAppearance Appearance;
        public bool Guided, Loop;
        public double Speed, Bpm;
        public int MotionSeed, ShadowDensity;
        /// <summary>Folder stop percents, as two arrays of the same length.</summary>
        public string[] StopFolders;
        public int[] StopPercents;

        public string Ffmpeg, Encoder;
        public int Frames, FrameRate, RenderWidth, RenderHeight, Height, GalleryDecodeLimit;
        public double Opening, EndingSeconds, PictureTime, FirstFade, Total;

        /// <summary>Workers started, and how they take chunks: 0 any free chunk, 2 only those offered (render agent).</summary>
        public int Workers, ClaimMode;
        /// <summary>The process that started the workers; they stop when it is gone.</summary>
        public int ParentId;
        /// <summary>The parent's temporary folders, so that a worker writes where the parent does.</summary>
        public TemporaryStorageOptions Storage;
        /// <summary>On a render agent, the sender's paths and the local copies at the same index.</summary>
        public string[] MapFrom, MapTo;
    }
}

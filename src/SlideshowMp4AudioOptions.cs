/*
 * Holds MP4 slideshow background audio settings, which callers can duplicate.
 */
namespace ExplorateurPlus
{
    /// <summary>
    /// Small holder for MP4 background audio options.
    /// </summary>
    public sealed class SlideshowMp4AudioOptions
    {
        public string Folder { get; set; }
        public int ToleranceSeconds { get; set; } = 0;
        public string Track { get; set; }
        public bool UseTrack { get; set; } = false;

        /// <summary>
        /// A shallow copy is enough here: every property is a string, int or bool, so setting one
        /// on the copy leaves the source unchanged.
        /// </summary>
        internal SlideshowMp4AudioOptions Copy()
        {
            return (SlideshowMp4AudioOptions)MemberwiseClone();
        }
    }
}

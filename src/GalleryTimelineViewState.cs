/*
 * Mutable settings bag for a gallery timeline view, whose properties can be read and replaced
 * freely after construction.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ExplorateurPlus
{
    public sealed class GalleryTimelineViewState
    {
        public GalleryCameraSetting Lane { get; set; }
        public int Zoom { get; set; }
        public int PreviewDivisor { get; set; }
        public SavedWindowBounds Window { get; set; }

        public GalleryKeyInterpolation StopStartInterpolation { get; set; }
        public GalleryKeyInterpolation StopEndInterpolation { get; set; }

        /// <summary>
        /// Only the two stop interpolations get explicit defaults; every other property keeps its
        /// type's default value until a caller assigns it.
        /// </summary>
        public GalleryTimelineViewState()
        {
            StopStartInterpolation = GalleryKeyInterpolation.Hold;
            StopEndInterpolation = GalleryKeyInterpolation.EaseOut;
        }
    }
}

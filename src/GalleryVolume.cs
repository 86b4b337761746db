using System;

namespace ExplorateurPlus
{
    /// <summary>The speed of a tour that moves without stopping at the artworks.</summary>
    internal static class GalleryVolume
    {
        /// <summary>The speed factor the slider gives for a continuous walk: 0.1× to 3×, 1× when unset.</summary>
        internal static double SpeedForSeconds(double value)
        {
            return double.IsNaN(value) || value <= 0 ? 1 : Math.Max(0.1, Math.Min(3, value));
        }
    }
}

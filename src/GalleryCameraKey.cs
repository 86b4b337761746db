/*
 * Defines a four-part camera offset value and a camera keyframe stored through XML serialization.
 * Each key holds a setting, a time in seconds and a value. ShouldSerialize methods leave false
 * flags and the EasyEase interpolation out of the XML. The Interpolation setter folds the Hold and
 * AutoBezier variants into base modes, so those five values are never stored.
 */
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
namespace ExplorateurPlus
{
    internal struct GalleryCameraOffset
    {
        internal readonly double Tilt, Dolly, Truck, Pedestal;
        internal GalleryCameraOffset(double tilt, double dolly, double truck, double pedestal) { Tilt = tilt; Dolly = dolly; Truck = truck; Pedestal = pedestal; }
        internal bool IsZero
        {
            // True only when all four components are exactly zero.
            get { return Tilt == 0 && Dolly == 0 && Truck == 0 && Pedestal == 0; }
        }
    }
    public sealed class GalleryCameraKey
    {
        private GalleryKeyInterpolation interpolation;
        public GalleryCameraSetting Setting { get; set; }
        public double Seconds { get; set; }
        public double Value { get; set; }
        public bool GeneratedAtStop { get; set; }
        /// <summary>
        /// XmlSerializer consults this method and writes the flag only when it is true, so an
        /// absent element reads back as false.
        /// </summary>
        public bool ShouldSerializeGeneratedAtStop() { return GeneratedAtStop; }
        public bool ReturnsToFraming { get; set; }
        public bool ShouldSerializeReturnsToFraming() { return ReturnsToFraming; }
        /// <summary>
        /// True for exactly the five settings Pan, Tilt, Dolly, Truck and Pedestal.
        /// </summary>
        internal static bool IsCameraMove(GalleryCameraSetting setting)
        {
            return setting == GalleryCameraSetting.Pan || setting == GalleryCameraSetting.Tilt ||
                setting == GalleryCameraSetting.Dolly || setting == GalleryCameraSetting.Truck ||
                setting == GalleryCameraSetting.Pedestal;
        }
        public GalleryKeyInterpolation Interpolation
        {
            get { return interpolation; }
            set
            {
                // For example, HoldEaseOut reads back as EaseOut, and both HoldEaseIn and
                // HoldLinearIn read back as Hold.
                switch (value)
                {
                    case GalleryKeyInterpolation.HoldEaseOut: interpolation = GalleryKeyInterpolation.EaseOut; break;
                    case GalleryKeyInterpolation.HoldLinearOut: interpolation = GalleryKeyInterpolation.Linear; break;
                    case GalleryKeyInterpolation.HoldEaseIn:
                    case GalleryKeyInterpolation.HoldLinearIn: interpolation = GalleryKeyInterpolation.Hold; break;
                    case GalleryKeyInterpolation.AutoBezier: interpolation = GalleryKeyInterpolation.EasyEase; break;
                    default: interpolation = value; break;
                }
            }
        }
        public bool ShouldSerializeInterpolation() { return Interpolation != GalleryKeyInterpolation.EasyEase; }
        /// <summary>
        /// A field-by-field copy that takes the already-normalized interpolation without passing
        /// through the setter.
        /// </summary>
        internal GalleryCameraKey Copy() { return (GalleryCameraKey)MemberwiseClone(); }
    }
}

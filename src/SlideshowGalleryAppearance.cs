using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>One stop rate of a folder of the gallery (percent of its pictures the tour stops at).</summary>
    public sealed class GalleryFolderStop
    {
        public string Folder { get; set; }
        public int Percent { get; set; }
    }

    /// <summary>
    /// The saved look of the 3D gallery. The view writes the settings under the names stored in the
    /// preferences (Spacing, ViewingDistance, FrameWidthCm, ...); the gallery, the route and the video
    /// export read them through the clamped values in scene units below (Gap, Distance, FrameWidth, ...).
    /// </summary>
    public sealed class SlideshowGalleryAppearance
    {
        public bool Circular { get; set; }
        public bool UseBackrooms { get; set; }
        public BackroomsModel Backrooms { get; set; }
        public int ImageScalePercent { get; set; } = 100;
        public double Spacing { get; set; } = 0.5;
        public double ViewingDistance { get; set; } = 1.8;
        public bool AutomaticFraming { get; set; }
        public double ManualStopSeconds { get; set; }
        public GalleryFolderStop[] FolderStops { get; set; }
        public int? GlobalFolderStopPercent { get; set; }
        public double CameraPanDegrees { get; set; }
        public double CameraTiltDegrees { get; set; }
        public double CameraDollyPercent { get; set; }
        public double CameraTruckPercent { get; set; }
        public double CameraPedestalPercent { get; set; }
        public GalleryCameraKey[] CameraKeys { get; set; }
        public int MotionBlurPercent { get; set; }
        public double FrameWidthCm { get; set; } = 3;
        public string FrameColor { get; set; }
        public string FrameImage { get; set; }
        public double FrameTextureScale { get; set; } = 100;
        public string FrameTextureTiling { get; set; }
        public string WallColor { get; set; }
        public string WallImage { get; set; }
        public double WallTextureScale { get; set; } = 100;
        public string WallTextureTiling { get; set; } = "repeat";
        public string FloorColor { get; set; }
        public string FloorImage { get; set; }
        public double FloorTextureScale { get; set; } = 100;
        public string FloorTextureTiling { get; set; } = "repeat";
        public double CeilingHeight { get; set; } = 3;
        /// <summary>Bottom of the first row of hung artworks in the Backrooms; 0 is automatic.</summary>
        public double ArtworkFloorHeight { get; set; }
        public string CeilingColor { get; set; }
        public string CeilingImage { get; set; }
        public double CeilingTextureScale { get; set; } = 100;
        public string CeilingTextureTiling { get; set; } = "repeat";
        public bool ShowTimecode { get; set; }
        public bool WarmLighting { get; set; } = true;
        public bool DimLighting { get; set; }
        public bool ArtworkSpots { get; set; }
        public bool AdvancedSpots { get; set; }
        public bool SpotFlicker { get; set; }
        public int DimAmbientLevel { get; set; } = 3;
        public bool BackroomsManualBrightness { get; set; }
        public bool BackroomsWallSpotFlicker { get; set; }
        public bool BackroomsMysteryShadow { get; set; }
        public bool BackroomsCamcorder { get; set; }
        public bool BackroomsHandheldCamera { get; set; }
        public int BackroomsHandheldSway { get; set; } = 12;
        public bool HighDefinitionTextures { get; set; }
        public bool DepthOfField { get; set; }
        public bool Relief { get; set; }
        public double ReliefDepthMm { get; set; } = 3;
        public int DepthOfFieldIntensity { get; set; } = 50;

        // The values in scene units, as the gallery reads them; each is kept within its control's range.
        [XmlIgnore] public int ImageScale { get { return Math.Max(50, Math.Min(200, ImageScalePercent)); } }
        [XmlIgnore] public double Gap { get { return Clamp(Spacing, .1, 3, .5); } }
        [XmlIgnore] public double Distance { get { return Clamp(ViewingDistance, .65, 4.5, 1.8); } }
        [XmlIgnore] public double StopDuration { get { return Clamp(ManualStopSeconds, 0, 30, 0); } }
        [XmlIgnore] public double MotionBlurShutter { get { return Math.Max(0, Math.Min(100, MotionBlurPercent)) / 100.0; } }
        /// <summary>Visible frame border in metres (1 to 5 cm).</summary>
        [XmlIgnore] public double FrameWidth { get { return Clamp(FrameWidthCm, 1, 5, 3) / 100.0; } }
        [XmlIgnore] public double Height { get { return Clamp(CeilingHeight, 2.2, 5, 3); } }
        [XmlIgnore] public double FloorLine { get { return Clamp(ArtworkFloorHeight, 0, 1.5, 0); } }
        [XmlIgnore] public bool HasArtworkSpots { get { return ArtworkSpots; } }
        /// <summary>Ambient level 0..9.</summary>
        [XmlIgnore] public int AmbientLevel { get { return Math.Max(0, Math.Min(9, DimAmbientLevel)); } }
        [XmlIgnore] public int HandheldSway { get { return Math.Max(0, Math.Min(49, BackroomsHandheldSway)); } }
        /// <summary>Relief layer height in millimetres (0.5 to 10).</summary>
        [XmlIgnore] public double ReliefDepth { get { return Clamp(ReliefDepthMm, .5, 10, 3); } }
        [XmlIgnore] public int FocusIntensity { get { return Math.Max(0, Math.Min(100, DepthOfFieldIntensity)); } }
        /// <summary>Largest side a wall, ceiling or floor texture is decoded at: 4096 with HD textures.</summary>
        [XmlIgnore] public int SurfaceDecodeLimit { get { return HighDefinitionTextures ? 4096 : 1024; } }

        private static double Clamp(double value, double min, double max, double fallback)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>Pan in degrees, −180..180; NaN gives 0.</summary>
        internal static double ClampCameraPan(double degrees) { return Clamp(degrees, -180, 180, 0); }
        /// <summary>Tilt in degrees, −80..80; NaN gives 0.</summary>
        internal static double ClampCameraTilt(double degrees) { return Clamp(degrees, -80, 80, 0); }
        /// <summary>Dolly, truck and pedestal in percent, −100..100; NaN gives 0.</summary>
        internal static double ClampCameraPercent(double percent) { return Clamp(percent, -100, 100, 0); }
        /// <summary>Texture scale in percent, 25..300; 0 (never set) or an invalid value gives 100.</summary>
        internal static double TextureScale(double percent) { return percent <= 0 ? 100 : Clamp(percent, 25, 300, 100); }

        /// <summary>
        /// Reads a surface texture chosen by the user through SlideshowVideo.Decode, at up to 1024
        /// pixels on its longest side; a file that is not a readable picture throws.
        /// </summary>
        internal static BitmapSource ReadTexture(string path)
        {
            BitmapSource texture = SlideshowVideo.Decode(path, 1024);
            // The empty message lets the caller show its own "could not be loaded" text.
            if (texture == null) throw new InvalidDataException("");
            return texture;
        }
    }
}

namespace ExplorateurPlus
{
    /// <summary>
    /// A camera timeline lane. The numeric values index GalleryCameraTimeline's tracks: Distance,
    /// Framing and Darkness are 1 to 3, and the view moves are 0 (Pan) and 4 to 7.
    /// </summary>
    public enum GalleryCameraSetting
    {
        Pan = 0,
        Distance = 1,
        Framing = 2,
        Darkness = 3,
        Tilt = 4,
        Dolly = 5,
        Truck = 6,
        Pedestal = 7
    }

    /// <summary>
    /// How a key eases into the next one. EasyEase is the default and is not written to XML; the
    /// Hold* and AutoBezier kinds are choices of the editor that GalleryCameraKey stores as one of
    /// the five plain kinds.
    /// </summary>
    public enum GalleryKeyInterpolation
    {
        EasyEase = 0,
        Linear,
        EaseIn,
        EaseOut,
        Hold,
        AutoBezier,
        HoldEaseIn,
        HoldEaseOut,
        HoldLinearIn,
        HoldLinearOut
    }
}

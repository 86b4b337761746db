/*
 * A named, time-stamped snapshot of slideshow settings. DisplayText labels it for lists, and
 * SaveAsCurrent writes its fields into the current Preferences.
 */
using System;
using System.Globalization;

namespace ExplorateurPlus
{
    public sealed class SlideshowProfile
    {
        public string Name { get; set; }
        /// <summary>
        /// Null when the save time is unknown. DisplayText then shows a localized placeholder.
        /// </summary>
        public DateTime? SavedAtUtc { get; set; }
        public double Interval { get; set; }
        public double Fade { get; set; }
        public string Transition { get; set; }
        public bool BpmMode { get; set; }
        public double Bpm { get; set; }
        public bool Loop { get; set; }
        public string Music { get; set; }
        public int MusicVolume { get; set; }
        public string MusicFolder { get; set; }
        public string MusicTrack { get; set; }
        public string[] MusicTracks { get; set; }
        public SlideshowMp4AudioOptions Mp4Audio { get; set; }
        /// <summary>
        /// Null is stored in Preferences as 0.
        /// </summary>
        public int? Mp4ResolutionHeight { get; set; }
        public string VideoFolder { get; set; }
        public bool ShowTooltips { get; set; }
        public SlideshowTitle Opening { get; set; }
        public SlideshowTitle Ending { get; set; }
        public SlideshowCommentOptions Comments { get; set; }
        public SlideshowCommentOptions FileTitle { get; set; }
        public bool MetadataSingleLine { get; set; }
        public bool Shadow { get; set; }
        public int? ShadowDensity { get; set; }
        public bool MenuLocked { get; set; }
        public bool Gallery { get; set; }
        public double GallerySpeed { get; set; }
        public bool GalleryGuided { get; set; }
        public double? GalleryPause { get; set; }
        public double GalleryBpm { get; set; }
        public SlideshowGalleryAppearance GalleryAppearance { get; set; }
        /// <summary>
        /// When null, SaveAsCurrent keeps the current window bounds.
        /// </summary>
        public SavedWindowBounds Window { get; set; }
        public string DisplayText
        {
            get
            {
                // Converted from UTC to local time and formatted with "g" (short date and short
                // time) in the current culture.
                string saved = SavedAtUtc.HasValue
                    ? SavedAtUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                    : BackupUi.T("date inconnue", "unknown date");
                return Name + " · " + saved;
            }
        }
        /// <summary>
        /// Lets lists and combo boxes that display an item's ToString show the label.
        /// </summary>
        public override string ToString() { return DisplayText; }
        /// <summary>
        /// Copies every setting unconditionally, except Window, which only overwrites when present.
        /// Null values such as Music, MusicTracks or Opening are written through as null.
        /// </summary>
        internal void SaveAsCurrent(Preferences settings)
        {
            settings.SlideshowIntervalSeconds = Interval;
            settings.SlideshowFadeSeconds = Fade;
            settings.SlideshowTransitionMode = Transition;
            settings.SlideshowBpmMode = BpmMode; settings.SlideshowBpm = Bpm; settings.SlideshowLoop = Loop;
            settings.SlideshowMusic = Music;
            settings.SlideshowMusicVolumePercent = MusicVolume;
            settings.SlideshowMusicFolder = MusicFolder; settings.SlideshowMusicTrack = MusicTrack;
            settings.SlideshowMusicTracks = MusicTracks;
            settings.SlideshowMp4Audio = Mp4Audio;
            settings.SlideshowMp4ResolutionHeight = Mp4ResolutionHeight ?? 0;
            settings.SlideshowVideoFolder = VideoFolder;
            settings.SlideshowTooltips = ShowTooltips;
            settings.SlideshowOpeningCard = Opening; settings.SlideshowClosingCard = Ending;
            settings.SlideshowComments = Comments; settings.SlideshowFileTitle = FileTitle;
            settings.SlideshowMetadataSingleLine = MetadataSingleLine;
            settings.SlideshowShadow = Shadow;
            settings.SlideshowShadowDensity = ShadowDensity;
            settings.SlideshowMenuLocked = MenuLocked;
            settings.SlideshowGallery = Gallery;
            settings.SlideshowGallerySpeed = GallerySpeed;
            settings.SlideshowGalleryGuided = GalleryGuided;
            settings.SlideshowGalleryPause = GalleryPause;
            settings.SlideshowGalleryBpm = GalleryBpm;
            settings.SlideshowGalleryAppearance = GalleryAppearance;
            if (Window != null) settings.SlideshowWindow = Window;
        }
    }
}

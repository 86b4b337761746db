/*
 * A partial WPF Grid that plays a slideshow of image files, holding the playback state, decoding
 * and prefetch slots, title cards, gallery and camera settings, and menu and timeline widgets. It
 * turns an optional seed into a repeatable diagonal zoom-and-drift motion per picture and maps
 * that motion onto a frozen transform for a given elapsed time. Timing comes from selector
 * controls: a manual interval, or a BPM value from which EffectiveFade and EffectiveInterval
 * derive fade and hold lengths per beat. Setters clamp input to half-second steps or BPM ranges
 * before writing back to the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        /// <summary>
        /// Keys for the transition choices; Transition maps the selected index through
        /// TransitionKeys and falls back to TransitionFade.
        /// </summary>
        public const string TransitionNone = "none";
        public const string TransitionFade = "fade";
        public const string TransitionKenBurns = "kenburns";
        public const string TransitionMixed = "fade-kenburns";
        internal const double OpeningPhotoFade = 3.0;
        /// <summary>
        /// Manual hold time in seconds, kept in range by the IntervalSeconds setter.
        /// </summary>
        double manualInterval = 3.0;
        readonly string[] sourcePaths;
        string[] paths;
        bool filtering, firstRun, updatingProgress, draggingProgress;
        readonly Image previous = new Image();
        readonly Image current = new Image();
        readonly TextBlock caption;
        readonly TextBlock status;
        readonly Grid previousLayer = new Grid();
        readonly Grid currentLayer = new Grid();
        readonly CheckBox shadowBox;
        readonly Slider shadowDensity;
        readonly Button play, back, next, start, end;
        internal readonly Slider progress;
        public readonly ComboBox IntervalChoice;
        public readonly ComboBox FadeChoice;
        public readonly ComboBox TransitionChoice;
        internal readonly int MotionSeed;
        Motion currentMotion, previousMotion;
        readonly DispatcherTimer timer;
        readonly System.Diagnostics.Stopwatch phase;
        readonly Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<BitmapSource>> loader;
        /// <summary>
        /// Single-slot semaphore: only one holder at a time.
        /// </summary>
        readonly System.Threading.SemaphoreSlim decodeSlot = new System.Threading.SemaphoreSlim(1, 1);
        System.Threading.CancellationTokenSource decoding;
        System.Threading.Tasks.Task<BitmapSource> prefetched;
        int prefetchIndex = -1;
        int version;
        /// <summary>
        /// -1 means no picture is current; CurrentPath returns null in that state.
        /// </summary>
        int position = -1;
        bool disposed, moving, playing, fading, ended;
        double transitionSeconds, progressFadeSeconds;
        readonly TextBlock note;
        readonly SlideshowCardView cardView;
        SlideshowTitle openingCard;
        SlideshowTitle closingCard;
        SlideshowTitle activeCard;
        bool finalCard, galleryEnding;
        /// <summary>
        /// Added to the stopwatch reading in CardElapsed, so a card can be rendered from a point
        /// other than its start.
        /// </summary>
        double cardSeekOffset;
        public readonly ComboBox DurationMode;
        public readonly TextBox BpmBox;
        public readonly CheckBox LoopBox;
        readonly Brush playBrush, pauseBrush;
        SlideshowMetadataLabel fileTitleLabel, commentLabel;
        readonly StackPanel[] metadataPositions;
        System.Threading.CancellationTokenSource filterRead;
        bool applyingMetadataOptions;
        readonly string directoryPlaqueRoot;
        SlideshowDirectoryPlaque directoryPlaque;
        CheckBox singleMetadataLine;
        System.Windows.Controls.Primitives.UniformGrid metadataOptions;
        Grid metadataFrame;
        SlideshowGallery gallery;
        ComboBox galleryMode;
        Button backroomsButton;
        BackroomsModel currentBackrooms;
        bool updatingRoomSpacing;
        Slider galleryGap, galleryDistance, galleryFrameWidth, materialScale;
        ComboBox materialChoice, materialTiling;
        readonly DispatcherTimer surfaceRefresh, frameRefresh;
        StackPanel galleryPresentation;
        SurfaceMaterial[] surfaceMaterials;
        Border materialSwatch;
        Button materialTextureButton, clearMaterialTexture;
        bool updatingMaterialControls;
        GalleryArtwork[] galleryArt;
        string[] preparedPaths;
        GalleryLayout galleryLayout;
        System.Threading.CancellationTokenSource galleryPreparation;
        Slider gallerySpeed;
        bool galleryActive;
        CheckBox galleryGuided, galleryAutoFraming, galleryTimecode, galleryLighting, galleryDimLighting, galleryArtworkSpots, galleryAdvancedSpots, gallerySpotFlicker, galleryHdTextures, galleryFocus, galleryRelief;
        Slider galleryReliefDepth, galleryFocusStrength, galleryCeilingHeight, galleryFloorLine, galleryDimAmbient, backroomsHandheldSway, galleryMotionBlur;
        CheckBox followBackroomsBrightness, backroomsMysteryShadow, backroomsCamcorder, backroomsHandheldCamera, backroomsWallSpotFlicker;
        WrapPanel galleryOpticsControls;
        double galleryPause;
        ComboBox galleryManualStop, galleryImageScale;
        int standardGalleryImageScale = 100;
        Task<bool> openingGallery;
        double galleryFadeRemaining;
        bool galleryStartedFromOpening;
        TextBox galleryBpmBox, galleryDistanceBox, galleryPanBox, galleryTiltBox, galleryDollyBox, galleryTruckBox, galleryPedestalBox;
        double cameraPan, cameraTilt, cameraDolly, cameraTruck, cameraPedestal;
        GalleryCameraKey[] cameraKeys;
        readonly System.Windows.Documents.Hyperlink[] cameraTimelineLinks;
        GalleryCameraTimeline cameraTimeline;
        bool editingCameraTimeline;
        GalleryRoute galleryRoute;
        double galleryTime;
        bool applyingGallery;
        System.Threading.CancellationTokenSource galleryLoad;
        Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<BitmapSource>> galleryLoader;
        readonly string slideshowLaunchFolder;
        int globalFolderStopPercent;
        /// <summary>
        /// Case-insensitive keys, so folder paths differing only in letter case share one stop
        /// percent.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, int> folderStopPercent = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly DispatcherTimer ceilingHeightRefresh;
        readonly Dictionary<GalleryCameraSetting, Slider> cameraSliders;
        bool syncingCameraSlider;
        bool galleryKeepsPhotos;
        internal readonly Func<string, Size?> GalleryPhysicalSize;
        readonly DispatcherTimer menuIdle;
        CheckBox lockMenu;
        Border slideshowMenu;
        Point? lastPointer;
        readonly CamcorderOverlay camcorder;
        readonly Canvas timelinePositionHost;
        readonly TextBlock timelinePosition, timelineTotal;
        double closingGalleryPictureSeconds;
        long lastTimelinePosition = -1, lastTimelineTotal = -1;

        // Continuous diagonal drift; direction and start vary for each picture.
        internal static Motion CreateMotion(int seed, int index, string transition, double total)
        {
            // Only the kenburns and mixed transitions move the picture; any other key yields null,
            // meaning a still picture.
            if (transition != TransitionKenBurns && transition != TransitionMixed) return null;
            // Mixes seed and index with wrapping uint arithmetic, so the same seed and index
            // always rebuild the same motion while neighbouring pictures diverge; the unchecked
            // cast lets the constant exceed int range.
            uint raw = (uint)(seed + index * unchecked((int)0x9E3779B9));
            // Xor-shift and multiply scramble the bits before they seed Random, so nearby indexes
            // don't give near-identical seeds.
            raw = (raw ^ (raw >> 16)) * 0x7feb352d;
            var rng = new Random((int)(raw ^ (raw >> 15)));
            // In mixed mode a coin flip leaves about half the pictures without motion.
            if (transition == TransitionMixed && rng.Next(2) == 0) return null;
            // Zoom in runs scale 0.93 to 1, zoom out 1 to 0.93.
            bool zoomIn = rng.Next(2) == 0;
            // Total is floored at 0.5 s so the seconds / Total ratio in MotionTransform stays
            // bounded; X and Y endpoints lie in [-1, 1) as fractions of the drift margin.
            return new Motion { S0 = zoomIn ? 0.93 : 1, S1 = zoomIn ? 1 : 0.93,
                Total = Math.Max(0.5, total), X0 = rng.NextDouble() * 2 - 1, Y0 = rng.NextDouble() * 2 - 1,
                X1 = rng.NextDouble() * 2 - 1, Y1 = rng.NextDouble() * 2 - 1 };
        }

        /// <summary>
        /// Returns null when there is no motion, no image or no viewport area; otherwise builds
        /// scale then translate for the given elapsed seconds.
        /// </summary>
        internal static Transform MotionTransform(Motion m, double seconds, BitmapSource source, double width, double height)
        {
            if (m == null || source == null || width <= 0 || height <= 0) return null;
            // Normalized progress, clamped to 0..1 so times past Total hold the end pose.
            double n = Math.Max(0, Math.Min(1, seconds / m.Total));
            // Smoothstep easing: 0.25 becomes 0.15625, 0.5 stays 0.5, ends keep zero slope.
            n = n * n * (3 - 2 * n);
            double s = m.S0 + (m.S1 - m.S0) * n;
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(s, s));
            // Uniform fit of the picture into the viewport; rw and rh are its rendered size before
            // scaling.
            double fit = Math.Min(width / source.Width, height / source.Height);
            double rw = source.Width * fit, rh = source.Height * fit;
            // Drift margin is at most 3.5% of the rendered width and no more than half the gap the
            // scaled picture leaves, never negative. Example: 1000x800 viewport, 2000x1000 source,
            // fit 0.5, rw 1000; at s 0.93 mx = min(35, 35) = 35, at s 1 mx = 0, so horizontal
            // drift vanishes when the picture fills the width.
            double mx = Math.Max(0, Math.Min(rw * 0.035, (width - rw * s) / 2));
            double my = Math.Max(0, Math.Min(rh * 0.035, (height - rh * s) / 2));
            group.Children.Add(new TranslateTransform((m.X0 + (m.X1 - m.X0) * n) * mx, (m.Y0 + (m.Y1 - m.Y0) * n) * my));
            // Frozen, so the transform is immutable and usable from other threads.
            group.Freeze();
            return group;
        }

        public string CurrentPath
        {
            get { return position < 0 ? null : paths[position]; }
        }

        public int Position
        {
            get { return position; }
        }

        public bool IsPlaying
        {
            // Reports false after disposal even if the playing flag is still set.
            get { return playing && !disposed; }
        }

        public bool IsFading
        {
            get { return fading; }
        }

        internal bool IsFiltering
        {
            get { return filtering; }
        }

        /// <summary>
        /// An unknown key gives IndexOf -1, clamped to 0, selecting the first transition.
        /// </summary>
        internal void ChooseTransition(string value)
        {
            ((Selector)TransitionChoice).SelectedIndex = Math.Max(0, Array.IndexOf(TransitionKeys, value));
        }

        public BitmapSource CurrentImage
        {
            get { return current.Source as BitmapSource; }
        }

        public string StatusText
        {
            get { return status.Text; }
        }

        /// <summary>
        /// Finite values of 0.5 or more snap to half steps within 0.5–10 (7.3 becomes 7.5); NaN and
        /// infinity give 3. Smaller finite values, including zero and negatives, snap to the
        /// nearest entry of IntervalValues.
        /// </summary>
        public static double ClampInterval(double value)
        {
            if (value >= 0.5 || double.IsNaN(value) || double.IsInfinity(value))
                return HalfSteps(value, 0.5, 10, 3);
            // OrderBy is stable, so on a tie the earlier entry in IntervalValues wins.
            return IntervalValues().OrderBy(seconds => Math.Abs(seconds - value)).First();
        }

        public static double ClampFade(double value)
        {
            return HalfSteps(value, 0.5, 4, 1);
        }

        /// <summary>
        /// Rounds to the nearest half with midpoints away from zero, then clamps: 1.25 becomes 2.5,
        /// rounds to 3, giving 1.5.
        /// </summary>
        static double HalfSteps(double value, double min, double max, double fallback)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2));
        }

        /// <summary>
        /// Clamps before rounding to the given decimals; NaN and infinity give the fallback.
        /// </summary>
        static double Clamp(double value, double min, double max, double fallback, int decimals = 1)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return Math.Round(Math.Max(min, Math.Min(max, value)), decimals, MidpointRounding.AwayFromZero);
        }

        public double IntervalSeconds
        {
            get { return manualInterval; }
            set
            {
                manualInterval = ClampInterval(value);
                // In BPM mode the value is stored but the interval combo is left alone.
                if (!BpmMode) ((Selector)IntervalChoice).SelectedValue = manualInterval;
            }
        }

        public double FadeSeconds
        {
            get { return (double)((Selector)FadeChoice).SelectedValue; }
            // Stored as a half step within 0.5–4 seconds.
            set { ((Selector)FadeChoice).SelectedValue = ClampFade(value); }
        }

        /// <summary>
        /// Keeps display order, dropping directories and anything MediaHints does not classify as
        /// Image, then lets SlideshowFiles.StartAt place the sequence relative to start.
        /// </summary>
        public static string[] Sequence(IEnumerable<FileItem> displayed, string start)
        {
            string[] images = displayed
                .Where(f => !f.IsDirectory && MediaHints.Kind(f.FullPath) == "Image")
                .Select(f => f.FullPath)
                .ToArray();
            return SlideshowFiles.StartAt(images, start);
        }

        public string Transition
        {
            get
            {
                int index = ((Selector)TransitionChoice).SelectedIndex;
                // No selection (-1) or an index past TransitionKeys falls back to fade.
                return index < 0 || index >= TransitionKeys.Length ? TransitionFade : TransitionKeys[index];
            }
        }

        public WrapPanel Controls { get; private set; }
        internal WrapPanel MediaControls { get; private set; }
        internal Panel ProfileControls { get; private set; }
        internal WrapPanel MenuActions { get; private set; }

        public event Action<bool> PlayingChanged;
        public event Action QuickPreviewRequested;

        /// <summary>
        /// Copies the handler to a local so an unsubscribe between test and call can't null it;
        /// passes the same value IsPlaying returns.
        /// </summary>
        void NotifyPlaying()
        {
            var handler = PlayingChanged;
            if (handler != null) handler(playing && !disposed);
        }

        public void ShowMessage(string text)
        {
            // Null becomes empty text, and the note collapses whenever there is no text.
            note.Text = text ?? "";
            ((UIElement)note).Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal SlideshowTitle OpeningCard
        {
            get { return openingCard; }
            // Swaps the card and, if the old card is on screen, re-renders the new one at the same
            // elapsed time before refreshing the timeline readout.
            set
            {
                var old = openingCard;
                openingCard = value;
                ReplaceActiveCard(old, value);
                RefreshTimelineReadout();
            }
        }

        internal SlideshowTitle ClosingCard
        {
            get { return closingCard; }
            set
            {
                var old = closingCard;
                closingCard = value;
                ReplaceActiveCard(old, value);
                RefreshTimelineReadout();
            }
        }

        void ReplaceActiveCard(SlideshowTitle old, SlideshowTitle replacement)
        {
            // Acts only when the exact instance on screen is being replaced; a null replacement
            // leaves the old card active.
            if (activeCard == null || old == null || replacement == null || !ReferenceEquals(activeCard, old)) return;
            activeCard = replacement;
            RenderActiveCard(CardElapsed);
        }

        double CardElapsed
        {
            // Example: a seek offset of 2 s with 1.5 s on the stopwatch renders the card at 3.5 s.
            get { return cardSeekOffset + phase.Elapsed.TotalSeconds; }
        }

        public string[] Paths
        {
            get { return paths; }
        }

        public void Pause()
        {
            // Toggles only while playing and not ended, so calling it when already paused never
            // resumes.
            if (playing && !ended) TogglePause();
        }

        public bool UsesFade
        {
            // True for every transition except none, including kenburns.
            get { return Transition != TransitionNone; }
        }

        internal string MotionTransition
        {
            // BPM mode forces fade, so CreateMotion returns null and beat-timed pictures stay
            // still.
            get { return BpmMode ? TransitionFade : Transition; }
        }

        public bool Loop
        {
            get { return ((ToggleButton)LoopBox).IsChecked == true; }
        }

        public bool BpmMode
        {
            // BPM timing is the second entry of DurationMode.
            get { return ((Selector)DurationMode).SelectedIndex == 1; }
        }

        public static double ClampBpm(double value)
        {
            // NaN, infinity, zero and negatives give 60; other values round to one decimal and
            // clamp to 20–400.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) return 60;
            return Math.Max(20, Math.Min(400, Math.Round(value, 1)));
        }

        public double Bpm
        {
            get
            {
                double parsed;
                // Accepts comma or dot decimals by normalizing to dot and parsing invariantly;
                // unparsable text counts as 60.
                return ClampBpm(double.TryParse((BpmBox.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : 60);
            }
            // Written in the current culture; a comma decimal such as 120,5 reads back through the
            // comma replacement.
            set { BpmBox.Text = ClampBpm(value).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture); }
        }

        public double Beat
        {
            // Seconds per beat: 120 BPM gives 0.5 s; Bpm is at least 20, so no division by zero.
            get { return 60 / Bpm; }
        }

        public double EffectiveFade
        {
            get
            {
                if (!UsesFade) return 0;
                // In BPM mode the fade is capped at half a beat: at 120 BPM a 1 s fade becomes
                // 0.25 s.
                return BpmMode ? Math.Min(FadeSeconds, Beat / 2) : FadeSeconds;
            }
        }

        public double EffectiveInterval
        {
            // BPM hold is the beat minus the fade, floored at 0.02 s: 120 BPM with a 0.25 s fade
            // holds 0.25 s, so fade plus hold fills one beat. Manual mode uses IntervalSeconds
            // unchanged.
            get { return BpmMode ? Math.Max(0.02, Beat - EffectiveFade) : IntervalSeconds; }
        }
    }
}

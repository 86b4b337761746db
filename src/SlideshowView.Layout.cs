/*
 * Builds the whole slideshow view in its constructor: a two-row grid with the clipped picture area
 * on top and a scrollable menu below. The menu is grouped into playback, timing, media, comment,
 * gallery and profile blocks. Most timing choices receive their starting values before their
 * change handlers are attached, so building the view does not fire them. The remaining methods set
 * the caption, decide whether a step dissolves, and move the 3D gallery tour. They also compute
 * the gallery's floor outline and rebuild it with textures decoded again, at the same moment of
 * the tour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    // The view's construction: the picture area, the menu with its playback, timing, comment and
    // gallery controls, and the handlers that join them.
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        // Handlers behind the close button and the view's events.
        Action closeWindow;
        Action<BackroomsModel[]> backroomsLibraryChanged;
        Action<GalleryTimelineViewState> cameraTimelineViewStateChanged;
        Action<double> remainingChanged;
        // Sliders of the gallery outline that the HD-texture reload checks; this view has none, so
        // the outline comes from the layout alone.
        Slider galleryFrameDepth, galleryWallLength;
        // The texture compression of a sequence being rendered; none in the live view.
        int? compressionFormat;

        public SlideshowView(string[] files, double interval, double fade, Action close,
            Func<string, CancellationToken, Task<BitmapSource>> customReader, string transition, bool bpmMode,
            double bpm, bool loop, SlideshowCommentOptions comments, Func<string, string> readComment,
            SlideshowCommentOptions fileTitle, Func<string, string> readTitle, bool singleLine, bool shadow,
            int? shadowDensityValue, bool menuLocked, bool galleryEnabled, double gallerySpeedValue, bool guided,
            double pause, SlideshowGalleryAppearance appearance, double galleryBpm, bool autoplay,
            string plaqueRoot, string launchFolder, Func<string, Size?> physicalSize)
        {
            // A null file list becomes an empty array, so paths.Length is 0 rather than throwing.
            // The progress slider then still gets a range of 0 to 1. paths starts as the same
            // array as sourcePaths.
            sourcePaths = files ?? new string[0];
            paths = sourcePaths;
            closeWindow = close;
            directoryPlaqueRoot = plaqueRoot;
            slideshowLaunchFolder = launchFolder;
            // With no size provider, every path maps to null, so the gallery can call
            // GalleryPhysicalSize without checking for null first.
            GalleryPhysicalSize = physicalSize ?? (path => null);
            // Environment.TickCount is the milliseconds since the system started, so the seed
            // differs from one opening of the view to the next.
            MotionSeed = Environment.TickCount;
            playing = autoplay;
            // Until the window starts the view (BeginAsync), option changes neither rebuild nor start anything.
            firstRun = true;
            decoding = new CancellationTokenSource();
            loader = customReader;
            phase = new System.Diagnostics.Stopwatch();
            // Render priority lets the main tick run ahead of dispatcher work queued at lower
            // priorities such as Background or Input.
            timer = new DispatcherTimer(DispatcherPriority.Render);
            timer.Tick += Timer_Tick;
            surfaceRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            frameRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            ceilingHeightRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            menuIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // One hyperlink slot per camera timeline track; every entry is null until filled.
            cameraTimelineLinks = new System.Windows.Documents.Hyperlink[GalleryCameraTimeline.TrackCount];
            cameraSliders = new Dictionary<GalleryCameraSetting, Slider>();
            metadataPositions = new StackPanel[3];
            playBrush = Ui.Brush("#2E8B57");
            pauseBrush = Ui.Brush("#B8860B");
            Background = Brushes.Black;
            Focusable = true;

            // The picture area: the outgoing and incoming pictures, the cards and the overlays.
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // ClipToBounds cuts off anything a child draws past this grid, so scaled or shifted
            // pictures never spill into the menu row.
            var pictures = new Grid { ClipToBounds = true, Background = Brushes.Black };
            // Uniform stretch keeps each picture's aspect ratio and leaves black bars on the
            // grid's background. High-quality scaling applies to both the outgoing and the
            // incoming image.
            foreach (Image image in new[] { previous, current }) { image.Stretch = Stretch.Uniform; RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality); }
            // Children added later draw on top: the incoming layer covers the outgoing one, and
            // the cards and camcorder overlay sit above both.
            previousLayer.Children.Add(previous);
            currentLayer.Children.Add(current);
            pictures.Children.Add(previousLayer);
            pictures.Children.Add(currentLayer);
            cardView = new SlideshowCardView();
            pictures.Children.Add(cardView);
            camcorder = new CamcorderOverlay("SP") { Visibility = Visibility.Collapsed };
            pictures.Children.Add(camcorder);
            // An alpha of 170 out of 255 darkens the pictures behind the note without hiding them.
            // Hit testing is off so clicks fall through to the picture area.
            note = new TextBlock { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            pictures.SizeChanged += Pictures_SizeChanged;
            // With no row set, the picture area stays in row 0, above the menu.
            Children.Add(pictures);

            // The menu below the pictures.
            var menuContent = new StackPanel { Margin = new Thickness(12, 6, 12, 6) };
            // The ScrollViewer caps the menu at 420 pixels and scrolls past that, so the picture
            // row keeps the rest of the window.
            var menu = new Border { Child = new ScrollViewer { Content = menuContent, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            // Resource references follow later changes to WindowBrush and TextBrush. The
            // foreground is inherited by every text element in the menu.
            menu.SetResourceReference(Border.BackgroundProperty, "WindowBrush");
            menu.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            Grid.SetRow(menu, 1);
            Children.Add(menu);

            // Playback: the buttons, the caption and the timeline.
            StackPanel playback = MenuBlock(menuContent, "Lecture", "Playback");
            var buttons = new WrapPanel();
            start = Ui.Button(BackupUi.T("⏮ Début", "⏮ Start"), () => StartFromBeginning());
            back = Ui.Button(BackupUi.T("◀ Précédente", "◀ Previous"), ShowPrevious);
            play = Ui.Button(BackupUi.T("▶ Lire", "▶ Play"), () => TogglePause());
            next = Ui.Button(BackupUi.T("Suivante ▶", "Next ▶"), ShowNext);
            end = Ui.Button(BackupUi.T("Fin ⏭", "End ⏭"), () => GoToEnd());
            play.Loaded += Play_Loaded;
            // The right click is marked handled only when something listens to
            // QuickPreviewRequested; otherwise the event keeps routing.
            play.MouseRightButtonUp += (s, e) => { if (QuickPreviewRequested != null) { QuickPreviewRequested(); e.Handled = true; } };
            var closeButton = new Button { Content = BackupUi.T("Fermer", "Close"), Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(10, 3, 10, 3) };
            closeButton.Click += Close_Click;
            // The loop gives all six buttons the same spacing, whatever margin they were created
            // with.
            foreach (Button button in new[] { start, back, play, next, end, closeButton })
            {
                button.Margin = new Thickness(0, 0, 8, 4);
                buttons.Children.Add(button);
            }
            caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
            status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4), Opacity = .8 };
            buttons.Children.Add(caption);
            buttons.Children.Add(status);
            playback.Children.Add(buttons);
            // IsMoveToPointEnabled makes a click on the track jump straight to that file.
            progress = new Slider { Minimum = 0, Maximum = Math.Max(1, paths.Length), IsMoveToPointEnabled = true, Margin = new Thickness(0, 2, 8, 0) };
            // Slider does not expose its thumb's drag events as CLR events, so the routed events
            // that bubble up from the Thumb are caught with AddHandler.
            progress.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(Progress_DragStarted));
            progress.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Progress_DragCompleted));
            progress.ValueChanged += Progress_ValueChanged;
            timelinePositionHost = new Canvas { Height = 18, ClipToBounds = true };
            timelinePosition = new TextBlock { FontSize = 11 };
            timelineTotal = new TextBlock { FontSize = 11, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AddPlaybackTimeline(playback);

            // Timing: manual intervals or beats, fades and transitions, loop.
            StackPanel timing = MenuBlock(menuContent, "Rythme", "Timing");
            Controls = new WrapPanel();
            timing.Children.Add(Controls);
            // Index 1 is the BPM entry, chosen when bpmMode is set.
            DurationMode = new ComboBox { ItemsSource = new[] { BackupUi.T("Durée fixe", "Fixed duration"), "BPM" },
                SelectedIndex = bpmMode ? 1 : 0, Width = 120, Margin = new Thickness(5, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            AddChoice(Controls, "Durée", "Duration", DurationMode);
            // manualIntervals items expose Label for display and Seconds as the value. This is how
            // the clamped interval is selected below.
            IntervalChoice = new ComboBox { DisplayMemberPath = "Label", SelectedValuePath = "Seconds", Width = 90,
                Margin = new Thickness(5, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center, ItemsSource = manualIntervals };
            AddChoice(Controls, "Intervalle", "Interval", IntervalChoice);
            BpmBox = new TextBox { Width = 56, Margin = new Thickness(5, 0, 12, 4), Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            AddBpm(Controls);
            FadeChoice = TimeChoice(1, 8, 2);
            AddChoice(Controls, "Fondu", "Fade", FadeChoice);
            TransitionChoice = new ComboBox { ItemsSource = new[] { BackupUi.T("Aucune", "None"), BackupUi.T("Fondu", "Fade"),
                "Ken Burns", BackupUi.T("Fondu et Ken Burns", "Fade and Ken Burns") }, Width = 150,
                Margin = new Thickness(5, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            AddChoice(Controls, "Transition", "Transition", TransitionChoice);
            LoopBox = new CheckBox { Content = BackupUi.T("En boucle", "Loop"), IsChecked = loop, Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            Controls.Children.Add(LoopBox);
            shadowBox = new CheckBox { Content = BackupUi.T("Ombre", "Shadow"), IsChecked = shadow, Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
            // A missing density starts the slider at 65 of its 0 to 100 range.
            shadowDensity = new Slider { Minimum = 0, Maximum = 100, Value = shadowDensityValue ?? 65, Width = 90, Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            Controls.Children.Add(shadowBox);
            Controls.Children.Add(shadowDensity);
            // These initial values are assigned before any SelectionChanged or TextChanged handler
            // is attached below, so they trigger no rebuild or restart.
            manualInterval = ClampInterval(interval);
            IntervalChoice.SelectedValue = manualInterval;
            FadeChoice.SelectedValue = ClampFade(fade);
            Bpm = bpm;
            ChooseTransition(transition);
            // The fade length can be edited only when the chosen transition includes a fade.
            FadeChoice.IsEnabled = UsesFade;
            // transitionSeconds starts from the same EffectiveFade that the handlers below
            // recompute on every change.
            transitionSeconds = EffectiveFade;
            DurationMode.SelectionChanged += DurationMode_SelectionChanged;
            IntervalChoice.SelectionChanged += IntervalChoice_SelectionChanged;
            // Handlers run in subscription order, so transitionSeconds and the Ken Burns motion
            // are refreshed before FadeChoice_SelectionChanged runs.
            FadeChoice.SelectionChanged += (s, e) => { transitionSeconds = EffectiveFade; RefreshKenBurns(); };
            FadeChoice.SelectionChanged += FadeChoice_SelectionChanged;
            // Here the order is the other way: TransitionChoice_SelectionChanged runs first and
            // only then is transitionSeconds recomputed.
            TransitionChoice.SelectionChanged += TransitionChoice_SelectionChanged;
            TransitionChoice.SelectionChanged += (s, e) => transitionSeconds = EffectiveFade;
            BpmBox.TextChanged += BpmBox_TextChanged;
            BpmBox.LostFocus += BpmBox_LostFocus;
            // Checking and unchecking the box both go to the same handler.
            LoopBox.Checked += (s, e) => LoopBox_Changed();
            LoopBox.Unchecked += (s, e) => LoopBox_Changed();
            // Called once the handlers exist, so the interval and BPM controls reflect the chosen
            // mode from the start.
            UpdateDurationMode();

            // Music, video and other controls the slideshow window adds.
            MediaControls = new WrapPanel();
            StackPanel media = MenuBlock(menuContent, "Musique et vidéo", "Music and video");
            media.Children.Add(MediaControls);

            // Titles and comments over the pictures.
            StackPanel texts = MenuBlock(menuContent, "Titres et commentaires", "Titles and comments");
            // Missing comment or title options become default option objects, so ConfigureComments
            // always receives instances.
            ConfigureComments(pictures, texts, comments ?? new SlideshowCommentOptions(), readComment,
                fileTitle ?? new SlideshowCommentOptions(), readTitle, singleLine);
            // Added after ConfigureComments has been given the picture area, so the note lies
            // above every child added to it so far.
            pictures.Children.Add(note);

            // The 3D gallery.
            StackPanel galleryBlock = MenuBlock(menuContent, "Galerie", "Gallery");
            var galleryRow = new WrapPanel();
            galleryRow.Children.Add(new TextBlock { Text = BackupUi.T("Mode", "Mode"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4) });
            galleryBlock.Children.Add(galleryRow);
            var travelling = new WrapPanel();
            var galleryRhythm = new Expander { Header = BackupUi.T("Parcours", "Tour"), Content = travelling, IsExpanded = true };
            galleryBlock.Children.Add(galleryRhythm);
            var classic = new WrapPanel();
            classic.Children.Add(new TextBlock { Text = BackupUi.T("Diaporama classique : les images se suivent en plein écran.",
                "Classic slideshow: the pictures follow each other full screen."), Opacity = .8, Margin = new Thickness(0, 0, 0, 4) });
            galleryBlock.Children.Add(classic);
            var decor = new StackPanel();
            var effects = new WrapPanel();
            var optics = new WrapPanel();
            galleryBlock.Children.Add(new Expander { Header = BackupUi.T("Décor", "Decor"), Content = decor });
            galleryBlock.Children.Add(new Expander { Header = BackupUi.T("Lumière et effets", "Light and effects"), Content = effects });
            galleryBlock.Children.Add(new Expander { Header = BackupUi.T("Optique", "Optics"), Content = optics });
            // galleryMode and galleryBpmBox are hooked only after ConfigureGallery has run.
            ConfigureGallery(pictures, galleryRow, travelling, galleryRhythm, classic, decor, effects, optics, galleryEnabled,
                gallerySpeedValue, guided, pause, galleryBpm, appearance, customReader);
            galleryMode.SelectionChanged += GalleryMode_SelectionChanged;
            galleryBpmBox.TextChanged += GalleryBpmBox_TextChanged;
            // Subscribed after GalleryMode_SelectionChanged, so that handler runs first; then the
            // layout is rebuilt with nothing to do once it is done.
            galleryMode.SelectionChanged += (s, e) => ChangeGalleryLayout(() => { });

            // Saved profiles and the menu's own actions.
            MenuActions = new WrapPanel();
            AddMenuLock(MenuActions, menuLocked);
            var profiles = new StackPanel();
            profiles.Children.Add(MenuActions);
            ProfileControls = profiles;
            StackPanel actions = MenuBlock(menuContent, "Profils", "Profiles");
            actions.Children.Add(profiles);
            ConfigureAutoHideMenu(menu);

            // The last steps apply the shadow and refresh the controls and the timeline readout
            // once the whole tree exists.
            SetShadow(shadow, shadowDensityValue);
            UpdateControls();
            RefreshTimelineReadout();
        }

        /// <summary>The caption of a picture: its place in the sequence and its name, then its labels.</summary>
        Task CaptionAsync(string path)
        {
            // A disposed view or a null path leaves the caption as it is. Either way the method
            // completes synchronously.
            if (disposed || path == null) return Task.FromResult(0);
            // The place is one-based: with position 0 of 12 files, the caption reads "1 / 12 · "
            // followed by the file name, while the tooltip keeps the full path.
            caption.Text = (position + 1) + " / " + paths.Length + " · " + Path.GetFileName(path);
            caption.ToolTip = path;
            RefreshComment();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Whether a step to another picture dissolves: always from black, and except when going back
        /// past the first picture (the jump to the end of a loop is immediate).
        /// </summary>
        bool ShouldAnimateTransition(int direction, int target, bool fromBlack, bool leavingFirst)
        {
            // A dissolve always plays when the screen is black, whatever the direction or target.
            if (fromBlack) return true;
            // Example: direction -1 with leavingFirst gives false even for target 9. Direction +1
            // to target 3 gives true, and any negative target gives false.
            return !(direction < 0 && leavingFirst) && target >= 0;
        }

        /// <summary>Starts the tour at a point of the route chosen by where (its start or its end).</summary>
        Task MoveGalleryTo(Func<GalleryRoute, double> where, int direction)
        {
            // A direction of 0 or more counts as the start of the tour.
            status.Text = direction >= 0 ? BackupUi.T("Départ de la visite.", "Start of the tour.") : BackupUi.T("Fin de la visite.", "End of the tour.");
            // The route function picks the starting time; StartGalleryCore is always called with
            // true here.
            return StartGalleryCore(where, true);
        }

        /// <summary>Moves the tour to the previous or next artwork in visiting order.</summary>
        Task MoveGallery(int direction)
        {
            // Without a route there is no visiting order, so nothing moves.
            if (galleryRoute == null) return Task.FromResult(0);
            // The current picture is turned into its visit number, stepped by direction, then
            // turned back into an artwork index. For example, a picture visited third with
            // direction +1 gives the artwork visited fourth.
            int target = galleryRoute.ArtworkAtVisit(galleryRoute.VisitNumber(position) + direction);
            // A step before the first visit or past the last one gives an index outside the files,
            // and then nothing moves.
            if (target < 0 || target >= paths.Length) return Task.FromResult(0);
            return StartGalleryAtArtwork(target);
        }

        /// <summary>Whether the gallery has an outline to rebuild from the given sliders.</summary>
        bool HasUsableGalleryPolygon(params Slider[] sliders)
        {
            // A null slider counts as usable, so with no sliders at all only the presence of a
            // layout decides. A NaN or infinite value refuses the outline.
            return galleryLayout != null && sliders.All(slider => slider == null
                || !double.IsNaN(slider.Value) && !double.IsInfinity(slider.Value));
        }

        /// <summary>The floor outline of the gallery's walls (a Backrooms house gives its rooms' extent).</summary>
        Point[] galleryPolygonPoints(params Slider[] sliders)
        {
            // For a Backrooms house, the outline is the bounding rectangle of all its rooms. An
            // empty room list makes Min throw InvalidOperationException.
            if (galleryLayout.Backrooms != null)
            {
                var rooms = galleryLayout.Backrooms.Rooms;
                // Example: a room centred at (0, 0) with half sizes 2 by 3 and one at (5, 0) with
                // half sizes 1 by 1 give left -2, right 6, near -3 and far 3.
                double left = rooms.Min(room => room.Center.X - room.HalfWidth), right = rooms.Max(room => room.Center.X + room.HalfWidth);
                double near = rooms.Min(room => room.Center.Y - room.HalfDepth), far = rooms.Max(room => room.Center.Y + room.HalfDepth);
                return new[] { new Point(left, near), new Point(right, near), new Point(right, far), new Point(left, far) };
            }
            // A circular room is a 24-sided polygon with corners 15 degrees apart. It starts at
            // (0, -Radius), and the sixth step lands on (Radius, 0).
            if (galleryLayout.Circular)
                return Enumerable.Range(0, 24).Select(step => new Point(Math.Sin(step * Math.PI / 12) * galleryLayout.Radius,
                    -Math.Cos(step * Math.PI / 12) * galleryLayout.Radius)).ToArray();
            // Otherwise the outline is a rectangle HalfWidth either side of the centre, running
            // from the entrance depth to the rear depth.
            return new[] { new Point(-GalleryLayout.HalfWidth, GalleryLayout.Entrance), new Point(GalleryLayout.HalfWidth, GalleryLayout.Entrance),
                new Point(GalleryLayout.HalfWidth, galleryLayout.Rear), new Point(-GalleryLayout.HalfWidth, galleryLayout.Rear) };
        }

        /// <summary>
        /// Rebuilds the gallery with its surface textures decoded again at the current limit, keeping
        /// the tour where it is, while stillWanted holds.
        /// </summary>
        async Task RenderGallery(Point[] outline, Func<bool, bool> stillWanted)
        {
            // A polygon needs at least three corners; without surface materials there is nothing
            // to reload.
            if (outline == null || outline.Length < 3 || surfaceMaterials == null) return;
            // Index 0 is skipped. Only materials that name an image drop their texture, so they
            // are decoded again at the current limit.
            for (int index = 1; index < surfaceMaterials.Length; index++)
                if (!string.IsNullOrEmpty(surfaceMaterials[index].Image)) surfaceMaterials[index].Texture = null;
            // If the rebuild is no longer wanted, the textures have already been dropped but the
            // gallery is not restarted.
            if (!stillWanted(galleryActive)) return;
            // The route and time are captured before the restart replaces them. Each new route
            // maps the old moment onto itself, and the time starts at 0 when there was no route.
            GalleryRoute oldRoute = galleryRoute;
            double seconds = galleryTime;
            galleryKeepsPhotos = true;
            // ConfigureAwait(true) resumes on the dispatcher thread that owns the view.
            await StartGalleryCore(route => oldRoute == null ? 0 : route.MapTime(oldRoute, seconds), true).ConfigureAwait(true);
        }
    }
}

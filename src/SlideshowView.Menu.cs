/*
 * Builds the slideshow's control menu and how it hides itself, keeps the playback timeline readout
 * up to date, advances the gallery each tick, and reacts to changes in the menu's controls. The
 * menu shares the menuIdle timer, slideshowMenu and lockMenu with its handlers. AddMenuLock has to
 * run before ConfigureAutoHideMenu, because that method subscribes to lockMenu and the idle tick
 * reads MenuLocked. RefreshTimelineReadout turns the opening and closing cards, the gallery route
 * or the classic slide intervals, and the slider's drag state into one estimated total and one
 * elapsed time. It then raises remainingChanged, updates the camcorder, and calls
 * PlaceTimelinePosition to line the elapsed label up with the slider thumb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        private static readonly string[] TransitionKeys = { "none", "fade", "kenburns", "fade-kenburns" };
        private static readonly double[] ShortIntervals = { 0.04, 0.1, 0.2, 0.3, 0.4 };
        /// <summary>
        /// Static initializers run in the order they are written, so ShortIntervals must stay above
        /// this line: ToArray enumerates IntervalValues immediately. The result is 25 options: 0.04
        /// to 0.4, then 0.5 to 10 in half-second steps.
        /// </summary>
        private static readonly TimeOption[] manualIntervals = IntervalValues().Select(n => new TimeOption { Seconds = n }).ToArray();
        /// <summary>
        /// A position in this array is what SurfaceMaterial stores in Tiling, so reordering it
        /// changes which mode existing indexes mean.
        /// </summary>
        private static readonly string[] TextureTilingModes = { "repeat", "mirror", "single" };
        private static readonly GalleryCameraSetting[] CameraMoves =
        {
            GalleryCameraSetting.Pan, GalleryCameraSetting.Tilt, GalleryCameraSetting.Dolly,
            GalleryCameraSetting.Truck, GalleryCameraSetting.Pedestal
        };
        private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> cameraMoveImages =
            new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();

        /// <summary>
        /// The label uses "0.0#" in the current culture: 2 shows as "2.0 s", 0.04 as "0.04 s", and
        /// a comma separator appears in French. ToString returns the label so list controls display
        /// it.
        /// </summary>
        private sealed class TimeOption
        {
            public double Seconds { get; set; }
            public string Label { get { return Seconds.ToString("0.0#", System.Globalization.CultureInfo.CurrentCulture) + " s"; } }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Holds paired start and end values with a total, and each instance has its own Stopwatch,
        /// so every motion measures its elapsed time separately.
        /// </summary>
        internal sealed class Motion
        {
            public double S0, S1, X0, X1, Y0, Y1, Total;
            public readonly Stopwatch Clock = new Stopwatch();
        }

        private sealed class SurfaceMaterial
        {
            internal string Color;
            internal string Image;
            internal double Scale;
            internal int Tiling;
            internal System.Windows.Media.Imaging.BitmapSource Texture;

            /// <summary>
            /// Scale goes through SlideshowGalleryAppearance.TextureScale. An unknown tiling key
            /// makes IndexOf return -1, which Math.Max turns into 0, so it falls back to "repeat".
            /// Texture is not set here and starts null.
            /// </summary>
            internal SurfaceMaterial(string color, string image, double scale, string tiling)
            {
                Color = color;
                Image = image;
                Scale = SlideshowGalleryAppearance.TextureScale(scale);
                Tiling = Math.Max(0, Array.IndexOf(TextureTilingModes, tiling));
            }

            internal string TilingKey { get { return TextureTilingModes[Tiling]; } }
        }

        /// <summary>
        /// Yields the short intervals first, then n / 2.0 for n from 1 to 20, which gives 0.5, 1.0
        /// … 10.
        /// </summary>
        private static IEnumerable<double> IntervalValues()
        {
            foreach (double n in ShortIntervals) yield return n;
            for (int n = 1; n <= 20; n++) yield return n / 2.0;
        }

        /// <summary>
        /// Restarting phase after reading it makes delta the time since the previous tick.
        /// </summary>
        private void TickGallery()
        {
            double delta = phase.Elapsed.TotalSeconds;
            phase.Restart();
            if (galleryFadeRemaining > 0)
            {
                // The dissolve lasts at most 3 s, and opacity is 1 − remaining/3: with remaining 3
                // and delta 0.5, remaining becomes 2.5 and opacity about 0.17. While the dissolve
                // runs, the camera stays at galleryTime.
                double span = Math.Min(galleryFadeRemaining, delta);
                galleryFadeRemaining -= span;
                gallery.Opacity = 1 - (galleryFadeRemaining / 3);
                if (galleryFadeRemaining > 0) { MoveGalleryCamera(galleryTime, false); RefreshTimelineReadout(); return; }
                // Time left over once the dissolve ends goes to the route: remaining 0.2 and delta
                // 0.5 leave 0.3 to advance.
                delta -= span;
            }
            double next = galleryTime + delta;
            // When Loop is set, the time wraps modulo the route duration, so a route of 60 and
            // next 61.2 gives 1.2.
            if (Loop) next %= galleryRoute.Duration;
            MoveGallery(next, false);
            if (galleryTime >= galleryRoute.Duration)
            {
                // At the end of the route a closing card with content is shown; otherwise playback
                // completes.
                if (ClosingCard != null && ClosingCard.HasContent) BeginCard(ClosingCard, true);
                else CompletePlayback();
            }
            UpdateProgress();
        }

        internal static void SetActionColor(Button button, byte red, byte green, byte blue)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(red, green, blue));
            button.Foreground = Brushes.White;
        }

        /// <summary>
        /// Adds a group to parent and returns it, so callers add their controls below the header
        /// row. Docking the header left while LastChildFill is set lets the separator stretch
        /// across the rest of the row as a rule after the title.
        /// </summary>
        private static StackPanel MenuBlock(System.Windows.Controls.Panel parent, string title, string english)
        {
            StackPanel group = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            TextBlock header = new TextBlock
            {
                Text = BackupUi.T(title, english),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 5)
            };
            DockPanel row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(header, Dock.Left);
            row.Children.Add(header);
            row.Children.Add(new Separator { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            group.Children.Add(row);
            parent.Children.Add(group);
            return group;
        }

        /// <summary>
        /// IsChecked is nullable, so only true counts as locked; null is treated as unlocked.
        /// </summary>
        internal bool MenuLocked
        {
            get { return lockMenu.IsChecked == true; }
            set { lockMenu.IsChecked = value; }
        }

        private void AddMenuLock(System.Windows.Controls.Panel row, bool locked)
        {
            lockMenu = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Verrouiller le menu", "Lock menu"),
                IsChecked = locked,
                Margin = new Thickness(0, 0, 10, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Garde le menu affiché. Déverrouillé, il se masque après cinq secondes sans interaction et revient au mouvement de la souris. Il reste visible tant que le curseur le survole. Page précédente l’affiche et Page suivante le masque.", "Keeps the menu visible. When unlocked, it hides after five seconds of inactivity and returns when you move the mouse. It stays visible while you hover over it. Page Up shows the menu and Page Down hides it.", 420);
            row.Children.Add(lockMenu);
        }

        private void ConfigureAutoHideMenu(Border menu)
        {
            slideshowMenu = menu;
            // The view can take focus, which HideSlideshowMenu needs when it calls Focus, but it
            // is left out of the Tab order.
            Focusable = true;
            KeyboardNavigation.SetIsTabStop(this, false);
            // Both checking and unchecking show the menu. RestartMenuDelay then starts the
            // countdown only when the menu is unlocked.
            lockMenu.Checked += (s, e) => ShowSlideshowMenu();
            lockMenu.Unchecked += (s, e) => ShowSlideshowMenu();
            Loaded += (s, e) => ShowSlideshowMenu();
            Unloaded += (s, e) => menuIdle.Stop();
            menu.MouseEnter += (s, e) => menuIdle.Stop();
            menu.MouseLeave += (s, e) => RestartMenuDelay();
            PreviewMouseMove += (s, e) =>
            {
                Point pointer = e.GetPosition(this);
                // Only real pointer movement re-shows the menu; a move event at the same position
                // is ignored. Clearing lastPointer on MouseLeave makes re-entry at the same point
                // count as movement.
                if (lastPointer == pointer) return;
                lastPointer = pointer;
                ShowSlideshowMenu();
            };
            MouseLeave += (s, e) => lastPointer = null;
            PreviewKeyDown += (s, e) =>
            {
                // Keys keep a visible menu alive. Tab also reveals a hidden menu, so focus moving
                // into its controls becomes visible.
                if (slideshowMenu.Visibility == Visibility.Visible || e.Key == Key.Tab) ShowSlideshowMenu();
            };
            menuIdle.Tick += (s, e) =>
            {
                // When the menu is locked or hovered, the timer stops entirely. Mouse capture or
                // an open dropdown only skips this tick, and the still-running timer checks again
                // on the next interval.
                if (MenuLocked || menu.IsMouseOver) { menuIdle.Stop(); return; }
                if (menu.IsMouseCaptureWithin || MenuChoices(menu).Any(combo => combo.IsDropDownOpen)) return;
                HideSlideshowMenu();
            };
        }

        internal bool HandleMenuShortcut(Key key)
        {
            // Key.Prior is Page Up and Key.Next is Page Down. Returning false leaves any other
            // key, or a page key while a dropdown is open, to the control that has it.
            if (key != Key.Prior && key != Key.Next) return false;
            if (MenuChoices(slideshowMenu).Any(combo => combo.IsDropDownOpen)) return false;
            if (key == Key.Prior) ShowSlideshowMenu(); else HideSlideshowMenu();
            return true;
        }

        private void HideSlideshowMenu()
        {
            menuIdle.Stop();
            // Focus moves to the view when it sits inside the menu about to collapse, or outside
            // the view altogether. Focus elsewhere in the view is left alone.
            if (slideshowMenu.IsKeyboardFocusWithin || !IsKeyboardFocusWithin) Focus();
            slideshowMenu.Visibility = Visibility.Collapsed;
        }

        private void ShowSlideshowMenu()
        {
            if (disposed) return;
            slideshowMenu.Visibility = Visibility.Visible;
            RestartMenuDelay();
        }

        private void RestartMenuDelay()
        {
            // Stopping before starting resets the countdown to a full interval. The timer is not
            // started while the menu is locked or hovered.
            menuIdle.Stop();
            if (disposed || MenuLocked || slideshowMenu.IsMouseOver) return;
            menuIdle.Start();
        }

        /// <summary>
        /// Explicit accessors forward to the private remainingChanged delegate, which
        /// RefreshTimelineReadout invokes directly.
        /// </summary>
        internal event Action<double> RemainingChanged
        {
            add { remainingChanged += value; }
            remove { remainingChanged -= value; }
        }

        private void AddPlaybackTimeline(System.Windows.Controls.Panel playback)
        {
            // The whole playthrough is one timebase: title cards, holds and dissolves.
            Grid timeline = new Grid();
            // The slider sits in column 0, row 0, the position label host in row 1 below it, and
            // the total in the auto-width column 1.
            timeline.ColumnDefinitions.Add(new ColumnDefinition());
            timeline.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            timeline.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            timeline.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var read = Ui.Brush("#00D9FF"); var remaining = Ui.Brush("#36D66C");
            progress.Background = read; progress.BorderBrush = remaining;
            // Once the value reaches Maximum on a non-empty range, the border brush takes the same
            // colour as the background; otherwise it keeps the second colour.
            progress.ValueChanged += (s, e) => progress.BorderBrush = e.NewValue >= progress.Maximum && progress.Maximum > progress.Minimum ? read : remaining;
            timeline.Children.Add(progress);
            timelinePositionHost.Children.Add(timelinePosition);
            Grid.SetRow(timelinePositionHost, 1);
            timeline.Children.Add(timelinePositionHost);
            Grid.SetColumn(timelineTotal, 1);
            HelpTips.Tip(timelineTotal, "Durée totale estimée d’un passage, génériques compris.", "Estimated length of one playthrough, including title cards.", 420);
            timeline.Children.Add(timelineTotal);
            playback.Children.Add(timeline);
            timelinePositionHost.SizeChanged += (s, e) => PlaceTimelinePosition();
            timelinePosition.SizeChanged += (s, e) => PlaceTimelinePosition();
            progress.Loaded += (s, e) => RefreshTimelineReadout();
        }

        /// <summary>
        /// Slide 0 starts at 0 and slide 1 after the opening fade plus one interval; each later
        /// slide adds one interval plus one fade. With interval 4, fade 1 and opening fade 3, slide
        /// 2 starts at 3 + 8 + 1 = 12.
        /// </summary>
        private double ClassicTimelineStart(int index, double openingFade)
        {
            return index > 0 ? openingFade + index * EffectiveInterval + (index - 1) * EffectiveFade : 0;
        }

        internal void RefreshTimelineReadout()
        {
            // Returns early until the mode and interval controls exist.
            if (galleryMode == null || IntervalChoice == null) return;
            double opening = OpeningCard == null ? 0 : OpeningCard.Duration;
            double closing = ClosingCard == null ? 0 : ClosingCard.Duration;
            if (GalleryEnabled && closing > 0) closing += 5;
            // The 3 s opening fade is counted only when there is an opening card; it matches the
            // dissolve length used in TickGallery.
            double openingFade = opening > 0 ? 3 : 0;
            double playback = 0, elapsed = 0;
            bool timed = true;
            if (paths.Length > 0)
            {
                if (GalleryEnabled)
                {
                    if (galleryRoute != null)
                    {
                        // With an opening card, route time before galleryRoute.OpeningStart is
                        // left out of both playback and elapsed.
                        double play = opening > 0 ? galleryRoute.OpeningStart : 0;
                        playback = openingFade + Math.Max(0, galleryRoute.Duration - play);
                        // During a drag the slider maps proportionally onto the route: 10
                        // pictures, value 5 and duration 80 give 40 s.
                        double at = draggingProgress ? galleryRoute.Duration * progress.Value / paths.Length : galleryTime;
                        // Outside a drag, only the part of the opening fade already shown counts.
                        double fade = draggingProgress ? openingFade : Math.Max(0, openingFade - galleryFadeRemaining);
                        elapsed = opening + fade + Math.Max(0, at - play);
                    }
                    else if (finalCard) playback = closingGalleryPictureSeconds;
                    else timed = false;
                }
                else
                {
                    // The total is the last slide's start plus its segment, and a single picture
                    // uses the opening fade instead of a fade. Three pictures with the numbers
                    // above give 12 + 4 + 1 = 17.
                    playback = ClassicTimelineStart(paths.Length - 1, openingFade) + EffectiveInterval + (paths.Length == 1 ? openingFade : EffectiveFade);
                    // While dragging, the integer part of the slider value is the slide index,
                    // capped at the last slide.
                    int visible = draggingProgress ? Math.Min(paths.Length - 1, (int)progress.Value) : this.position;
                    if (visible >= 0)
                    {
                        double segment = EffectiveInterval + (visible == 0 ? openingFade : EffectiveFade);
                        // While dragging, the fractional part of the value is scaled by the
                        // segment length. Otherwise phase's elapsed time is used, plus
                        // progressFadeSeconds when no fade is running.
                        double segmentElapsed = draggingProgress ? (progress.Value - visible) * segment : phase.Elapsed.TotalSeconds + (fading ? 0 : progressFadeSeconds);
                        elapsed = opening + ClassicTimelineStart(visible, openingFade) + Math.Min(segment, segmentElapsed);
                    }
                }
            }
            double estimated = paths.Length == 0 ? 0 : opening + playback + closing;
            // Slider ends, a finished playback and an active card override the computed elapsed
            // time. A card's time is offset by opening + playback only when it is the final card.
            if (draggingProgress && progress.Value <= progress.Minimum) elapsed = 0;
            else if (draggingProgress && progress.Value >= progress.Maximum) elapsed = estimated;
            else if (!draggingProgress && ended) elapsed = estimated;
            else if (!draggingProgress && activeCard != null) elapsed = (finalCard ? opening + playback : 0) + Math.Min(ActiveCardDuration, CardElapsed);
            if (timed) elapsed = Math.Min(estimated, elapsed);
            // Listeners get NaN when the length is unknown, zero, or looping.
            if (remainingChanged != null) remainingChanged(timed && estimated > 0 && !Loop ? estimated - elapsed : double.NaN);
            camcorder.Visibility = CamcorderEnabled && paths.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (camcorder.Visibility == Visibility.Visible) camcorder.Update(elapsed, timed && estimated > 0 ? elapsed / estimated : 0);
            // A total of -1 marks an untimed run, shown as "—". The total is rounded half away
            // from zero while the position is floored, so 17.5 and 12.9 show as 18 and 12.
            long total = timed ? (long)Math.Round(estimated, MidpointRounding.AwayFromZero) : -1;
            long position = (long)Math.Max(0, Math.Floor(elapsed));
            // At the end the position snaps to the total, so both readouts agree instead of
            // showing 17 against 18.
            if (timed && (ended || (draggingProgress && progress.Value >= progress.Maximum))) position = total;
            // The cached values mean the text changes only when the whole seconds change.
            if (lastTimelineTotal != total)
            {
                lastTimelineTotal = total;
                timelineTotal.Text = timed ? "≈ " + SlideshowVideo.DurationText(total) : "—";
            }
            if (lastTimelinePosition != position)
            {
                lastTimelinePosition = position;
                timelinePosition.Text = SlideshowVideo.DurationText(position);
            }
            PlaceTimelinePosition();
        }

        private void PlaceTimelinePosition()
        {
            if (!progress.IsLoaded || progress.ActualWidth <= 0) return;
            double range = progress.Maximum - progress.Minimum;
            double ratio = range > 0 ? (progress.Value - progress.Minimum) / range : 0;
            // Without a usable template track, the label centres proportionally across the slider
            // width.
            double centre = progress.ActualWidth * ratio;
            Track track = progress.Template == null ? null : progress.Template.FindName("PART_Track", progress) as Track;
            if (track != null && track.Thumb != null && track.ActualWidth > 0)
            {
                double half = track.Thumb.ActualWidth / 2;
                // The thumb centre moves from half a thumb in to half a thumb short of the end,
                // offset by where the track sits in the host. A track 200 wide at x 10 with a
                // 10-wide thumb at ratio 0.5 gives 10 + 5 + 95 = 110.
                centre = track.TranslatePoint(new Point(0, 0), timelinePositionHost).X + half + (track.ActualWidth - 2 * half) * ratio;
            }
            double width = timelinePosition.ActualWidth;
            // Clamping keeps the label inside the host: with a host 300 wide and a label 40 wide,
            // left stays between 0 and 260.
            double left = Math.Max(0, Math.Min(timelinePositionHost.ActualWidth - width, centre - width / 2));
            if (Canvas.GetLeft(timelinePosition) != left) Canvas.SetLeft(timelinePosition, left);
        }

        private void Pictures_SizeChanged(object s, SizeChangedEventArgs e) { ApplyMotion(); }
        /// <summary>
        /// Stopping the timer and phase freezes playback while the thumb is held.
        /// </summary>
        private void Progress_DragStarted(object s, DragStartedEventArgs e) { draggingProgress = true; timer.Stop(); phase.Stop(); }
        private void Progress_DragCompleted(object s, DragCompletedEventArgs e) { draggingProgress = false; Seek(); }
        private void Progress_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            // updatingProgress suppresses the handler when code sets the value. During a drag only
            // the readout refreshes, and the seek waits for DragCompleted.
            if (updatingProgress) return;
            RefreshTimelineReadout();
            if (!draggingProgress) Seek();
        }
        private void ShowPrevious() { Move(-1); }

        private void Play_Loaded(object s, RoutedEventArgs e)
        {
            // Reserve both labels' widest state: changing the caption alone must not shift
            // the rest of the playback controls.
            object current = play.Content;
            // Each caption is measured with unlimited space, and the widest rounded-up width,
            // never below the existing MinWidth, becomes the new minimum before the current
            // content is restored.
            double width = play.MinWidth;
            foreach (string label in new[] { BackupUi.T("⏸ Pause", "⏸ Pause"), BackupUi.T("▶ Lire", "▶ Play") })
            {
                play.Content = label;
                play.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = Math.Max(width, Math.Ceiling(play.DesiredSize.Width));
            }
            play.Content = current;
            play.MinWidth = width;
        }
        private void Close_Click(object s, RoutedEventArgs e) { if (closeWindow != null) closeWindow(); }
        private void ShowNext() { Move(1); }

        private static TimeOption NewTimeOption(double n) { return new TimeOption { Seconds = n }; }
        private void DurationMode_SelectionChanged(object s, SelectionChangedEventArgs e) { UpdateDurationMode(); RefreshKenBurns(); }
        private void BpmBox_LostFocus(object s, RoutedEventArgs e) { Bpm = Bpm; }
        private void BpmBox_TextChanged(object s, TextChangedEventArgs e) { if (BpmMode) UpdateIntervalChoice(); if (!fading) ScheduleTick(); }
        private void TransitionChoice_SelectionChanged(object s, SelectionChangedEventArgs e) { FadeChoice.IsEnabled = UsesFade; UpdateDurationMode(); RefreshKenBurns(); }

        private void IntervalChoice_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            TimeOption option = IntervalChoice.SelectedItem as TimeOption;
            // In BPM mode the list does not set manualInterval. The tick is rescheduled unless a
            // fade is running.
            if (BpmMode || option == null) return;
            manualInterval = option.Seconds;
            if (!fading) ScheduleTick();
        }

        private void LoopBox_Changed()
        {
            // The refresh is queued at Background priority, so it runs after the dispatcher's
            // higher-priority pending work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
            {
                RefreshTimelineReadout();
            }));
        }

        private void FadeChoice_SelectionChanged(object s, SelectionChangedEventArgs e) { RefreshTimelineReadout(); }
        private void GalleryBpmBox_TextChanged(object s, TextChangedEventArgs e) { RefreshTimelineReadout(); }
        private void GalleryMode_SelectionChanged(object s, SelectionChangedEventArgs e) { RefreshTimelineReadout(); }
        private void Timer_Tick(object s, EventArgs e) { Tick(); }

        private double CameraValueAt(GalleryCameraSetting lane, double seconds)
        {
            return cameraTimeline.ValueAt(lane, seconds);
        }
        /// <summary>
        /// Replacing the keys means later CameraValueAt calls read the draft values.
        /// </summary>
        private void PreviewCameraKeys(GalleryCameraKey[] draft) { cameraTimeline.SetKeys(draft); }
    }
}

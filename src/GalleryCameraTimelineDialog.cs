/*
 * Runs a modal WPF editor for camera keys and returns the edited list. Edit copies the keys into a
 * Page, then lays out the lane, zoom and preview controls, a scrolling canvas and a row of key
 * fields and buttons. Its closures share the page, the selected key and the total length. seek
 * moves the playhead, refreshes the fields, redraws and asks the caller for a preview frame. Every
 * key change calls push, which hands the caller a fresh copy of all keys. After closing, Edit
 * reports the view settings through an out parameter and returns the sorted keys only when OK was
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ExplorateurPlus
{
    /// <summary>
    /// The camera timeline editor: one lane per setting, keys placed on the clip's clock with their
    /// value and easing, the artwork stops shown as bands, and a playhead that previews the frame.
    /// </summary>
    internal static class GalleryCameraTimelineDialog
    {
        /// <summary>What the editor shows while it runs; SamplePathTime places a clip time on the route.</summary>
        internal sealed class Page
        {
            /// <summary>
            /// The lane the canvas and key fields show; keys of other lanes stay in Keys untouched.
            /// </summary>
            internal GalleryCameraSetting Lane;
            /// <summary>
            /// Clip time in seconds, always clamped between 0 and the total.
            /// </summary>
            internal double Playhead;
            /// <summary>
            /// Working copies: Edit copies keys in and push copies them out, so the caller's array
            /// is never modified.
            /// </summary>
            internal List<GalleryCameraKey> Keys;

            /// <summary>
            /// The route time that a clip time shows, as SeekCameraTimeline places the preview: the
            /// route runs from start on the clip clock to span; after an opening card the tour shows
            /// no time before its OpeningStart, and after span it waits at its end.
            /// </summary>
            internal double SamplePathTime(GalleryRoute route, double clipSeconds, double opening, double start, double span)
            {
                // At or after span the route's end is shown.
                if (clipSeconds >= span) return route.Duration;
                // Otherwise it is the clip time minus start, clamped to the route length, and
                // never below OpeningStart when there is an opening. With start 2, opening 3 and
                // OpeningStart 1.5, clip time 3 gives max(1.5, min(Duration, 1)) = 1.5.
                return Math.Max(opening > 0 ? route.OpeningStart : 0, Math.Min(route.Duration, clipSeconds - start));
            }
        }

        /// <summary>
        /// Lanes without a label here show their enum name.
        /// </summary>
        private static string Name(GalleryCameraSetting setting)
        {
            switch (setting)
            {
                case GalleryCameraSetting.Distance: return L10n.T("Recul");
                case GalleryCameraSetting.Framing: return L10n.T("Cadrage automatique");
                case GalleryCameraSetting.Darkness: return L10n.T("Luminosité");
                default: return setting.ToString();
            }
        }

        /// <summary>
        /// A key's index in this array is its index in the easing combo box, and index 0 is the
        /// default for a new key. The Hold variants after AutoBezier show their enum names.
        /// </summary>
        private static readonly GalleryKeyInterpolation[] easings =
        {
            GalleryKeyInterpolation.EasyEase, GalleryKeyInterpolation.Linear, GalleryKeyInterpolation.EaseIn,
            GalleryKeyInterpolation.EaseOut, GalleryKeyInterpolation.Hold, GalleryKeyInterpolation.AutoBezier,
            GalleryKeyInterpolation.HoldEaseIn, GalleryKeyInterpolation.HoldEaseOut, GalleryKeyInterpolation.HoldLinearIn,
            GalleryKeyInterpolation.HoldLinearOut
        };

        private static string EasingName(GalleryKeyInterpolation easing)
        {
            switch (easing)
            {
                case GalleryKeyInterpolation.EasyEase: return L10n.T("Lissé");
                case GalleryKeyInterpolation.Linear: return L10n.T("Linéaire");
                case GalleryKeyInterpolation.EaseIn: return L10n.T("Accélération");
                case GalleryKeyInterpolation.EaseOut: return L10n.T("Décélération");
                case GalleryKeyInterpolation.Hold: return L10n.T("Maintien");
                case GalleryKeyInterpolation.AutoBezier: return L10n.T("Bézier auto");
                default: return easing.ToString();
            }
        }

        /// <summary>A lane's value with no key: the neutral camera, the standard distance, framing on.</summary>
        private static double Neutral(GalleryCameraSetting lane)
        {
            // Any lane outside these three starts at 0.
            return lane == GalleryCameraSetting.Distance ? 1.8 : lane == GalleryCameraSetting.Framing ? 1 : lane == GalleryCameraSetting.Darkness ? 3 : 0;
        }

        /// <summary>The value of a lane at a time from the draft keys: the last key at or before it.</summary>
        private static double ValueAt(IEnumerable<GalleryCameraKey> keys, GalleryCameraSetting lane, double seconds)
        {
            // Values step; they are not interpolated. With keys at 2 s (value 1) and 5 s (value
            // 3), time 4 gives 1 and time 5 gives 3. Before the first key the neutral value
            // applies. Keys at the same second keep the later one in list order, since OrderBy is
            // stable.
            GalleryCameraKey last = keys.Where(key => key.Setting == lane && key.Seconds <= seconds).OrderBy(key => key.Seconds).LastOrDefault();
            return last == null ? Neutral(lane) : last.Value;
        }

        /// <summary>
        /// Edits the keys; the edited copy on OK, null when cancelled. view receives the editor's
        /// lane, zoom, preview resolution and window place, to open the same way next time.
        /// </summary>
        internal static GalleryCameraKey[] Edit(Window owner, GalleryCameraSetting setting, GalleryCameraKey[] keys, double total,
            double playhead, Func<Page, double, double> pathTime, Action<GalleryCameraKey[]> edited, Action<double> preview,
            IEnumerable<GalleryArtworkStop> stops, Action<int> previewResolution, GalleryTimelineViewState state,
            out GalleryTimelineViewState view)
        {
            state = state ?? new GalleryTimelineViewState();
            // Null keys are dropped and the rest copied; the playhead is clamped to the clip.
            var page = new Page
            {
                Lane = setting, Playhead = Math.Max(0, Math.Min(total, playhead)),
                Keys = (keys ?? new GalleryCameraKey[0]).Where(key => key != null).Select(key => key.Copy()).ToList()
            };
            GalleryArtworkStop[] bands = (stops ?? Enumerable.Empty<GalleryArtworkStop>()).ToArray();
            // Zoom is pixels per second. Unset or non-positive saved values fall back to 20 px/s
            // and a preview divisor of 1.
            int zoom = state.Zoom > 0 ? state.Zoom : 20, divisor = state.PreviewDivisor > 0 ? state.PreviewDivisor : 1;
            GalleryCameraKey selected = null;

            Window dialog = Ui.Dialog(owner, L10n.T("Timeline de la caméra"), 900);
            SavedWindowBounds.Restore(dialog, state.Window);
            var page_ = new DockPanel { Margin = new Thickness(12) };
            dialog.Content = page_;

            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(top, Dock.Top);
            page_.Children.Add(top);
            // Items follow LaneOrder, so a selected index maps back to a lane through the same
            // array. A negative lane row falls back to the first item.
            var lanes = new ComboBox { ItemsSource = GalleryCameraTimeline.LaneOrder.Select(Name).ToArray(), Width = 170, Margin = new Thickness(0, 0, 12, 4),
                SelectedIndex = Math.Max(0, GalleryCameraTimeline.LaneRow(setting)) };
            top.Children.Add(lanes);
            var zoomChoice = new Slider { Minimum = 4, Maximum = 120, Value = zoom, Width = 140, Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            top.Children.Add(new TextBlock { Text = L10n.T("Zoom"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4) });
            top.Children.Add(zoomChoice);
            // A divisor of 4 or more selects 1/4, 2 or 3 selects 1/2, anything else 1/1.
            var resolution = new ComboBox { ItemsSource = new[] { "1/1", "1/2", "1/4" }, Width = 70, Margin = new Thickness(0, 0, 12, 4),
                SelectedIndex = divisor >= 4 ? 2 : divisor >= 2 ? 1 : 0 };
            top.Children.Add(new TextBlock { Text = L10n.T("Aperçu"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4) });
            top.Children.Add(resolution);
            var clock = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4), MinWidth = 200 };
            top.Children.Add(clock);

            var keyRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(keyRow, Dock.Bottom);
            var valueBox = new TextBox { Width = 70, Margin = new Thickness(6, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            var easing = new ComboBox { ItemsSource = easings.Select(EasingName).ToArray(), Width = 150, Margin = new Thickness(6, 0, 12, 4), SelectedIndex = 0 };
            var framingReturn = new CheckBox { Content = L10n.T("Revenir au cadrage"), Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            keyRow.Children.Add(new TextBlock { Text = L10n.T("Valeur"), VerticalAlignment = VerticalAlignment.Center });
            keyRow.Children.Add(valueBox);
            keyRow.Children.Add(new TextBlock { Text = L10n.T("Interpolation"), VerticalAlignment = VerticalAlignment.Center });
            keyRow.Children.Add(easing);
            keyRow.Children.Add(framingReturn);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var bottom = new StackPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            bottom.Children.Add(keyRow);
            bottom.Children.Add(buttons);
            page_.Children.Add(bottom);

            var canvas = new Canvas { Height = 120, Background = new SolidColorBrush(Color.FromRgb(28, 30, 34)), ClipToBounds = true };
            var scroller = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Added last, so the DockPanel gives it the space left between the top row and the
            // bottom rows.
            page_.Children.Add(scroller);

            // Sends a copy of every lane's keys, then previews the current playhead so the frame
            // reflects the change.
            Action push = () => { edited(page.Keys.Select(key => key.Copy()).ToArray()); preview(page.Playhead); };
            // Declared before seek so that closure can call it; it is assigned below, before any
            // event can run.
            Action draw = null;
            Action showKey = () =>
            {
                // A key is selected when it is on the current lane within one millisecond of the
                // playhead. Keys are stored rounded to milliseconds, so seeking onto a key with
                // jump selects it.
                selected = page.Keys.FirstOrDefault(key => key.Setting == page.Lane && Math.Abs(key.Seconds - page.Playhead) < 1e-3);
                // With no key here, the box shows the held value from ValueAt and the easing
                // resets to the first entry.
                double value = selected != null ? selected.Value : ValueAt(page.Keys, page.Lane, page.Playhead);
                valueBox.Text = value.ToString("0.##", CultureInfo.CurrentCulture);
                easing.SelectedIndex = selected == null ? 0 : Math.Max(0, Array.IndexOf(easings, selected.Interpolation));
                framingReturn.IsChecked = selected != null && selected.ReturnsToFraming;
                // Return-to-framing is offered only on lanes that IsCameraMove accepts; elsewhere
                // setKey saves it as false.
                framingReturn.IsEnabled = GalleryCameraKey.IsCameraMove(page.Lane);
                clock.Text = SlideshowTimecode(page.Playhead) + " / " + SlideshowTimecode(total)
                    + (pathTime == null ? "" : " · " + L10n.T("parcours") + " " + pathTime(page, page.Playhead).ToString("0.0", CultureInfo.CurrentCulture) + " s");
            };
            Action<double> seek = seconds =>
            {
                page.Playhead = Math.Max(0, Math.Min(total, seconds));
                showKey(); draw(); preview(page.Playhead);
            };
            // Rebuilds the whole canvas each time, with a 10 px left margin and one second per
            // zoom step. At zoom 20 a 30 s clip gives a 620 px canvas. A key at 4 s has its 10 px
            // diamond placed at 85, so after the 45° turn about its centre it sits on x = 90. The
            // playhead line at that time is centred on x = 90 too.
            draw = () =>
            {
                canvas.Children.Clear();
                double scale = zoomChoice.Value;
                // Never narrower than 200 px, even for a very short clip.
                canvas.Width = Math.Max(200, total * scale + 20);
                foreach (GalleryArtworkStop band in bands)
                {
                    // Bands are drawn first, so ticks, keys and the playhead paint over them.
                    var stopBand = new Rectangle { Width = Math.Max(1, (band.End - band.Start) * scale), Height = 120, Fill = new SolidColorBrush(Color.FromArgb(60, 90, 160, 220)) };
                    Canvas.SetLeft(stopBand, 10 + band.Start * scale);
                    canvas.Children.Add(stopBand);
                }
                // Ticks fall every second at 20 px/s or more, otherwise every 5 s; multiples of 10
                // s are drawn taller.
                for (int second = 0; second <= total; second += scale >= 20 ? 1 : 5)
                {
                    var tick = new Rectangle { Width = 1, Height = second % 10 == 0 ? 14 : 7, Fill = Brushes.Gray };
                    Canvas.SetLeft(tick, 10 + second * scale);
                    canvas.Children.Add(tick);
                }
                foreach (GalleryCameraKey key in page.Keys.Where(key => key.Setting == page.Lane))
                {
                    var mark = new Rectangle { Width = 10, Height = 10, Fill = ReferenceEquals(key, selected) ? Brushes.Gold : new SolidColorBrush(Color.FromRgb(235, 60, 72)),
                        RenderTransform = new RotateTransform(45, 5, 5), ToolTip = key.Value.ToString("0.##", CultureInfo.CurrentCulture) };
                    Canvas.SetLeft(mark, 5 + key.Seconds * scale);
                    Canvas.SetTop(mark, 55);
                    canvas.Children.Add(mark);
                }
                var head = new Rectangle { Width = 2, Height = 120, Fill = Brushes.White };
                Canvas.SetLeft(head, 10 + page.Playhead * scale - 1);
                canvas.Children.Add(head);
            };
            // The inverse of the drawing: x minus the 10 px margin, over the zoom. seek clamps
            // clicks left of the margin or past the end.
            canvas.MouseLeftButtonDown += (s, e) => seek((e.GetPosition(canvas).X - 10) / zoomChoice.Value);
            canvas.MouseMove += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) seek((e.GetPosition(canvas).X - 10) / zoomChoice.Value); };
            // Changing lane keeps the playhead but reselects the key and redraws.
            lanes.SelectionChanged += (s, e) => { page.Lane = GalleryCameraTimeline.LaneOrder[Math.Max(0, lanes.SelectedIndex)]; showKey(); draw(); };
            zoomChoice.ValueChanged += (s, e) => draw();
            // Only tells the caller; the divisor is read again when the view state is built.
            resolution.SelectionChanged += (s, e) => previewResolution(resolution.SelectedIndex == 2 ? 4 : resolution.SelectedIndex == 1 ? 2 : 1);

            // Accepts a comma or a dot as the decimal mark, so "1,5" and "1.5" both give 1.5.
            // Other text leaves the keys alone and refocuses the box. With no key at the playhead,
            // a new one is created at the playhead rounded to milliseconds; otherwise the selected
            // key is updated in place.
            Action setKey = () =>
            {
                double value;
                if (!double.TryParse((valueBox.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { valueBox.Focus(); return; }
                if (selected == null)
                {
                    selected = new GalleryCameraKey { Setting = page.Lane, Seconds = Math.Round(page.Playhead, 3) };
                    page.Keys.Add(selected);
                }
                selected.Value = value;
                selected.Interpolation = easings[Math.Max(0, easing.SelectedIndex)];
                selected.ReturnsToFraming = framingReturn.IsEnabled && framingReturn.IsChecked == true;
                // A hand-set key no longer counts as generated, so the stop keys action will not
                // remove it.
                selected.GeneratedAtStop = false;
                push(); showKey(); draw();
            };
            Action removeKey = () =>
            {
                // Nothing happens when no key of this lane sits at the playhead.
                if (selected == null) return;
                page.Keys.Remove(selected);
                push(); showKey(); draw();
            };
            Action<int> jump = direction =>
            {
                // Skips keys within 1 ms of the playhead, so a key sitting on it is not chosen
                // again. Nothing happens past the first or last key.
                var times = page.Keys.Where(key => key.Setting == page.Lane).Select(key => key.Seconds).OrderBy(t => t).ToArray();
                double[] candidates = direction > 0 ? times.Where(t => t > page.Playhead + 1e-3).ToArray() : times.Where(t => t < page.Playhead - 1e-3).ToArray();
                if (candidates.Length > 0) seek(direction > 0 ? candidates.First() : candidates.Last());
            };
            // Keys at each artwork stop keep the lane's value through the stop, with the easings the
            // last use chose for a stop's start and end.
            Action keysAtStops = () =>
            {
                // Replaces only this lane's generated keys, so pressing it twice does not
                // duplicate them; hand-set keys stay.
                page.Keys.RemoveAll(key => key.Setting == page.Lane && key.GeneratedAtStop);
                foreach (GalleryArtworkStop band in bands)
                {
                    // Read after the removal, so the value comes from hand-set keys and the keys
                    // just added for earlier stops. With a key of 2.5 at 1 s and stops at 4–6 s
                    // and 9–12 s, all four new keys hold 2.5.
                    double value = ValueAt(page.Keys, page.Lane, band.Start);
                    page.Keys.Add(new GalleryCameraKey { Setting = page.Lane, Seconds = Math.Round(band.Start, 3), Value = value,
                        Interpolation = state.StopStartInterpolation, GeneratedAtStop = true });
                    page.Keys.Add(new GalleryCameraKey { Setting = page.Lane, Seconds = Math.Round(band.End, 3), Value = value,
                        Interpolation = state.StopEndInterpolation, GeneratedAtStop = true });
                }
                push(); showKey(); draw();
            };
            foreach (var action in new[] {
                Tuple.Create(L10n.T("◀ Clé précédente"), (Action)(() => jump(-1))),
                Tuple.Create(L10n.T("Clé suivante ▶"), (Action)(() => jump(1))),
                Tuple.Create(L10n.T("Poser la clé"), setKey),
                Tuple.Create(L10n.T("Supprimer la clé"), removeKey),
                Tuple.Create(L10n.T("Clés aux arrêts"), keysAtStops) })
                keyRow.Children.Add(Ui.Button(action.Item1, action.Item2));
            // Enter in the value box sets the key; marking it handled stops further processing of
            // that key press.
            valueBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { setKey(); e.Handled = true; } };

            bool confirmed = false;
            var ok = new Button { Content = L10n.T("OK"), IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 8, 8, 0) };
            ok.Click += (s, e) => { confirmed = true; dialog.Close(); };
            var cancel = new Button { Content = L10n.T("Annuler"), IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            SavedWindowBounds bounds = null;
            // Captured on every close, whether through OK, Cancel or the window frame.
            dialog.Closing += (s, e) => bounds = SavedWindowBounds.Capture(dialog);
            // The first draw waits for Loaded; the scroll puts the playhead about 200 px from the
            // left edge.
            dialog.Loaded += (s, e) => { showKey(); draw(); scroller.ScrollToHorizontalOffset(Math.Max(0, page.Playhead * zoomChoice.Value - 200)); };
            // Applied before showing because the combo box raises no change for its initial index.
            if (divisor > 1) previewResolution(divisor);
            dialog.ShowDialog();

            // Reported whether OK or Cancel was used. The window place falls back to the saved one
            // when none was captured, and the stop easings pass through unchanged.
            view = new GalleryTimelineViewState
            {
                Lane = page.Lane, Zoom = (int)Math.Round(zoomChoice.Value),
                PreviewDivisor = resolution.SelectedIndex == 2 ? 4 : resolution.SelectedIndex == 1 ? 2 : 1,
                Window = bounds ?? state.Window, StopStartInterpolation = state.StopStartInterpolation, StopEndInterpolation = state.StopEndInterpolation
            };
            // Sorted by setting, then time.
            return confirmed ? page.Keys.OrderBy(key => key.Setting).ThenBy(key => key.Seconds).ToArray() : null;
        }

        /// <summary>
        /// Under an hour the format is m:ss.f, otherwise h:mm:ss.f, and negatives show as zero.
        /// 75.26 s gives 1:15.2 and 3725 s gives 1:02:05.0.
        /// </summary>
        private static string SlideshowTimecode(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss\.f", CultureInfo.InvariantCulture) : time.ToString(@"m\:ss\.f", CultureInfo.InvariantCulture);
        }
    }
}

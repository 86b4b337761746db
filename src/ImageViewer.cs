/*
 * Decides which files open in the built-in viewer, decodes them with their orientation tag
 * applied, and runs the viewer window. Show builds a list of images and videos from the pane's
 * items and opens a ViewerWindow on the clicked one. The window keeps that list and a current
 * index, and every move goes through LoadAsync, which decodes off the UI thread, skips entries
 * that cannot be shown and resets zoom and turn. Fit, ActualSize, Zoom and drags change only the
 * scale and offsets, and Place turns these, with the turn, into the image's render transform.
 * Deleting, playing a video, the slideshow and status messages go through ImageViewerHost
 * callbacks, each skipped when null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    /// <summary>
    /// The built-in image viewer opened by a double-click on an image. It moves through the pane's
    /// images and videos in display order and skips what cannot be shown; a video shows its middle
    /// frame and Enter plays it. Wheel, + and − zoom under the pointer, 0 fits, 1 is actual size, a
    /// drag moves an enlarged picture. Ctrl+R / Ctrl+Shift+R turn it, Ctrl+S writes the turn into a
    /// JPEG or TIFF as its orientation tag. F11 or a double-click: full screen; I: information; F5:
    /// slideshow; Ctrl+C: copy; Ctrl+P: print; Del / Shift+Del: delete; Ctrl+E: Windows app; Esc
    /// leaves full screen, then closes.
    /// </summary>
    internal static class ImageViewer
    {
        /// <summary>Set from the preferences: double-clicked images then open in the Windows app.</summary>
        internal static bool UseWindowsViewer { get; set; }

        /// <summary>An image file that the Windows imaging codecs can decode (vector SVG cannot).</summary>
        internal static bool Handles(FileItem item)
        {
            // Folders, network shares and items without a path are refused before the extension is
            // looked at.
            return item != null && !item.IsDirectory && !item.IsNetworkShare && !string.IsNullOrEmpty(item.FullPath)
                && IsImagePath(item.FullPath);
        }

        private static bool IsImagePath(string path)
        {
            // The kind must be reported as an image, and the extension must not be .svg, compared
            // without regard to case.
            return MediaHints.Kind(path) == "Image" && !string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The clockwise turn, in degrees, that the EXIF orientation tag asks for: 3 gives 180, 6
        /// gives 90, 8 gives 270; mirrored values turn as their unmirrored neighbours. No tag, or no
        /// readable metadata, gives 0.
        /// </summary>
        internal static int OrientationAngle(BitmapFrame frame)
        {
            // Mirrored values share a case with their neighbour, so the mirroring itself is
            // dropped; any other value, 1 included, gives 0.
            switch (OrientationTag(frame))
            {
                case 3: case 4: return 180;
                case 5: case 6: return 90;
                case 7: case 8: return 270;
                default: return 0;
            }
        }

        /// <summary>
        /// Tried in order: the JPEG location of the tag, then the TIFF location, then the Windows
        /// property name. The first query that yields a value wins.
        /// </summary>
        private static readonly string[] orientationQueries = { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}", "System.Photo.Orientation" };

        private static int OrientationTag(BitmapFrame frame)
        {
            BitmapMetadata metadata;
            // Reading Metadata can throw for formats without metadata support; that counts as no
            // tag.
            try { metadata = frame == null ? null : frame.Metadata as BitmapMetadata; }
            catch (NotSupportedException) { return 0; }
            catch (InvalidOperationException) { return 0; }
            if (metadata == null) return 0;
            foreach (string query in orientationQueries)
            {
                try
                {
                    object value = metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
                    // A value that cannot be read or converted is passed over, and the next query
                    // is tried.
                    if (value != null) return Convert.ToInt32(value);
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException) { }
            }
            return 0;
        }

        /// <summary>The picture decoded once and frozen, turned as its orientation tag asks.</summary>
        internal static BitmapSource Decode(string path)
        {
            // The sharing flags let other programs keep writing, renaming or deleting the file
            // while it is read.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // OnLoad decodes everything before the using block closes the stream, so the
                // bitmap no longer needs the file.
                BitmapFrame frame = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                int angle = OrientationAngle(frame);
                // A tag of 6, for instance, gives 90, and the frame is wrapped in a clockwise
                // TransformedBitmap, so a photo stored sideways shows upright.
                BitmapSource result = angle == 0 ? (BitmapSource)frame : new TransformedBitmap(frame, new RotateTransform(angle));
                // Frozen so that the bitmap, decoded on a worker thread by LoadAsync, can be used
                // on the window's thread.
                result.Freeze();
                return result;
            }
        }

        internal static void Show(Window owner, List<FileItem> items, string path, ImageViewerHost host)
        {
            // Keeps only images the codecs can decode and videos, in the pane's order, as full
            // paths.
            var shown = items.Where(item => !item.IsDirectory && !item.IsNetworkShare && !string.IsNullOrEmpty(item.FullPath)
                && (IsImagePath(item.FullPath) || MediaHints.Kind(item.FullPath) == "Vidéo")).Select(item => item.FullPath).ToList();
            int index = shown.FindIndex(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));
            // The opened file is not among them, as when it was filtered out. It is put first so
            // the viewer always starts on it.
            if (index < 0) { shown.Insert(0, path); index = 0; }
            // A host with no callbacks stands in when none is given, so the window's code can use
            // host without checking it for null.
            var window = new ViewerWindow(owner, shown, index, host ?? new ImageViewerHost());
            window.Show();
        }

        private sealed class ViewerWindow : Window
        {
            /// <summary>
            /// The entries to browse. DeleteCurrent removes entries from this list, and index
            /// points into it while it is not empty.
            /// </summary>
            private readonly List<string> paths;
            private readonly ImageViewerHost host;
            private int index;
            /// <summary>
            /// Stretch.Fill, with Width and Height set to the pixel size in Place and the origin at
            /// the top left, so all placement comes from the render transform.
            /// </summary>
            private readonly Image image = new Image { Stretch = Stretch.Fill, RenderTransformOrigin = new Point(0, 0) };
            /// <summary>
            /// ClipToBounds keeps an enlarged picture inside the stage. The transparent background
            /// lets clicks, drags and the wheel register over empty parts too.
            /// </summary>
            private readonly Canvas stage = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
            private readonly TextBlock caption = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(12, 6, 12, 6), TextTrimming = TextTrimming.CharacterEllipsis };
            private readonly TextBlock info = new TextBlock { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)), Padding = new Thickness(14), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 40, 12, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
            private readonly TextBlock notice = new TextBlock { Foreground = Brushes.White, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(40) };
            private BitmapSource picture;
            /// <summary>
            /// The picture's zoom, and the position of its top left corner on the stage after
            /// turning.
            /// </summary>
            private double scale = 1, offsetX, offsetY;
            /// <summary>
            /// rotation is the turn shown and is always 0, 90, 180 or 270. savedRotation is the
            /// turn last written to the file, which lets SaveRotation skip a turn already saved.
            /// </summary>
            private int rotation, savedRotation;
            /// <summary>
            /// fitted tells whether a resize of the stage should fit the picture again or keep its
            /// place. isVideo is set for the entry being loaded.
            /// </summary>
            private bool fitted = true, isVideo;
            /// <summary>
            /// The pointer position where a drag began, or null when no drag is going on;
            /// dragOrigin holds the offsets at that moment.
            /// </summary>
            private Point? dragStart;
            private Point dragOrigin;
            /// <summary>
            /// The token source of the load in progress. A new load, or closing the window, cancels
            /// it so that a late result is not shown.
            /// </summary>
            private CancellationTokenSource loading;
            private WindowState restoreState;
            private bool fullScreen;

            internal ViewerWindow(Window owner, List<string> paths, int index, ImageViewerHost host)
            {
                this.paths = paths; this.index = index; this.host = host;
                Owner = owner; Title = BackupUi.T("Visionneuse", "Viewer"); ShowInTaskbar = true;
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x14, 0x18));
                // The window takes 90% of the owner's size, but at least 640 by 480.
                Width = Math.Max(640, owner.ActualWidth * 0.9); Height = Math.Max(480, owner.ActualHeight * 0.9);
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                stage.Children.Add(image);
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                var previous = Arrow("◀", -1, HorizontalAlignment.Left);
                var next = Arrow("▶", 1, HorizontalAlignment.Right);
                var save = Ui.Button(BackupUi.T("Enregistrer la rotation", "Save rotation"), SaveRotation);
                save.Margin = new Thickness(6, 3, 6, 3);
                save.ToolTip = BackupUi.T("Écrit la rotation dans le JPEG ou le TIFF sans le recompresser (Ctrl+S).", "Writes the rotation into the JPEG or TIFF without re-encoding it (Ctrl+S).");
                // The window's tooltips follow Preferences.ImageViewerTooltips, which this check saves.
                var tips = UiSettings.TooltipToggle(this, host.Store == null || host.Store.Read().ImageViewerTooltips,
                    host.Store == null ? null : (Action<bool>)(value => host.Store.Update(p => p.ImageViewerTooltips = value)));
                tips.Foreground = Brushes.White;
                var top = new DockPanel { Background = new SolidColorBrush(Color.FromArgb(0x90, 0, 0, 0)), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(save, Dock.Right); DockPanel.SetDock(tips, Dock.Right);
                top.Children.Add(save); top.Children.Add(tips); top.Children.Add(caption);
                var grid = new Grid();
                // Later children are drawn over earlier ones, so the arrows, the top bar and the
                // information panel stay above the picture and the notice.
                grid.Children.Add(stage); grid.Children.Add(notice); grid.Children.Add(previous); grid.Children.Add(next); grid.Children.Add(top); grid.Children.Add(info);
                Content = grid;
                // Fires when the window is resized or enters or leaves full screen.
                stage.SizeChanged += delegate { if (fitted) Fit(); else Place(); };
                stage.MouseWheel += OnWheel;
                stage.MouseLeftButtonDown += (s, e) =>
                {
                    // A double-click toggles full screen instead of starting a drag.
                    if (e.ClickCount == 2) { ToggleFullScreen(); return; }
                    // Capturing the mouse keeps moves and the release arriving even when the
                    // pointer leaves the stage.
                    dragStart = e.GetPosition(stage); dragOrigin = new Point(offsetX, offsetY); stage.CaptureMouse();
                };
                stage.MouseMove += (s, e) =>
                {
                    if (dragStart == null) return;
                    Vector moved = e.GetPosition(stage) - dragStart.Value;
                    // The picture follows the pointer from where it was when the drag began. After
                    // a drag, resizing the window no longer refits it.
                    offsetX = dragOrigin.X + moved.X; offsetY = dragOrigin.Y + moved.Y; fitted = false; Place();
                };
                stage.MouseLeftButtonUp += (s, e) => { dragStart = null; stage.ReleaseMouseCapture(); };
                PreviewKeyDown += OnKey;
                // The first load waits until the window is laid out, because Fit needs the stage's
                // size. Direction 1 skips forward over an entry that cannot be shown.
                Loaded += async delegate { await LoadAsync(1); };
                Closed += delegate
                {
                    if (loading != null) loading.Cancel();
                    // The host is told which entry was current when the window closed.
                    if (host.Closed != null && paths.Count > 0) host.Closed(paths[this.index]);
                    if (Owner != null) Owner.Activate();
                };
            }

            private Button Arrow(string glyph, int step, HorizontalAlignment side)
            {
                // The arrow is not focusable, so a click on it leaves keyboard focus where it was.
                var button = new Button { Content = glyph, FontSize = 28, Width = 54, Height = 90, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)), BorderThickness = new Thickness(0), HorizontalAlignment = side, VerticalAlignment = VerticalAlignment.Center, Focusable = false, Cursor = Cursors.Hand };
                button.Click += async delegate { await Go(step); };
                button.ToolTip = step < 0 ? BackupUi.T("Image précédente (←, Page préc.)", "Previous image (←, Page Up)") : BackupUi.T("Image suivante (→, Page suiv.)", "Next image (→, Page Down)");
                return button;
            }

            private string Current { get { return paths[index]; } }

            private async Task Go(int step)
            {
                if (paths.Count == 0) return;
                int next = index + step;
                // Moves stop at either end without wrapping round.
                if (next < 0 || next >= paths.Count) return;
                index = next;
                // Math.Sign turns the step into the direction in which LoadAsync skips.
                await LoadAsync(Math.Sign(step));
            }

            private async Task GoTo(int target)
            {
                if (paths.Count == 0) return;
                index = Math.Max(0, Math.Min(paths.Count - 1, target));
                // From Home an entry that cannot be shown is skipped forwards, and from End
                // backwards, so the search always heads into the list.
                await LoadAsync(target == 0 ? 1 : -1);
            }

            /// <summary>
            /// Shows the current entry; one that cannot be shown is skipped in the direction of
            /// travel, and the last one tried stays with a message when nothing else can be shown.
            /// </summary>
            private async Task LoadAsync(int direction)
            {
                // Cancelling the earlier load makes it return at its next check instead of
                // overwriting this load's picture.
                if (loading != null) loading.Cancel();
                var cancellation = new CancellationTokenSource();
                loading = cancellation;
                while (true)
                {
                    string path = Current;
                    // The caption reads, for instance, "photo.jpg · 3 / 12", with the position
                    // one-based.
                    caption.Text = Path.GetFileName(path) + "   ·   " + (index + 1) + " / " + paths.Count;
                    isVideo = MediaHints.Kind(path) == "Vidéo";
                    BitmapSource source = null;
                    string error = null;
                    try
                    {
                        // Videos show the frame from ThumbnailService.VideoPreview; other entries
                        // are decoded. The token only keeps the work from starting once it is
                        // cancelled.
                        source = await Task.Run(() => isVideo ? ThumbnailService.VideoPreview(path) : Decode(path), cancellation.Token);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { error = ex.Message; }
                    // A newer load started, or the window closed, during the decode, so this
                    // result is dropped.
                    if (cancellation.IsCancellationRequested) return;
                    if (source != null)
                    {
                        picture = source; image.Source = source; notice.Text = "";
                        // Every entry opens unturned and fitted, so a turn that was not saved is
                        // lost on leaving the entry.
                        rotation = savedRotation = 0; fitted = true; Fit();
                        // The information panel, when open, follows the new entry.
                        if (info.Visibility == Visibility.Visible) info.Text = Describe(path);
                        return;
                    }
                    // With direction −1 the skip goes to the previous entry; otherwise it goes to
                    // the next one.
                    int next = index + (direction < 0 ? -1 : 1);
                    // No entry is left in that direction, so the last one tried stays current with
                    // its name and error shown.
                    if (next < 0 || next >= paths.Count)
                    {
                        picture = null; image.Source = null;
                        notice.Text = BackupUi.T("Affichage impossible : ", "Cannot display: ") + Path.GetFileName(path) + (error == null ? "" : "\n" + error);
                        return;
                    }
                    // The skip changes index, so the caption and any later move start from the
                    // entry skipped to.
                    index = next;
                }
            }

            private Size Shown
            {
                get
                {
                    if (picture == null) return new Size(0, 0);
                    // At 90 or 270 the sides swap: a 4000 by 3000 picture takes 3000 by 4000.
                    bool turned = rotation % 180 != 0;
                    return turned ? new Size(picture.PixelHeight, picture.PixelWidth) : new Size(picture.PixelWidth, picture.PixelHeight);
                }
            }

            /// <summary>Fits the picture in the window; a small picture keeps its actual size.</summary>
            private void Fit()
            {
                Size size = Shown;
                // There is nothing to fit before a picture is loaded or before the stage has a
                // size.
                if (size.Width <= 0 || stage.ActualWidth <= 0) return;
                // For that picture on a 1000 by 800 stage, the scale is the smaller of 0.25 and
                // 0.2667, so 0.25. The outer limit of 1 never enlarges a small picture.
                scale = Math.Min(1, Math.Min(stage.ActualWidth / size.Width, stage.ActualHeight / size.Height));
                // Centres the picture in the space left over: offsetX is 0 and offsetY is (800 −
                // 750) / 2 = 25.
                offsetX = (stage.ActualWidth - size.Width * scale) / 2;
                offsetY = (stage.ActualHeight - size.Height * scale) / 2;
                fitted = true;
                Place();
            }

            private void ActualSize()
            {
                Size size = Shown;
                scale = 1; fitted = false;
                // Centred at scale 1. For a picture larger than the stage the offsets are
                // negative, and the middle of the picture shows.
                offsetX = (stage.ActualWidth - size.Width) / 2; offsetY = (stage.ActualHeight - size.Height) / 2;
                Place();
            }

            /// <summary>Zooms by factor keeping the point under the pointer (or the centre) in place.</summary>
            private void Zoom(double factor, Point anchor)
            {
                if (picture == null) return;
                // The scale is kept between 0.02 and 32.
                double next = Math.Max(0.02, Math.Min(32, scale * factor));
                // The picture point under the anchor keeps its screen position. At scale 1, offset
                // 0, anchor 100 and factor 2, offsetX becomes 100 − 100 × 2 = −100, and picture
                // point 100 lands at −100 + 200 = 100.
                offsetX = anchor.X - (anchor.X - offsetX) * next / scale;
                offsetY = anchor.Y - (anchor.Y - offsetY) * next / scale;
                scale = next; fitted = false;
                Place();
            }

            private void Place()
            {
                if (picture == null) return;
                var transform = new TransformGroup();
                transform.Children.Add(new RotateTransform(rotation));
                // The turn is made about the top left corner; this brings the picture back to the origin.
                double w = picture.PixelWidth, h = picture.PixelHeight;
                // A 90° clockwise turn about the corner puts the picture at x from −h to 0, so a
                // shift of h brings it back. 180 and 270 need their own shifts.
                if (rotation == 90) transform.Children.Add(new TranslateTransform(h, 0));
                else if (rotation == 180) transform.Children.Add(new TranslateTransform(w, h));
                else if (rotation == 270) transform.Children.Add(new TranslateTransform(0, w));
                // Scaling comes after the turn and the offsets come last, so offsetX and offsetY
                // are in stage units and match Shown's turned size.
                transform.Children.Add(new ScaleTransform(scale, scale));
                transform.Children.Add(new TranslateTransform(offsetX, offsetY));
                // The element keeps the unturned pixel size; Shown gives the turned one.
                image.Width = w; image.Height = h;
                image.RenderTransform = transform;
            }

            private void OnWheel(object sender, MouseWheelEventArgs e)
            {
                e.Handled = true;
                // Each notch up zooms in by 1.15 and each notch down by its inverse, about the
                // pointer.
                Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15, e.GetPosition(stage));
            }

            private async void OnKey(object sender, KeyEventArgs e)
            {
                ModifierKeys modifiers = Keyboard.Modifiers;
                bool control = (modifiers & ModifierKeys.Control) != 0, shift = (modifiers & ModifierKeys.Shift) != 0;
                Point centre = new Point(stage.ActualWidth / 2, stage.ActualHeight / 2);
                // With Alt held the key arrives as System, and the real key is in SystemKey.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                // The key is marked handled first. The cases that do not use it clear the flag, so
                // the key goes on to the focused control.
                e.Handled = true;
                switch (key)
                {
                    // Esc first leaves full screen, and closes the window only from a normal one.
                    case Key.Escape: if (fullScreen) ToggleFullScreen(); else Close(); break;
                    case Key.Right: case Key.Next: await Go(1); break;
                    case Key.Left: case Key.Prior: await Go(-1); break;
                    case Key.Home: await GoTo(0); break;
                    case Key.End: await GoTo(paths.Count - 1); break;
                    // Keyboard zoom is by 1.25 about the stage's centre.
                    case Key.Add: case Key.OemPlus: Zoom(1.25, centre); break;
                    case Key.Subtract: case Key.OemMinus: Zoom(1 / 1.25, centre); break;
                    case Key.D0: case Key.NumPad0: Fit(); break;
                    case Key.D1: case Key.NumPad1: ActualSize(); break;
                    case Key.F11: ToggleFullScreen(); break;
                    case Key.I: ToggleInfo(); break;
                    case Key.F5: StartSlideshow(); break;
                    // Enter hands a video to the host's player and closes the viewer; on an image
                    // it does nothing.
                    case Key.Enter: if (isVideo && host.PlayVideo != null) { host.PlayVideo(Current); Close(); } break;
                    case Key.Delete: await DeleteCurrent(shift); break;
                    // Ctrl+Shift+R turns a quarter anticlockwise and Ctrl+R clockwise; R alone
                    // goes on unhandled.
                    case Key.R: if (control) Turn(shift ? -90 : 90); else e.Handled = false; break;
                    case Key.S: if (control && !shift) SaveRotation(); else e.Handled = false; break;
                    case Key.C: if (control) CopyCurrent(); else e.Handled = false; break;
                    case Key.P: if (control) Print(); else e.Handled = false; break;
                    case Key.E: if (control && host.OpenExternally != null) host.OpenExternally(Current); else e.Handled = false; break;
                    default: e.Handled = false; break;
                }
            }

            private void ToggleFullScreen()
            {
                fullScreen = !fullScreen;
                // The state before full screen is kept for the return. Passing through Normal
                // before Maximized makes the borderless window maximize afresh.
                if (fullScreen) { restoreState = WindowState; WindowStyle = WindowStyle.None; WindowState = WindowState.Normal; WindowState = WindowState.Maximized; }
                else { WindowStyle = WindowStyle.SingleBorderWindow; WindowState = restoreState; }
            }

            private void Turn(int degrees)
            {
                // Videos show a still frame and cannot be turned.
                if (picture == null || isVideo) return;
                // Keeps the turn between 0 and 359: from 0, −90 gives (−90 + 360) % 360 = 270.
                rotation = ((rotation + degrees) % 360 + 360) % 360;
                // Refits, because the turned picture's width and height swap.
                Fit();
            }

            private void ToggleInfo()
            {
                info.Visibility = info.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                // The text is built when the panel opens and, through LoadAsync, on each move
                // while the panel stays open.
                if (info.Visibility == Visibility.Visible) info.Text = Describe(Current);
            }

            private string Describe(string path)
            {
                var lines = new List<string> { Path.GetFileName(path) };
                try
                {
                    var file = new FileInfo(path);
                    // The size of the decoded picture, so after its orientation tag has been
                    // applied.
                    if (picture != null) lines.Add(picture.PixelWidth + " × " + picture.PixelHeight + " px");
                    lines.Add(Ui.FormatBytes(file.Length));
                    lines.Add(BackupUi.T("Modifié : ", "Modified: ") + file.LastWriteTime.ToString("g"));
                    lines.Add(BackupUi.T("Créé : ", "Created: ") + file.CreationTime.ToString("g"));
                    if (!isVideo)
                    {
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // DelayCreation with no cache reads only what the metadata needs.
                            var metadata = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].Metadata as BitmapMetadata;
                            if (metadata != null)
                            {
                                if (!string.IsNullOrEmpty(metadata.DateTaken)) lines.Add(BackupUi.T("Prise de vue : ", "Taken: ") + metadata.DateTaken);
                                string camera = ((metadata.CameraManufacturer ?? "") + " " + (metadata.CameraModel ?? "")).Trim();
                                if (camera.Length > 0) lines.Add(BackupUi.T("Appareil : ", "Camera: ") + camera);
                                string exposure = Exposure(metadata);
                                if (exposure.Length > 0) lines.Add(BackupUi.T("Exposition : ", "Exposure: ") + exposure);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is InvalidOperationException || ex is ArgumentException || ex is FileFormatException) { }
                // When reading fails partway, the lines gathered before the failure are still
                // returned.
                return string.Join("\n", lines);
            }

            /// <summary>"1/125 s · f/2.8 · ISO 200" from the EXIF rationals, each part only when present.</summary>
            private static string Exposure(BitmapMetadata metadata)
            {
                var parts = new List<string>();
                Func<string, double> rational = query =>
                {
                    try
                    {
                        object value = metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
                        if (value == null) return 0;
                        ulong raw = Convert.ToUInt64(value);
                        // A rational is read as one 64-bit value: numerator low, denominator high.
                        double numerator = raw & 0xFFFFFFFF, denominator = raw >> 32;
                        // A zero denominator gives 0, which counts as absent. A numerator of 1
                        // over a denominator of 125 gives 0.008.
                        return denominator == 0 ? 0 : numerator / denominator;
                    }
                    catch (Exception) { return 0; }
                };
                // TIFF files hold the EXIF block at a different place from JPEG files.
                string prefix = metadata.Format == "tiff" ? "/ifd/exif" : "/app1/ifd/exif";
                double time = rational(prefix + "/{ushort=33434}"), aperture = rational(prefix + "/{ushort=33437}");
                // Times under a second show as a fraction, so 0.008 gives "1/125 s". Longer times
                // show with one decimal, as "2.5 s".
                if (time > 0) parts.Add(time < 1 ? "1/" + Math.Round(1 / time) + " s" : time.ToString("0.#") + " s");
                if (aperture > 0) parts.Add("f/" + aperture.ToString("0.#"));
                try
                {
                    object iso = metadata.ContainsQuery(prefix + "/{ushort=34855}") ? metadata.GetQuery(prefix + "/{ushort=34855}") : null;
                    // An ISO value that cannot be read is left out.
                    if (iso != null) parts.Add("ISO " + Convert.ToInt32(iso));
                }
                catch (Exception) { }
                return string.Join(" · ", parts);
            }

            private void StartSlideshow()
            {
                if (host.Slideshow == null) return;
                // The list starts from the current entry and wraps: with entries a, b, c, d at
                // index 2 it is c, d, a, b. Videos are dropped.
                string[] images = paths.Skip(index).Concat(paths.Take(index)).Where(IsImagePath).ToArray();
                if (images.Length == 0) return;
                // The viewer closes before the slideshow starts.
                Close();
                host.Slideshow(images);
            }

            private async Task DeleteCurrent(bool permanent)
            {
                if (host.Delete == null) return;
                string path = Current;
                // A failed deletion is reported through Status, and the entry stays.
                try { await host.Delete(new[] { path }, permanent, this); }
                catch (Exception ex) { if (host.Status != null) host.Status(ex.Message); return; }
                // The file still exists, as when no deletion happened, so the list is left alone.
                if (File.Exists(path)) return;
                paths.RemoveAt(index);
                if (paths.Count == 0) { Close(); return; }
                // After the last entry is deleted, the one before it becomes current. Otherwise
                // the following entry moves into the same index and is loaded.
                if (index >= paths.Count) index = paths.Count - 1;
                await LoadAsync(1);
            }

            private void CopyCurrent()
            {
                if (picture == null) return;
                var data = new DataObject();
                // The picture goes on the clipboard as a bitmap and the file as a file drop, so
                // either can be pasted.
                data.SetImage(picture);
                data.SetFileDropList(new StringCollection { Current });
                // The second argument keeps the data after the application exits. A busy clipboard
                // throws ExternalException, which is reported through Status.
                try { Clipboard.SetDataObject(data, true); }
                catch (System.Runtime.InteropServices.ExternalException ex) { if (host.Status != null) host.Status(ex.Message); }
            }

            private void Print()
            {
                if (picture == null) return;
                var dialog = new PrintDialog();
                if (dialog.ShowDialog() != true) return;
                Size size = Shown;
                // The turned picture is scaled to fill the printable area, enlarged or reduced. A
                // 3000 by 4000 picture on a 768 by 1056 area takes the smaller of 0.256 and 0.264,
                // so 0.256.
                double fit = Math.Min(dialog.PrintableAreaWidth / size.Width, dialog.PrintableAreaHeight / size.Height);
                var page = new Image { Source = rotation == 0 ? picture : new TransformedBitmap(picture, new RotateTransform(rotation)), Width = size.Width * fit, Height = size.Height * fit, Stretch = Stretch.Uniform };
                // The image belongs to no window, so it is measured and arranged by hand to give
                // it a size when printed.
                page.Measure(new Size(page.Width, page.Height));
                page.Arrange(new Rect(0, 0, page.Width, page.Height));
                dialog.PrintVisual(page, Path.GetFileName(Current));
            }

            /// <summary>
            /// Writes the turn into a JPEG or TIFF as its orientation tag, without encoding the
            /// pixels again, and keeps the file's modification date.
            /// </summary>
            private void SaveRotation()
            {
                string path = Current;
                // Nothing is saved for a video, without a picture, or when the turn equals the one
                // already saved.
                if (picture == null || isVideo || rotation == savedRotation) return;
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension != ".jpg" && extension != ".jpeg" && extension != ".tif" && extension != ".tiff")
                {
                    if (host.Status != null) host.Status(BackupUi.T("La rotation s’enregistre seulement dans un JPEG ou un TIFF.", "Rotation can only be saved into a JPEG or TIFF."));
                    return;
                }
                try
                {
                    // The modification time is read before the write and put back after it.
                    DateTime modified = File.GetLastWriteTimeUtc(path);
                    WriteOrientation(path, extension == ".tif" || extension == ".tiff", rotation);
                    File.SetLastWriteTimeUtc(path, modified);
                    // A later Ctrl+S with no further turn is then skipped.
                    savedRotation = rotation;
                    if (host.Status != null) host.Status(BackupUi.T("Rotation enregistrée : ", "Rotation saved: ") + Path.GetFileName(path));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    if (host.Status != null) host.Status(BackupUi.T("Rotation non enregistrée : ", "Rotation not saved: ") + ex.Message);
                }
            }

            private static void WriteOrientation(string path, bool tiff, int turn)
            {
                // The tag sits in the APP1 block of a JPEG and directly in the first IFD of a
                // TIFF.
                string query = tiff ? "/ifd/{ushort=274}" : "/app1/ifd/{ushort=274}";
                // Opened for reading and writing so the metadata writer can change the file in
                // place; others may only read meanwhile.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                    BitmapFrame frame = decoder.Frames[0];
                    // The new tag combines the turn already in the file with this one: a file
                    // tagged 6 (90) turned by 90 gets 180, so tag 3.
                    ushort tag = Tag((OrientationAngle(frame) + turn) % 360);
                    // The in-place writer changes only bytes the file already has room for, and it
                    // may be null.
                    InPlaceBitmapMetadataWriter writer = frame.CreateInPlaceBitmapMetadataWriter();
                    if (writer != null)
                    {
                        writer.SetQuery(query, tag);
                        // TrySave returns false when the new value does not fit. The stream is
                        // then closed before the exception below is thrown.
                        if (writer.TrySave()) return;
                    }
                }
                // Writing the file again would encode the pixels again; the turn is not saved then.
                throw new IOException(BackupUi.T("Ce fichier n’a pas de place pour l’étiquette d’orientation.", "This file has no room for the orientation tag."));
            }

            private static ushort Tag(int angle)
            {
                // Any angle other than 90, 180 or 270 gives 1, the tag for an upright picture.
                return angle == 90 ? (ushort)6 : angle == 180 ? (ushort)3 : angle == 270 ? (ushort)8 : (ushort)1;
            }
        }
    }
}

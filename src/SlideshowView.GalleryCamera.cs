/*
 * Drives the gallery's material panel and its camera controls, and keeps them in step with the
 * camera timeline. ShowSelectedMaterial fills the material controls while updatingMaterialControls
 * is raised, so UpdateSelectedMaterial ignores those programmatic changes; user edits are written
 * back and trigger a frame or surface refresh. The camera settings Pan, Tilt, Dolly, Truck and
 * Pedestal each get a text box, slider and step buttons, and edits reach the stored fields through
 * SetCameraValue, which clamps, rounds and mirrors the value into box and slider under
 * syncingCameraSlider. A setting that has keys in cameraKeys is locked and shows the animated
 * value from cameraTimeline instead. When a stored value changes while the gallery is active, the
 * timeline is rebuilt with RefreshCameraTimeline and the gallery is repositioned at galleryTime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using BitmapAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        /// <summary>
        /// Copies the selected surface's material into the panel; the flag stops control change
        /// handlers from writing half-filled values back through UpdateSelectedMaterial, and the
        /// finally clears it even if a setter throws.
        /// </summary>
        private void ShowSelectedMaterial()
        {
            var surface = SelectedMaterial;
            var material = MaterialFor(surface);
            updatingMaterialControls = true;
            try
            {
                materialSwatch.Background = new SolidColorBrush(DisplayMaterialColor(surface));
                bool hasTexture = !string.IsNullOrEmpty(material.Image);
                // The button shows only the texture's file name, or the "Texture…" placeholder
                // when the material has no image path.
                string label = hasTexture ? Path.GetFileName(material.Image)
                    : BackupUi.T("Texture…", "Texture…");
                materialTextureButton.Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis };
                materialScale.Value = material.Scale;
                materialTiling.SelectedIndex = material.Tiling;
                // Scale, tiling and the clear button only affect a textured material, so they are
                // disabled when there is no texture.
                materialScale.IsEnabled = materialTiling.IsEnabled = clearMaterialTexture.IsEnabled = hasTexture;
            }
            finally { updatingMaterialControls = false; }
        }

        private void UpdateSelectedMaterial()
        {
            // Skips changes made while ShowSelectedMaterial fills the controls or while gallery
            // settings are being applied, so programmatic updates are not written back into the
            // material.
            if (updatingMaterialControls || applyingGallery) return;
            var surface = SelectedMaterial;
            var material = MaterialFor(surface);
            material.Scale = materialScale.Value;
            material.Tiling = materialTiling.SelectedIndex;
            // The frame surface and the other surfaces are refreshed by separate paths, matching
            // RefreshMaterial.
            if (surface == MaterialSurface.Frame) ScheduleFrameRefresh(); else ScheduleSurfaceRefresh();
        }

        /// <summary>
        /// Frame materials restyle the frames; every other surface value refreshes the walls.
        /// </summary>
        private void RefreshMaterial(MaterialSurface surface)
        {
            if (surface == MaterialSurface.Frame) RefreshGalleryFrames();
            else RefreshGalleryWalls();
        }

        private void UpdateGalleryTimecode()
        {
            // Only an active gallery receives the checkbox state together with the current
            // galleryTime.
            if (galleryActive) gallery.SetTimecode(galleryTimecode.IsChecked == true, galleryTime);
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or the picture can't be read; otherwise it
        /// returns the chosen path and a frozen bitmap. The size argument passed to LoadPicture is
        /// 1600 when surface is true and 2200 otherwise.
        /// </summary>
        private async System.Threading.Tasks.Task<Tuple<string, BitmapSource>> ChooseGalleryTexture(bool surface = false)
        {
            var dialog = new OpenFileDialog
            {
                Title = BackupUi.T("Choisir une texture", "Choose a texture"),
                Filter = BackupUi.T("Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.avif;*.jxl",
                    "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.avif;*.jxl")
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return null;
            try
            {
                BitmapSource texture = null;
                string path = dialog.FileName;
                // Decoding runs on a worker task; texture is captured by the delegate, assigned
                // there, and read after the await.
                if (await System.Threading.Tasks.Task.Factory.StartNew(delegate
                {
                    texture = SlideshowGallery.LoadPicture(path, surface ? 1600 : 2200, SlideshowGallery.TargetBGRA32, BitmapAlphaMode.Ignore);
                    if (texture == null) return false;
                    // Freezing lets the bitmap created on the worker thread be used by the UI
                    // thread.
                    texture.Freeze();
                    return true;
                }))
                    return Tuple.Create(path, texture);
                // Reached when LoadPicture returned null.
                Toast.Show(this, BackupUi.T("Texture illisible.", "Couldn't read that texture."), MessageIcon.Error);
            }
            catch (Exception exception)
            {
                // Exceptions during loading show the same message as an unreadable file and are
                // also logged.
                Toast.Show(this, BackupUi.T("Texture illisible.", "Couldn't read that texture."), MessageIcon.Error);
                Prefs.LogError(exception);
            }
            return null;
        }

        private void RefreshGalleryFrames()
        {
            // Does nothing while the gallery is inactive; otherwise it passes the frame material's
            // color, texture, scale and TilingKey.
            if (!galleryActive) return;
            var material = MaterialFor(MaterialSurface.Frame);
            gallery.StyleFrames(material.Color, material.Texture, material.Scale, material.TilingKey);
        }

        private void SetCameraKeys(GalleryCameraKey[] keys)
        {
            // Recolors each timeline link already created, skipping null slots; the array is
            // indexed by the setting's enum value.
            cameraKeys = keys;
            for (int setting = 0; setting < cameraTimelineLinks.Length; setting++)
                if (cameraTimelineLinks[setting] != null) UpdateCameraTimelineLink((GalleryCameraSetting)setting);
            // Locks and brightness visibility depend on the new keys, so both are recomputed after
            // the assignment.
            UpdateCameraLocks();
            UpdateBackroomsBrightnessControl();
        }

        private void UpdateBackroomsBrightnessControl()
        {
            // Returns until the brightness control exists; it is shown only when Backrooms is
            // enabled and at least one key targets Darkness.
            if (followBackroomsBrightness == null) return;
            bool hasDarkness = cameraKeys != null && cameraKeys.Any(key =>
                key != null && key.Setting == GalleryCameraSetting.Darkness);
            followBackroomsBrightness.Visibility = BackroomsEnabled && hasDarkness
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateCameraTimelineLink(GalleryCameraSetting setting)
        {
            Hyperlink link = cameraTimelineLinks[(int)setting];
            // The link turns red when the setting has at least one key; otherwise it takes
            // TextBrush through a resource reference, so it follows theme changes.
            if (cameraKeys != null && cameraKeys.Any(key => key != null && key.Setting == setting))
                link.Foreground = Ui.Brush("#EB3C48");
            else
                link.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        }

        private TextBlock CameraTimelineLink(string text, GalleryCameraSetting setting, ToolTip picture = null)
        {
            var hyperlink = new Hyperlink(new Run(text));
            // Registers the link under its setting so SetCameraKeys can recolor it later.
            cameraTimelineLinks[(int)setting] = hyperlink;
            UpdateCameraTimelineLink(setting);
            hyperlink.Click += delegate { EditCameraTimeline(setting); };
            var label = new TextBlock(hyperlink) { VerticalAlignment = VerticalAlignment.Center };
            // Without a picture the label gets the generic help tip; with one, the image tooltip
            // is shown after 250 ms.
            if (picture == null) return HelpTips.Tip(label,
                "Ouvre la timeline pour programmer ce réglage.",
                "Open the timeline to schedule this setting.");
            label.ToolTip = picture;
            ToolTipService.SetInitialShowDelay(label, 250);
            UiSettings.SetTooltipScope(label, true);
            return label;
        }

        internal GalleryTimelineViewState CameraTimelineViewState { get; set; }
        internal event Action<GalleryTimelineViewState> CameraTimelineViewStateChanged
        {
            // Handlers are kept in cameraTimelineViewStateChanged, which the timeline window's state
            // callback invokes.
            add { cameraTimelineViewStateChanged += value; }
            remove { cameraTimelineViewStateChanged -= value; }
        }

        /// <summary>
        /// Pauses playback and jumps to seconds on the combined timeline: the opening card covers
        /// [0, opening), then the gallery, then the closing card from galleryEnd. Returns when
        /// disposed or when there is no route.
        /// </summary>
        private void SeekCameraTimeline(double seconds, double opening, double galleryStart, double galleryEnd, bool previewFraming = false)
        {
            if (disposed || galleryRoute == null) return;
            timer.Stop(); phase.Reset();
            ended = moving = false;
            galleryStartedFromOpening = opening > 0d;
            galleryActive = true; galleryFadeRemaining = 0d; gallery.Opacity = 1d;
            ClearCard();
            // Before the opening ends, the gallery is hidden and the opening card is rendered at
            // that offset.
            if (seconds < opening)
            {
                gallery.Visibility = Visibility.Hidden;
                activeCard = OpeningCard;
                finalCard = false;
                cardSeekOffset = seconds;
                caption.Text = BackupUi.T("Titre", "Title");
                caption.ToolTip = null;
                cardView.Render(activeCard, seconds);
            }
            else if (seconds >= galleryEnd && ClosingCard != null && ClosingCard.HasContent)
            {
                // This branch runs only when a closing card with content exists; later seeks
                // without one fall through to the gallery branch. The gallery is parked at the
                // route's end and stays visible for the first 5 s of the card; for example,
                // galleryEnd + 6 gives offset 6, so it is hidden.
                MoveGallery(galleryRoute.Duration, false);
                activeCard = ClosingCard;
                finalCard = galleryEnding = true;
                cardSeekOffset = seconds - galleryEnd;
                closingGalleryPictureSeconds = galleryEnd - opening;
                gallery.Visibility = cardSeekOffset < 5d ? Visibility.Visible : Visibility.Hidden;
                caption.Text = BackupUi.T("Fin", "Ending");
                caption.ToolTip = null;
                cardView.RenderGalleryEnding(activeCard, cardSeekOffset);
            }
            else
            {
                // After an opening card, the gallery fades in over 3 s. Example: opening 4, seek
                // to 5 gives remaining max(0, 4 + 3 − 5) = 2 and opacity 1 − 2/3 ≈ 0.33.
                galleryFadeRemaining = opening > 0d ? Math.Max(0d, opening + 3d - seconds) : 0d;
                gallery.Opacity = 1d - galleryFadeRemaining / 3d;
                gallery.Visibility = Visibility.Visible;
                double galleryTimeAtSeek = seconds - galleryStart;
                // With an opening, gallery time is never earlier than the route's OpeningStart.
                if (opening > 0d) galleryTimeAtSeek = Math.Max(galleryRoute.OpeningStart, galleryTimeAtSeek);
                MoveGallery(galleryTimeAtSeek, previewFraming);
            }
            status.Text = L10n.T("Diaporama en pause.");
            UpdateControls();
        }

        internal void RefreshCameraTimeline()
        {
            // Rebuilds the timeline from the current layout, route, options, appearance, card
            // durations (0 for a missing card) and seed. It must run after any of these change, as
            // ChangeCameraValue and CommitCameraValue do.
            if (galleryRoute == null) return;
            cameraTimeline = new GalleryCameraTimeline(galleryLayout, galleryRoute, GalleryGuided, Loop,
                GallerySpeed, GalleryBeat(GalleryBpm), CaptureGalleryAppearance(),
                OpeningCard == null ? 0d : OpeningCard.Duration,
                ClosingCard == null ? 0d : ClosingCard.Duration, MotionSeed);
        }

        private int MoveGalleryCamera(double time, bool previewFraming = false)
        {
            // The time is clipped through ClipTime using the remaining fade; Move's transition
            // value is returned unchanged.
            int transition = cameraTimeline.Move(gallery, time,
                cameraTimeline.ClipTime(time, galleryFadeRemaining), galleryStartedFromOpening,
                previewFraming, true);
            // Keyed settings change as the camera moves, so their boxes and sliders are refreshed
            // after each move.
            ShowLiveCameraValues();
            return transition;
        }

        private bool HasCameraKeys(GalleryCameraSetting setting)
        {
            // A null key list, or one with no key for the setting, means the setting is not
            // animated.
            return cameraKeys != null && cameraKeys.Any(key => key != null && key.Setting == setting);
        }

        private TextBox CameraBox(GalleryCameraSetting setting)
        {
            switch (setting)
            {
                case GalleryCameraSetting.Pan: return galleryPanBox;
                case GalleryCameraSetting.Tilt: return galleryTiltBox;
                case GalleryCameraSetting.Dolly: return galleryDollyBox;
                case GalleryCameraSetting.Truck: return galleryTruckBox;
                // Pedestal and any other setting value map to the pedestal box.
                default: return galleryPedestalBox;
            }
        }

        /// <summary>
        /// Writes the animated value, rounded to 2 decimals, into the box and slider of each keyed
        /// setting. A box with keyboard focus is skipped so typing isn't overwritten, and text is
        /// only assigned when it differs.
        /// </summary>
        private void ShowLiveCameraValues()
        {
            if (cameraTimeline == null || galleryPanBox == null) return;
            foreach (var setting in CameraMoves)
            {
                if (!cameraTimeline.HasKeys(setting)) continue;
                var box = CameraBox(setting);
                if (box == null || box.IsKeyboardFocusWithin) continue;
                double value = Math.Round(cameraTimeline.AppliedValues[(int)setting], 2);
                string text = value.ToString("0.##", CultureInfo.CurrentCulture);
                if (box.Text != text) box.Text = text;
                ShowCameraSlider(setting, value);
            }
        }

        private void ShowCameraSlider(GalleryCameraSetting setting, double value)
        {
            // Does nothing when the setting has no slider or it already shows the value.
            if (!cameraSliders.TryGetValue(setting, out var slider) || slider.Value == value) return;
            // The flag makes the slider's ValueChanged handler ignore this change, so it is not
            // treated as a user edit.
            syncingCameraSlider = true;
            try { slider.Value = value; }
            finally { syncingCameraSlider = false; }
        }

        /// <summary>
        /// A keyed setting gets a read-only, dimmed box, and every other element in its slider's
        /// panel (the slider and step buttons) stops taking mouse input; the box itself is left
        /// alone so its text stays selectable.
        /// </summary>
        private void UpdateCameraLocks()
        {
            if (galleryPanBox == null) return;
            foreach (var setting in CameraMoves)
            {
                bool locked = HasCameraKeys(setting);
                var box = CameraBox(setting);
                if (box != null)
                {
                    box.IsReadOnly = locked;
                    box.Opacity = locked ? 0.85 : 1d;
                    if (cameraSliders.TryGetValue(setting, out var slider))
                    {
                        if (slider.Parent is Panel panel)
                        {
                            foreach (UIElement child in panel.Children.Cast<UIElement>().ToArray())
                                if (child != box) child.IsHitTestVisible = !locked;
                        }
                        else slider.IsHitTestVisible = !locked;
                    }
                    // An unlocked setting re-applies its stored value, replacing any animated
                    // value still displayed from when it was keyed.
                    if (!locked) SetCameraValue(setting, CameraValue(setting));
                }
            }
            ShowLiveCameraValues();
        }

        /// <summary>
        /// Builds a "Camera" group with a rotated title and a two-row grid. Each field takes three
        /// columns (label, controls, unit) starting at column 0, 3 or 6, and each unit column has a
        /// 14 px minimum width. Row 0 holds Pan, Dolly and Pedestal; row 1 holds Tilt and Truck.
        /// The fields grid is returned to the caller.
        /// </summary>
        private Grid ConfigureCameraGroup(Panel column, SlideshowGalleryAppearance appearance)
        {
            var frame = new DockPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4) };
            var label = new TextBlock { Text = BackupUi.T("Caméra", "Camera"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, LayoutTransform = new RotateTransform(-90) };
            var title = new Border { Child = label, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 0, 4, 0), Margin = new Thickness(0, 0, 8, 0) };
            title.SetResourceReference(Border.BorderBrushProperty, "SkinControlBorder");
            DockPanel.SetDock(title, Dock.Left);
            frame.Children.Add(title);
            var fields = new Grid();
            foreach (int fieldWidth in new[] { 0, 0, 14, 0, 0, 14, 0, 0, 14 })
                fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = fieldWidth });
            fields.RowDefinitions.Add(new RowDefinition()); fields.RowDefinitions.Add(new RowDefinition());
            frame.Children.Add(fields);
            galleryPanBox = CameraField(fields, 0, 0, GalleryCameraSetting.Pan, "°", "Tourne la caméra horizontalement. Un angle positif tourne à droite, un angle négatif à gauche. À 0°, elle suit son orientation habituelle.", "Turns the camera horizontally. Positive angles turn right, negative angles left. At 0°, the camera follows its usual direction.");
            galleryTiltBox = CameraField(fields, 1, 0, GalleryCameraSetting.Tilt, "°", "Incline la caméra vers le haut (angle positif) ou vers le bas (angle négatif), de −80° à 80°. À 0°, elle garde son inclinaison habituelle.", "Tilts the camera up (positive angle) or down (negative angle), from −80° to 80°. At 0°, it keeps its usual tilt.");
            galleryDollyBox = CameraField(fields, 0, 3, GalleryCameraSetting.Dolly, "%", "Avance (valeur positive) ou recule (valeur négative) la caméra dans l’axe de la vue, en pourcentage du recul de visite. À 0 %, elle reste à sa place.", "Moves the camera forward (positive) or back (negative) along the view, as a percentage of the viewing distance. At 0%, it stays in place.");
            galleryTruckBox = CameraField(fields, 1, 3, GalleryCameraSetting.Truck, "%", "Déplace la caméra latéralement, vers la droite (valeur positive) ou la gauche (valeur négative). À 100 %, ce qui était au milieu de l’écran passe au bord. À 0 %, le sujet reste au milieu.", "Moves the camera sideways, right (positive) or left (negative). At 100%, what was in the middle of the screen moves to the edge. At 0%, the subject stays in the middle.");
            galleryPedestalBox = CameraField(fields, 0, 6, GalleryCameraSetting.Pedestal, "%", "Monte (valeur positive) ou descend (valeur négative) la caméra sans l’incliner. À 100 %, ce qui était au milieu de l’écran passe au bord haut ou bas. À 0 %, la caméra reste à sa hauteur habituelle.", "Raises (positive) or lowers (negative) the camera without tilting it. At 100%, what was in the middle of the screen moves to the top or bottom edge. At 0%, the camera stays at its usual height.");
            // Values are set after all boxes and sliders exist, so each one is filled in.
            SetCameraPan(appearance.CameraPanDegrees);
            SetCameraValue(GalleryCameraSetting.Tilt, appearance.CameraTiltDegrees);
            SetCameraValue(GalleryCameraSetting.Dolly, appearance.CameraDollyPercent);
            SetCameraValue(GalleryCameraSetting.Truck, appearance.CameraTruckPercent);
            SetCameraValue(GalleryCameraSetting.Pedestal, appearance.CameraPedestalPercent);
            column.Children.Add(frame);
            // Locks are applied last, once every box and slider is registered.
            UpdateCameraLocks();
            return fields;
        }

        private TextBox CameraField(Grid grid, int row, int columnIndex, GalleryCameraSetting setting,
            string unit, string tip, string englishTip)
        {
            string name = setting.ToString();
            var label = CameraTimelineLink(name, setting, CameraMoveTip(name));
            label.Margin = new Thickness(0, 2, 0, 2);
            var box = HelpTips.Tip(new TextBox { Width = 60, Margin = new Thickness(6, 2, 3, 2), Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center }, tip, englishTip);
            System.Windows.Automation.AutomationProperties.SetName(box, name + " (" + unit + ")");
            box.Margin = new Thickness(4, 2, 3, 2);
            var values = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Slider ranges are ±180 for Pan, ±80 for Tilt and ±100 for the percentage moves.
            double range = setting == GalleryCameraSetting.Pan ? 180 : setting == GalleryCameraSetting.Tilt ? 80 : 100;
            var slider = new Slider { Minimum = -range, Maximum = range, Width = 80, SmallChange = 1, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
            SliderFocus.SetDefault(slider, 0);
            System.Windows.Automation.AutomationProperties.SetName(slider, name + " (" + unit + ")");
            cameraSliders[setting] = slider;
            slider.ValueChanged += (s, e) =>
            {
                if (syncingCameraSlider) return;
                // Dragging is rounded to whole numbers, so 12.6 becomes 13 before it reaches
                // ChangeCameraValue.
                ChangeCameraValue(setting, Math.Round(slider.Value));
            };
            values.Children.Add(CameraStepButton("◀", setting, name, unit, -1));
            values.Children.Add(slider);
            values.Children.Add(CameraStepButton("▶", setting, name, unit, 1));
            values.Children.Add(box);
            FrameworkElement field = values;
            foreach (var item in new FrameworkElement[] { label, field, new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center } })
            {
                // columnIndex++ puts the label, controls and unit in three consecutive columns.
                Grid.SetRow(item, row); Grid.SetColumn(item, columnIndex++); grid.Children.Add(item);
            }
            // Typed text is applied only on focus loss or Enter, not on every keystroke.
            box.LostKeyboardFocus += (s, e) => CommitCameraValue(setting, box);
            box.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key != System.Windows.Input.Key.Return) return;
                // Marking Enter as handled stops it from reaching other handlers.
                CommitCameraValue(setting, box); e.Handled = true;
            };
            return box;
        }

        private RepeatButton CameraStepButton(string arrow, GalleryCameraSetting setting, string name, string unit, int direction)
        {
            // Holding an arrow repeats the step after 400 ms and then every 60 ms.
            var button = new RepeatButton
            {
                Content = arrow, FontSize = 10, Width = 16, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false,
                Delay = 400, Interval = 60, VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand
            };
            button.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            string onePercent = unit == "%" ? "1 %" : "1°";
            string tenPercent = unit == "%" ? "10 %" : "10°";
            string tip = (direction < 0 ? "Diminue " : "Augmente ") + name + " de " + onePercent + " (" + tenPercent + " avec Maj).";
            // The English tip drops the space before the unit, so "1 %" becomes "1%".
            string englishTip = (direction < 0 ? "Decreases " : "Increases ") + name + " by " + onePercent.Replace(" ", "") + " (" + tenPercent.Replace(" ", "") + " with Shift).";
            System.Windows.Automation.AutomationProperties.SetName(button, BackupUi.T(tip, englishTip));
            button.Click += delegate
            {
                // Each click adds 1, or 10 with Shift held, and the result is rounded to a whole
                // number. Example: Pan 12.34, a click on ▶ gives round(13.34) = 13.
                double step = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 10 : 1;
                ChangeCameraValue(setting, Math.Round(CameraValue(setting) + direction * step));
            };
            return HelpTips.Tip(button, tip, englishTip);
        }

        private void ChangeCameraValue(GalleryCameraSetting setting, double value)
        {
            // The stored value is compared before and after SetCameraValue clamps it, so a step
            // past the limit changes nothing and skips the rebuild.
            double oldValue = CameraValue(setting);
            SetCameraValue(setting, value);
            // Rebuilds the timeline and repositions the gallery only when the value changed, the
            // gallery is active and gallery settings are not being applied.
            if (oldValue != CameraValue(setting) && galleryActive && !applyingGallery)
            {
                RefreshCameraTimeline();
                MoveGallery(galleryTime, false);
            }
        }

        private static ToolTip CameraMoveTip(string move)
        {
            BitmapSource image;
            // Decoded images are cached per move name in the static map, including null for a
            // missing resource, so each name is read once.
            if (!cameraMoveImages.TryGetValue(move, out image))
            {
                image = SlideshowGallery.ReadResource("CameraMove" + move + ".png");
                // Frozen so the cached image can be shared between tooltips.
                if (image != null) image.Freeze();
                cameraMoveImages[move] = image;
            }
            // A null result makes CameraTimelineLink fall back to a plain text tip.
            if (image == null) return null;
            return new ToolTip
            {
                Padding = new Thickness(2),
                Background = Brushes.White,
                Content = new Image { Source = image, Width = 170, Stretch = Stretch.Uniform }
            };
        }

        private void SetCameraPan(double degrees)
        {
            SetCameraValue(GalleryCameraSetting.Pan, degrees);
        }

        /// <summary>
        /// Clamps through SlideshowGalleryAppearance, rounds to 2 decimals (12.3456 becomes 12.35),
        /// stores the field, and shows the value with "0.##" in the current culture. The field is
        /// stored even when the box doesn't exist yet.
        /// </summary>
        private void SetCameraValue(GalleryCameraSetting setting, double value)
        {
            TextBox box;
            switch (setting)
            {
                case GalleryCameraSetting.Pan:
                    cameraPan = value = Math.Round(SlideshowGalleryAppearance.ClampCameraPan(value), 2);
                    box = galleryPanBox; break;
                case GalleryCameraSetting.Tilt:
                    cameraTilt = value = Math.Round(SlideshowGalleryAppearance.ClampCameraTilt(value), 2);
                    box = galleryTiltBox; break;
                case GalleryCameraSetting.Dolly:
                    cameraDolly = value = Math.Round(SlideshowGalleryAppearance.ClampCameraPercent(value), 2);
                    box = galleryDollyBox; break;
                case GalleryCameraSetting.Pedestal:
                    cameraPedestal = value = Math.Round(SlideshowGalleryAppearance.ClampCameraPercent(value), 2);
                    box = galleryPedestalBox; break;
                // Truck and any other setting value use this branch.
                default:
                    cameraTruck = value = Math.Round(SlideshowGalleryAppearance.ClampCameraPercent(value), 2);
                    box = galleryTruckBox; break;
            }
            if (box != null) box.Text = value.ToString("0.##", CultureInfo.CurrentCulture);
            // The slider is synced under the flag so its ValueChanged handler doesn't feed the
            // value back.
            if (cameraSliders.TryGetValue(setting, out var slider) && slider.Value != value)
            {
                syncingCameraSlider = true;
                try { slider.Value = value; }
                finally { syncingCameraSlider = false; }
            }
        }

        private double CameraValue(GalleryCameraSetting setting)
        {
            switch (setting)
            {
                case GalleryCameraSetting.Pan: return cameraPan;
                case GalleryCameraSetting.Tilt: return cameraTilt;
                case GalleryCameraSetting.Dolly: return cameraDolly;
                case GalleryCameraSetting.Pedestal: return cameraPedestal;
                // Truck and any other setting value read cameraTruck.
                default: return cameraTruck;
            }
        }

        private void CommitCameraValue(GalleryCameraSetting setting, TextBox box)
        {
            // A keyed setting ignores typed text and puts the animated value back in the box.
            if (HasCameraKeys(setting))
            {
                ShowLiveCameraValues();
                return;
            }
            double value, oldValue = CameraValue(setting);
            // The text is normalized before an invariant parse: trailing % or ° removed, comma to
            // dot, Unicode minus to hyphen. So "−12,5 %" becomes "-12.5", and values shown with a
            // comma decimal separator parse back. Text that fails to parse restores the old value.
            if (double.TryParse(box.Text.Trim().TrimEnd('%', '°').Trim().Replace(',', '.').Replace('−', '-'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                SetCameraValue(setting, value);
            else
                SetCameraValue(setting, oldValue);
            if (oldValue != CameraValue(setting) && galleryActive && !applyingGallery)
            {
                RefreshCameraTimeline();
                MoveGallery(galleryTime, false);
            }
        }
    }
}

/*
 * Builds the gallery side of the slideshow settings. ConfigureGallery creates the SlideshowGallery
 * control and puts it into the picture grid. It then builds the mode, speed, stop and BPM
 * controls, places them in the panels it is given, and wires their events so that any change
 * refreshes the captions and rebuilds the camera route. The static helpers bring speed, pause and
 * BPM into range. CaptureGalleryAppearance reads every control back into a
 * SlideshowGalleryAppearance. LoadGalleryMaterials turns a saved appearance back into the four
 * surface materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        /// <summary>Construit la galerie de piétinement, ses curseurs et son câblage.</summary>
        private void ConfigureGallery(Grid pictures, Panel row, Panel travelling, Expander galleryRhythm, Panel classic,
                                      Panel decor, Panel effects, Panel optics, bool enabled, double speed,
                                      bool guided, double pause, double bpm, SlideshowGalleryAppearance appearance,
                                      Func<string, System.Threading.CancellationToken, Task<BitmapSource>> customReader)
        {
            // Without a custom reader, photos are decoded through ReadPhotoAsync with the fixed
            // argument 1024.
            galleryLoader = customReader ?? ((path, token) => ReadPhotoAsync(path, token, 1024));
            gallery = new SlideshowGallery { Visibility = Visibility.Collapsed };
            // The previous CommentProperty delegate is captured first, so the new lambda calls it
            // instead of calling itself.
            Func<string, string> classicComment = gallery.CommentProperty;
            // BackroomsEnabled is checked on every call, not once at setup. While it is on, a path
            // longer than four characters that does not end in ".txt" is looked up as its sidecar:
            // "a.jpg" becomes "a.jpg.txt", and "notes.txt" is left unchanged.
            gallery.CommentProperty = path => BackroomsEnabled && path.Length > 4
                && !string.Equals(".txt", path.Substring(path.Length - 4), StringComparison.OrdinalIgnoreCase)
                    ? classicComment(path + ".txt")
                    : classicComment(path);
            // cardView must already be a child of pictures, or IndexOf returns -1 and Insert
            // throws. Taking its index places the gallery before cardView, so cardView is drawn
            // above it.
            pictures.Children.Insert(pictures.Children.IndexOf(cardView), gallery);
            // A null appearance becomes the defaults, so the reads below need no null checks.
            appearance = appearance ?? new SlideshowGalleryAppearance();
            LoadFolderStops(appearance);
            // A generated Backrooms model is the fallback when the saved appearance has none.
            currentBackrooms = appearance.Backrooms
                ?? BackroomsModel.Generate(10, 0, 100, 0, 0, false, true, false, true, 1);

            // The item order fixes what each index means: 0 is classic, 1 is the straight gallery,
            // 2 is circular and 3 is Backrooms. Handlers below test index 0, and
            // CaptureGalleryAppearance tests index 2.
            galleryMode = HelpTips.Tip(new ComboBox
            {
                ItemsSource = new[] { BackupUi.T("Diaporama classique", "Classic slideshow"), BackupUi.T("Galerie droite", "Straight gallery"), BackupUi.T("Galerie circulaire", "Circular gallery"), "Backrooms" },
                SelectedIndex = GalleryModeIndex(enabled, appearance),
                MinWidth = 160,
                Margin = new Thickness(0, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Choisit le diaporama classique, une galerie droite ou circulaire, ou un labyrinthe Backrooms.", "Chooses the classic slideshow, a straight or circular gallery, or a Backrooms maze.", 420);
            AutomationProperties.SetName(galleryMode, BackupUi.T("Mode du diaporama", "Slideshow mode"));
            // The incoming speed is clamped before it is assigned, and snapping moves the slider
            // in steps of 0.05 between 0.1 and 3.
            gallerySpeed = HelpTips.Tip(new Slider { Minimum = 0.1, Maximum = 3, Value = ClampGallerySpeed(speed), Width = 110, SmallChange = 0.05, LargeChange = 0.5, TickFrequency = 0.05, IsSnapToTickEnabled = true, Margin = new Thickness(5, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }, "Règle la vitesse du travelling de 0,10× à 3× lorsque le BPM est à 0. En mode BPM, la vitesse est automatique.", "Sets camera speed from 0.10× to 3× when BPM is 0. In BPM mode, speed is automatic.", 420);
            string label = BackupUi.T("Vitesse du travelling", "Travelling speed");
            AutomationProperties.SetName(gallerySpeed, label);
            TextBlock rate = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            StackPanel speedRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            speedRow.Children.Add(rate);
            speedRow.Children.Add(gallerySpeed);
            // The row needs at least one child already. After the inserts the order is that child,
            // the mode box, the Backrooms button and then the guided-tour box.
            row.Children.Insert(1, galleryMode);
            // The lambda reads the backroomsButton field at click time, after it has been
            // assigned.
            backroomsButton = Ui.Button(BackupUi.T("Modèles Backrooms…", "Backrooms designs…"), () => ChooseBackrooms(backroomsButton, null));
            backroomsButton.Margin = new Thickness(0, 0, 9, 4);
            row.Children.Insert(2, backroomsButton);
            galleryGuided = HelpTips.Tip(new CheckBox { Content = BackupUi.T("Visite guidée", "Guided tour"), IsChecked = guided, Margin = new Thickness(0, 0, 9, 4), VerticalAlignment = VerticalAlignment.Center }, "Oriente la caméra face aux tableaux.", "Faces the camera toward the artworks.", 420);
            galleryPause = ClampGalleryPause(pause);
            string pauseLabel = BackupUi.T("Arrêt devant chaque image", "Stop at each image");
            TextBlock pauseCaption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // There are 41 entries, and entry i means i/2 seconds: index 0 shows "0 s", 3 shows
            // "1.5 s" (or "1,5 s" in French culture) and 40 shows "20 s".
            List<string> pauseOptions = Enumerable.Range(0, 41).Select(i => (i / 2.0).ToString("0.#", CultureInfo.CurrentCulture) + " s").ToList();
            // The saved duration is doubled and rounded away from zero to pick an entry. For
            // example, 1.25 s gives 2.5, which becomes index 3 and shows "1.5 s".
            galleryManualStop = HelpTips.Tip(new ComboBox { ItemsSource = pauseOptions.ToArray(), SelectedIndex = (int)Math.Round(appearance.StopDuration * 2, MidpointRounding.AwayFromZero), MaxDropDownHeight = 320, Width = 85, Margin = new Thickness(5, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }, "À 0 BPM, règle la durée de l’arrêt. À 0 seconde, le déplacement est continu.", "At 0 BPM, sets the stop duration. Set to 0 seconds for continuous movement.", 420);
            AutomationProperties.SetName(galleryManualStop, pauseLabel);
            StackPanel pauseRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            pauseRow.Children.Add(pauseCaption);
            pauseRow.Children.Add(galleryManualStop);
            pauseRow.Children.Add(BackupUi.Button(BackupUi.T("Pourcentage d’arrêt…", "Stop percentage…"), EditFolderStops, false));
            galleryBpmBox = HelpTips.Tip(new TextBox { Width = 60, Margin = new Thickness(5, 0, 12, 0), Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center }, "À 0, utilise la vitesse et la durée d’arrêt choisies. Sinon, la caméra s’arrête un battement et se déplace sur un ou plusieurs battements entiers.", "At 0, uses the selected speed and stop duration. Otherwise, each stop takes one beat and movement takes one or more whole beats.", 420);
            AutomationProperties.SetName(galleryBpmBox, BackupUi.T("BPM de la galerie", "Gallery BPM"));
            GalleryBpm = bpm;
            StackPanel tourControls = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            tourControls.Children.Add(TourControlRow(speedRow));
            tourControls.Children.Add(TourControlRow(pauseRow));
            StackPanel bpmRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            bpmRow.Children.Add(new TextBlock { Text = "BPM", VerticalAlignment = VerticalAlignment.Center });
            bpmRow.Children.Add(galleryBpmBox);
            tourControls.Children.Add(TourControlRow(bpmRow));
            row.Children.Insert(row.Children.IndexOf(backroomsButton) + 1, galleryGuided);
            travelling.Children.Add(tourControls);
            StackPanel motionEffects = new StackPanel();
            travelling.Children.Add(motionEffects);
            ConfigureGalleryPresentation(appearance, motionEffects, effects, optics);
            row.Children.Add(galleryTimecode);
            decor.Children.Add(galleryPresentation);

            // Every handler is attached only after all controls exist and hold their initial
            // values, so those initial assignments fire no route rebuilds. The three shadow
            // handlers all pass the current EffectiveShadowDensity, so checking, unchecking and
            // dragging the slider go through the same path.
            shadowBox.Checked += (sender, e) => gallery.SetShadow(EffectiveShadowDensity);
            shadowBox.Unchecked += (sender, e) => gallery.SetShadow(EffectiveShadowDensity);
            shadowDensity.ValueChanged += (sender, e) => gallery.SetShadow(EffectiveShadowDensity);
            // The closure binds the local captions and panels, so every handler refreshes the same
            // labels.
            Action update = () => RefreshGalleryControls(rate, label, pauseCaption, pauseLabel, galleryRhythm, classic);
            // In classic mode (index 0) speed changes are ignored. Otherwise the route is rebuilt,
            // and CreateGalleryRoute reads the new speed from the slider.
            gallerySpeed.ValueChanged += (sender, e) => { if (galleryMode.SelectedIndex != 0) { rate.Text = Clamp(gallerySpeed.Value, 0.1, 3, 1, 2).ToString("0.00", CultureInfo.CurrentCulture) + "×"; UpdateGalleryRoute(); } };
            // With no selection the index is -1, which is clamped to 0 and gives 0 s. Otherwise
            // index 5 gives 2.5 s. galleryPause is set before update() and the route rebuild so
            // that both see the new value.
            galleryManualStop.SelectionChanged += (sender, e) => { galleryPause = Math.Max(0, Math.Min(20, galleryManualStop.SelectedIndex)) / 2.0; update(); UpdateGalleryRoute(); };
            // Each keystroke in the BPM box rebuilds the route.
            galleryBpmBox.TextChanged += (sender, e) => UpdateGalleryRoute();
            // Reads GalleryBpm and writes it back, so the property setter runs again on the box's
            // current content when focus leaves.
            galleryBpmBox.LostFocus += (sender, e) => GalleryBpm = GalleryBpm;
            // The captions refresh on every mode change, but the route is rebuilt only outside
            // classic mode.
            galleryMode.SelectionChanged += (sender, e) => { update(); if (galleryMode.SelectedIndex != 0) UpdateGalleryRoute(); };
            galleryGuided.Checked += (sender, e) => { update(); UpdateGalleryRoute(); };
            galleryGuided.Unchecked += (sender, e) => { update(); UpdateGalleryRoute(); };
            LoopBox.Checked += (sender, e) => UpdateGalleryRoute(false, false);
            LoopBox.Unchecked += (sender, e) => UpdateGalleryRoute(false, false);
            // No handler ran during construction, so defaults and captions are synchronised once
            // here.
            SetGallerySliderDefaults();
            update();
        }
        /// <summary>Cote les curseurs de la galerie sur leurs valeurs par défaut.</summary>
        private void SetGallerySliderDefaults()
        {
            // A fresh appearance supplies the default values, so the sliders' defaults follow
            // SlideshowGalleryAppearance's own initial values.
            SlideshowGalleryAppearance defaults = new SlideshowGalleryAppearance();
            // The speed default of 1 matches the fallback in ClampGallerySpeed.
            SliderFocus.SetDefault(gallerySpeed, 1);
            SliderFocus.SetDefault(galleryDistance, defaults.Distance);
            SliderFocus.SetDefault(galleryGap, defaults.Gap);
            // The frame-width slider shows 100 times FrameWidth, and CaptureGalleryAppearance
            // stores the slider value directly as FrameWidthCm.
            SliderFocus.SetDefault(galleryFrameWidth, defaults.FrameWidth * 100);
            SliderFocus.SetDefault(galleryCeilingHeight, defaults.Height);
            SliderFocus.SetDefault(galleryFloorLine, 0);
            SliderFocus.SetDefault(materialScale, SlideshowGalleryAppearance.TextureScale(0));
            SliderFocus.SetDefault(galleryDimAmbient, defaults.AmbientLevel);
            SliderFocus.SetDefault(galleryReliefDepth, defaults.ReliefDepth);
            SliderFocus.SetDefault(galleryFocusStrength, defaults.FocusIntensity);
            SliderFocus.SetDefault(galleryMotionBlur, 0);
            SliderFocus.SetDefault(backroomsHandheldSway, defaults.HandheldSway);
        }
        /// <summary>
        /// Returns seconds per beat. Clamp uses bounds 0 and 400, then 120 BPM gives 0.5 s and 0
        /// gives 0, which means no beat.
        /// </summary>
        internal static double GalleryBeat(double bpm)
        {
            bpm = Clamp(bpm, 0, 400, 0, 1);
            return bpm > 0 ? 60 / bpm : 0;
        }
        internal static double ClampGalleryPause(double pause)
        {
            // NaN or infinity falls back to 2 s. Anything else is bounded to the combo box's range
            // of 0 to 20 s: 25 becomes 20 and -1 becomes 0.
            return double.IsNaN(pause) || double.IsInfinity(pause) ? 2 : Math.Max(0, Math.Min(20, pause));
        }
        internal static double ClampGallerySpeed(double speed)
        {
            // NaN, infinity, zero and negative values fall back to 1. Other values are bounded to
            // the slider's range: 0.05 becomes 0.1 and 5 becomes 3.
            return double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0
                ? 1
                : Math.Max(0.1, Math.Min(3, speed));
        }
        /// <summary>Relit tous les réglages actuels de la galerie pour les mémoriser.</summary>
        internal SlideshowGalleryAppearance CaptureGalleryAppearance()
        {
            // Each material is fetched once, then split into its color, image, scale and tiling
            // fields below.
            SurfaceMaterial frame = MaterialFor(MaterialSurface.Frame);
            SurfaceMaterial wall = MaterialFor(MaterialSurface.Wall);
            SurfaceMaterial floor = MaterialFor(MaterialSurface.Floor);
            SurfaceMaterial ceiling = MaterialFor(MaterialSurface.Ceiling);
            // Checkbox reads use "== true", so an indeterminate box counts as false.
            // BackroomsManualBrightness is the inverse of the follow box, and it is true only when
            // that box is explicitly unchecked. The int casts drop fractions, so 37.9 becomes 37.
            return new SlideshowGalleryAppearance
            {
                Circular = galleryMode.SelectedIndex == 2,
                UseBackrooms = BackroomsEnabled,
                Backrooms = currentBackrooms,
                ImageScalePercent = standardGalleryImageScale,
                Spacing = galleryGap.Value,
                ViewingDistance = galleryDistance.Value,
                AutomaticFraming = galleryAutoFraming.IsChecked == true,
                ManualStopSeconds = GalleryStopSeconds,
                FolderStops = folderStopPercent.Select(stop => new GalleryFolderStop { Folder = stop.Key, Percent = stop.Value }).ToArray(),
                GlobalFolderStopPercent = globalFolderStopPercent,
                CameraPanDegrees = cameraPan,
                CameraTiltDegrees = cameraTilt,
                CameraDollyPercent = cameraDolly,
                CameraTruckPercent = cameraTruck,
                CameraPedestalPercent = cameraPedestal,
                CameraKeys = cameraKeys,
                MotionBlurPercent = (int)galleryMotionBlur.Value,
                FrameWidthCm = galleryFrameWidth.Value,
                FrameColor = frame.Color,
                FrameImage = frame.Image,
                FrameTextureScale = frame.Scale,
                FrameTextureTiling = frame.TilingKey,
                WallColor = wall.Color,
                WallImage = wall.Image,
                WallTextureScale = wall.Scale,
                WallTextureTiling = wall.TilingKey,
                FloorColor = floor.Color,
                FloorImage = floor.Image,
                FloorTextureScale = floor.Scale,
                FloorTextureTiling = floor.TilingKey,
                CeilingHeight = galleryCeilingHeight.Value,
                ArtworkFloorHeight = galleryFloorLine.Value,
                CeilingColor = ceiling.Color,
                CeilingImage = ceiling.Image,
                CeilingTextureScale = ceiling.Scale,
                CeilingTextureTiling = ceiling.TilingKey,
                ShowTimecode = galleryTimecode.IsChecked == true,
                WarmLighting = galleryLighting.IsChecked == true,
                DimLighting = galleryDimLighting.IsChecked == true,
                ArtworkSpots = galleryArtworkSpots.IsChecked == true,
                AdvancedSpots = galleryAdvancedSpots.IsChecked == true,
                SpotFlicker = gallerySpotFlicker.IsChecked == true,
                DimAmbientLevel = (int)galleryDimAmbient.Value,
                BackroomsManualBrightness = followBackroomsBrightness.IsChecked == false,
                BackroomsWallSpotFlicker = backroomsWallSpotFlicker.IsChecked == true,
                BackroomsMysteryShadow = backroomsMysteryShadow.IsChecked == true,
                BackroomsCamcorder = backroomsCamcorder.IsChecked == true,
                BackroomsHandheldCamera = backroomsHandheldCamera.IsChecked == true,
                BackroomsHandheldSway = (int)backroomsHandheldSway.Value,
                HighDefinitionTextures = galleryHdTextures.IsChecked == true,
                DepthOfField = galleryFocus.IsChecked == true,
                Relief = galleryRelief.IsChecked == true,
                ReliefDepthMm = galleryReliefDepth.Value,
                DepthOfFieldIntensity = (int)galleryFocusStrength.Value
            };
        }
        private void LoadGalleryMaterials(SlideshowGalleryAppearance appearance)
        {
            // The order is frame, wall, floor, ceiling. Only the frame gets a "mirror" tiling when
            // none was saved, and the other surfaces pass their tiling through unchanged, null
            // included.
            surfaceMaterials = new[]
            {
                new SurfaceMaterial(appearance.FrameColor, appearance.FrameImage, appearance.FrameTextureScale, appearance.FrameTextureTiling ?? "mirror"),
                new SurfaceMaterial(appearance.WallColor, appearance.WallImage, appearance.WallTextureScale, appearance.WallTextureTiling),
                new SurfaceMaterial(appearance.FloorColor, appearance.FloorImage, appearance.FloorTextureScale, appearance.FloorTextureTiling),
                new SurfaceMaterial(appearance.CeilingColor, appearance.CeilingImage, appearance.CeilingTextureScale, appearance.CeilingTextureTiling)
            };
        }
        /// <summary>Crée une ligne de commandes assez haute pour rester lisible et lui donne de l’espace.</summary>
        private static Border TourControlRow(FrameworkElement control)
        {
            // Each row is at least 36 units high, with 2 units of padding above and below its
            // control.
            return new Border { MinHeight = 36, Padding = new Thickness(0, 2, 0, 2), Child = control };
        }
    }
}

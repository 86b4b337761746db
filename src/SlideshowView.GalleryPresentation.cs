/*
 * Builds the gallery presentation settings for the slideshow from a SlideshowGalleryAppearance and
 * places them into the three panels the caller passes in. Framing gets spacing, image scale and
 * distance rows, effects gets the lighting toggles and the brightness slider, and optics is filled
 * last. Each handler does one of three things: it restarts the gallery while keeping the playback
 * time, it recomputes the camera route, or it redraws the walls. Most handlers first check
 * applyingGallery, so settings that are being applied in code cause no refresh. Two timers are
 * wired here: surfaceRefresh redraws the walls, and frameRefresh redraws the frames once per
 * start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Encoding = System.Text.Encoding;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using Clipboard = System.Windows.Clipboard;
using ToolTip = System.Windows.Controls.ToolTip;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        void ConfigureGalleryPresentation(SlideshowGalleryAppearance appearance,
            Panel framing, Panel effects, Panel optics)
        {
            // A new StackPanel is assigned on every call, so any earlier galleryPresentation
            // instance is no longer referenced through this field.
            galleryPresentation = new StackPanel();
            // Stopping frameRefresh on unload keeps a pending RefreshGalleryFrames tick from
            // running after the view has left the visual tree.
            Unloaded += (sender, args) => frameRefresh.Stop();
            // Materials are loaded from the same appearance before the selector is built. The
            // returned panel is later handed to ConfigureCameraGroup and is not added here.
            LoadGalleryMaterials(appearance);
            WrapPanel materials = ConfigureMaterialSelector(appearance);
            SetCameraKeys(appearance.CameraKeys);
            StackPanel framingControls = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel distanceControls = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            framing.Children.Add(TourControlRow(framingControls));
            framing.Children.Add(TourControlRow(distanceControls));
            // The spacing slider is bounded between .1 and 3 and uses the "m" suffix. Its handler
            // is attached right after it is created.
            galleryGap = AddGalleryDistance(framingControls, BackupUi.T(
                "Espacement des tableaux", "Artwork spacing"), .1, 3,
                appearance.Gap,
                "Règle l’espace minimal entre les cadres. En galerie droite, la rangée la plus courte peut s’étaler pour rejoindre l’autre vers le fond.",
                "Sets the minimum gap between frames. In a straight gallery, the shorter row may spread out to line up near the back wall.",
                "m", .05, null, null, false, null);
            galleryGap.ValueChanged += (sender, args) =>
            {
                // Spacing changes made while updatingRoomSpacing is set do not restart the
                // gallery. User changes restart it with true, whereas the image-scale handler
                // passes false.
                if (!updatingRoomSpacing) RestartGalleryKeepingTime(true);
            };
            // The plain-gallery scale is kept in its own field. In Backrooms mode the percent
            // lives on currentBackrooms instead, as the SelectionChanged handler shows.
            standardGalleryImageScale = appearance.ImageScale;
            WrapPanel scalePanel = new WrapPanel
            {
                Margin = new Thickness(0, 0, 12, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            string scaleLabel = BackupUi.T("Échelle des images", "Image scale");
            scalePanel.Children.Add(new TextBlock
            {
                Text = scaleLabel,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            // Enumerable.Range(50, 151) yields 50 through 200, so item index i stands for i + 50
            // percent. For example, index 50 is "100 %" and index 150 is "200 %".
            galleryImageScale = new ComboBox
            {
                ItemsSource = Enumerable.Range(50, 151)
                    .Select(value => value + " %").ToArray(),
                Width = 85,
                MaxDropDownHeight = 270
            };
            HelpTips.Tip(galleryImageScale,
                "Ajuste la taille des tableaux à partir de leurs dimensions ou des proportions de l’image. À 100 %, les dimensions renseignées sont utilisées dans la limite de la place disponible.",
                "Scales the artworks from their dimensions or image proportions. At 100%, any recorded dimensions are used within the available space.",
                420);
            AutomationProperties.SetName(galleryImageScale, scaleLabel);
            scalePanel.Children.Add(galleryImageScale);
            framing.Children.Add(TourControlRow(scalePanel));
            // The initial selection is synced before SelectionChanged is attached, so setting it
            // does not trigger a restart.
            SyncGalleryImageScale();
            galleryImageScale.SelectionChanged += (sender, args) =>
            {
                // SelectedIndex is -1 when nothing is selected. Returning here also ignores
                // selections made while settings are applied in code.
                if (applyingGallery || galleryImageScale.SelectedIndex < 0) return;
                int value = galleryImageScale.SelectedIndex + 50;
                // Picking the value that is already active does nothing, which avoids a needless
                // restart.
                if (value == ActiveGalleryImageScale) return;
                if (BackroomsEnabled)
                {
                    // currentBackrooms is replaced by the result of Named under its current name
                    // before the new percent is written. The scale is therefore stored on that
                    // returned instance.
                    currentBackrooms = currentBackrooms.Named(currentBackrooms.Name);
                    currentBackrooms.ImageScalePercent = value;
                }
                else standardGalleryImageScale = value;
                // Both modes restart with false while keeping the current time, so the new scale
                // takes effect at the same playback position.
                RestartGalleryKeepingTime(false);
            };
            ConfigureGalleryDistance(distanceControls, appearance.Distance);
            Grid cameraGrid = ConfigureCameraGroup(materials, appearance);
            // Toggling automatic framing in either direction recomputes the camera route with
            // UpdateGalleryRoute(false, true). The image and layout are not restarted.
            galleryAutoFraming = HelpTips.Tip(new CheckBox
            {
                IsChecked = appearance.AutomaticFraming,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            }, "En Backrooms, donne la priorité à la vue de face près des tableaux. Le panoramique reprend progressivement à la sortie du cadrage. Dans les autres galeries, adapte la distance et l’angle de vue.",
                "In Backrooms, prioritizes a front view near each artwork. Pan resumes gradually as the camera leaves the artwork. In other galleries, adjusts distance and viewing angle.", 420);
            galleryAutoFraming.Checked += (sender, args) =>
                    UpdateGalleryRoute(false, true);
            galleryAutoFraming.Unchecked += (sender, args) =>
                    UpdateGalleryRoute(false, true);
            StackPanel framingOption = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 4)
            };
            string automaticFramingText = BackupUi.T("Cadrage automatique", "Automatic framing");
            AutomationProperties.SetName(galleryAutoFraming, automaticFramingText);
            framingOption.Children.Add(galleryAutoFraming);
            // The timeline link sits beside the checkbox and is tied to
            // GalleryCameraSetting.Framing. It reuses the same localized text that serves as the
            // automation name.
            framingOption.Children.Add(CameraTimelineLink(automaticFramingText,
                GalleryCameraSetting.Framing, null));
            // This margin replaces the one set in the initializer. The option is placed in row 1,
            // columns 6 to 8, of the grid returned by ConfigureCameraGroup.
            framingOption.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(framingOption, 1);
            Grid.SetColumn(framingOption, 6);
            Grid.SetColumnSpan(framingOption, 3);
            cameraGrid.Children.Add(framingOption);
            // Each surfaceRefresh tick redraws the walls. This handler does not stop the timer
            // itself.
            surfaceRefresh.Tick += (sender, args) => RefreshGalleryWalls();
            frameRefresh.Tick += (sender, args) =>
            {
                // frameRefresh stops itself before redrawing. Each Start therefore produces a
                // single RefreshGalleryFrames after the interval, and further starts within that
                // interval collapse into one refresh.
                frameRefresh.Stop();
                RefreshGalleryFrames();
            };
            galleryTimecode = HelpTips.Tip(new CheckBox
            {
                Content = "Timecode (HH:MM:SS)",
                IsChecked = appearance.ShowTimecode,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Affiche la position dans le parcours en bas à droite.", "Shows the playback position in the lower-right corner.", 420);
            // The timecode toggle only updates the overlay and never restarts the gallery.
            galleryTimecode.Checked += (sender, args) => UpdateGalleryTimecode();
            galleryTimecode.Unchecked += (sender, args) => UpdateGalleryTimecode();
            galleryLighting = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Effet d’éclairage", "Lighting effect"),
                IsChecked = appearance.WarmLighting,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Ajoute un éclairage chaud et des halos au-dessus des tableaux.", "Adds warm lighting and halos above the artworks.", 420);
            galleryLighting.Checked += (sender, args) =>
            {
                // Warm lighting changes only the wall rendering, so it redraws the walls and skips
                // the availability update that the dim and spot toggles run.
                if (!applyingGallery) RefreshGalleryWalls();
            };
            galleryLighting.Unchecked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            effects.Children.Add(galleryLighting);
            // The dim, spot and advanced-spot toggles get their handlers later through
            // lightingChanged, because they also affect which lighting controls are available.
            galleryDimLighting = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Éclairage tamisé", "Dim lighting"),
                IsChecked = appearance.DimLighting,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Réduit l’éclairage ambiant de la galerie.", "Dims the gallery’s ambient lighting.", 420);
            effects.Children.Add(galleryDimLighting);
            galleryArtworkSpots = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Spots des tableaux", "Artwork spotlights"),
                IsChecked = appearance.HasArtworkSpots,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Allume les spots des tableaux en éclairage normal ou tamisé.", "Turns on artwork spotlights under normal or dim lighting.", 420);
            effects.Children.Add(galleryArtworkSpots);
            galleryAdvancedSpots = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Spot avancé", "Advanced spotlight"),
                IsChecked = appearance.AdvancedSpots,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Le spot éclaire surtout le tableau : la lumière tombe sur la toile et le halo du mur est atténué.", "The spotlight mostly lights the artwork: light falls on the canvas and the wall glow is softened.", 420);
            effects.Children.Add(galleryAdvancedSpots);
            // gallerySpotFlicker's handlers are attached further down, after the brightness
            // wiring, and only redraw the walls.
            gallerySpotFlicker = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Scintillement", "Flicker"),
                IsChecked = appearance.SpotFlicker,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Un spot, ou un plafonnier en Backrooms, s’éteint cinq fois pendant environ 33 ms, à des instants aléatoires. En Backrooms, le scintillement fonctionne aussi en éclairage normal.", "At random times, a spotlight, or a ceiling light in Backrooms, cuts out five times for about 33 ms. In Backrooms this also works under normal lighting.", 420);
            effects.Children.Add(gallerySpotFlicker);
            backroomsWallSpotFlicker = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Scintillement des spots", "Wall spotlight flicker"),
                IsChecked = appearance.BackroomsWallSpotFlicker,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Fait scintiller les spots des tableaux indépendamment des plafonniers.", "Flickers artwork spotlights independently of ceiling lights.", 420);
            effects.Children.Add(backroomsWallSpotFlicker);
            // Wall-spot flicker is separate from gallerySpotFlicker, but both use the same guarded
            // wall redraw.
            backroomsWallSpotFlicker.Checked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            backroomsWallSpotFlicker.Unchecked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            // The brightness slider runs from 0 to 9 and is linked to the
            // GalleryCameraSetting.Darkness timeline setting. Its ValueChanged handler is attached
            // only after followBackroomsBrightness exists, because the handler reads that
            // checkbox.
            galleryDimAmbient = AddGalleryDistance(effects, BackupUi.T("Luminosité", "Brightness"),
                0, 9,
                appearance.AmbientLevel,
                "Règle la luminosité ambiante. En Backrooms, fonctionne aussi en éclairage normal. En galerie droite ou circulaire, les zones sans halo deviennent noires à 0.",
                "Adjusts ambient brightness. In Backrooms it also works under normal lighting. In straight and circular galleries, areas outside the light pools become black at 0.",
                "", 1, null, GalleryCameraSetting.Darkness, true, null);
            // Availability is set once from the initial checkbox states. lightingChanged calls it
            // again on every dim, spot or advanced-spot toggle.
            UpdateGalleryLightingAvailability();
            followBackroomsBrightness = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Luminosité selon la timeline", "Brightness from timeline"),
                IsChecked = !appearance.BackroomsManualBrightness,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 4)
            }, "Réactive les keyframes de luminosité. Déplacer le curseur repasse en réglage manuel sans supprimer les keyframes.",
                "Re-enable brightness keyframes. Moving the slider switches to manual brightness and keeps the keyframes.", 420);
            effects.Children.Add(followBackroomsBrightness);
            followBackroomsBrightness.Checked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            followBackroomsBrightness.Unchecked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            // In Backrooms, while the visible follow box is checked, moving the slider only
            // unchecks it, and its Unchecked handler then redraws the walls. In every other case,
            // such as a plain gallery, the change goes through ScheduleSurfaceRefresh instead.
            galleryDimAmbient.ValueChanged += (sender, args) =>
            { if (applyingGallery) return; if (BackroomsEnabled && followBackroomsBrightness.Visibility == Visibility.Visible && followBackroomsBrightness.IsChecked == true) followBackroomsBrightness.IsChecked = false; else ScheduleSurfaceRefresh(); };
            gallerySpotFlicker.Checked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            gallerySpotFlicker.Unchecked += (sender, args) =>
            {
                if (!applyingGallery) RefreshGalleryWalls();
            };
            // Availability is updated even while applyingGallery is set, so the controls match
            // applied settings. Only the wall redraw is suppressed during that time.
            Action lightingChanged = () =>
            {
                UpdateGalleryLightingAvailability();
                if (!applyingGallery) RefreshGalleryWalls();
            };
            galleryDimLighting.Checked += (sender, args) => lightingChanged();
            galleryDimLighting.Unchecked += (sender, args) => lightingChanged();
            galleryArtworkSpots.Checked += (sender, args) => lightingChanged();
            galleryArtworkSpots.Unchecked += (sender, args) => lightingChanged();
            galleryAdvancedSpots.Checked += (sender, args) => lightingChanged();
            galleryAdvancedSpots.Unchecked += (sender, args) => lightingChanged();
            // The optics controls are added last, after every framing and effects control has been
            // wired.
            AddGalleryOpticsControls(optics, appearance);
        }
    }
}

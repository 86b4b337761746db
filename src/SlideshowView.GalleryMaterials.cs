/*
 * Builds the WPF controls for the 3D gallery's optics options and its per-surface material editor,
 * and wires each control to the refresh work it needs. Most handlers do nothing while
 * applyingGallery is set. Many also require galleryActive, so changes made before a gallery is
 * running only update control state. Slow rebuilds are debounced through the ceilingHeightRefresh,
 * frameRefresh and surfaceRefresh timers: each change restarts its timer, so only the last change
 * in a burst acts. Material edits go through MaterialFor(surface), then ShowSelectedMaterial to
 * update the editor and RefreshMaterial to update the scene.
 */
#pragma warning disable 0219, 0649
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Device.Location;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using ToolTip = System.Windows.Controls.ToolTip;
using TextBlock = System.Windows.Controls.TextBlock;
using System.Windows.Controls;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Core;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        /// <summary>
        /// Adds every optics control to one wrap panel inside optics, seeds each from appearance,
        /// and subscribes the handlers. Each call also adds a Tick handler to the shared
        /// ceilingHeightRefresh timer, so a second call would run the restart twice per tick.
        /// </summary>
        private void AddGalleryOpticsControls(Panel optics, SlideshowGalleryAppearance appearance)
        {
            galleryOpticsControls = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // Its Checked and Unchecked handlers are attached further down.
            // GallerySurfaceDecodeLimit reads this box each time it is used.
            galleryHdTextures = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Textures HD", "HD textures"),
                IsChecked = appearance.HighDefinitionTextures,
                Margin = new Thickness(0, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Charge les textures des murs, du sol et du plafond jusqu’en 4K. Les surfaces proches utilisent plus de détails.",
                "Loads wall, floor and ceiling textures up to 4K. Nearby surfaces use more detail.");
            // Created here but added to the panel only after the relief controls. The panel order
            // is therefore HD textures, relief, relief depth, depth of field, blur intensity, then
            // motion blur.
            galleryFocus = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Profondeur de champ", "Depth of field"),
                IsChecked = appearance.DepthOfField,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Adoucit les plans éloignés de la mise au point. En visite guidée, elle suit les tableaux.",
                "Softens surfaces away from the focus plane. On a guided tour, focus follows the artworks.");
            galleryOpticsControls.Children.Add(galleryHdTextures);
            galleryRelief = HelpTips.Tip(new CheckBox
            {
                Content = "Relief",
                IsChecked = appearance.Relief,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Fait sortir les couches des œuvres découpées (bois, carton…) en fondu pendant les 2 secondes avant l’arrêt devant l’œuvre, avec leur épaisseur et leur ombre portée ; elles rentrent en fondu à partir d’une demi-seconde avant le départ, pendant 2 secondes et demie. Les niveaux sont déduits de la photo : parties claires devant, ou parties foncées sur une planche plus claire.",
                "Makes the layers of cut works (wood, card…) fade in over the 2 seconds before each stop, with their thickness and drop shadow; they fade out over 2.5 seconds, starting half a second before the camera moves on. Levels are estimated from the photo: lighter parts in front, or darker parts on a lighter board.");
            // Relief on or off rebuilds the walls immediately instead of going through a debounce
            // timer; applyingGallery suppresses the rebuild.
            galleryRelief.Checked += (s, e) =>
            {
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            galleryRelief.Unchecked += (s, e) =>
            {
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            galleryOpticsControls.Children.Add(galleryRelief);
            // The range is 0.5 to 10 mm in 0.5 mm steps. AddGalleryDistance has already placed the
            // slider in galleryOpticsControls, directly after the relief box.
            galleryReliefDepth = AddGalleryDistance(
                galleryOpticsControls, BackupUi.T("Profondeur", "Depth"), 0.5, 10, appearance.ReliefDepth, "Hauteur dont chaque couche sort du tableau avec le relief.",
                "How far each layer rises out of the artwork with relief.", "mm", 0.5, suffixAfterValue: true);
            // It starts enabled only when relief is on. The two handlers attached to the relief
            // box below keep it in step after that.
            galleryReliefDepth.IsEnabled = appearance.Relief;
            galleryReliefDepth.ValueChanged += (s, e) =>
            {
                // Dragging the depth slider fires many ValueChanged events. The surface refresh
                // timer absorbs them, unlike the immediate wall rebuild used for the relief box.
                if (!applyingGallery)
                    ScheduleSurfaceRefresh();
            };
            // These handlers run alongside the rebuild handlers above. One toggle therefore both
            // rebuilds the walls and flips the slider's enabled state.
            galleryRelief.Checked += (s, e) => galleryReliefDepth.IsEnabled = true;
            galleryRelief.Unchecked += (s, e) => galleryReliefDepth.IsEnabled = false;
            galleryOpticsControls.Children.Add(galleryFocus);
            galleryFocusStrength = AddGalleryDistance(
                galleryOpticsControls, BackupUi.T("Intensité du flou", "Blur intensity"), 0, 100, appearance.FocusIntensity, "Règle l’intensité du flou de profondeur de champ.",
                "Adjusts depth-of-field intensity.", "%", 5, suffixAfterValue: true);
            // The shutter value is stored as a fraction and shown as a percentage: a shutter of
            // 0.35 appears as 35 %, and 0 % turns the effect off.
            galleryMotionBlur = AddGalleryDistance(
                galleryOpticsControls, "Motion blur", 0, 100, appearance.MotionBlurShutter * 100,
                "Règle le flou de mouvement de la caméra. À 0 %, l’effet est désactivé.", "Controls camera motion blur. At 0%, the effect is off.", "%", 1, suffixAfterValue: true);
            galleryMotionBlur.ValueChanged += (s, e) =>
            {
                // Motion blur changes the camera path. With no running gallery there is no
                // timeline to rebuild.
                if (applyingGallery || !galleryActive)
                    return;
                RefreshCameraTimeline();
                // After the timeline is rebuilt, the camera is placed again at the current
                // galleryTime, so the picture on screen reflects the new blur without the playhead
                // moving.
                MoveGalleryCamera(galleryTime, false);
            };
            galleryFocusStrength.IsEnabled = appearance.DepthOfField;
            // This handler has no applyingGallery check of its own. UpdateGalleryFocus makes that
            // check before it touches the gallery.
            galleryFocusStrength.ValueChanged += (s, e) => UpdateGalleryFocus();
            // A depth-of-field toggle updates the focus intensity and also rebuilds the walls,
            // unless applyingGallery is set.
            galleryFocus.Checked += (s, e) =>
            {
                UpdateGalleryFocus();
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            galleryFocus.Unchecked += (s, e) =>
            {
                UpdateGalleryFocus();
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            // The tick stops the timer first, which makes each scheduled ceiling or floor height
            // change fire once. It then restarts the gallery through
            // RestartGalleryKeepingTime(true).
            ceilingHeightRefresh.Tick += (s, e) =>
            {
                ceilingHeightRefresh.Stop();
                RestartGalleryKeepingTime(true);
            };
            // Stops a pending height restart when the view leaves the visual tree, so it cannot
            // fire on a view that is no longer shown.
            Unloaded += (s, e) => ceilingHeightRefresh.Stop();
            // Both directions reload the surfaces, since GallerySurfaceDecodeLimit changes between
            // 4096 and 1024 with this box.
            galleryHdTextures.Checked += (s, e) => ReloadGallerySurfaceQuality();
            galleryHdTextures.Unchecked += (s, e) => ReloadGallerySurfaceQuality();
            backroomsMysteryShadow = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Ombre mystère", "Mystery shadow"),
                IsChecked = appearance.BackroomsMysteryShadow,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Les cinq silhouettes passent une fois chacune, dans un ordre aléatoire. " +
                "Une apparition a lieu à un moment tiré au sort dans chaque cinquième de la vidéo, pendant la visite.",
                "Each of the five silhouettes appears once in random order. " +
                "One appears at a random time in each fifth of the video, during the tour.");
            backroomsMysteryShadow.Checked += (s, e) =>
            {
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            backroomsMysteryShadow.Unchecked += (s, e) =>
            {
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            galleryOpticsControls.Children.Add(backroomsMysteryShadow);
            backroomsCamcorder = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Effet caméscope", "Camcorder overlay"),
                IsChecked = appearance.BackroomsCamcorder,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Incruste le cadre REC, le compteur et la jauge de batterie sur la durée du clip.",
                "Overlays the REC frame, time counter and battery gauge for the duration of the clip.");
            // The camcorder overlay only changes the timeline readout, so this shared handler
            // refreshes that instead of rebuilding the walls.
            RoutedEventHandler refreshCamcorder = (s, e) =>
            {
                if (!applyingGallery)
                    RefreshTimelineReadout();
            };
            backroomsCamcorder.Checked += refreshCamcorder;
            backroomsCamcorder.Unchecked += refreshCamcorder;
            galleryOpticsControls.Children.Add(backroomsCamcorder);
            backroomsHandheldCamera = HelpTips.Tip(new CheckBox
            {
                Content = BackupUi.T("Caméra portée", "Handheld camera"),
                IsChecked = appearance.BackroomsHandheldCamera,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Simule une caméra tenue à la main, en lecture et à l’export.", "Simulates a handheld camera in playback and export.");
            // The handheld checkbox and its sway slider share one horizontal row, so they stay
            // together when the wrap panel wraps.
            var handheld = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            handheld.Children.Add(backroomsHandheldCamera);
            // Sway runs from 0 to 49 in steps of 1 with an empty unit suffix. It starts enabled
            // only when the handheld camera is on.
            backroomsHandheldSway = AddGalleryDistance(handheld,
                BackupUi.T("Balancement", "Sway"), 0, 49, appearance.HandheldSway,
                "Dose l’amplitude des secousses aléatoires de la caméra portée. À 0, la caméra reste stable.",
                "Sets the strength of the random handheld camera movements. At 0, the camera stays steady.",
                string.Empty, 1, suffixAfterValue: true);
            backroomsHandheldSway.IsEnabled = appearance.BackroomsHandheldCamera;
            // No applyingGallery check is needed here, because ScheduleSurfaceRefresh returns
            // early on its own while applyingGallery is set or the gallery is inactive.
            backroomsHandheldSway.ValueChanged += (s, e) => ScheduleSurfaceRefresh();
            RoutedEventHandler updateHandheld = (s, e) =>
            {
                // The enabled state is read back from IsChecked, so one handler serves both
                // Checked and Unchecked. A null IsChecked counts as off.
                backroomsHandheldSway.IsEnabled = backroomsHandheldCamera.IsChecked == true;
                if (!applyingGallery)
                    RefreshGalleryWalls();
            };
            backroomsHandheldCamera.Checked += updateHandheld;
            backroomsHandheldCamera.Unchecked += updateHandheld;
            galleryOpticsControls.Children.Add(handheld);
            optics.Children.Add(galleryOpticsControls);
        }

        /// <summary>
        /// The limit is 4096 when HD textures is checked and 1024 otherwise. An indeterminate
        /// (null) IsChecked gives 1024.
        /// </summary>
        private int GallerySurfaceDecodeLimit => galleryHdTextures.IsChecked == true
            ? 4096 : 1024;

        /// <summary>
        /// A debounce for the ceiling height and floor line sliders: Stop then Start resets the
        /// interval, so a drag causes one RestartGalleryKeepingTime after the slider settles.
        /// </summary>
        private void ScheduleCeilingHeightRefresh()
        {
            if (applyingGallery || !galleryActive)
                return;
            ceilingHeightRefresh.Stop();
            ceilingHeightRefresh.Start();
        }

        /// <summary>
        /// Runs as async void from checkbox events, so an exception escaping RenderGallery is not
        /// caught here. The three sliders are read into locals once, so the polygon check and the
        /// polygon build use the same controls.
        /// </summary>
        private async void ReloadGallerySurfaceQuality()
        {
            Slider frameWidth = galleryFrameWidth;
            Slider frameDepth = galleryFrameDepth;
            Slider wallLength = galleryWallLength;
            if (!galleryActive || !HasUsableGalleryPolygon(frameWidth, frameDepth, wallLength))
                return;
            // sequenceFormat is null. The predicate passed to RenderGallery therefore holds only
            // while the gallery is still active and compressionFormat is null.
            int? sequenceFormat = null;
            await RenderGallery(galleryPolygonPoints(frameWidth, frameDepth, wallLength),
                active => galleryActive && compressionFormat == sequenceFormat);
        }

        private void UpdateGalleryFocus()
        {
            // The intensity slider is enabled only with depth of field. This runs even while
            // settings are being applied, so the enabled state is always kept in step.
            galleryFocusStrength.IsEnabled = galleryFocus.IsChecked == true;
            // With depth of field off, the gallery receives 0. The (int) cast truncates, so 47.9
            // becomes 47.
            if (!applyingGallery && galleryActive)
                gallery.SetFocusIntensity(galleryFocus.IsChecked == true ? (int)galleryFocusStrength.Value : 0);
        }

        /// <summary>
        /// A texture scale slider from 25 to 300 % in steps of 5. The saved value is converted
        /// through SlideshowGalleryAppearance.TextureScale before it is shown, and every change
        /// calls refresh.
        /// </summary>
        private Slider AddTextureScale(Panel row, string label, double saved, Action refresh)
        {
            var slider = AddGalleryDistance(
                row, label, 25, 300, SlideshowGalleryAppearance.TextureScale(saved),
                "Ajuste la taille du motif. Une valeur plus basse donne un motif plus fin. Disponible avec une texture.",
                "Changes pattern size. A lower value makes the pattern finer. Available with a texture.",
                "%", 5, BackupUi.T("Échelle", "Scale"));
            slider.ValueChanged += (s, e) => refresh();
            return slider;
        }

        private ComboBox AddTiling(Panel parent, string label, string saved, Action refresh)
        {
            // The selected index is the position of saved in TextureTilingModes, so the three
            // labels must follow that array's order. An unknown or null saved value gives IndexOf
            // -1, which is clamped to 0 (Repeat).
            var choice = HelpTips.Tip(new ComboBox
            {
                ItemsSource = new[] { BackupUi.T("Répéter", "Repeat"), BackupUi.T("Miroir", "Mirror"), BackupUi.T("Sans répétition", "No repeat") },
                SelectedIndex = Math.Max(0, Array.IndexOf(TextureTilingModes, saved)),
                Width = 125,
                Margin = new Thickness(5, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center
            }, "Répète le motif, alterne le motif en miroir ou place une seule image au centre de la surface. " +
                "Disponible avec une texture.", "Repeats the pattern, alternates mirrored tiles or centres one image on the surface. Available with a texture.");
            // The screen-reader name uses the caller's label, while the visible text beside the
            // box is always Tiling.
            AutomationProperties.SetName(choice, label);
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock { Text = BackupUi.T("Répétition", "Tiling"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(choice);
            parent.Children.Add(row);
            choice.SelectionChanged += (s, e) => refresh();
            return choice;
        }

        /// <summary>
        /// Same debounce pattern as the ceiling timer, applied to frameRefresh. Repeated calls keep
        /// pushing the refresh back until calls stop.
        /// </summary>
        private void ScheduleFrameRefresh()
        {
            if (applyingGallery || !galleryActive)
                return;
            frameRefresh.Stop();
            frameRefresh.Start();
        }

        /// <summary>
        /// Debounces surface work for the relief depth and sway sliders. Calls made while settings
        /// are applied or with no active gallery are dropped, not queued.
        /// </summary>
        private void ScheduleSurfaceRefresh()
        {
            if (applyingGallery || !galleryActive)
                return;
            surfaceRefresh.Stop();
            surfaceRefresh.Start();
        }

        private void UpdateGalleryMaterialChoices()
        {
            string[] choices = (string[])materialChoice.ItemsSource;
            // The list has the right shape when it holds only Frame under Backrooms and all four
            // surfaces otherwise. Returning early keeps the user's current selection in that case.
            // For example, with Backrooms on and four items, (4 == 1) is false, which differs from
            // true, so the list is replaced.
            if ((choices.Length == 1) == BackroomsEnabled)
                return;
            materialChoice.ItemsSource = BackroomsEnabled ? GalleryMaterialNames().Take(1).ToArray() : GalleryMaterialNames();
            // The new list resets the selection to Frame. Frame is also the only surface left
            // under Backrooms.
            materialChoice.SelectedIndex = 0;
        }

        /// <summary>
        /// A new array is built on each call. Its order must match the MaterialSurface values,
        /// because SelectedMaterial casts the combo box index directly to that enum.
        /// </summary>
        private static string[] GalleryMaterialNames()
        {
            return new[]
            {
                BackupUi.T("Cadre", "Frame"),
                BackupUi.T("Mur", "Wall"),
                BackupUi.T("Sol", "Floor"),
                BackupUi.T("Plafond", "Ceiling")
            };
        }

        /// <summary>
        /// Builds the surface editor: a surface chooser, frame width, and ceiling and floor heights
        /// in one row, then the colour, texture, scale and tiling controls. The combined row is
        /// returned to the caller.
        /// </summary>
        private WrapPanel ConfigureMaterialSelector(SlideshowGalleryAppearance appearance)
        {
            var combined = SurfaceRow();
            materialChoice = HelpTips.Tip(new ComboBox
            {
                ItemsSource = GalleryMaterialNames(),
                SelectedIndex = 0,
                MinWidth = 136,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 4)
            }, "Choisit la surface dont les paramètres sont affichés.", "Chooses which surface settings are shown.");
            AutomationProperties.SetName(materialChoice, BackupUi.T("Surface du décor", "Gallery surface"));
            combined.Children.Add(materialChoice);
            // Frame width is stored in metres and shown in centimetres: 0.03 appears as 3 cm. Each
            // change restarts the gallery immediately rather than through frameRefresh.
            galleryFrameWidth = AddGalleryDistance(
                combined, BackupUi.T("Largeur cadre", "Frame width"), 1, 5, appearance.FrameWidth * 100,
                "Règle la largeur visible de la bordure du cadre, de 1 à 5 cm.",
                "Sets the width of the visible frame border from 1 to 5 cm.", "cm", .5);
            galleryFrameWidth.ValueChanged += (s, e) => RestartGalleryKeepingTime(true);
            var ceilingControls = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            combined.Children.Add(ceilingControls);
            galleryCeilingHeight = AddGalleryDistance(
                ceilingControls, BackupUi.T("Hauteur du plafond", "Ceiling height"),
                2.2, 5, appearance.Height,
                "Règle la hauteur du plafond de 2,20 à 5,00 m. Par défaut : 3,00 m.",
                "Sets ceiling height from 2.20 to 5.00 m. Default: 3.00 m.",
                "m", .1);
            // Snapping keeps the ceiling height on the slider's ticks, so the debounced restart
            // gets a stepped value.
            galleryCeilingHeight.IsSnapToTickEnabled = true;
            galleryCeilingHeight.ValueChanged += (s, e) => ScheduleCeilingHeightRefresh();
            galleryFloorLine = AddGalleryDistance(
                ceilingControls, BackupUi.T("Hauteur du sol", "Floor height"),
                0, 1.5, appearance.FloorLine,
                "Backrooms : hauteur du bas du premier rang de tableaux accrochés, de 0,10 à 1,50 m. Le deuxième rang et " +
                "les spots montent d’autant ; dans les styles à lambris, la cimaise suit. Auto : 28 cm, ou juste au-dessus de la cimaise.",
                "Backrooms: height of the bottom of the first row of hung artworks, from 0.10 to 1.50 m. The second row " +
                "and the spotlights move up by the same amount; in the styles with a wainscot, the dado rail follows. Auto: 28 cm, or just above the dado rail.",
                "m", .05, default, automaticLabel: BackupUi.T("Auto", "Auto"));
            galleryFloorLine.IsSnapToTickEnabled = true;
            // AddGalleryDistance wraps the slider in a parent element inside ceilingControls.
            // Moving that wrapper to index 0 places floor height above ceiling height, and both
            // are then right-aligned.
            var floorLineControls = (FrameworkElement)galleryFloorLine.Parent;
            ceilingControls.Children.Remove(floorLineControls);
            ceilingControls.Children.Insert(0, floorLineControls);
            foreach (FrameworkElement control in ceilingControls.Children)
                control.HorizontalAlignment = HorizontalAlignment.Right;
            galleryFloorLine.ValueChanged += (s, e) => ScheduleCeilingHeightRefresh();
            var materialLine = SurfaceRow();
            materialSwatch = new Border
            {
                Width = 15,
                Height = 15,
                Margin = new Thickness(7, 0, 0, 0),
                BorderThickness = new Thickness(1),
                BorderBrush = System.Windows.Media.Brushes.Gray
            };
            string colorLabel = BackupUi.T("Couleur…", "Colour…");
            // The picker opens on the surface's displayed colour, including the built-in fallback.
            // A null result means the dialog was cancelled, and the material is left unchanged.
            var materialColor = HelpTips.Tip(Ui.Button(colorLabel, () =>
            {
                MaterialSurface surface = SelectedMaterial;
                SurfaceMaterial material = MaterialFor(surface);
                string color = Ui.ChooseColor(Window.GetWindow(this), DisplayMaterialColor(surface).ToString());
                if (color == null)
                    return;
                material.Color = color;
                ShowSelectedMaterial();
                RefreshMaterial(surface);
            }), "Choisit la couleur de la surface sélectionnée.", "Chooses the colour of the selected surface.");
            AutomationProperties.SetName(materialColor, colorLabel);
            var colorContent = new StackPanel { Orientation = Orientation.Horizontal };
            colorContent.Children.Add(new TextBlock { Text = colorLabel });
            colorContent.Children.Add(materialSwatch);
            materialColor.Content = colorContent;
            AddSurfaceButton(materialLine, materialColor, 115);
            materialTextureButton = HelpTips.Tip(Ui.Button(BackupUi.T("Texture…", "Texture…"), async () =>
            {
                MaterialSurface surface = SelectedMaterial;
                SurfaceMaterial material = MaterialFor(surface);
                // The surface and its material are captured before the dialog opens, so a change
                // of selection during loading still applies the texture to the surface that was
                // chosen.
                var options = new OpenFileDialog { Filter = BackupUi.T("Images|*.jpg;*.jpeg;*.png;*.gif;*.bmp|Tous les fichiers|*.*",
                    "Images|*.jpg;*.jpeg;*.png;*.gif;*.bmp|All files|*.*") };
                if (options.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                // The button is disabled while the image is decoded on a worker thread, which
                // prevents a second load from starting on top of the first.
                materialTextureButton.IsEnabled = false;
                materialTextureButton.Content = BackupUi.T("Chargement…", "Loading…");
                try
                {
                    string path = options.FileName;
                    material.Image = path;
                    material.Texture = await Task.Run(() => SlideshowGalleryAppearance.ReadTexture(path));
                    // If MaterialFor now returns a different object for this surface, the loaded
                    // texture went to a material that is no longer shown, and the view is not
                    // refreshed.
                    if (!object.ReferenceEquals(material, MaterialFor(surface)))
                        return;
                    ShowSelectedMaterial();
                    RefreshMaterial(surface);
                }
                catch (Exception error)
                {
                    Window owner = Window.GetWindow(this);
                    // A blank exception message is replaced by a generic message in the current UI
                    // language.
                    Ui.Info(string.IsNullOrWhiteSpace(error.Message)
                        ? BackupUi.T("Cette image de texture n’a pas pu être chargée.", "This texture image could not be loaded.")
                        : error.Message, owner);
                    if (ReferenceEquals(material, MaterialFor(surface)))
                    {
                        ShowSelectedMaterial();
                        RefreshMaterial(surface);
                    }
                }
                finally
                {
                    materialTextureButton.IsEnabled = true;
                }
            }), "Charge un fichier image pour la surface sélectionnée.", "Loads an image for the selected surface.");
            AutomationProperties.SetName(materialTextureButton, BackupUi.T("Texture de la surface", "Surface texture"));
            AddSurfaceButton(materialLine, materialTextureButton, 148);
            // Clearing sets both the path and the decoded texture to null, so the surface goes
            // back to its colour or default look.
            clearMaterialTexture = HelpTips.Tip(Ui.Button(BackupUi.T("Retirer la texture", "Remove texture"), () =>
            {
                MaterialSurface surface = SelectedMaterial;
                SurfaceMaterial material = MaterialFor(surface);
                material.Image = null;
                material.Texture = null;
                ShowSelectedMaterial();
                RefreshMaterial(surface);
            }), "Retire la texture et revient à la couleur ou à l’aspect par défaut de la surface.",
                "Removes the texture and restores the surface colour or default appearance.");
            AddSurfaceButton(materialLine, clearMaterialTexture, 138);
            // 100 and repeat are only the starting values. ShowSelectedMaterial is called for the
            // first selection right after the handlers are attached.
            materialScale = AddTextureScale(materialLine, BackupUi.T("Échelle de la texture", "Texture scale"), 100, UpdateSelectedMaterial);
            materialTiling = AddTiling(materialLine, BackupUi.T("Répétition de la texture", "Texture tiling"), "repeat", UpdateSelectedMaterial);
            // This handler is attached only after the scale and tiling controls exist, so
            // ShowSelectedMaterial never runs before they are created.
            materialChoice.SelectionChanged += (s, e) => ShowSelectedMaterial();
            ShowSelectedMaterial();
            return combined;
        }

        /// <summary>
        /// A SelectedIndex of -1, meaning nothing is selected, is clamped to 0, which maps to
        /// Frame.
        /// </summary>
        private MaterialSurface SelectedMaterial => (MaterialSurface)Math.Max(0, materialChoice.SelectedIndex);

        private Color DisplayMaterialColor(MaterialSurface surface)
        {
            // Gallery mode index 2 chooses the lighter set of defaults. Only the wall and floor
            // defaults depend on it.
            bool default3d = galleryMode.SelectedIndex == 2;
            Color fallback;
            switch (surface)
            {
                case MaterialSurface.Frame:
                    fallback = SlideshowGallery.DefaultFrameColor;
                    break;
                case MaterialSurface.Wall:
                    fallback = default3d
                        ? Color.FromRgb(227, 224, 216)
                        : Color.FromRgb(70, 91, 104);
                    break;
                case MaterialSurface.Floor:
                    fallback = SlideshowGallery.DefaultFloorColor(default3d);
                    break;
                // Any surface other than Frame, Wall or Floor, such as Ceiling, falls back to this
                // light grey.
                default:
                    fallback = Color.FromRgb(225, 225, 223);
                    break;
            }
            // The stored colour string and the chosen fallback are both passed to
            // SlideshowTitle.DecodeColor. Its result is also the starting colour for the colour
            // picker.
            return SlideshowTitle.DecodeColor(
                MaterialFor(surface).Color, fallback);
        }
    }
}

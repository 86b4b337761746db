/*
 * Runs a modal WPF editor for maze gallery designs and returns the design to build, along with the
 * edited library and the ceiling height. Most control edits go through change, which rebuilds the
 * model from the controls, and then through sync. Sync pushes the model back into the controls
 * under an updating guard, refreshes the low-ceiling warning and redraws the 3D plan preview.
 * Saved designs are kept in a local draft list, which is returned through the library out
 * parameter only when a save or delete happened and the dialog was accepted. Room number badges
 * are placed over the plan by projecting room centres through the orthographic camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    /// <summary>
    /// Static helper that owns no state between calls; all dialog state lives in locals captured by
    /// the lambdas inside Choose.
    /// </summary>
    internal static class BackroomsDialog
    {
        /// <summary>
        /// Shorthand for BackupUi.T, always passing the French text first and the English text
        /// second.
        /// </summary>
        static string T(string fr, string en) { return BackupUi.T(fr, en); }

        // Returns the model to generate, or null when cancelled.
        internal static BackroomsModel Choose(Window owner, BackroomsModel current, BackroomsModel[] saved,
            Func<BackroomsModel, double, Size[]> artworkFrames,
            Func<BackroomsModel, ArtworkSupport[]> artworkSupports,
            double spacing, double initialCeilingHeight, double floorLine, string[] paths,
            out BackroomsModel[] library, out double chosenCeilingHeight)
        {
            // Both out parameters are assigned up front so that every return path, including
            // cancel, hands back the original library array and the starting ceiling height.
            library = saved;
            chosenCeilingHeight = initialCeilingHeight;
            double ceilingHeight = initialCeilingHeight;
            // Working copy of the library: nulls and blank names are dropped, and ToList makes a
            // new list, so edits never touch the caller's array until the dialog is accepted.
            var drafts = (saved ?? new BackroomsModel[0]).Where(model => model != null && !string.IsNullOrWhiteSpace(model.Name)).ToList();
            // When no current design is given, a freshly generated default is shown so the preview
            // always has something to draw.
            var modelInView = current ?? BackroomsModel.Generate(10, 0, 100, 0, 0, false, true, false, true, 1);
            bool libraryChanged = false;
            // The dialog is 760 wide, or narrower when the work area is smaller; the scroll viewer
            // below caps its height 75 units under the work area, with a floor of 280.
            Window dialog = Ui.Dialog(owner, T("Modèles Backrooms", "Backrooms designs"), Math.Min(760, SystemParameters.WorkArea.Width));
            var page = new StackPanel { Margin = new Thickness(18) };
            dialog.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(280, SystemParameters.WorkArea.Height - 75) };

            var selectionRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var modelPicker = new ComboBox { DisplayMemberPath = "Name", MinWidth = 210, MaxWidth = 320 };
            Labeled(selectionRow, T("Modèles enregistrés", "Saved designs"), modelPicker);
            page.Children.Add(selectionRow);

            var controls = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Size[] frames = null;
            var size = new ComboBox { Width = 76, MaxDropDownHeight = 270 };
            HelpTips.Tip(size,
                "Le minimum dépend des dimensions des cadres et de l’espacement réglé. Le maximum est calculé avec un espacement de 1 m sur les portions de mur utilisables.",
                "The minimum uses the frame sizes and selected gap. The maximum uses a 1 m gap on usable wall sections.", 420);
            Labeled(controls, T("Pièces", "Rooms"), size);
            var startingRoom = new ComboBox { Width = 70, MaxDropDownHeight = 270 };
            Labeled(controls, T("Pièce de départ", "Starting room"), startingRoom);
            var floors = new ComboBox { ItemsSource = new[] { 0, 1, 2, 3 }, Width = 70 };
            HelpTips.Tip(floors,
                "Nombre d’étages au-dessus du rez-de-chaussée. Des escaliers relient les niveaux.",
                "Number of upper floors above the ground floor. Stairs link the levels.", 420);
            Labeled(controls, T("Étages", "Upper floors"), floors);
            var styleNames = BackroomsScene.StyleNames();
            // Indices of the styles, sorted by their display names in the current culture. For
            // names {"B","A","C"} this gives {1,0,2}, so combo position 0 shows "A" and maps back
            // to style 1.
            var styles = Enumerable.Range(0, styleNames.Length).OrderBy(index => styleNames[index], StringComparer.CurrentCulture).ToArray();
            var decor = new ComboBox { ItemsSource = styles.Select(index => styleNames[index]).ToArray(),
                MinWidth = 230, MaxDropDownHeight = 480 };
            HelpTips.Tip(decor,
                "Habillage de la galerie : murs, sols, plafonds, plinthes et luminaires. Le labyrinthe ne change pas.",
                "Finishes of the gallery: walls, floors, ceilings, skirtings and lights. The maze does not change.", 420);
            // Turns a combo position back into the original style index through styles, falling
            // back to style 0 while nothing is selected.
            Func<int> chosenDecor = () => decor.SelectedIndex < 0 ? 0 : styles[decor.SelectedIndex];
            Labeled(controls, T("Style de galerie", "Gallery style"), decor);
            // The action passed here does nothing; the real Click handler is attached further
            // down, once the model and controls it reads exist.
            var generate = Ui.Button(T("Générer un labyrinthe", "Generate maze"), () => { });
            var varyArea = new CheckBox { Content = T("Surface aléatoire", "Random room area"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            HelpTips.Tip(varyArea,
                "Varie la surface des pièces. Les sous-répertoires riches en images favorisent les grandes pièces.",
                "Varies room areas. Subfolders with more images favour larger rooms.", 420);
            controls.Children.Add(varyArea);
            var openings = new CheckBox { Content = T("Création d’ouverture", "Create window openings"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            HelpTips.Tip(openings,
                "Crée des ouvertures ou des verrières sur les grands pans de mur libres.",
                "Creates open or glazed windows on large free stretches of wall.", 420);
            controls.Children.Add(openings);
            controls.Children.Add(generate);
            page.Children.Add(controls);

            var imageControls = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Offers 151 entries from 50 % to 200 %, so a list position plus 50 is the percentage:
            // position 50 is 100 %.
            var scale = new ComboBox { ItemsSource = Enumerable.Range(50, 151).Select(value => value + " %").ToArray(), Width = 86, MaxDropDownHeight = 270 };
            HelpTips.Tip(scale,
                "Agrandit ou réduit les images. Les très grands formats sont limités par la place disponible sur le mur et sous le plafond.",
                "Scales the images. Very large works are limited by the available wall space and ceiling height.", 420);
            Labeled(imageControls, T("Échelle des images", "Image scale"), scale);
            var groundArt = new ComboBox { Width = 70, MaxDropDownHeight = 270 };
            HelpTips.Tip(groundArt,
                "Nombre de tableaux adossés au mur, dans la limite de la moitié des images. Leur cartel est posé à côté, au sol.",
                "Number of artworks leaning against the wall, up to half of the images. Their labels sit beside them on the floor.", 420);
            Labeled(imageControls, T("Tableaux au sol", "Artworks on the floor"), groundArt);
            var twoLevels = new CheckBox { Content = T("Image sur 2 niveaux", "Artworks on two levels"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            HelpTips.Tip(twoLevels,
                "Superpose deux tableaux accrochés sur une même portion de mur. En éclairage tamisé, un seul spot éclaire la paire.",
                "Stacks two hanging artworks on the same wall section. In dim lighting, one spotlight lights the pair.", 420);
            imageControls.Children.Add(twoLevels);
            var detectObjects = new CheckBox { Content = T("Détection 3D", "3D object detection"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            HelpTips.Tip(detectObjects,
                "Identifie les objets d’après le nom, le titre, le commentaire ou les mots clés et les pose sans cadre, fond détouré, sur un socle, un piédestal ou une sellette selon leur poids. [3D] force un support, [2D] force l’accrochage, [fond] garde la photo entière.",
                "Identifies objects by filename, title, comment or tags and shows them without a frame, background removed, on a plinth, pedestal or plant stand depending on their weight. [3D] forces a stand, [2D] forces a wall mount, [fond] keeps the whole photo.", 420);
            imageControls.Children.Add(detectObjects);
            // The spacing is fixed by the caller and only displayed here; it is used for room
            // limits and layout but cannot be edited in this dialog.
            imageControls.Children.Add(new TextBlock { Text = string.Format(T("Espacement des tableaux · {0:0.##} m", "Artwork spacing · {0:0.##} m"), spacing),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            var ceilingInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            imageControls.Children.Add(ceilingInfo);
            page.Children.Add(imageControls);

            var stackWarningText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), MaxWidth = 470 };
            var raiseCeiling = new Button { Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
            var stackWarningRow = new WrapPanel();
            stackWarningRow.Children.Add(stackWarningText);
            stackWarningRow.Children.Add(raiseCeiling);
            // Hidden until updateStackWarning finds lost stacked pairs or artworks hanging too
            // low.
            var stackWarning = new Border { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 32, 32)),
                BorderBrush = Brushes.OrangeRed, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8), Child = stackWarningRow,
                Visibility = Visibility.Collapsed };
            page.Children.Add(stackWarning);

            var camera = new OrthographicCamera { UpDirection = new Vector3D(0, 1, 0),
                NearPlaneDistance = 0.1, FarPlaneDistance = 500 };
            var viewport = new Viewport3D { Camera = camera, ClipToBounds = true,
                Height = Math.Min(360, SystemParameters.WorkArea.Height * 0.45) };
            viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
            var plan = new ModelVisual3D();
            viewport.Children.Add(plan);
            var viewGrid = new Grid { ClipToBounds = true };
            viewGrid.Children.Add(viewport);
            var planNumbers = new Canvas { IsHitTestVisible = false };
            viewGrid.Children.Add(planNumbers);
            page.Children.Add(new Border { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 30, 39)),
                Child = viewGrid });

            var orientation = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
            // The plan starts rotated by -36 degrees, and the same value is passed as the slider's
            // default.
            var rotation = SliderFocus.SetDefault(new Slider { Width = 145, Minimum = -180, Maximum = 180, Value = -36 }, -36);
            Labeled(orientation, T("Rotation du plan 3D", "3D plan rotation"), rotation);
            orientation.Children.Add(new TextBlock { Text = T("Repères turquoise · tableaux", "Turquoise markers · artworks"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            var stairsLegend = new TextBlock { Text = T("Marches dorées · escaliers", "Gold steps · stairs"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            orientation.Children.Add(stairsLegend);
            var groundLegend = new TextBlock { Text = T("Repères mauves · tableaux au sol", "Purple markers · artworks on the floor"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            orientation.Children.Add(groundLegend);
            page.Children.Add(orientation);

            var saveRow = new WrapPanel();
            var name = new System.Windows.Controls.TextBox { MinWidth = 180, MaxWidth = 310, MaxLength = 70,
                VerticalContentAlignment = VerticalAlignment.Center };
            Labeled(saveRow, T("Nom du modèle", "Design name"), name);
            var save = new Button();
            saveRow.Children.Add(save);
            var remove = Ui.Button(T("Supprimer ce modèle", "Delete this design"), () => { });
            remove.Margin = new Thickness(8, 0, 0, 0);
            HelpTips.Tip(remove,
                "Retire de la bibliothèque le modèle enregistré sous ce nom, après confirmation.",
                "Removes the design saved under this name from the library, after confirmation.", 420);
            saveRow.Children.Add(remove);
            page.Children.Add(saveRow);
            // Looks up a draft by name, ignoring case under the current culture, and returns -1
            // when there is none. "Hall" and "hall" count as the same design.
            Func<string, int> findDraft = title => drafts.FindIndex(item =>
                string.Equals(item.Name, title, StringComparison.CurrentCultureIgnoreCase));
            // Switches the save button between adding and updating, and shows the delete button
            // only while the typed name matches a saved design.
            Action updateSaveLabel = () =>
            {
                bool existingModel = findDraft(name.Text.Trim()) >= 0;
                save.Content = existingModel ? T("Mettre à jour le modèle", "Update design") : T("Ajouter à la bibliothèque", "Add to library");
                remove.Visibility = existingModel ? Visibility.Visible : Visibility.Collapsed;
            };
            name.TextChanged += (s, e) => updateSaveLabel();

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            page.Children.Add(status);
            // Set while sync writes into the controls, so the SelectionChanged and Checked events
            // raised by those writes do not call change or the picker handler again.
            bool updating = false;
            // Stays empty until the first preview. Until then orient returns early, because it has
            // nothing to frame.
            Rect3D bounds = Rect3D.Empty;
            BackroomsLayout previewLayout = null;
            // Frames the whole plan from above at the slider's yaw. With radius 10 and yaw 0 the
            // camera sits at the centre plus (0, 28, 22) and looks back at the centre.
            Action orient = () =>
            {
                if (bounds.IsEmpty) return;
                double radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
                double yaw = rotation.Value * Math.PI / 180;
                // Vue en plongée pour lire le plan comme un tableau des pièces.
                var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
                var offset = new Vector3D(2.2 * radius * Math.Sin(yaw), 2.8 * radius, 2.2 * radius * Math.Cos(yaw));
                camera.Position = center + offset;
                camera.LookDirection = -offset;
                camera.FarPlaneDistance = Math.Max(500, 6 * radius);
                // Before layout, ActualWidth is 0, so a 1.8 aspect is assumed. The height is the
                // fixed Height set on the viewport.
                double aspect = viewport.ActualWidth > 0 ? viewport.ActualWidth / viewport.Height : 1.8;
                // The visible width grows with wider viewports but never drops below 2.15 radii.
                // With radius 10 and aspect 2 it is 2.15 × 10 × 1.68 = 36.12.
                camera.Width = 2.15 * radius * Math.Max(1, aspect * 0.84);
                // The badges must follow every camera move, because they sit on a flat canvas over
                // the 3D view.
                PositionRoomNumbers(planNumbers, camera, previewLayout);
            };
            rotation.ValueChanged += (s, e) => orient();
            viewport.SizeChanged += (s, e) => orient();
            // The canvas can get its size after orient has run, so the badges are placed again
            // when its size changes.
            planNumbers.SizeChanged += (s, e) => PositionRoomNumbers(planNumbers, camera, previewLayout);
            // Rebuilds the layout and the 3D plan from the current model, frames and ceiling
            // height, using the frames that sync computed just before.
            Action preview = () =>
            {
                var geometry = new BackroomsLayout(modelInView, frames, spacing, ceilingHeight, paths, artworkSupports(modelInView), floorLine, null);
                previewLayout = geometry;
                planNumbers.Children.Clear();
                // Adds one badge per room, in the same order as geometry.Rooms, because
                // PositionRoomNumbers pairs canvas children with rooms by index. The starting room
                // is drawn dark cyan.
                for (int index = 0; index < geometry.Rooms.Length; index++)
                {
                    bool start = index == geometry.StartingRoomIndex;
                    planNumbers.Children.Add(new Border { Background = start ? Brushes.DarkCyan : Brushes.Black,
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 2, 6, 2),
                        Child = new TextBlock { Text = (index + 1).ToString(), Foreground = Brushes.White,
                            FontWeight = FontWeights.SemiBold, FontSize = 13 } });
                }
                plan.Content = BackroomsScene.Build(geometry, modelInView.Decor, ceilingHeight, true, null, null);
                // The new bounds drive the camera framing in orient, so the view refits whenever
                // the maze changes size.
                bounds = plan.Content.Bounds;
                // The legend lines are shown only when the layout actually has stairs or
                // floor-standing artworks.
                stairsLegend.Visibility = geometry.Stairs.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                groundLegend.Visibility = geometry.Mounts.Any(mount => mount.OnFloor) ? Visibility.Visible : Visibility.Collapsed;
                orient();
                status.Text = "";
            };

            // Shared with the two-levels handler and applyRequiredCeiling: the pair counts and the
            // lowest fitting ceiling height, which is NaN when none was found.
            int stackRequested = 0, stackFitted = 0;
            double stackRequired = double.NaN;
            // Checks whether the current ceiling loses stacked pairs or forces artworks below
            // their usual starting height, and if so looks for the lowest ceiling that fixes both
            // problems.
            Action updateStackWarning = () =>
            {
                ceilingInfo.Text = string.Format(T("Plafond · {0:0.00} m", "Ceiling · {0:0.00} m"), ceilingHeight);
                var supports = artworkSupports(modelInView);
                var pairs = BackroomsLayout.StackedPairs(modelInView, frames, ceilingHeight, supports, floorLine);
                stackRequested = pairs.Item1;
                stackFitted = pairs.Item2;
                stackRequired = double.NaN;
                int lows = BackroomsLayout.LowSingles(modelInView, frames, ceilingHeight, supports, floorLine);
                bool pairLoss = stackRequested > 0 && stackFitted < stackRequested;
                // With no problem to report, the banner is hidden and the search for a better
                // height is skipped.
                if (!pairLoss && lows == 0) { stackWarning.Visibility = Visibility.Collapsed; return; }
                // Tries heights in steps of 0.1 m up to 5.00 m, starting one step above the
                // current height rounded to tenths. A ceiling of 2.60 m tries 2.7, 2.8 and so on.
                for (int tenths = (int)Math.Round(ceilingHeight * 10) + 1; tenths <= 50; tenths++)
                {
                    double height = tenths / 10.0;
                    // Frames are computed again for each candidate height, because the artwork
                    // sizes depend on the ceiling.
                    var heightFrames = artworkFrames(modelInView, height);
                    // When pairs are being lost, a height is accepted only if every requested pair
                    // fits there. The low-singles test must pass as well.
                    if (pairLoss && BackroomsLayout.StackedPairs(modelInView, heightFrames, height, supports, floorLine).Item2 < stackRequested) continue;
                    if (BackroomsLayout.LowSingles(modelInView, heightFrames, height, supports, floorLine) == 0) { stackRequired = height; break; }
                }
                var parts = new System.Collections.Generic.List<string>();
                if (pairLoss)
                    parts.Add(stackFitted == 0
                        ? string.Format(T("Plafond trop bas ({0:0.00} m) : aucun tableau ne peut être superposé, l’option « Image sur 2 niveaux » est sans effet.", "Ceiling too low ({0:0.00} m): no artwork can be stacked, so “Artworks on two levels” has no effect."), ceilingHeight)
                        : string.Format(T("Plafond trop bas ({0:0.00} m) : seulement {1} paire(s) sur {2} tiennent sur 2 niveaux.", "Ceiling too low ({0:0.00} m): only {1} of {2} pairs fit on two levels."), ceilingHeight, stackFitted, stackRequested));
                if (lows > 0)
                    parts.Add(string.Format(T("Plafond trop bas ({0:0.00} m) : {1} tableau(x) trop grand(s) pour commencer à {2:0.00} m du sol ; ils descendent plus bas.", "Ceiling too low ({0:0.00} m): {1} artwork(s) too tall to start {2:0.00} m above the floor; they hang lower."), ceilingHeight, lows, BackroomsLayout.LowestBottom(modelInView, floorLine)));
                string message = string.Join(" ", parts);
                // NaN means no height up to 5.00 m works. In that case no button is offered, and
                // the text asks for a smaller scale or floor height instead.
                if (double.IsNaN(stackRequired))
                {
                    stackWarningText.Text = message + " " + T("Même à 5,00 m, la hauteur maximale, les tableaux ne tiennent pas : réduis l’échelle des images ou la hauteur du sol.", "Even at 5.00 m, the maximum height, the artworks do not fit: reduce the image scale or the floor height.");
                    raiseCeiling.Visibility = Visibility.Collapsed;
                }
                else
                {
                    stackWarningText.Text = message + " " + string.Format(T("Hauteur minimale nécessaire : {0:0.00} m.", "Minimum height needed: {0:0.00} m."), stackRequired);
                    raiseCeiling.Content = string.Format(T("Régler le plafond à {0:0.00} m", "Set ceiling to {0:0.00} m"), stackRequired);
                    raiseCeiling.Visibility = Visibility.Visible;
                }
                stackWarning.Visibility = Visibility.Visible;
            };

            // Pushes the model into every control, then refreshes the warning and the preview. The
            // last two run after the finally block, so they see the final selections and run once
            // per sync.
            Action sync = () =>
            {
                updating = true;
                try
                {
                    // Frames come first, because the ground-artwork range, the room limits and the
                    // warning all depend on them.
                    frames = artworkFrames(modelInView, ceilingHeight);
                    // Offers 0 up to half the frame count; 7 frames give 0 to 3. With fewer than 2
                    // frames the combo is disabled.
                    groundArt.ItemsSource = Enumerable.Range(0, frames.Length / 2 + 1).ToArray();
                    groundArt.SelectedIndex = modelInView.GroundCountFor(frames.Length);
                    groundArt.IsEnabled = frames.Length >= 2;
                    var allowed = BackroomsLayout.RoomLimits(modelInView, frames, spacing, ceilingHeight, artworkSupports(modelInView), floorLine);
                    floors.SelectedIndex = modelInView.FloorCount - 1;
                    // Lists every allowed room count from the lower to the upper limit inclusive.
                    // Limits (4, 12) give 4 to 12.
                    size.ItemsSource = Enumerable.Range(allowed.Item1, allowed.Item2 - allowed.Item1 + 1).ToArray();
                    // The model's room count is clamped into the allowed range. A design with 15
                    // rooms and limits (4, 12) shows 12.
                    size.SelectedItem = Math.Max(allowed.Item1, Math.Min(allowed.Item2, modelInView.RoomCount));
                    int selectedRoomCount = (int)size.SelectedItem;
                    startingRoom.ItemsSource = Enumerable.Range(1, selectedRoomCount).ToArray();
                    // The starting-room list is rebuilt from the clamped room count, so room
                    // numbers run from 1 to that count.
                    startingRoom.SelectedIndex = modelInView.StartIndex(selectedRoomCount);
                    // This reverses the position-plus-50 mapping of the scale list.
                    scale.SelectedIndex = modelInView.ImageScale - 50;
                    twoLevels.IsChecked = modelInView.TwoLevelArtworks;
                    varyArea.IsChecked = modelInView.VaryRoomArea;
                    openings.IsChecked = modelInView.HasOpenings;
                    detectObjects.IsChecked = modelInView.DetectObjects;
                    // The model's style is mapped back to its position in the sorted list through
                    // Array.IndexOf on styles.
                    decor.SelectedIndex = Array.IndexOf(styles, BackroomsScene.StyleIndex(modelInView.Decor));
                    modelPicker.ItemsSource = drafts.ToArray();
                    // The picker is rebuilt from the drafts each time. Its selection is -1 when
                    // the model's name is not in the library.
                    modelPicker.SelectedIndex = findDraft(modelInView.Name);
                    modelPicker.IsEnabled = drafts.Count > 0;
                    updateSaveLabel();
                }
                finally
                {
                    updating = false;
                }
                updateStackWarning();
                preview();
            };
            // Loads a saved design when the user picks one. The updating test ignores the
            // selection changes that sync causes by resetting ItemsSource.
            modelPicker.SelectionChanged += (s, e) =>
            {
                if (!updating && modelPicker.SelectedItem is BackroomsModel)
                {
                    modelInView = (BackroomsModel)modelPicker.SelectedItem;
                    name.Text = modelInView.Name;
                    sync();
                }
            };
            // Builds a new model from the control values, keeping the current name and seed. Sync
            // may then clamp those values again.
            Action change = () =>
            {
                if (updating) return;
                modelInView = new BackroomsModel { Name = modelInView.Name, Seed = modelInView.Seed, RoomCount = (int)size.SelectedItem,
                    Decor = chosenDecor(), ImageScalePercent = scale.SelectedIndex + 50, UpperFloors = floors.SelectedIndex,
                    GroundArtworkCount = groundArt.SelectedIndex, TwoLevelArtworks = twoLevels.IsChecked == true,
                    RandomRoomArea = varyArea.IsChecked == true, DetectObjects = detectObjects.IsChecked == true,
                    CreateOpenings = openings.IsChecked == true, StartingRoom = startingRoom.SelectedIndex + 1 };
                sync();
            };
            size.SelectionChanged += (s, e) => change();
            startingRoom.SelectionChanged += (s, e) => change();
            openings.Checked += (s, e) => change();
            openings.Unchecked += (s, e) => change();
            decor.SelectionChanged += (s, e) => change();
            floors.SelectionChanged += (s, e) => change();
            groundArt.SelectionChanged += (s, e) => change();
            scale.SelectionChanged += (s, e) => change();
            // This changes only the dialog's local ceiling height. The caller receives it through
            // chosenCeilingHeight, and only if the dialog is accepted.
            Action applyRequiredCeiling = () => { if (!double.IsNaN(stackRequired)) { ceilingHeight = stackRequired; sync(); status.Text = string.Format(T("Plafond réglé à {0:0.00} m. Il sera appliqué à la galerie avec Utiliser cette Backroom.", "Ceiling set to {0:0.00} m. It is applied to the gallery with Use this Backroom."), ceilingHeight); } };
            raiseCeiling.Click += (s, e) => applyRequiredCeiling();
            // Calling change first runs sync, which refreshes stackRequested, stackFitted and
            // stackRequired. The checks that follow therefore use the new two-level setting.
            twoLevels.Checked += (s, e) =>
            {
                change();
                if (updating || stackRequested == 0 || stackFitted >= stackRequested) return;
                // Recoverable choice: offer to raise the ceiling instead of silently losing pairs.
                string caption = T("Image sur 2 niveaux", "Artworks on two levels");
                // With no height that fits, the warning can only be shown, not acted on.
                if (double.IsNaN(stackRequired)) { MessageBox.Show(dialog, stackWarningText.Text, caption, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (MessageBox.Show(dialog, stackWarningText.Text + "\n\n" + string.Format(T("Régler le plafond à {0:0.00} m ?", "Set the ceiling to {0:0.00} m?"), stackRequired), caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) applyRequiredCeiling();
            };
            twoLevels.Unchecked += (s, e) => change();
            varyArea.Checked += (s, e) => change();
            varyArea.Unchecked += (s, e) => change();
            detectObjects.Checked += (s, e) => change();
            detectObjects.Unchecked += (s, e) => change();
            // Generates a new maze from the current control values but keeps the previous name, so
            // a later save still targets the same library entry.
            generate.Click += (s, e) =>
            {
                string previousName = modelInView.Name;
                modelInView = BackroomsModel.Generate((int)size.SelectedItem, chosenDecor(), scale.SelectedIndex + 50, floors.SelectedIndex,
                    groundArt.SelectedIndex, twoLevels.IsChecked == true, varyArea.IsChecked == true,
                    detectObjects.IsChecked == true, openings.IsChecked == true,
                    startingRoom.SelectedIndex + 1);
                modelInView.Name = previousName;
                sync();
            };

            // Saves under the typed name. A name that matches an existing design, ignoring case,
            // replaces that entry in place and keeps its stored spelling; any other name is
            // appended.
            save.Click += (s, e) =>
            {
                string title = name.Text.Trim();
                if (title.Length == 0) { status.Text = T("Saisis un nom pour enregistrer ce modèle.", "Enter a name to save this design."); return; }
                int existing = findDraft(title);
                modelInView = modelInView.Named(existing >= 0 ? drafts[existing].Name : title);
                // The combo values are written onto the saved model, so the entry stores what the
                // controls show, including room counts that sync clamped.
                modelInView.RoomCount = (int)size.SelectedItem;
                modelInView.GroundArtworkCount = groundArt.SelectedIndex;
                modelInView.StartingRoom = startingRoom.SelectedIndex + 1;
                if (existing >= 0) drafts[existing] = modelInView;
                else drafts.Add(modelInView);
                // Marks the library as edited, so an accepted dialog returns the drafts instead of
                // the original array.
                libraryChanged = true;
                name.Text = modelInView.Name;
                sync();
                status.Text = existing >= 0
                    ? T("Modèle mis à jour. Valide avec Utiliser cette Backroom.", "Design updated. Confirm with Use this Backroom.")
                    : T("Modèle ajouté. Valide avec Utiliser cette Backroom.", "Design added. Confirm with Use this Backroom.");
            };
            // Deletes the saved design matching the typed name after a Yes/No confirmation. Any
            // answer other than Yes leaves the library untouched.
            remove.Click += (s, e) =>
            {
                int existing = findDraft(name.Text.Trim());
                if (existing < 0) return;
                string title = drafts[existing].Name;
                if (MessageBox.Show(dialog, string.Format(T("Supprimer le modèle « {0} » de la bibliothèque ?", "Delete the design “{0}” from the library?"), title),
                    T("Supprimer ce modèle", "Delete this design"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                drafts.RemoveAt(existing);
                libraryChanged = true;
                // Clearing the name sends the save button back to its add label and hides the
                // delete button.
                name.Text = "";
                sync();
                status.Text = string.Format(T("Modèle « {0} » supprimé. Valide avec Utiliser cette Backroom.", "Design “{0}” deleted. Confirm with Use this Backroom."), title);
            };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0) };
            // Setting DialogResult to true closes the modal dialog, and ShowDialog then returns
            // true.
            var use = Ui.Button(T("Utiliser cette Backroom", "Use this Backroom"), () => dialog.DialogResult = true);
            actions.Children.Add(use);
            var cancel = Ui.Button(T("Annuler", "Cancel"), () => dialog.Close());
            // Marked as the cancel button, so the Escape key also closes the dialog without a
            // result.
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            page.Children.Add(actions);

            // The name is filled in before the first sync, so updateSaveLabel and the picker
            // selection already reflect it.
            name.Text = modelInView.Name ?? "";
            sync();
            var result = dialog.ShowDialog();
            // A closed or cancelled dialog returns null; both out parameters keep the values
            // assigned at the start.
            if (result != true) return null;
            if (libraryChanged) library = drafts.ToArray();
            chosenCeilingHeight = ceilingHeight;
            // The returned design takes its room count, ground artworks and starting room from the
            // combos, the same way save does.
            var chosen = modelInView.Named(modelInView.Name);
            chosen.RoomCount = (int)size.SelectedItem;
            chosen.GroundArtworkCount = groundArt.SelectedIndex;
            chosen.StartingRoom = startingRoom.SelectedIndex + 1;
            return chosen;
        }

        /// <summary>
        /// Places each room badge over the 3D view by projecting the room centre onto the camera's
        /// screen plane. This works without perspective because the camera is orthographic.
        /// </summary>
        static void PositionRoomNumbers(Canvas labels, OrthographicCamera camera, BackroomsLayout layout)
        {
            // Runs again later, from a size change or orient, once the canvas has a width and a
            // layout exists.
            if (layout == null || labels.ActualWidth <= 0) return;
            Vector3D forward = camera.LookDirection; forward.Normalize();
            // Builds the screen's right and up axes from the look direction and the camera's up
            // vector. Crossing right with forward gives an up axis at right angles to the view.
            Vector3D right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, forward);
            // Converts world units to canvas pixels: a 36-unit camera width on a 720-pixel canvas
            // gives 20 pixels per unit.
            double scale = labels.ActualWidth / camera.Width;
            for (int index = 0; index < labels.Children.Count; index++)
            {
                var room = layout.Rooms[index];
                // The room centre's 2D Y is used as world Z. The point is lifted 0.035 above the
                // room's elevation, so the badge sits on that room's floor level.
                Vector3D relative = new Point3D(room.Center.X, room.Elevation + 0.035, room.Center.Y) - camera.Position;
                var marker = labels.Children[index];
                // Measuring with unlimited space gives the badge's DesiredSize, so it can be
                // centred on the projected point.
                marker.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(marker, labels.ActualWidth / 2 + scale * Vector3D.DotProduct(relative, right) - marker.DesiredSize.Width / 2);
                // Canvas Y grows downward, so the up component is subtracted from the canvas
                // centre.
                Canvas.SetTop(marker, labels.ActualHeight / 2 - scale * Vector3D.DotProduct(relative, up) - marker.DesiredSize.Height / 2);
            }
        }

        /// <summary>
        /// Adds a caption followed by its control, and also sets the caption as the control's
        /// automation name so assistive tools announce it. Any margin already set on the control is
        /// replaced.
        /// </summary>
        static void Labeled(Panel parent, string label, FrameworkElement control)
        {
            parent.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            System.Windows.Automation.AutomationProperties.SetName(control, label);
            control.Margin = new Thickness(0, 0, 10, 0);
            parent.Children.Add(control);
        }
    }
}

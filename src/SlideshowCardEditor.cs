/*
 * Builds and runs a modal dialog that edits one slideshow title or ending card and returns a new
 * SlideshowTitle, or null when the dialog is closed without OK. Edit lays out the form and keeps
 * the chosen logo path and decoded image in captured locals. DecorationControls adds the image row
 * and returns a delegate that writes its choices into a card, and Colour returns a getter for each
 * chosen colour. The read closure gathers every control into a fresh card, which both the Preview
 * button (animated by a timer) and OK use. The window placement captured while closing comes back
 * through lastPlacement.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal static class SlideshowCardEditor
    {
        /// <summary>
        /// Returns whatever BackupUi.T gives for the French and English pair; every visible string
        /// in this class goes through it.
        /// </summary>
        private static string T(string fr, string en)
        {
            return BackupUi.T(fr, en);
        }

        /// <summary>
        /// Builds a 22×22 thumb, aligned to the bottom-right of the cell it shares with the text
        /// box, whose drag changes only the text box height.
        /// </summary>
        private static Thumb TextResizeGrip(TextBox text)
        {
            var dots = new FrameworkElementFactory(typeof(Canvas));
            dots.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            // Row r holds 3 − r dots (3 + 2 + 1 = 6), each offset 5 + 4 × index from the right and
            // bottom; for example, row 0, column 2 sits 13 px from the right and 5 px from the
            // bottom, forming a corner triangle.
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3 - row; column++)
                {
                    var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
                    dot.SetValue(FrameworkElement.WidthProperty, 2.5);
                    dot.SetValue(FrameworkElement.HeightProperty, 2.5);
                    dot.SetValue(Canvas.RightProperty, 5.0 + column * 4);
                    dot.SetValue(Canvas.BottomProperty, 5.0 + row * 4);
                    // A resource reference rather than a fixed brush, so the dots follow whatever
                    // TextBrush resolves to where the grip is shown.
                    dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextBrush");
                    dots.AppendChild(dot);
                }
            }
            var grip = HelpTips.Tip(new Thumb
            {
                Width = 22,
                Height = 22,
                Focusable = false,
                Cursor = System.Windows.Input.Cursors.SizeNS,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = dots }
            }, "Tirez les points vers le bas ou vers le haut pour redimensionner la zone de texte.",
                "Drag the dots down or up to resize the text area.");
            // Clamps the new height between MinHeight and MaxHeight: from 88, dragging up by 40
            // gives 48, which is raised to 64. This relies on the text box having an explicit
            // Height, as Edit sets; with an unset (NaN) Height the sum would stay NaN.
            grip.DragDelta += (s, e) =>
                text.Height = Math.Max(text.MinHeight, Math.Min(text.MaxHeight, text.Height + e.VerticalChange));
            return grip;
        }

        /// <summary>
        /// original is read directly and must not be null; it is never modified, because each read
        /// builds a new card. placement is applied before showing, and the bounds captured at
        /// closing come back through lastPlacement.
        /// </summary>
        internal static SlideshowTitle Edit(Window owner, SlideshowTitle original, bool ending, bool help,
            SavedWindowBounds placement, out SavedWindowBounds lastPlacement)
        {
            var dialog = Ui.Dialog(owner, ending ? T("Fin du diaporama", "Slideshow ending") :
                T("Titre du diaporama", "Slideshow title"), 680.0);
            // Manual sizing is needed for the fixed height to take effect; the height is capped at
            // 730 or the work area minus 30, whichever is smaller.
            dialog.SizeToContent = SizeToContent.Manual;
            dialog.Height = Math.Min(730.0, SystemParameters.WorkArea.Height - 30.0);
            dialog.ResizeMode = ResizeMode.CanResize;
            SavedWindowBounds.Restore(dialog, placement);
            SavedWindowBounds bounds = null;
            // Bounds are captured in Closing, while the window is still open, and copied to
            // lastPlacement only after ShowDialog returns.
            dialog.Closing += (s, e) => bounds = SavedWindowBounds.Capture(dialog);
            UiSettings.SetTooltipScope(dialog, help);
            var root = new DockPanel { Margin = new Thickness(18) };
            // The buttons are docked to the bottom and added before the scroll viewer, so the
            // viewer, as the last child, fills the rest and the buttons stay visible while the
            // fields scroll.
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var fields = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var textHeader = new DockPanel { LastChildFill = false };
            var showText = new CheckBox { Content = T("Afficher", "Show"), IsChecked = original.ShowText,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 0, 0, 4) };
            showText = HelpTips.Tip(showText, "Décochée, le texte n’apparaît ni dans le diaporama ni dans la vidéo MP4, mais il reste conservé ici et dans le profil.",
                "When cleared, the text is shown neither in the slideshow nor in the MP4 video, but it is kept here and in the profile.");
            var label = Ui.Text(ending ? T("Texte de fin", "Ending text") : T("Texte du titre", "Title text"), 13, "#192C43");
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(showText, Dock.Left);
            textHeader.Children.Add(label);
            textHeader.Children.Add(showText);
            fields.Children.Add(textHeader);
            var text = HelpTips.Tip(new TextBox
            {
                Text = original.Text,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 88,
                MinHeight = 64,
                MaxHeight = Math.Max(160.0, SystemParameters.WorkArea.Height - 160.0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Padding = new Thickness(6, 6, 19, 9)
            }, "Entrée ajoute une ligne. Le texte est facultatif si vous ajoutez un logo ou une image.",
                "Enter adds a line. Text is optional when adding a logo or image.");
            // The grid stacks the grip over the text box in one cell, so the grip sits inside the
            // box's bottom-right corner.
            var textArea = new Grid();
            textArea.Children.Add(text);
            textArea.Children.Add(TextResizeGrip(text));
            fields.Children.Add(textArea);
            // Clearing Show only dims the text to 0.55 opacity; the text stays editable, and read
            // stores the checkbox state itself.
            Action updateShowText = () => text.Opacity = showText.IsChecked == true ? 1.0 : 0.55;
            showText.Checked += (s, e) => updateShowText();
            showText.Unchecked += (s, e) => updateShowText();
            updateShowText();
            // Working copies of the logo state. A path can exist with a null image when the
            // original logo could not be loaded, and it is then shown as unavailable.
            var logoPath = original.LogoPath;
            var selectedLogo = original.Logo;
            var logoZone = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            fields.Children.Add(logoZone);
            var logoStatus = new TextBlock { MaxWidth = 210, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 5) };
            // The value is a whole-number percentage from 5 to 40, because snapping to the 1-step
            // ticks is enabled.
            var logoSize = HelpTips.Tip(new Slider { Minimum = 5, Maximum = 40, Value = original.LogoSize, Width = 123,
                    TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 5 },
                "Règle la taille du logo entre 5 et 40 % de la hauteur du carton.",
                "Sets the logo size from 5 to 40% of the card height.");
            SliderFocus.SetDefault(logoSize, 22);
            // Created with empty actions; the real Click handlers are attached below, once
            // updateLogo exists.
            var chooseLogo = HelpTips.Tip(Ui.Button(T("Choisir un logo…", "Choose a logo…"), () => { }),
                "Choisit un fichier image. La transparence des PNG est conservée.",
                "Chooses an image file. PNG transparency is preserved.");
            var removeLogo = HelpTips.Tip(Ui.Button(T("Retirer le logo", "Remove logo"), () => { }),
                "Retire le logo de ce carton.", "Removes the logo from this card.");
            logoZone.Children.Add(chooseLogo);
            logoZone.Children.Add(removeLogo);
            logoZone.Children.Add(logoStatus);
            Add(logoZone, T("Taille du logo", "Logo size"), logoSize);
            // With a path but no image, the status reads, for example, "Logo unavailable ·
            // logo.png". Remove stays enabled for any non-empty path, so an unloadable logo can
            // still be dropped, while the size slider needs a decoded image.
            Action updateLogo = () =>
            {
                logoStatus.Text = String.IsNullOrEmpty(logoPath)
                    ? T("Aucun logo", "No logo")
                    : (selectedLogo == null ? T("Logo indisponible · ", "Logo unavailable · ") : "")
                    + System.IO.Path.GetFileName(logoPath);
                logoStatus.ToolTip = logoPath == null ? null : Ui.HelpTip(logoPath);
                removeLogo.IsEnabled = !String.IsNullOrEmpty(logoPath);
                logoSize.IsEnabled = selectedLogo != null;
            };
            chooseLogo.Click += (s, e) =>
            {
                string file;
                // The logo is decoded through SlideshowVideo.Decode with 1600 as its second
                // argument; a cancelled picker or an unreadable file returns null and leaves the
                // current logo unchanged.
                var image = PickImage(dialog, T("Choisir un logo", "Choose a logo"),
                    file0 => SlideshowVideo.Decode(file0, 1600), out file);
                if (image == null) return;
                logoPath = file; selectedLogo = image; updateLogo();
            };
            removeLogo.Click += (s, e) => { logoPath = null; selectedLogo = null; updateLogo(); };
            // Lets the help tips appear on these controls even while updateLogo has disabled them.
            ToolTipService.SetShowOnDisabled(removeLogo, true);
            ToolTipService.SetShowOnDisabled(logoSize, true);
            updateLogo();
            // Adds the image row at this position in the form; the returned writer is applied to
            // each card that read builds.
            var saveDecoration = DecorationControls(fields, dialog, original);
            var zone = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            fields.Children.Add(zone);
            var transitions = Choice(zone, T("Transition", "Transition"),
                new[] { T("Aucun", "None"), T("Fondu", "Fade") }, original.Fade ? 1 : 0, 105);
            var modes = Choice(zone, T("Affichage", "Display"),
                new[] { T("Fixe", "Static"), T("Défilement haut → bas", "Scroll top to bottom"),
                    T("Défilement bas → haut", "Scroll bottom to top") }, original.Motion, 185);
            // Range(2, 59) yields n = 2…60, giving labels from 1 s to 30 s in half-second steps.
            // The index is round(seconds × 2) − 2, so 4.5 s maps to index 7, and read turns that
            // back into (7 + 2) / 2 = 4.5. A value outside the range, such as 0.5 s (index −1), is
            // clamped by Choice to 1 s.
            var seconds = Choice(zone, T("Durée", "Duration"),
                Enumerable.Range(2, 59).Select(n => (n / 2.0).ToString("0.#") + " s").ToArray(),
                (int)Math.Round(original.Seconds * 2) - 2, 92);
            zone = new WrapPanel();
            fields.Children.Add(zone);
            // The stored Fill value is the index in this list, so the order of the entries must
            // match the order of original.Fill values.
            var fill = Choice(zone, T("Remplissage du fond", "Background fill"), new[]
            {
                T("Uni", "Solid"), T("Couleur → blanc", "Colour → white"),
                T("Blanc → couleur", "White → colour"), T("Couleur → noir", "Colour → black"),
                T("Noir → couleur", "Black → colour")
            }, original.Fill, 160);
            // Each call returns a getter, so the chosen colour strings are read only when read
            // runs.
            var background = Colour(zone, dialog, T("Fond…", "Background…"), original.Background);
            var foreground = Colour(zone, dialog, T("Caractères…", "Text fill…"), original.Color);
            var outline = Colour(zone, dialog, T("Contour…", "Outline…"), original.Outline);
            zone = new WrapPanel();
            fields.Children.Add(zone);
            // Font names are de-duplicated case-insensitively and sorted. If neither the saved
            // font nor Segoe UI is present, the index is −1 and Choice clamps it to the first
            // family.
            var families = Fonts.SystemFontFamilies.Select(f => f.Source).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(f => f).ToArray();
            int fontIndex = Array.FindIndex(families, f => String.Equals(f, original.Font, StringComparison.OrdinalIgnoreCase));
            if (fontIndex < 0) fontIndex = Array.IndexOf(families, "Segoe UI");
            var font = Choice(zone, T("Police", "Font"), families, fontIndex, 175);
            // Shown rounded to a whole number; the text is validated only when read runs.
            var size = HelpTips.Tip(new TextBox { Text = original.FontSize.ToString("0"), Width = 75,
                Padding = new Thickness(4) }, "Taille des caractères, de 12 à 240 pour une image de référence de 1080 px de haut.",
                "Text size from 12 to 240 at a reference height of 1080 px.");
            Add(zone, T("Taille", "Size"), size);
            var glow = HelpTips.Tip(new CheckBox { Content = "Glow", IsChecked = original.Glow, Margin = new Thickness(6, 20, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center },
                "Ajoute un halo lumineux autour des caractères.", "Adds a glow around the letters.");
            zone.Children.Add(glow);
            // The slider runs from 10 to 100 and read divides by 100. Snapping is not enabled, so
            // fractional values can be stored.
            var opacity = HelpTips.Tip(new Slider { Minimum = 10, Maximum = 100, Value = original.Opacity * 100,
                    TickFrequency = 5, Width = 145 }, "Règle l’opacité du texte de 10 à 100 %.",
                "Sets text opacity from 10 to 100%.");
            SliderFocus.SetDefault(opacity, 90);
            Add(zone, T("Opacité", "Opacity"), opacity);
            var preview = new SlideshowCardView();
            // The card renders on a fixed 480×270 stage, and the Viewbox scales the whole stage
            // down to a height of 175.
            var stage = new Grid { Width = 480, Height = 270, Background = Brushes.Black };
            stage.Children.Add(preview);
            var previewSize = new Viewbox { Height = 175, Stretch = Stretch.Uniform, Child = stage,
                Margin = new Thickness(0, 6, 0, 0) };
            fields.Children.Add(previewSize);
            // Throws FormatException for a size that does not parse or lies outside 12–240. The
            // explicit NaN test is needed because TryParse can accept NaN, and every comparison
            // with NaN is false, so it would otherwise pass the range checks.
            Func<SlideshowTitle> read = () =>
            {
                double requestedSize;
                if (!Double.TryParse(size.Text, out requestedSize) || Double.IsNaN(requestedSize)
                    || requestedSize < 12 || requestedSize > 240)
                    throw new FormatException(T("Saisissez une taille de 12 à 240.", "Enter a size from 12 to 240."));
                var card = new SlideshowTitle
                {
                    Text = text.Text.Trim(),
                    ShowText = showText.IsChecked == true,
                    LogoPath = logoPath,
                    LogoSizePercent = logoSize.Value,
                    Color = foreground(),
                    Outline = outline(),
                    Background = background(),
                    Font = font.SelectedItem as String,
                    FontSize = requestedSize,
                    Opacity = opacity.Value / 100.0,
                    Seconds = (seconds.SelectedIndex + 2) / 2.0,
                    Fade = transitions.SelectedIndex == 1,
                    Motion = modes.SelectedIndex,
                    Fill = fill.SelectedIndex,
                    Glow = glow.IsChecked == true
                };
                // Hands over the already decoded logo, then lets the decoration writer copy the
                // image row's path, size, position and image.
                card.CacheLogo(selectedLogo);
                saveDecoration(card);
                return card;
            };
            // Frames are timed by the stopwatch rather than by counting ticks, so a late tick
            // still shows the correct moment of the card.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            var clock = new System.Diagnostics.Stopwatch();
            SlideshowTitle sample = null, result = null;
            timer.Tick += (s, e) =>
            {
                double at = clock.Elapsed.TotalSeconds;
                // Until the sample's Duration, each tick renders it at the elapsed time; the first
                // tick at or past Duration renders null, which ends the preview, and stops the
                // timer. sample is always set before the timer starts.
                preview.Render(at < sample.Duration ? sample : null, at);
                if (at >= sample.Duration) timer.Stop();
            };
            // A FormatException from read is shown as an information message and the dialog stays
            // open; any other exception propagates.
            Action<Action<SlideshowTitle>> withSettings = apply =>
            {
                try { apply(read()); }
                catch (FormatException error)
                {
                    MessageBox.Show(dialog, error.Message, dialog.Title, MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            };
            // Each press replaces the sample and restarts the clock, so the preview plays again
            // from time 0.
            buttons.Children.Add(HelpTips.Tip(Ui.Button(T("Aperçu", "Preview"), () => withSettings(card =>
            {
                sample = card; clock.Restart(); preview.Render(sample, 0); timer.Start();
            })), "Joue le carton dans la zone d’aperçu.",
                "Plays the card in the preview area."));
            // result is set before DialogResult, because setting DialogResult true closes the
            // modal dialog.
            buttons.Children.Add(Ui.Button("OK", () => withSettings(card =>
            {
                result = card; dialog.DialogResult = true;
            })));
            // IsCancel makes Escape trigger this button; closing this way leaves result null.
            var cancel = Ui.Button(T("Annuler", "Cancel"), () => dialog.Close());
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            // Stops a running preview so that no ticks fire after the window has closed.
            dialog.Closed += (s, e) => timer.Stop();
            dialog.Content = root;
            dialog.ShowDialog();
            lastPlacement = bounds;
            return result;
        }

        private static Action<SlideshowTitle> DecorationControls(Panel fields, Window dialog, SlideshowTitle original)
        {
            // The dialog edits paths; previously decoded images are returned when unchanged.
            var path = original.DecorationPath;
            var image = original.Decoration;
            var zone = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            fields.Children.Add(zone);
            var choose = HelpTips.Tip(Ui.Button(T("Choisir une image…", "Choose an image…"), () => { }),
                "Ajoute une image fixe à ce carton, y compris derrière le texte défilant. La transparence des PNG est conservée.",
                "Adds a fixed image to this card, including behind scrolling text. PNG transparency is preserved.");
            var remove = Ui.Button(T("Retirer l’image", "Remove image"), () => { });
            choose.VerticalAlignment = remove.VerticalAlignment = VerticalAlignment.Center;
            var name = new TextBlock { MaxWidth = 140, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 4) };
            zone.Children.Add(choose);
            zone.Children.Add(remove);
            zone.Children.Add(name);
            // Offers 5 % to 100 % in steps of 5. A saved 37 gives round(7.4) − 1 = index 6, shown
            // as 35 %, and is written back as (6 + 1) × 5 = 35, so off-step values snap.
            var sizes = Enumerable.Range(1, 20).Select(n => n * 5 + " %").ToArray();
            var size = HelpTips.Tip(Choice(zone, T("Taille de l’image", "Image size"),
                sizes, (int)Math.Round(original.DecorationSizePercent / 5.0) - 1, 76),
                    "Largeur de l’image en pourcentage du cadre, dans la limite de sa hauteur. Les proportions sont conservées.",
                    "Image width as a percentage of the frame, limited by its height. The aspect ratio is preserved.");
            // Positions 0–8 run row by row through a 3×3 grid, from top left to bottom right, and
            // the index is stored as DecorationPosition.
            var position = Choice(zone, T("Position de l’image", "Image position"), new[] {
                T("Haut gauche", "Top left"), T("Haut centre", "Top centre"), T("Haut droite", "Top right"),
                T("Milieu gauche", "Middle left"), T("Centre", "Centre"), T("Milieu droite", "Middle right"),
                T("Bas gauche", "Bottom left"), T("Bas centre", "Bottom centre"), T("Bas droite", "Bottom right") },
                original.DecorationPosition, 124);
            // name reads remove.IsEnabled, so it must be set after that line. Size and position
            // need a decoded image, while Remove needs only a path.
            Action update = () =>
            {
                remove.IsEnabled = !String.IsNullOrEmpty(path);
                size.IsEnabled = position.IsEnabled = image != null;
                name.Text = !remove.IsEnabled ? T("Aucune image", "No image")
                    : (image == null ? T("Image indisponible · ", "Image unavailable · ") : "")
                    + System.IO.Path.GetFileName(path);
                name.ToolTip = path == null ? null : Ui.HelpTip(path);
            };
            choose.Click += (s, e) =>
            {
                string selected;
                // Decoding goes through SlideshowTitle.LoadDecoration; a null result leaves the
                // current image unchanged.
                var decoded = PickImage(dialog, T("Choisir une image", "Choose an image"),
                    SlideshowTitle.LoadDecoration, out selected);
                if (decoded == null) return;
                path = selected; image = decoded; update();
            };
            remove.Click += (s, e) => { path = null; image = null; update(); };
            update();
            // The returned writer reads the captured path, image and selections only when read
            // calls it, so changes made after setup are included.
            return card =>
            {
                card.DecorationPath = path;
                card.DecorationSizePercent = (size.SelectedIndex + 1) * 5;
                card.DecorationPosition = position.SelectedIndex;
                card.CacheDecoration(image);
            };
        }

        /// <summary>
        /// Returns null both when the picker is cancelled and when decode yields null, showing a
        /// message only in the second case. path is set only alongside a non-null image.
        /// </summary>
        private static BitmapSource PickImage(Window owner, string title, Func<string, BitmapSource> decode, out string path)
        {
            path = null;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                CheckFileExists = true,
                Title = title,
                Filter = T("Images", "Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp"
            };
            if (dialog.ShowDialog(owner) != true) return null;
            var image = decode(dialog.FileName);
            if (image == null)
                MessageBox.Show(owner, T("Ce fichier image est illisible ou vide.", "This image is unreadable or empty."),
                    owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                path = dialog.FileName;
            return image;
        }
        /// <summary>
        /// Puts the label above the field in its own cell and gives the field the label as its
        /// automation name, since the TextBlock is not linked to it.
        /// </summary>
        private static void Add(Panel row, string label, FrameworkElement field)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            cell.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
            cell.Children.Add(field);
            row.Children.Add(cell);
            System.Windows.Automation.AutomationProperties.SetName(field, label);
        }

        /// <summary>
        /// Clamps the initial selection into the list, so, for example, 12 with 9 items selects
        /// index 8 and −1 selects index 0.
        /// </summary>
        private static ComboBox Choice(Panel row, string label, string[] items, int selected, double width)
        {
            var box = new ComboBox { ItemsSource = items, SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, selected)), Width = width };
            Add(row, label, box);
            return box;
        }

        /// <summary>
        /// Keeps the colour string in a captured variable that the returned getter reads. A null
        /// result from the picker keeps the previous colour, and the swatch falls back to black
        /// when DecodeColor cannot use the value.
        /// </summary>
        private static Func<string> Colour(Panel row, Window owner, string label, string initial)
        {
            var value = initial;
            var swatch = new Border { Width = 15, Height = 15, Margin = new Thickness(6, 0, 0, 0),
                BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray,
                Background = new SolidColorBrush(SlideshowTitle.DecodeColor(value, Colors.Black)) };
            var button = Ui.Button(label, () =>
            {
                var selected = Ui.ChooseColor(owner, value);
                if (selected == null) return;
                value = selected;
                swatch.Background = new SolidColorBrush(SlideshowTitle.DecodeColor(value, Colors.Black));
            });
            // The content is replaced to add the swatch, so the automation name is set explicitly
            // from the label.
            button.Content = new StackPanel { Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = label }, swatch } };
            button.VerticalAlignment = VerticalAlignment.Bottom;
            button.Margin = new Thickness(0, 16, 6, 6);
            System.Windows.Automation.AutomationProperties.SetName(button, label);
            row.Children.Add(button);
            return () => value;
        }
    }
}

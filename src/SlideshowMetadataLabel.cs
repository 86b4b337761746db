/*
 * Builds one row of WPF settings controls for a single image property, plus a hit-test-free
 * overlay border that shows that property's text during a slideshow. Settings come in through
 * Apply and go out through Capture, and the combo box indices encode the values: half seconds for
 * duration, 5% steps for opacity, and size minus 10. Show reads the property for a file, caches
 * the result per path and runs uncached reads one at a time on a worker thread. It drops text that
 * matches an exclusion term, then shows the overlay until the timer fires. Hide cancels any read
 * still in progress, so each Show supersedes the previous one.
 */
using System.Linq;

namespace ExplorateurPlus {
    // Etiqueta configurable para una propiedad de imagen elegida por el usuario.
    internal sealed class SlideshowMetadataLabel {
        /// <summary>
        /// The order matches the placement combo items, so a placement index converts to and from
        /// the saved Placement string.
        /// </summary>
        static readonly string[] Positions = { "top", "center", "bottom" };
        /// <summary>
        /// Computed once per process: installed family names with case-only duplicates removed,
        /// sorted, so Apply and Capture can map font names to combo indices.
        /// </summary>
        static readonly string[] FontsAvailable = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).Distinct(System.StringComparer.CurrentCultureIgnoreCase).OrderBy(f => f).ToArray();
        readonly System.Windows.Controls.CheckBox enabled;
        readonly System.Windows.Controls.ComboBox duration, placement, opacity, size, font;
        readonly System.Windows.Controls.TextBox exclusions;
        readonly System.Windows.Controls.Border foregroundSwatch, backgroundSwatch;
        /// <summary>
        /// styleControls follow the checkbox's enabled state. overlayOnlyControls leave out size
        /// and font, so those two stay visible in gallery mode.
        /// </summary>
        readonly System.Windows.Controls.Control[] styleControls, overlayOnlyControls;
        readonly System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextAlignment = System.Windows.TextAlignment.Center, FontWeight = System.Windows.FontWeights.SemiBold };
        readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Keys ignore case, so differently cased paths share one entry; failed reads are stored as
        /// "" and are not retried.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> cache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only one uncached read runs at a time; cache hits bypass it.
        /// </summary>
        readonly System.Threading.SemaphoreSlim readSlot = new System.Threading.SemaphoreSlim(1);
        readonly System.Func<string, string> reader;
        /// <summary>
        /// Token of the Show call currently in flight, if any; Hide cancels it.
        /// </summary>
        System.Threading.CancellationTokenSource pending;
        /// <summary>
        /// A null background means automatic contrast, resolved by BackgroundHex.
        /// </summary>
        string foreground, background, displayedText = "";
        bool singleLine;

        internal System.Windows.Controls.Panel Controls { get; private set; }
        internal System.Windows.Controls.Border Overlay { get; private set; }
        internal int Position => placement.SelectedIndex;
        /// <summary>
        /// Empty and blank entries are dropped, e.g. "cat; ;dog " gives ["cat", "dog"].
        /// </summary>
        internal string[] ExcludedTerms => exclusions.Text.Split(';').Select(term => term.Trim()).Where(term => term.Length > 0).ToArray();
        internal event System.Action LayoutChanged, EnabledChanged, ExclusionsChanged, TypographyChanged;

        internal SlideshowMetadataLabel(string label, SlideshowCommentOptions saved, System.Func<string, string> reader) {
            this.reader = reader;
            Controls = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 5, 0, 0) };
            Overlay = new System.Windows.Controls.Border {
                Child = text,
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                CornerRadius = new System.Windows.CornerRadius(8),
                Margin = new System.Windows.Thickness(0, 2, 0, 2),
                Padding = new System.Windows.Thickness(12, 4, 12, 4),
                ClipToBounds = true
            };
            enabled = HelpTips.Tip(new System.Windows.Controls.CheckBox { Content = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 4) }, "Affiche cette propriété si elle est renseignée dans le fichier.", "Shows this property when the file has a value.", 420);
            enabled.MinWidth = 115;
            Controls.Children.Add(enabled);
            // 60 items from 0.5 s to 30 s; index i means (i + 1) / 2 seconds.
            duration = HelpTips.Tip(Choice(Controls, label, T("Durée", "Duration"), Enumerable.Range(1, 60).Select(n => (n / 2d).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " s").ToArray(), 72), "Durée maximale du texte. Il disparaît au changement d’image.", "Maximum time on screen. The text disappears when the image changes.", 420);
            placement = HelpTips.Tip(Choice(Controls, label, T("Position", "Position"), new[] { T("Haut", "Top"), T("Centre", "Center"), T("Bas", "Bottom") }, 87), "Place le texte en haut, au centre ou en bas.", "Places the text at the top, center, or bottom.", 420);
            var foregroundButton = Colour(Controls, label, T("Texte…", "Text…"), () => foreground, value => { foreground = value; UpdateStyle(); }, out foregroundSwatch);
            var backgroundButton = Colour(Controls, label, T("Fond…", "Background…"), () => BackgroundHex(), value => { background = value; UpdateStyle(); }, out backgroundSwatch);
            // 21 items from 0 % to 100 %; index i means i × 5 %.
            opacity = HelpTips.Tip(Choice(Controls, label, T("Opacité", "Opacity"), Enumerable.Range(0, 21).Select(n => (n * 5) + " %").ToArray(), 76), "Règle l’opacité du texte et du fond. 0 % les masque.", "Sets the opacity of both text and background. 0% hides them.", 420);
            // 71 items from 10 to 80; index = size − 10.
            size = HelpTips.Tip(Choice(Controls, label, T("Taille", "Size"), Enumerable.Range(10, 71).Select(n => n.ToString()).ToArray(), 63), "Règle la taille du texte de 10 à 80 lorsque son affichage est activé.", "Sets the text size from 10 to 80 when text display is enabled.", 420);
            font = HelpTips.Tip(Choice(Controls, label, T("Police", "Font"), FontsAvailable, 124), "Choisit une police installée dans Windows lorsque le texte est affiché.", "Chooses a font installed in Windows when text display is enabled.", 420);
            exclusions = HelpTips.Tip(new System.Windows.Controls.TextBox { Width = 114, Padding = new System.Windows.Thickness(4), Margin = new System.Windows.Thickness(0, 0, 7, 4) }, "Séparez les termes par un point-virgule. Si la propriété contient l’un de ces termes, l’image est exclue.", "Separate terms with a semicolon. If this property contains any term, the image is skipped.", 420);
            Add(Controls, label, T("Exclusions", "Exclusions"), exclusions);
            styleControls = new System.Windows.Controls.Control[] { duration, placement, foregroundButton, backgroundButton, opacity, size, font };
            overlayOnlyControls = new System.Windows.Controls.Control[] { duration, placement, foregroundButton, backgroundButton, opacity };
            // Runs before any handler is attached, so the initial selections raise none of the
            // change events. A later Apply call will raise them.
            Apply(saved ?? new SlideshowCommentOptions());
            timer.Tick += (s, e) => Hide();
            enabled.Click += (s, e) => { UpdateEnabled(); EnabledChanged?.Invoke(); };
            placement.SelectionChanged += (s, e) => LayoutChanged?.Invoke();
            exclusions.TextChanged += (s, e) => ExclusionsChanged?.Invoke();
            // While the text is visible, a new duration restarts the countdown from now.
            duration.SelectionChanged += (s, e) => { if (Overlay.Visibility == System.Windows.Visibility.Visible) StartTimer(); };
            opacity.SelectionChanged += (s, e) => UpdateStyle();
            foreach (var box in new[] { size, font }) box.SelectionChanged += (s, e) => { UpdateStyle(); TypographyChanged?.Invoke(); };
        }
        static string T(string fr, string en) => BackupUi.T(fr, en);
        static System.Windows.Controls.ComboBox Choice(System.Windows.Controls.Panel row, string label, string key, string[] options, double width) {
            // Each combo box is wrapped with its caption through Add, so the row shows a caption
            // above every control.
            var box = new System.Windows.Controls.ComboBox { ItemsSource = options, Width = width, Margin = new System.Windows.Thickness(0, 0, 7, 4) }; Add(row, label, key, box);
            return box;
        }
        static void Add(System.Windows.Controls.Panel row, string label, string key, System.Windows.FrameworkElement control) {
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = key, Margin = new System.Windows.Thickness(0, 0, 0, 2) });
            panel.Children.Add(control);
            row.Children.Add(panel);
            // The accessible name joins the property label and the caption, so identical captions
            // on different rows stay distinguishable.
            System.Windows.Automation.AutomationProperties.SetName(control, label + " · " + key);
        }
        static System.Windows.Controls.Button Colour(System.Windows.Controls.Panel row, string label, string caption, System.Func<string> read, System.Action<string> apply, out System.Windows.Controls.Border swatch) {
            swatch = new System.Windows.Controls.Border { Width = 13, Height = 13, BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // ChooseColor's null result is treated as a cancel, which leaves the colour unchanged.
            // For the background, read() is BackgroundHex, so the picker opens on the automatic
            // colour when none is set.
            var button = HelpTips.Tip(Ui.Button(caption, () => { string value = Ui.ChooseColor(System.Windows.Window.GetWindow(row), read()); if (value != null) apply(value); }), "Ouvre le sélecteur de couleur pour ce réglage.", "Opens the color picker for this setting.", 420);
            var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = caption });
            content.Children.Add(swatch);
            button.Content = content;
            button.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            button.Margin = new System.Windows.Thickness(0, 0, 7, 4);
            System.Windows.Automation.AutomationProperties.SetName(button, label + " · " + caption);
            row.Children.Add(button);
            return button;
        }
        /// <summary>
        /// Reverses the index encoding, e.g. duration index 5 gives 3 s and size index 13 gives 23.
        /// Font is null if nothing is selected.
        /// </summary>
        internal SlideshowCommentOptions Capture() => new SlideshowCommentOptions {
            Enabled = enabled.IsChecked == true,
            Seconds = (duration.SelectedIndex + 1) / 2d,
            Color = foreground,
            Background = background,
            Placement = Positions[Position],
            Exclusions = exclusions.Text,
            Opacity = opacity.SelectedIndex * 5,
            FontSize = size.SelectedIndex + 10,
            Font = font.SelectedItem as string
        };
        internal void Apply(SlideshowCommentOptions options) {
            enabled.IsChecked = options.Enabled;
            // Seconds 2.5 gives round(5) − 1 = 4, and values above 30 clamp to index 59. Zero,
            // negative, infinite and NaN values fall to index 5 (3 s).
            duration.SelectedIndex = options.Seconds > 0 && !double.IsInfinity(options.Seconds) ? (int)System.Math.Round(System.Math.Min(30, options.Seconds) * 2) - 1 : 5;
            // Tiny positive values such as 0.2 round to 0 and give −1, so this clamps them to the
            // first item.
            if (duration.SelectedIndex < 0) duration.SelectedIndex = 0;
            // A null placement gives "bottom". An unrecognised one gives IndexOf −1, which Max
            // turns into 0 (top).
            placement.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(Positions, options.Placement ?? "bottom"));
            foreground = CustomThemeOptions.IsHex(options.Color) ? options.Color : "#FFFFFF";
            background = CustomThemeOptions.IsHex(options.Background) ? options.Background : null;
            // Non-positive sizes use 23 (index 13), and 100 clamps to 80 (index 70).
            size.SelectedIndex = System.Math.Max(10, System.Math.Min(80, options.FontSize > 0 ? options.FontSize : 23)) - 10;
            // Null opacity means 100 (index 20); 37 gives 7.4, which rounds to index 7 (35 %).
            opacity.SelectedIndex = (int)System.Math.Round(System.Math.Max(0, System.Math.Min(100, options.Opacity ?? 100)) / 5d);
            // A font name not in the list falls back to index 0, the first font alphabetically.
            font.SelectedIndex = System.Math.Max(0, System.Array.IndexOf(FontsAvailable, options.Font ?? "Segoe UI"));
            exclusions.Text = options.Exclusions ?? "";
            UpdateEnabled();
            UpdateStyle();
        }
        /// <summary>
        /// Without an explicit background, the result is black unless ContrastColors.ReadableText
        /// returns the Brushes.White instance for a brush of the foreground colour, in which case
        /// it is white.
        /// </summary>
        string BackgroundHex() => background ?? (ContrastColors.ReadableText(new System.Windows.Media.SolidColorBrush(SlideshowTitle.DecodeColor(foreground, System.Windows.Media.Colors.White)), null) != System.Windows.Media.Brushes.White ? "#000000" : "#FFFFFF");
        void UpdateEnabled() { foreach (var control in styleControls) control.IsEnabled = enabled.IsChecked == true; }
        /// <summary>
        /// Caption-wrapped combos have a StackPanel parent, so the whole captioned panel is hidden.
        /// The colour buttons sit directly in the row, so the button itself is hidden.
        /// </summary>
        internal void EnableGalleryTypography(bool gallery) {
            foreach (var control in overlayOnlyControls) {
                var panel = control.Parent as System.Windows.Controls.StackPanel;
                (panel ?? (System.Windows.UIElement)control).Visibility = gallery ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            UpdateEnabled();
        }
        void UpdateStyle() {
            var color = SlideshowTitle.DecodeColor(foreground, System.Windows.Media.Colors.White);
            var back = SlideshowTitle.DecodeColor(BackgroundHex(), System.Windows.Media.Colors.Black);
            foregroundSwatch.Background = text.Foreground = new System.Windows.Media.SolidColorBrush(color);
            backgroundSwatch.Background = new System.Windows.Media.SolidColorBrush(back);
            // The overlay background always uses alpha 220, while the swatch shows the colour
            // fully opaque.
            Overlay.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, back.R, back.G, back.B));
            // Max guards against SelectedIndex −1. Index 20 gives full opacity, and index 0 makes
            // both text and background invisible.
            Overlay.Opacity = System.Math.Max(0, opacity.SelectedIndex) * .05;
            text.FontSize = System.Math.Max(0, size.SelectedIndex) + 10;
            text.FontFamily = new System.Windows.Media.FontFamily(font.SelectedItem as string ?? "Segoe UI");
        }
        internal string Read(string path) {
            // Runs on a worker thread when called from Show. Any exception from reader or
            // Normalize becomes "", so a file that cannot be read is cached as having no text.
            return cache.GetOrAdd(path, key => { try { return ItemComments.Normalize(reader(key)); } catch (System.Exception) { return ""; } });
        }
        /// <summary>
        /// Uses a current-culture search that ignores case and nonspacing marks, so "ete" matches
        /// "Été". An empty term list never matches.
        /// </summary>
        internal static bool Matches(string value, string[] terms) {
            var comparer = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            return terms.Any(term => comparer.IndexOf(value, term, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0);
        }
        /// <summary>
        /// Clearing displayedText as well means a later UseSingleLine call cannot bring back text
        /// that was hidden.
        /// </summary>
        internal void Hide() { if (pending != null) { pending.Cancel(); pending = null; } timer.Stop(); Overlay.Visibility = System.Windows.Visibility.Collapsed; displayedText = text.Text = ""; }
        internal async void Show(string file) {
            // Cancels any earlier Show still awaiting its read, so only the newest file can
            // appear.
            Hide();
            if (file == null || enabled.IsChecked != true) return;
            var token = new System.Threading.CancellationTokenSource();
            pending = token;
            try {
                string comment;
                // A cache hit skips both the semaphore and the worker thread.
                if (!cache.TryGetValue(file, out comment)) {
                    // Cancellation while waiting throws OperationCanceledException, which the
                    // empty catch below swallows.
                    await readSlot.WaitAsync(token.Token);
                    // The token only stops the task if it has not started. A read already running
                    // finishes and still fills the cache.
                    try { comment = await System.Threading.Tasks.Task.Run(() => Read(file), token.Token); } finally { readSlot.Release(); }
                }
                comment = SlideshowGallery.WithoutPlaceWords(comment);
                // A newer Show or a Hide may have cancelled this call during the await, and its
                // text would then be stale.
                if (token.IsCancellationRequested || comment.Length == 0 || Matches(comment, ExcludedTerms)) return;
                displayedText = comment;
                UpdateTextLayout();
                Overlay.Visibility = System.Windows.Visibility.Visible;
                StartTimer();
            } catch (System.OperationCanceledException) {
            } finally {
                // A newer Show may already have put its own token in pending, which must not be
                // cleared.
                if (pending == token) pending = null;
                token.Dispose();
            }
        }
        /// <summary>
        /// The parameter shadows the enabled field. The current text is laid out again at once.
        /// </summary>
        internal void UseSingleLine(bool enabled) {
            singleLine = enabled;
            UpdateTextLayout();
        }
        void UpdateTextLayout() {
            text.TextWrapping = singleLine ? System.Windows.TextWrapping.NoWrap : System.Windows.TextWrapping.Wrap;
            // Single-line mode shows ItemComments.Label of the text. displayedText keeps the full
            // text, so switching back restores it.
            text.Text = singleLine ? ItemComments.Label(displayedText) : displayedText;
        }
        /// <summary>
        /// Reads the current duration each time it runs, e.g. index 5 gives 3 s. The Tick handler
        /// calls Hide.
        /// </summary>
        void StartTimer() { timer.Stop(); timer.Interval = System.TimeSpan.FromSeconds((duration.SelectedIndex + 1) / 2d); timer.Start(); }
    }
}

/*
 * Edits and applies a custom theme: a solid colour picked from eight presets or eight editable
 * palette slots, plus an optional background image with a placement mode. CustomThemeOptions holds
 * these choices. Normalized turns any stored values into a usable copy, LoadImage decodes the
 * image file with its longest side capped, and Artwork turns the result into a faint frozen brush.
 * CustomThemePanel edits a private normalized copy of the options through swatches, a hex box and
 * an image picker, and Read hands back a validated copy. The Ui helpers build tooltips, buttons,
 * dialogs, a colour picker, byte sizes and the summary and report of the last copy or move.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace ExplorateurPlus
{
public sealed class CustomThemeOptions
{
    internal const string Mode = "Personnalisé";
    /// <summary>
    /// Eight preset colours, one swatch each in the panel, which indexes this array in step with
    /// its eight-slot arrays; entry 0 is also the fallback colour.
    /// </summary>
    internal static readonly string[] Standard = { "#F4F6FA", "#DCEBFA", "#A6C7E9", "#B8DDD2", "#F7DFBF", "#EDD3E2", "#30343B", "#202833" };
    /// <summary>
    /// Starting values for the eight editable slots; each instance clones it, so editing one
    /// palette never changes the shared defaults.
    /// </summary>
    private static readonly string[] defaultPalette = { "#FFFFFF", "#172B40", "#304A57", "#376B60", "#BFD7F0", "#F7E4A7", "#D3AAD0", "#000000" };
    /// <summary>
    /// Invariant placement values; the panel's label arrays follow this exact order, and entry 0 is
    /// the fallback.
    /// </summary>
    internal static readonly string[] Placements = { "Fill", "Fit", "Stretch", "Tile", "Center" };
    /// <summary>
    /// Accepts only '#' followed by exactly six hex digits; \A and \z anchor the whole string, so
    /// "#12ab3c" matches while "#FFF", "12AB3C" or a trailing newline do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Hex = new System.Text.RegularExpressions.Regex(@"\A#[0-9a-fA-F]{6}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public string Color { get; set; }
    public string[] Palette { get; set; }
    public bool UseImage { get; set; }
    public string ImagePath { get; set; }
    public string Placement { get; set; }

    public CustomThemeOptions()
    {
        Color = Standard[0];
        Palette = (string[])defaultPalette.Clone();
        ImagePath = "";
        Placement = Placements[0];
    }

    internal static bool IsHex(string color)
    {
        return color != null && Hex.IsMatch(color);
    }

    /// <summary>
    /// Builds a fresh copy in which every invalid field falls back to its default, e.g. Color
    /// "#abc" becomes "#F4F6FA" and an unknown Placement becomes "Fill"; valid colours are
    /// upper-cased so later equality checks compare like with like.
    /// </summary>
    internal CustomThemeOptions Normalized()
    {
        var option = new CustomThemeOptions
        {
            Color = IsHex(Color) ? Color.ToUpperInvariant() : Standard[0],
            UseImage = UseImage,
            ImagePath = (ImagePath ?? "").Trim(),
            Placement = Placements.Contains(Placement) ? Placement : Placements[0]
        };
        // A null palette keeps all defaults; extra entries beyond eight are ignored, and a shorter
        // or partly invalid palette leaves the remaining slots at their default colours.
        if (Palette != null)
            for (int i = 0; i < option.Palette.Length && i < Palette.Length; i++)
                if (IsHex(Palette[i])) option.Palette[i] = Palette[i].ToUpperInvariant();
        return option;
    }

    /// <summary>Charge une image en limitant aussi son décodage mémoire, car un fichier normal peut
    /// lui-même contenir trop de pixels pour un arrière-plan d'application.</summary>
    internal static System.Windows.Media.Imaging.BitmapSource LoadImage(string path)
    {
        try
        {
            // Blank or relative paths give null rather than being resolved against the current
            // directory.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path)) return null;
            // The share flags let other programs keep writing, renaming or deleting the file while
            // it is being read.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                                                         System.IO.FileAccess.Read,
                                                         System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            {
                // DelayCreation defers decoding, so only the first frame's dimensions are needed
                // from this decoder.
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.Default);
                var first = decoder.Frames[0];
                // Caps the longest side at 2400 pixels and never enlarges: 6000×4000 gives scale
                // 0.4 and a 2400×1600 decode, while 1200×800 keeps scale 1.
                double scale = Math.Min(1, 2400d / Math.Max(first.PixelWidth, first.PixelHeight));
                // The decoder has already read from the stream, so it is rewound before the
                // BitmapImage reads it again.
                stream.Position = 0;
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the image stays usable after the
                // using block closes the stream.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Both sides are set from the same scale to keep the aspect ratio, and each is at
                // least 1 pixel after rounding.
                image.DecodePixelWidth = Math.Max(1, (int)Math.Round(first.PixelWidth * scale));
                image.DecodePixelHeight = Math.Max(1, (int)Math.Round(first.PixelHeight * scale));
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                image.Freeze();
                return image;
            }
        }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (FormatException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }

    /// <summary>
    /// Returns null when there is no image; otherwise a 35 % opaque brush whose default
    /// UniformToFill serves both "Fill" and any unrecognised placement.
    /// </summary>
    internal static System.Windows.Media.ImageBrush Artwork(System.Windows.Media.Imaging.BitmapSource image, string placement)
    {
        if (image == null) return null;
        var brush = new System.Windows.Media.ImageBrush(image)
        { Opacity = 0.35, Stretch = System.Windows.Media.Stretch.UniformToFill };
        switch (placement)
        {
            case "Fit": brush.Stretch = System.Windows.Media.Stretch.Uniform; break;
            case "Stretch": brush.Stretch = System.Windows.Media.Stretch.Fill; break;
            case "Tile":
                brush.TileMode = System.Windows.Media.TileMode.Tile;
                brush.Stretch = System.Windows.Media.Stretch.Fill;
                brush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
                // The tile size is the image's Width and Height in device-independent units, so
                // each tile shows the image once at its natural size.
                brush.Viewport = new Rect(0, 0, image.Width, image.Height);
                break;
            case "Center": brush.Stretch = System.Windows.Media.Stretch.None; break;
        }
        // Frozen like the bitmap so the brush can be shared and cannot change afterwards.
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Editor for CustomThemeOptions: the constructor builds the controls and ends by loading the
/// settings, every change edits the working copy and calls Refresh, and Read returns the result.
/// </summary>
internal sealed class CustomThemePanel : System.Windows.Controls.StackPanel
{
        /// <summary>
        /// Swatch buttons kept in parallel with CustomThemeOptions.Standard and the options
        /// palette; Refresh indexes both arrays with the same index up to eight.
        /// </summary>
        private readonly System.Windows.Controls.Button[] standard = new System.Windows.Controls.Button[8];
        private readonly System.Windows.Controls.Button[] custom = new System.Windows.Controls.Button[8];
        /// <summary>
        /// MaxLength 7 leaves room for '#' and six digits.
        /// </summary>
        private readonly System.Windows.Controls.TextBox hex = new System.Windows.Controls.TextBox
        { Width = 102, MaxLength = 7, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        private readonly System.Windows.Controls.RadioButton image = new System.Windows.Controls.RadioButton();
        private readonly System.Windows.Controls.RadioButton color = new System.Windows.Controls.RadioButton();
        private readonly System.Windows.Controls.ComboBox placement = new System.Windows.Controls.ComboBox
        {
            SelectedValuePath = "Tag",
            MinWidth = 160,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        private readonly System.Windows.Controls.TextBlock pathText = new System.Windows.Controls.TextBlock
        { TextWrapping = System.Windows.TextWrapping.Wrap };
        private readonly System.Windows.Controls.StackPanel imageFields = new System.Windows.Controls.StackPanel
        { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Working copy; SelectSettings replaces it, and all handlers write into it.
        /// </summary>
        private CustomThemeOptions options;
        /// <summary>
        /// Palette slot that the hex box shows and edits.
        /// </summary>
        private int slot;
        /// <summary>
        /// Set while code writes the hex box so its TextChanged handler does not treat the write as
        /// user input.
        /// </summary>
        private bool updating;

        internal CustomThemePanel(System.Windows.Window owner, CustomThemeOptions settings)
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 16);
            var modes = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            color.Content = BackupUi.T("Couleur unie", "Solid colour"); color.Margin = new System.Windows.Thickness(0, 0, 16, 0);
            image.Content = BackupUi.T("Image de fond", "Background image");
            modes.Children.Add(color); modes.Children.Add(image); Children.Add(modes);
            Children.Add(Ui.Text(BackupUi.T("Couleurs standard", "Standard colours"), 13, "#192C43"));
            var defaults = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            for (int i = 0; i < standard.Length; i++)
            {
                string value = CustomThemeOptions.Standard[i];
                // A preset changes only the selected colour; slot and the hex box keep showing the
                // current palette entry.
                standard[i] = AddSwatch(defaults, value, () =>
                {
                    options.Color = value;
                    color.IsChecked = true;
                    Refresh();
                });
            }
            Children.Add(defaults);
            Children.Add(Ui.Text(BackupUi.T("Couleurs personnalisables", "Customisable colours"), 13, "#192C43"));
            var slots = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 7) };
            for (int i = 0; i < custom.Length; i++)
            {
                // Copied so each lambda captures its own index; the for loop's i is a single
                // variable shared by all iterations.
                int index = i;
                // The white background is only a placeholder until Refresh paints the slot's real
                // colour; a left click selects that slot's current colour.
                custom[i] = AddSwatch(slots, "#FFFFFF", () => SelectCustomColor(index, options.Palette[index]));
                // Right-click opens the colour dialog; marking the event handled stops it from
                // going any further.
                custom[i].MouseRightButtonUp += (sender, e) =>
                {
                    e.Handled = true;
                    ChooseCustomColor(owner, index);
                };
                custom[i].PreviewKeyDown += (sender, e) =>
                {
                    // Only the Apps key or Shift+F10, the keyboard equivalents of a right-click,
                    // open the picker; all other keys pass through.
                    if (e.Key != System.Windows.Input.Key.Apps &&
                        !(e.Key == System.Windows.Input.Key.F10 &&
                          System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)) return;
                    e.Handled = true;
                    ChooseCustomColor(owner, index);
                };
            }
            Children.Add(slots);
            hex.ToolTip = BackupUi.T("Code de la couleur sélectionnée (#000000 à #FFFFFF)",
                               "Code for the selected custom colour (#000000 to #FFFFFF)");
            System.Windows.Automation.AutomationProperties.SetName(hex, (string)hex.ToolTip);
            hex.TextChanged += (s, e) =>
            {
                // Ignores partial entries such as "#12A" and the panel's own writes; only a
                // complete code changes the options.
                if (updating || !CustomThemeOptions.IsHex(hex.Text)) return;
                // A typed code replaces both the selected colour and the palette entry of the
                // current slot.
                options.Color = options.Palette[slot] = hex.Text.ToUpperInvariant();
                color.IsChecked = true;
                Refresh();
            };
            Children.Add(hex);
            var choose = Ui.Button(BackupUi.T("Choisir une image…", "Choose an image…"), () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = BackupUi.T("Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
                                  "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"),
                    CheckFileExists = true
                };
                // Cancelling keeps the previous path; picking a file does not check the image
                // option by itself.
                if (dialog.ShowDialog(owner) != true) return;
                options.ImagePath = dialog.FileName;
                Refresh();
            });
            choose.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            imageFields.Children.Add(choose);
            pathText.Margin = new System.Windows.Thickness(0, 5, 0, 8);
            imageFields.Children.Add(pathText);
            imageFields.Children.Add(Ui.Text(BackupUi.T("Placement de l’image", "Image placement"), 13, "#192C43"));
            // Labels follow the order of CustomThemeOptions.Placements, whose values go into Tag,
            // so SelectedValue always returns the invariant placement name.
            string[] labels = L10n.Language == "en"
                ? new[] { "Fill", "Fit", "Stretch", "Tile", "Center" }
                : new[] { "Remplir", "Ajuster", "Étirer", "Répéter", "Centrer" };
            for (int i = 0; i < labels.Length; i++)
                placement.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = CustomThemeOptions.Placements[i], Content = labels[i] });
            System.Windows.Automation.AutomationProperties.SetName(placement, BackupUi.T("Placement de l’image", "Image placement"));
            imageFields.Children.Add(placement);
            Children.Add(imageFields);
            image.Checked += (s, e) => imageFields.Visibility = System.Windows.Visibility.Visible;
            image.Unchecked += (s, e) => imageFields.Visibility = System.Windows.Visibility.Collapsed;
            // Must run before any handler fires, because they all read options and slot.
            SelectSettings(settings);
        }

        internal void SelectSettings(CustomThemeOptions settings)
        {
            // After normalization every palette entry is valid hex, which the colour conversion in
            // Refresh depends on.
            options = (settings ?? new CustomThemeOptions()).Normalized();
            // IndexOf gives -1 when the colour is not in the palette, e.g. a preset colour, and
            // the slot then falls back to 0.
            slot = Math.Max(0, Array.IndexOf(options.Palette, options.Color));
            SetHex();
            image.IsChecked = options.UseImage;
            color.IsChecked = !options.UseImage;
            placement.SelectedValue = options.Placement;
            imageFields.Visibility = options.UseImage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Refresh();
        }

        private static System.Windows.Controls.Button AddSwatch(System.Windows.Controls.Panel panel,
                                                               string color, Action click)
        {
            var button = ContrastColors.Swatch(color, click);
            button.Width = 32; button.Height = 28;
            button.Padding = new System.Windows.Thickness(0);
            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The dialog returns null on cancel, which leaves the slot unchanged.
        /// </summary>
        private void ChooseCustomColor(System.Windows.Window owner, int index)
        {
            string selected = Ui.ChooseColor(owner, options.Palette[index]);
            if (selected != null) SelectCustomColor(index, selected);
        }

        /// <summary>
        /// Makes the slot current and its value the selected colour, then syncs the hex box before
        /// repainting.
        /// </summary>
        private void SelectCustomColor(int index, string value)
        {
            slot = index;
            options.Color = options.Palette[slot] = value;
            SetHex();
            color.IsChecked = true;
            Refresh();
        }

        private void SetHex()
        {
            updating = true;
            hex.Text = options.Palette[slot];
            updating = false;
        }

        /// <summary>
        /// Repaints all sixteen swatches from the working copy. A custom slot gets a check mark
        /// only when it is the current slot and still equals the colour, while a preset is checked
        /// whenever its value equals the colour.
        /// </summary>
        private void Refresh()
        {
            string menuHint = BackupUi.T("Clic droit ou Maj+F10 pour ouvrir le nuancier",
                                   "Right-click or press Shift+F10 to open the colour picker");
            for (int i = 0; i < custom.Length; i++)
            {
                string value = options.Palette[i];
                var brush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
                custom[i].Background = brush;
                // The text colour follows the background so the check mark stays readable on dark
                // and light swatches.
                custom[i].Foreground = ContrastColors.ReadableText(brush);
                custom[i].ToolTip = value + " · " + menuHint;
                System.Windows.Automation.AutomationProperties.SetHelpText(custom[i], menuHint);
                string swatchLabel = BackupUi.T("Couleur personnalisable {0}", "Customisable colour {0}");
                System.Windows.Automation.AutomationProperties.SetName(
                    custom[i], string.Format(swatchLabel, i + 1) + " " + value);
                custom[i].Content = i == slot && value == options.Color ? "✓" : "";
                standard[i].Content = CustomThemeOptions.Standard[i] == options.Color ? "✓" : "";
            }
            // An empty path shows a placeholder instead of a blank line.
            pathText.Text = options.ImagePath == "" ? BackupUi.T("Aucune image sélectionnée",
                                                           "No image selected") : options.ImagePath;
        }

        /// <summary>
        /// Throws InvalidOperationException with a localized message when the hex box holds an
        /// incomplete code; the message can be shown to the user as is.
        /// </summary>
        internal CustomThemeOptions Read()
        {
            if (!CustomThemeOptions.IsHex(hex.Text))
                throw new InvalidOperationException(BackupUi.T(
                    "Saisissez une couleur à six chiffres hexadécimaux, par exemple #123ABC.",
                    "Enter a six-digit hexadecimal colour, for example #123ABC."));
            // The mode and placement come from the controls at read time, since the handlers never
            // copy them into options.
            var result = options.Normalized();
            result.UseImage = image.IsChecked == true;
            result.Placement = (string)placement.SelectedValue;
            return result;
        }
}

public static partial class Ui
{
    /// <summary>
    /// The tooltip is 28 units wider than its text so the wrapped text fits inside the tooltip's
    /// own padding.
    /// </summary>
    public static System.Windows.Controls.ToolTip HelpTip(string text, double width = 480)
    {
        return new System.Windows.Controls.ToolTip { MaxWidth = width + 28,
            Content = new System.Windows.Controls.TextBlock { Text = text, MaxWidth = width, TextWrapping = System.Windows.TextWrapping.Wrap } };
    }

    /// <summary>
    /// Seeds a Windows Forms colour dialog with the given hex colour, which must parse; the owner
    /// handle makes it modal over the WPF window. Returns null on cancel, otherwise upper-case
    /// "#RRGGBB", e.g. R 18, G 58, B 188 gives "#123ABC".
    /// </summary>
    internal static string ChooseColor(System.Windows.Window owner, string hex)
    {
        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        using (var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B)
        })
        {
            System.Drawing.Color selected;
            var nativeOwner = new BackupUi.NativeOwner
            { Handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle };
            if (dialog.ShowDialog(nativeOwner) != System.Windows.Forms.DialogResult.OK) return null;
            selected = dialog.Color;
            return string.Format("#{0:X2}{1:X2}{2:X2}", selected.R, selected.G, selected.B);
        }
    }
    public static System.Windows.Media.SolidColorBrush Brush(string color)
    {
        return ThemeManager.Brush(color);
    }
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. For example 1536 gives "1.5
    /// KB" and 1023 gives "1023 B", with the decimal separator of the current culture; negative
    /// sizes stay in bytes.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = L10n.Language == "en" ? new[] { "B", "KB", "MB", "GB", "TB" }
                                              : new[] { "o", "Ko", "Mo", "Go", "To" };
        double v = bytes; int unit = 0;
        // The loop has an empty body: the dividing and counting happen in its header.
        for (; v >= 1024 && unit < units.Length - 1; v /= 1024, unit++) ;
        return v.ToString(unit == 0 ? "0" : "0.#") + " " + units[unit];
    }
    public static System.Windows.Controls.Button Button(string label, Action click)
    {
        // "Annuler" is mapped to "Cancel" here in English; every other label goes through L10n.T.
        var b = new System.Windows.Controls.Button { Content = L10n.Language == "en" && label == "Annuler" ? "Cancel" : L10n.T(label) };
        b.Click += (s, e) => click();
        return b;
    }
    public static System.Windows.Controls.TextBlock Text(string value, int size, string color)
    {
        return new System.Windows.Controls.TextBlock { Text = value, FontSize = size, Foreground = Brush(color), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0,0,0,12) };
    }
    public static System.Windows.Window Dialog(System.Windows.Window owner, string name, double width)
    {
        // The dialog shares the owner's resources, so owner must not be null; its height follows
        // its content unless a caller changes SizeToContent.
        var w = new System.Windows.Window { Owner = owner, Title = name, Width = width, SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = Brush("#FFFFFF"), Foreground = Brush("#192C43"), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13, Resources = owner.Resources, ShowInTaskbar = false };
        GlowCursor.Attach(w);
        return w;
    }
    /// <summary>
    /// Builds a multi-line summary: the completion time in local time with a fixed pattern, the
    /// status, the counts, the duration to one decimal, then at most three sources followed by how
    /// many remain, e.g. five sources show three and then "… and 2".
    /// </summary>
    public static string LastOperationSummary(CopyResult result)
    {
        if (result == null) return L10n.T("Aucune opération disponible.");
        string value = result.CompletedAtUtc.HasValue
            ? result.CompletedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture)
            : L10n.T("Indisponible");
        // The French keys are chosen first and translated afterwards, so the translation table
        // must contain all four.
        string type = result.IsMove
            ? (result.Cancelled ? "Déplacement annulé" : "Déplacement terminé")
            : (result.Cancelled ? "Copie annulée" : "Copie terminée");
        string value2 = L10n.T("Dernière opération : ") + value + Environment.NewLine +
                            L10n.T(type) + (result.Failed > 0 ? L10n.T(" avec des erreurs") : "") + Environment.NewLine;
        if (result.IsMove) value2 += string.Format(L10n.T("{0} fichier(s) déplacé(s) · "), result.Moved);
        value2 += string.Format(L10n.T("{0} fichier(s) copié(s) · {1} ignoré(s) · {2} erreur(s)"),
            result.Copied, result.Skipped, result.Failed);
        value2 += Environment.NewLine +
            string.Format(L10n.T("{0} dossier(s) créé(s) · Durée : {1:0.0} s"),
                result.DirectoriesCreated, result.Duration.TotalSeconds);
        if (result.Sources != null && result.Sources.Length > 0)
        {
            value2 += Environment.NewLine + L10n.T("Source(s) : ") + string.Join(Environment.NewLine,
                result.Sources.Take(3));
            if (result.Sources.Length > 3)
                value2 += Environment.NewLine + string.Format(L10n.T("… et {0} autre(s) élément(s)."),
                    result.Sources.Length - 3);
        }
        if (!string.IsNullOrEmpty(result.Destination))
            value2 += Environment.NewLine + L10n.T("Destination : ") + result.Destination;
        return value2;
    }
    /// <summary>Alimente l'infobulle seulement à son ouverture pour conserver les paramètres régionaux courants.</summary>
    public static System.Windows.Controls.ToolTip LastOperationTip(CopyResult result)
    {
        var tip = HelpTip(LastOperationSummary(result), 580);
        // The text is rebuilt each time the tooltip opens, so a language change or updated counts
        // show without recreating it.
        tip.Opened += (sender, e) =>
            ((System.Windows.Controls.TextBlock)tip.Content).Text = LastOperationSummary(result);
        return tip;
    }
    /// <summary>
    /// Shows a resizable modal report; the buttons are added before the report because a DockPanel
    /// fills its remaining space with its last child.
    /// </summary>
    public static void ShowReport(System.Windows.Window owner, CopyResult result)
    {
        var dialog = Dialog(owner, L10n.T("Bilan de la copie"), 900);
        dialog.SizeToContent = System.Windows.SizeToContent.Manual;
        dialog.Height = 620; dialog.MinWidth = 620; dialog.MinHeight = 380;
        dialog.ResizeMode = System.Windows.ResizeMode.CanResize;
        var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(22) };
        var report = new CopyReportView(result);
        var buttons = new System.Windows.Controls.StackPanel
        { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        buttons.Children.Add(Button("Enregistrer le bilan…", () =>
        {
            var save = new Microsoft.Win32.SaveFileDialog
            { Filter = "Texte (*.txt)|*.txt",
              FileName = "Bilan-copie-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" };
            if (save.ShowDialog(dialog) == true)
                try
                {
                    // The report is refreshed first so the saved text matches the filters and
                    // search currently shown.
                    report.Refresh();
                    System.IO.File.WriteAllText(
                        save.FileName, report.ReportText.Text, System.Text.Encoding.UTF8);
                }
                catch (Exception error)
                {
                    MessageBox.Show(dialog, error.Message, "Enregistrement impossible",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
        }));
        ((System.Windows.Controls.Button)buttons.Children[0]).ToolTip = HelpTip(
            L10n.T("Enregistrer le bilan affiché, avec les filtres et la recherche actuels."), 480);
        buttons.Children.Add(Button("Fermer", () => dialog.Close()));
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(report);
        dialog.Content = root;
        // Blocks until the user closes the report.
        dialog.ShowDialog();
    }
}
}

/*
 * Shows a caption plaque, centred at the bottom of the slideshow, with a title line and an
 * optional artist line for the current artwork. The text comes from SlideshowFiles.ArtworkLabels,
 * using the artwork path and the root folder given at construction. The plaque stays collapsed
 * until ShowArtwork gets a non-null path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ExplorateurPlus { internal sealed class SlideshowDirectoryPlaque : Border {
    private readonly string root;
    private readonly TextBlock title = new TextBlock { FontSize = 21, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock artist = new TextBlock { FontSize = 16, Margin = new Thickness(0, 3, 0, 0) };
    private string artwork;
    internal SlideshowDirectoryPlaque(string root) {
        this.root = root;
        StackPanel panel = new StackPanel();
        foreach (TextBlock line in new[] { title, artist }) { line.Foreground = Brushes.White; line.TextAlignment = TextAlignment.Center; line.TextWrapping = TextWrapping.Wrap; panel.Children.Add(line); }
        Child = panel; HorizontalAlignment = HorizontalAlignment.Center; VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(24, 0, 24, 18); Padding = new Thickness(16, 8, 16, 8); CornerRadius = new CornerRadius(5);
        // Hit testing is off, so clicks pass through to the slideshow underneath; the plaque
        // starts collapsed until artwork is shown.
        Background = new SolidColorBrush(Color.FromArgb(218, 18, 19, 22)); IsHitTestVisible = false; Visibility = Visibility.Collapsed;
    }
    internal void ShowArtwork(string path) {
        // The comparison ignores case, so a path differing only in casing is a no-op; two null
        // calls in a row also return here.
        if (string.Equals(artwork, path, System.StringComparison.OrdinalIgnoreCase)) return;
        artwork = path; Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
        if (path == null) return;
        System.Tuple<string,string> labels = SlideshowFiles.ArtworkLabels(path, root);
        // An empty artist label collapses the second line, leaving a title-only plaque.
        title.Text = labels.Item1; artist.Text = labels.Item2; artist.Visibility = string.IsNullOrEmpty(artist.Text) ? Visibility.Collapsed : Visibility.Visible;
    }
} }

/*
 * Dresses a slideshow photo inside its Grid layer. Attach adds the image and hides the layer while
 * the image has no Source. Apply sets the matte background, margin and drop shadow from a density
 * value. PhotoMotion requests the motion transform for the area left inside the photo's margin, so
 * it uses whatever margin Apply set last.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    // Habillage des photos du diaporama : fond mat et ombre portée dont l'opacité suit
    // la densité, clampée dans [0;100] à l'entrée.
    internal static class SlideshowPhotoStyle
    {
        /// <summary>
        /// Frozen in the static constructor, so the one shared brush is read-only and can be used
        /// from any thread.
        /// </summary>
        private static readonly Brush Matte = new SolidColorBrush(Color.FromRgb(69, 73, 82));

        static SlideshowPhotoStyle()
        {
            Matte.Freeze();
        }

        // La couche porte la photo ; le style masque la couche quand aucune image ne l'alimente.
        internal static void Attach(Grid layer, Image photo)
        {
            layer.Children.Add(photo);
            Style style = new Style(typeof(Grid));
            DataTrigger empty = new DataTrigger();
            // The trigger watches the photo's own Source, not the layer's DataContext. A null
            // Source hides the layer with Hidden, so its layout space is kept.
            empty.Binding = new Binding("Source") { Source = photo };
            empty.Value = null;
            empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Hidden));
            style.Triggers.Add(empty);
            layer.Style = style;
        }

        internal static void Apply(Grid layer, Image photo, int density)
        {
            // Density 0 gives a black background, no margin and a null Effect, which also removes
            // any earlier shadow. Density 50 gives shadow opacity 0.5.
            density = Math.Max(0, Math.Min(100, density));
            layer.Background = density > 0 ? Matte : Brushes.Black;
            photo.Margin = new Thickness(density > 0 ? 24 : 0);
            DropShadowEffect shadow = density > 0 ? new DropShadowEffect() : null;
            if (shadow != null)
            {
                shadow.Color = Colors.Black;
                shadow.BlurRadius = 19;
                shadow.Direction = 315;
                shadow.ShadowDepth = 7;
                shadow.Opacity = density / 100.0;
                shadow.RenderingBias = RenderingBias.Performance;
            }
            photo.Effect = shadow;
        }

        internal static Transform PhotoMotion(Image photo, SlideshowView.Motion motion,
            double elapsed, double width, double height)
        {
            // For example, a 1920-wide area with density above 0 (24 px margins) gives the
            // transform 1872 px of width.
            Thickness margin = photo.Margin;
            return SlideshowView.MotionTransform(motion, elapsed,
                photo.Source as BitmapSource, width - margin.Left - margin.Right, height - margin.Top - margin.Bottom);
        }
    }
}

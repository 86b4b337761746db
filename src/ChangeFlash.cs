using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ExplorateurPlus
{
    /// <summary>
    /// A short coloured glow over an element whose figure has just changed (a folder size in a
    /// list, the recycle-bin card): a tinted layer on the element's adorner layer that fades out.
    /// </summary>
    internal static class ChangeFlash
    {
        static readonly Duration FadeDuration = new Duration(TimeSpan.FromMilliseconds(900));

        /// <summary>The colour of a changed size, the same as the folder sizes of the lists.</summary>
        internal static Color SizeColor
        {
            get { return ((SolidColorBrush)FilePane.FolderSizeBrushFor(null)).Color; }
        }

        internal static void Start(UIElement target, Color colour)
        {
            if (target == null) return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(target);
            // An element outside a window (or not yet shown) has no adorner layer: nothing flashes.
            if (layer == null) return;
            var flash = new Flash(target, colour);
            layer.Add(flash);
            var fade = new DoubleAnimation(0.45, 0, FadeDuration) { EasingFunction = new QuadraticEase() };
            fade.Completed += (s, e) => layer.Remove(flash);
            flash.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        sealed class Flash : Adorner
        {
            readonly Brush fill;

            internal Flash(UIElement target, Color colour) : base(target)
            {
                IsHitTestVisible = false;
                fill = new SolidColorBrush(colour);
                fill.Freeze();
            }

            protected override void OnRender(DrawingContext drawing)
            {
                drawing.DrawRoundedRectangle(fill, null, new Rect(AdornedElement.RenderSize), 3, 3);
            }
        }
    }
}

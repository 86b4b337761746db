/*
 * Draws a title card: a background fill, an optional decoration image placed in one cell of a
 * three-by-three grid, and a centered block of logo and outlined text that can scroll vertically.
 * Both public Render methods work out an opacity and pass it to the private Render, which reloads
 * the card's brushes, effect and images only when a different card object arrives. ArrangeContents
 * rebuilds sizes and text geometry when the card or the control size changes. MoveContents places
 * the block from the last time given, so a card must be rendered before the offset means anything.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ExplorateurPlus
{
    internal sealed class SlideshowCardView : Grid
    {
        /// <summary>
        /// Length of the ending fade-in, on the same scale as elapsed; the card's own timeline
        /// stays at zero until it has passed.
        /// </summary>
        internal const double GalleryEndingFade = 5.0;
        private readonly Letters letters = new Letters();
        private readonly Image logo = new Image { Stretch = Stretch.Uniform };
        private readonly Image decoration = new Image { Stretch = Stretch.Uniform };
        private readonly TranslateTransform offset = new TranslateTransform();
        private SlideshowTitle current;
        /// <summary>
        /// blockHeight is the logo, gap and text stacked together; lastTime is the last time passed
        /// to Render, which MoveContents reads.
        /// </summary>
        private double blockHeight, lastTime;

        internal SlideshowCardView()
        {
            // Hidden and ignoring input until a card with content is rendered.
            ClipToBounds = true;
            IsHitTestVisible = false;
            Visibility = Visibility.Hidden;
            Canvas back = new Canvas();
            back.Children.Add(decoration);
            Children.Add(back);
            Canvas foreground = new Canvas();
            foreground.Children.Add(logo);
            // Only this grid carries the offset, so the logo and letters scroll together while the
            // decoration stays still.
            Grid content = new Grid { RenderTransform = offset };
            content.Children.Add(foreground);
            content.Children.Add(letters);
            Children.Add(content);
            SizeChanged += (s, e) => ArrangeContents();
        }

        internal void Render(SlideshowTitle card, double time)
        {
            Render(card, time, card == null ? 0 : card.FadeAt(time, true));
        }

        internal void RenderGalleryEnding(SlideshowTitle card, double elapsed)
        {
            // Example: elapsed 2.5 gives x 0.5, smooth 0.5 and local 0; at elapsed 10, x is 1 and
            // local is 5.
            double local = Math.Max(0, elapsed - GalleryEndingFade);
            double x = Math.Max(0, Math.Min(1, elapsed / GalleryEndingFade));
            double smooth = x * x * (3 - 2 * x);
            Render(card, local, card == null ? 0 : smooth * card.FadeAt(local, false));
        }

        private void Render(SlideshowTitle card, double time, double opacity)
        {
            // A null or empty card hides the view but keeps current as it was.
            if (card == null || !card.HasContent) { Visibility = Visibility.Hidden; return; }
            lastTime = time;
            // A reference check: changes made to the same card object are not picked up until a
            // different card is passed.
            if (!ReferenceEquals(current, card))
            {
                current = card;
                Background = card.FillBrush();
                letters.Opacity = card.Opacity;
                letters.Fill = new SolidColorBrush(SlideshowTitle.DecodeColor(card.Color, Colors.White));
                letters.Effect = card.Glow ? new DropShadowEffect { BlurRadius = 21, ShadowDepth = 0, Opacity = 1, Color = SlideshowTitle.DecodeColor(card.Color, Colors.White) } : null;
                logo.Source = card.Logo; decoration.Source = card.Decoration;
                ArrangeContents();
            }
            Visibility = Visibility.Visible; Opacity = opacity;
            MoveContents();
        }

        private void ArrangeContents()
        {
            if (current == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            var back = decoration.Source as System.Windows.Media.Imaging.BitmapSource;
            if (back != null)
            {
                // The percentage is clamped to 5–100, and the width is also capped so the image's
                // height fits the control.
                double scale = Math.Max(5, Math.Min(100, current.DecorationSizePercent)) / 100.0;
                decoration.Width = Math.Min(ActualWidth * scale, ActualHeight * back.PixelWidth / back.PixelHeight);
                decoration.Height = decoration.Width * back.PixelHeight / back.PixelWidth;
                // Positions 0–8 form a grid: pos % 3 is the column and pos / 3 the row, so 5 means
                // right edge, vertical middle.
                int pos = Math.Max(0, Math.Min(8, current.DecorationPosition));
                Canvas.SetLeft(decoration, (ActualWidth - decoration.Width) * (pos % 3) / 2);
                Canvas.SetTop(decoration, (ActualHeight - decoration.Height) * (pos / 3) / 2);
            }
            var image = logo.Source as System.Windows.Media.Imaging.BitmapSource;
            double logoHeight = 0;
            if (image != null)
            {
                logo.Width = Math.Min(ActualWidth * 0.76, ActualHeight * current.LogoSize / 100.0 * image.PixelWidth / image.PixelHeight);
                logo.Height = logoHeight = logo.Width * image.PixelHeight / image.PixelWidth;
                Canvas.SetLeft(logo, (ActualWidth - logo.Width) / 2);
            }
            double gap = image != null && current.HasText ? ActualHeight * 0.034 : 0;
            // The font size is given against a 1080-high frame, so 54 at a height of 540 becomes
            // 27.
            double size = Math.Max(1, current.FontSize * ActualHeight / 1080.0);
            FormattedText text = null;
            if (current.HasText)
            {
                Typeface typeface = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(current.Font) ? "Segoe UI" : current.Font), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
                text = new FormattedText(current.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, Brushes.White, 1) { MaxTextWidth = ActualWidth * 0.88, TextAlignment = TextAlignment.Center };
                // The height cap applies only to a still card with a logo, keeping the block
                // within 92% of the height; scrolling text may be taller.
                if (image != null && current.Motion == 0) text.MaxTextHeight = Math.Max(1, ActualHeight * 0.92 - logoHeight - gap);
            }
            blockHeight = logoHeight + gap + (text == null ? 0 : text.Height);
            double top = (ActualHeight - blockHeight) / 2; Canvas.SetTop(logo, top);
            // The origin sits at 6% from the left, which together with the 88% wrap width centers
            // the text column.
            letters.Shape = text == null ? null : text.BuildGeometry(new Point(ActualWidth * 0.06, top + logoHeight + gap));
            letters.Outline = new Pen(new SolidColorBrush(SlideshowTitle.DecodeColor(current.Outline, Colors.Black)), Math.Max(0.7, size / 38));
            letters.InvalidateVisual(); MoveContents();
        }

        private void MoveContents()
        {
            double travel = (ActualHeight + blockHeight) / 2;
            double x = Math.Max(0, Math.Min(1, lastTime / current.Duration));
            // At x 0 the block lies just off one edge and at x 1 just off the other: Motion 1
            // moves it downward and any other non-zero value moves it upward.
            offset.Y = current.Motion == 0 ? 0 : (current.Motion == 1 ? 1 : -1) * travel * (2 * x - 1);
        }

        /// <summary>
        /// Fills and outlines the text geometry that ArrangeContents sets before it calls
        /// InvalidateVisual.
        /// </summary>
        private sealed class Letters : FrameworkElement
        {
            internal Geometry Shape;
            internal Brush Fill;
            internal Pen Outline;
            protected override void OnRender(DrawingContext dc)
            { if (Shape != null) dc.DrawGeometry(Fill, Outline, Shape); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ExplorateurPlus
{
    /// <summary>
    /// Adorning halo aura: a soft volume-light light source emitted by the pointer.
    /// Uses a vivid palette and hides on mouse leave. User preference.
    /// </summary>
    public static class GlowCursor
    {
        /// <summary>
        /// Stored on the window itself, so each window instance gets at most one WindowGlow.
        /// </summary>
        static readonly DependencyProperty AttachedProperty =
            DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(GlowCursor), new PropertyMetadata(false));

        /// <summary>Current enabled state.</summary>
        public static bool Enabled { get; private set; }

        /// <summary>Changes the enabled state and refreshes every window.</summary>
        public static void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            // Each WindowGlow subscribes with its Refresh, so one toggle repaints every attached
            // window.
            if (Changed != null) Changed();
        }

        static event Action Changed;

        /// <summary>Registers the adorning halo aura on a window; safe to call multiple times.</summary>
        public static void Attach(Window window)
        {
            // Without this guard a second call would add a second WindowGlow and a second halo to
            // the same window.
            if ((bool)window.GetValue(AttachedProperty)) return;
            window.SetValue(AttachedProperty, true);
            new WindowGlow(window);
        }

        /// <summary>Builds the volume-light halo brush: a brilliant neon-blue core that feathers away
        /// completely at the edges, like a projected light source. Adorner rendering makes it real
        /// transparent diffusion (the content shows through); the center is brilliant but softened.</summary>
        public static RadialGradientBrush HaloBrush()
        {
            GradientStopCollection stops = new GradientStopCollection();
            stops.Add(new GradientStop(Color.FromArgb(0x58, 0x46, 0xAE, 0xFF), 0.0));
            stops.Add(new GradientStop(Color.FromArgb(0x2A, 0x46, 0xAE, 0xFF), 0.45));
            stops.Add(new GradientStop(Color.FromArgb(0x00, 0x46, 0xAE, 0xFF), 1.0));
            return new RadialGradientBrush(stops);
        }

        /// <summary>
        /// Not hit-testable, so clicks pass through to the content. Clipped, so the halo never
        /// paints past the adorned element's bounds.
        /// </summary>
        sealed class Halo : Adorner
        {
            public Point Position;
            public bool Visible;
            readonly Brush brush = GlowCursor.HaloBrush();

            public Halo(UIElement element) : base(element)
            {
                IsHitTestVisible = false;
                ClipToBounds = true;
            }

            protected override void OnRender(DrawingContext context)
            {
                if (!GlowCursor.Enabled || !Visible) return;
                // The gradient fills the ellipse's bounding box, so the alpha reaches zero exactly
                // at the 44-unit radius.
                context.DrawEllipse(brush, null, Position, 44.0, 44.0);
            }
        }

        /// <summary>Per-window hosting logic: an adorner paints the halo above the content,
        /// triggered from the window so it follows the pointer everywhere.</summary>
        sealed class WindowGlow
        {
            readonly Window window;
            Halo halo;
            AdornerLayer layer;

            public WindowGlow(Window owner)
            {
                window = owner;
                window.Loaded += Install;
                // handledEventsToo is true, so the halo keeps following the pointer over controls
                // that mark MouseMove as handled.
                window.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Move), true);
                window.MouseLeave += Leave;
                window.Closed += Close;
                GlowCursor.Changed += Refresh;
                // Loaded does not fire again for a window that is already loaded, so install right
                // away.
                if (window.IsLoaded) Install(window, new RoutedEventArgs());
            }

            void Install(object sender, RoutedEventArgs e)
            {
                // Guards against a second install, from the direct call plus Loaded or from a
                // later Loaded.
                if (halo != null) return;
                UIElement content = window.Content as UIElement;
                if (content == null) return;
                layer = AdornerLayer.GetAdornerLayer(content);
                // Content without an adorner layer leaves halo null, and every handler then does
                // nothing.
                if (layer == null) return;
                halo = new Halo(content);
                layer.Add(halo);
                Refresh();
            }

            void Move(object sender, MouseEventArgs e)
            {
                if (halo == null || !GlowCursor.Enabled) return;
                halo.Position = e.GetPosition(halo.AdornedElement);
                halo.Visible = true;
                halo.InvalidateVisual();
            }

            void Leave(object sender, MouseEventArgs e)
            {
                if (halo == null) return;
                halo.Visible = false;
                halo.InvalidateVisual();
            }

            void Refresh()
            {
                if (halo == null) return;
                // Shown only while the pointer is over the window, so switching on does not paint
                // a halo at a stale spot.
                halo.Visible = GlowCursor.Enabled && window.IsMouseOver;
                halo.Position = Mouse.GetPosition(halo.AdornedElement);
                halo.InvalidateVisual();
            }

            void Close(object sender, EventArgs e)
            {
                // The event is static; without this it would keep the closed window and its halo
                // reachable.
                GlowCursor.Changed -= Refresh;
                if (layer != null && halo != null) layer.Remove(halo);
            }
        }
    }
}

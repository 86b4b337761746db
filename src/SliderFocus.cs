/*
 * Draws a dotted focus frame around keyboard-focused sliders and adds keyboard and mouse behaviour
 * to every Slider after Initialize runs once. Class handlers show the frame when a slider gets
 * focus and hide it when it loses focus or becomes invisible. The slider's attached frame property
 * records the live adorner, so Show and Hide stay paired. A double-click on the thumb restores the
 * default value stored by SetDefault. A window-level key handler moves the focused slider with the
 * arrow, Home and End keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus
{
    internal static class SliderFocus
    {
        /// <summary>
        /// Holds the adorner currently drawn for a slider; a non-null value means the frame is
        /// shown, which stops Show from adding a second one.
        /// </summary>
        private static readonly DependencyProperty FrameProperty =
            DependencyProperty.RegisterAttached("SliderFocusFrame", typeof(Adorner), typeof(SliderFocus));
        /// <summary>
        /// Nullable so that a slider without a SetDefault call reads null and double-click reset
        /// stays off.
        /// </summary>
        private static readonly DependencyProperty DefaultProperty =
            DependencyProperty.RegisterAttached("SliderDefaultValue", typeof(double?), typeof(SliderFocus));
        /// <summary>
        /// Class handlers apply to the whole application, so registering them twice would run every
        /// handler twice.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Returns the same slider so the call can wrap a slider expression inline.
        /// </summary>
        internal static T SetDefault<T>(T slider, double value) where T : Slider
        {
            slider.SetValue(DefaultProperty, value);
            return slider;
        }

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            // The true argument runs these handlers even after the slider's own handling has
            // marked the event handled.
            EventManager.RegisterClassHandler(typeof(Slider), UIElement.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler((s, e) => Show((Slider)s)), true);
            EventManager.RegisterClassHandler(typeof(Slider), UIElement.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler((s, e) => Hide((Slider)s)), true);
            EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnMouseDown), true);
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnWindowKey));
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Slider slider = (Slider)sender;
            double? value = (double?)slider.GetValue(DefaultProperty);
            // Example: Minimum 0, Maximum 10, default 12 gives 10 after the clamp below.
            bool onControl = e.ClickCount == 2 && value.HasValue && slider.IsEnabled && OnThumb(slider, e.OriginalSource as DependencyObject);
            if (onControl)
            {
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value.Value));
                // Marking the preview event handled keeps the slider's own handlers from also
                // acting on this double-click.
                e.Handled = true;
            }
            else if (slider.Focusable && slider.IsEnabled && !slider.IsKeyboardFocusWithin)
            {
                slider.Focus();
            }
        }

        private static bool OnThumb(Slider slider, DependencyObject source)
        {
            // Walks up from the clicked element to the slider; non-visual content elements have no
            // visual parent, so the logical parent is used for them.
            for (DependencyObject item = source; item != null && item != slider;
                 item = item is Visual || item is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item))
            {
                if (item is Thumb) return true;
            }
            return false;
        }

        private static void OnWindowKey(object sender, KeyEventArgs e)
        {
            // Any modifier, such as Shift+Arrow, is left to default handling.
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;
            Slider slider = Keyboard.FocusedElement as Slider;
            // The sender check keeps one window's handler from moving a slider focused in another
            // window.
            if (slider == null || !slider.IsEnabled || Window.GetWindow(slider) != sender) return;
            // Left and Right swap under right-to-left layout; Up and Down do not.
            bool rtl = slider.FlowDirection == FlowDirection.RightToLeft;
            RoutedCommand command;
            switch (e.Key)
            {
                case Key.Left: command = rtl ? Slider.IncreaseSmall : Slider.DecreaseSmall; break;
                case Key.Right: command = rtl ? Slider.DecreaseSmall : Slider.IncreaseSmall; break;
                case Key.Down: command = Slider.DecreaseSmall; break;
                case Key.Up: command = Slider.IncreaseSmall; break;
                case Key.Home: command = Slider.MinimizeValue; break;
                case Key.End: command = Slider.MaximizeValue; break;
                default: return;
            }
            // Reversed direction swaps the small steps again, so right-to-left plus reversed turns
            // Left back into DecreaseSmall. Home and End are not swapped.
            if (slider.IsDirectionReversed && command == Slider.DecreaseSmall) command = Slider.IncreaseSmall;
            else if (slider.IsDirectionReversed && command == Slider.IncreaseSmall) command = Slider.DecreaseSmall;
            command.Execute(null, slider);
            // Handled stops the key from also reaching the slider's own key handling.
            e.Handled = true;
        }

        private static void Show(Slider slider)
        {
            // Requires focus on the slider itself, not on an element inside it.
            if (!slider.IsKeyboardFocused || slider.GetValue(FrameProperty) != null) return;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(slider);
            if (layer == null) return;
            // Removes the default focus visual so only the dotted frame appears.
            slider.FocusVisualStyle = null;
            var frame = new DottedFrame(slider);
            layer.Add(frame);
            slider.SetValue(FrameProperty, frame);
            // Hooked here and unhooked in Hide, so each shown frame has exactly one subscription.
            slider.IsVisibleChanged += OnVisibleChanged;
        }

        private static void Hide(Slider slider)
        {
            Adorner frame = slider.GetValue(FrameProperty) as Adorner;
            if (frame == null) return;
            slider.ClearValue(FrameProperty);
            slider.IsVisibleChanged -= OnVisibleChanged;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(slider);
            // Without an adorner layer the property is still cleared, so a later Show can draw
            // again.
            if (layer != null) layer.Remove(frame);
        }

        private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only hides; the frame returns on the next keyboard focus, not when the slider
            // becomes visible again.
            if ((bool)e.NewValue == false) Hide((Slider)sender);
        }

        private sealed class DottedFrame : Adorner
        {
            public DottedFrame(UIElement element) : base(element)
            {
                // Lets clicks reach the slider through the frame.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext context)
            {
                Slider slider = (Slider)AdornedElement;
                var brush = slider.TryFindResource("TextBrush") as Brush ?? SystemColors.ControlTextBrush;
                var pen = new Pen(brush, 1.0)
                {
                    DashStyle = new DashStyle(new[] { 1.0, 2.0 }, 0.0)
                };
                Rect rect = new Rect(AdornedElement.RenderSize);
                // Example: a 200 by 20 slider gives -1.5, -0.5, 203 by 21, drawn from -1.5, -0.5
                // because Floor plus 0.5 centres the one-unit pen on whole pixels.
                rect.Inflate(1.5, 0.5);
                if (rect.Width <= 0 || rect.Height <= 0) return;
                context.DrawRectangle(null, pen, new Rect(
                    Math.Floor(rect.X) + 0.5, Math.Floor(rect.Y) + 0.5,
                    Math.Round(rect.Width), Math.Round(rect.Height)));
            }
        }
    }
}

/*
 * Opens a window's system menu at the mouse position, either from a right-click on a logo element
 * or from a right-button message the window receives. Attach must run before the window's handle
 * exists, because it adds its message hook on SourceInitialized. WindowPlacement saves a window's
 * normal bounds into preferences and later reapplies them, clamped to the virtual screen.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;

namespace ExplorateurPlus
{
    public static class WindowMenu
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint { public int X; public int Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        /// <summary>
        /// Cursor coordinates are device pixels, but WPF places the menu in device-independent
        /// units, so the point goes through TransformFromDevice when the window has a composition
        /// target. At 150% scaling, (300, 150) becomes (200, 100). If GetCursorPos fails, no menu
        /// is shown.
        /// </summary>
        public static void Show(Window window)
        {
            CursorPoint point;
            if (GetCursorPos(out point))
            {
                Point location = new Point(point.X, point.Y);
                PresentationSource source = PresentationSource.FromVisual(window);
                if (source != null && source.CompositionTarget != null)
                    location = source.CompositionTarget.TransformFromDevice.Transform(location);
                SystemCommands.ShowSystemMenu(window, location);
            }
        }

        public static void Attach(Window window, FrameworkElement logo)
        {
            logo.ToolTip = L10n.T("Menu de la fenêtre · Clic droit · Alt+Espace");
            logo.MouseRightButtonUp += (s, e) => { Show(window); e.Handled = true; };
            window.SourceInitialized += (s, e) =>
            {
                // The window handle exists only once SourceInitialized fires, so the hook is added
                // here rather than directly in Attach.
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source.AddHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    const int NonClientMouse = 0xA5, RightButton = 3;
                    // Setting handled skips default processing of this message. BeginInvoke opens
                    // the menu after the hook has returned, not inside the message callback. Every
                    // other message passes through with handled left false.
                    if (message == NonClientMouse && wParam.ToInt32() == RightButton) { handled = true; window.Dispatcher.BeginInvoke((Action)(() => Show(window))); }
                    return IntPtr.Zero;
                });
            };
        }
    }

    public static class WindowPlacement
    {
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        public static void Restore(Window window, Preferences p)
        {
            if (p.HasWindowPlacement) Restore(window, p.WindowLeft, p.WindowTop, p.WindowWidth, p.WindowHeight, p.WindowMaximized);
        }

        /// <summary>Puts a window at saved normal bounds, kept inside the virtual screen, then maximizes it if it was.</summary>
        internal static void Restore(Window window, double left, double top, double savedWidth, double savedHeight, bool maximized)
        {
            // Any NaN or infinite value leaves the window untouched. Width is clamped between
            // MinWidth and the virtual screen width. Left is clamped so the whole window fits: on
            // a 1920-wide screen starting at 0, with width 800, a saved left of 1500 becomes 1120
            // and -100 becomes 0.
            if (!Finite(savedWidth) || !Finite(savedHeight) || !Finite(left) || !Finite(top)) return;
            double width = Math.Min(SystemParameters.VirtualScreenWidth, Math.Max(window.MinWidth, savedWidth));
            double height = Math.Min(SystemParameters.VirtualScreenHeight, Math.Max(window.MinHeight, savedHeight));
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = width; window.Height = height;
            window.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(left, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - width));
            window.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(top, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - height));
            if (maximized) window.WindowState = WindowState.Maximized;
        }

        public static void Save(Window window, Preferences p)
        {
            // When the window is maximized or minimized, RestoreBounds supplies the normal bounds,
            // so Restore reopens it at its pre-maximize size. An empty or non-finite rectangle
            // leaves the preferences unchanged.
            Rect bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            if (bounds.IsEmpty || !Finite(bounds.Left) || !Finite(bounds.Top) || !Finite(bounds.Width) || !Finite(bounds.Height)) return;
            p.HasWindowPlacement = true;
            p.WindowLeft = bounds.Left; p.WindowTop = bounds.Top; p.WindowWidth = bounds.Width; p.WindowHeight = bounds.Height;
            p.WindowMaximized = window.WindowState == WindowState.Maximized;
        }
    }
}

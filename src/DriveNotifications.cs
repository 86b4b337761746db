/*
 * Attach debounces volume plug and unplug messages for a WPF window into one call to refresh. The
 * hook is installed on SourceInitialized, so Attach must run before that event fires, or no
 * messages are seen. Each qualifying message restarts a 750 ms timer, and refresh runs on the
 * window's dispatcher only after that quiet period.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// Windows posts WM_DEVICECHANGE more than once per plug or unplug; coalescing turns
    /// a removable disk's redundant volume arrivals and removals into a single refresh.
    /// Arrivals and removals stay on one trailing timer.
    /// </summary>
    internal static class DriveNotifications
    {
        /// <summary>
        /// WM_DEVICECHANGE and its DBT_DEVICEARRIVAL, DBT_DEVICEREMOVECOMPLETE and
        /// DBT_DEVTYP_VOLUME values.
        /// </summary>
        private const int DeviceChange = 0x0219;
        private const int DeviceArrival = 0x8000;
        private const int DeviceRemoveComplete = 0x8004;
        private const int VolumeDevice = 2;

        internal static void Attach(Window window, Action refresh)
        {
            // Created on the window's dispatcher, so refresh runs on the UI thread at background
            // priority.
            var timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(750)
            };
            timer.Tick += (sender, args) =>
            {
                // Stopping first makes the timer one-shot: one refresh per burst.
                timer.Stop();
                refresh();
            };
            window.SourceInitialized += (sender, args) =>
            {
                HwndSource source = (HwndSource)PresentationSource.FromVisual(window);
                source.AddHook((IntPtr hwnd, int message, IntPtr eventCode, IntPtr info, ref bool handled) =>
                {
                    // Offset 4 of DEV_BROADCAST_HDR is dbch_devicetype, so only volume
                    // notifications with a header restart the timer.
                    if (message == DeviceChange &&
                        (eventCode == new IntPtr(DeviceArrival) ||
                         eventCode == new IntPtr(DeviceRemoveComplete)) &&
                        info != IntPtr.Zero &&
                        Marshal.ReadInt32(info, 4) == VolumeDevice)
                    {
                        // Stop followed by Start restarts the interval: three messages 200 ms
                        // apart produce one refresh 750 ms after the last.
                        timer.Stop();
                        timer.Start();
                    }
                    // handled is left false, so other hooks still receive the message.
                    return IntPtr.Zero;
                });
            };
            // A refresh still pending when the window closes is cancelled.
            window.Closed += (sender, args) => timer.Stop();
        }
    }
}

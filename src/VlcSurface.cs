/*
 * Hosts a native child window in WPF whose handle, exposed as Window, can be given to
 * libvlc_media_player_set_hwnd.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ExplorateurPlus
{
    public sealed class VlcSurface : HwndHost
    {
        public VlcDeck Owner;
        public int PendingReleases;
        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string name, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr module, IntPtr parameter);
        [DllImport("user32")] private static extern bool DestroyWindow(IntPtr window);
        /// <summary>
        /// True only when no owner is set and PendingReleases is zero.
        /// </summary>
        public bool Free { get { return Owner == null && PendingReleases == 0; } }
        public IntPtr Window { get; private set; }
        protected override System.Runtime.InteropServices.HandleRef BuildWindowCore(System.Runtime.InteropServices.HandleRef parent)
        {
            // Creates a 16 × 16 static child of the WPF parent; HwndHost then sizes it to the
            // element's layout.
            Window = CreateWindowEx(0, "static", "", 0x52000000, 0, 0, 16, 16, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new System.Runtime.InteropServices.HandleRef(this, Window);
        }
        /// <summary>
        /// Window returns to zero once the native window is destroyed.
        /// </summary>
        protected override void DestroyWindowCore(System.Runtime.InteropServices.HandleRef window) { DestroyWindow(window.Handle); Window = IntPtr.Zero; }
    }
}

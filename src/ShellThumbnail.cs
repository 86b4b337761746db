/*
 * Loads a shell-provided image for a file system path and turns it into a frozen WPF bitmap, or
 * returns null on any failure. The public entry points differ only in the flag value passed to the
 * shell image factory and in the requested square size, which is 256 pixels unless given. Each
 * call initializes COM on the calling thread, then releases the GDI bitmap, the COM object and the
 * apartment in its finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
namespace ExplorateurPlus
{
    internal static class ShellThumbnail
    {
        public static BitmapSource Read(string path) => Read(path, 8);
        internal static BitmapSource ReadLarge(string path, int size) => Read(path, 8, size);
        internal static BitmapSource ReadFolderIcon(string path) => Read(path, 4);
        static BitmapSource Read(string path, uint flags) => Read(path, flags, 256);
        static BitmapSource Read(string path, uint flags, int size)
        {
            IShellItemImageFactory factory = null;
            IntPtr bitmap = IntPtr.Zero;
            // A negative HRESULT means COM was not initialized here, for example because the
            // thread already uses another apartment mode, so CoUninitialize is skipped for it.
            // Success codes, including already-initialized, each need one matching uninitialize.
            var apartment = CoInitializeEx(IntPtr.Zero, 0);
            try
            {
                var guid = typeof(IShellItemImageFactory).GUID;
                // A negative HRESULT means the path could not be parsed into a shell item.
                if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out factory) < 0)
                    return null;
                if (factory.GetImage(new ThumbnailSize { Width = size, Height = size }, flags, out bitmap) < 0 || bitmap == IntPtr.Zero)
                    return null;
                // The HBITMAP still belongs to this method, which is why finally deletes it after
                // the WPF source is built.
                var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap immutable and usable from threads other than the one
                // that created it.
                source.Freeze();
                return source;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                // Releases the runtime callable wrapper now rather than waiting for garbage
                // collection.
                if (factory != null) Marshal.ReleaseComObject(factory);
                if (apartment >= 0) CoUninitialize();
            }
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr binding, ref System.Guid iid, out IShellItemImageFactory item);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr bitmap);
        [DllImport("ole32.dll")]
        static extern int CoInitializeEx(IntPtr reserved, uint flags);
        [DllImport("ole32.dll")]
        static extern void CoUninitialize();
    }
}

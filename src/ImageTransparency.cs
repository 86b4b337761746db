using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    static class ImageTransparency
    {
        /// <summary>
        /// Crops the image to the bounding box of the pixels whose alpha is at
        /// least <paramref name="minimumAlpha"/>; null when no pixel qualifies.
        /// </summary>
        internal static BitmapSource CropArtwork(BitmapSource icon, byte minimumAlpha = 16)
        {
            // Bgra32 puts alpha in byte 3 of each 4-byte pixel, which the scans below rely on.
            var surface = new FormatConvertedBitmap(icon, PixelFormats.Bgra32, null, 0);
            int width = surface.PixelWidth, height = surface.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            surface.CopyPixels(pixels, stride, 0);

            int left = width, right = -1, top = height, bottom = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (pixels[y * stride + x * 4 + 3] >= minimumAlpha)
                    {
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
            // Bounds start inverted, so right stays below left only when no pixel reached
            // minimumAlpha.
            if (right < left) return null;

            // Crop the original rather than the converted copy; both have the same pixel size.
            var cropped = new CroppedBitmap(icon, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// Makes the light, near-neutral background that is connected to the
        /// image edges fully transparent. Light areas enclosed by the artwork
        /// stay as they are. Returns the original image when nothing was
        /// cleared or when nothing opaque would remain.
        /// </summary>
        internal static BitmapSource RemoveWhiteBackground(BitmapSource icon)
        {
            var surface = new FormatConvertedBitmap(icon, PixelFormats.Bgra32, null, 0);
            int width = surface.PixelWidth, height = surface.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            surface.CopyPixels(pixels, stride, 0);

            int count = width * height;
            var exterior = new bool[count];
            var pending = new Queue<int>();
            Action<int> dive = index =>
            {
                // Each pixel is marked before it is queued, so it is enqueued at most once.
                if (exterior[index]) return;

                int offset = index * 4;
                int chan = Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2]));
                int swell = Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2]));
                // Nearly transparent pixels always belong to the background;
                // visible ones only when they are light and close to grey.
                bool transparent = pixels[offset + 3] < 16;
                // Example: (200,200,200) joins the background; (255,200,200) spreads 55 and
                // (191,191,191) is too dark, so both stop the fill.
                if (!transparent && (chan < 192 || swell - chan > 48)) return;

                exterior[index] = true;
                pending.Enqueue(index);
            };

            // Seed the fill from every edge pixel; the side columns below skip the corners already
            // seeded.
            for (int x = 0; x < width; x++)
            {
                dive(x);
                dive(count - width + x);
            }

            for (int y = 1; y < height - 1; y++)
            {
                dive(y * width);
                dive(y * width + width - 1);
            }

            while (pending.Count > 0)
            {
                int index = pending.Dequeue();
                // Checking the column keeps left and right neighbours from wrapping into the
                // adjacent row.
                int x = index % width;
                if (x > 0) dive(index - 1);
                if (x < width - 1) dive(index + 1);
                if (index >= width) dive(index - width);
                if (index < count - width) dive(index + width);
            }

            bool evacuated = false, blocked = false;
            for (int i = 0; i < count; i++)
            {
                int alpha = i * 4 + 3;
                if (!exterior[i])
                {
                    blocked |= pixels[alpha] >= 16;
                    continue;
                }
                // Only a pixel whose alpha actually changes counts as cleared.
                evacuated |= pixels[alpha] != 0;
                pixels[alpha] = 0;
            }

            // Nothing was cleared, or nothing opaque would remain: keep the original.
            if (!evacuated || !blocked) return icon;

            // Keep the source DPI so the result displays at the same size.
            var cleared = BitmapSource.Create(width, height, icon.DpiX, icon.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            cleared.Freeze();
            return cleared;
        }
    }
}

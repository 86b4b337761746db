/*
 * Gets a picture from the clipboard and saves it as a uniquely named file. Read opens the
 * clipboard and tries the encoded formats in encodedFormats order, keeping the first PNG or JPEG
 * whose signature, decoder type and pixel size all pass. It closes the clipboard before falling
 * back to the WPF bitmap, which is later saved as PNG. Save writes a staging file first, then
 * moves it to the first free name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal sealed partial class ClipboardPicture
    {
        /// <summary>
        /// Upper bound on the clipboard bytes read and decoded: 96 MiB.
        /// </summary>
        private const int MaximumBytes = 96 * 1024 * 1024;
        private static readonly string[] encodedFormats = new[] { "PNG", "image/png", "JFIF", "JPEG", "image/jpeg" };
        private readonly byte[] encoded;
        private readonly BitmapSource bitmap;
        internal readonly string Extension;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string format);
        [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr memory);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);

        /// <summary>
        /// Encoded form: the original bytes are kept and written out unchanged by Save.
        /// </summary>
        private ClipboardPicture(byte[] encoded, string extension)
        {
            this.encoded = encoded; Extension = extension;
        }

        internal ClipboardPicture(BitmapSource bitmap)
        {
            CheckSize(bitmap);
            // A bitmap that is not frozen is wrapped in a BitmapFrame and frozen, so it can be
            // used from other threads later.
            this.bitmap = bitmap.IsFrozen ? bitmap : BitmapFrame.Create(bitmap);
            if (!this.bitmap.IsFrozen) this.bitmap.Freeze();
            Extension = ".png";
        }

        internal static ClipboardPicture Read()
        {
            // The clipboard is closed in finally before the WPF fallback, which needs to open the
            // clipboard itself.
            if (OpenClipboard(IntPtr.Zero))
            {
                try
                {
                    foreach (string name in encodedFormats)
                    {
                        ClipboardPicture picture = Decode(ReadClipboardBytes(RegisterClipboardFormat(name)));
                        if (picture != null) return picture;
                    }
                }
                finally { CloseClipboard(); }
            }
            BitmapSource image = System.Windows.Clipboard.GetImage();
            return image == null ? null : new ClipboardPicture(image);
        }

        /// <summary>
        /// Returns null when the format id is 0, the data is absent, its size is 0 or above
        /// MaximumBytes, or the lock fails. The int cast is within range because of the size cap.
        /// The unlock runs even if the copy throws.
        /// </summary>
        private static byte[] ReadClipboardBytes(uint format)
        {
            if (format == 0 || !IsClipboardFormatAvailable(format)) return null;
            IntPtr memory = GetClipboardData(format);
            if (memory == IntPtr.Zero) return null;
            ulong size = GlobalSize(memory).ToUInt64();
            if (size == 0 || size > MaximumBytes) return null;
            IntPtr pointer = GlobalLock(memory);
            if (pointer == IntPtr.Zero) return null;
            try { byte[] data = new byte[(int)size]; Marshal.Copy(pointer, data, 0, data.Length); return data; }
            finally { GlobalUnlock(memory); }
        }

        /// <summary>
        /// Accepts only bytes that start with a PNG or JPEG signature, are decoded by the matching
        /// decoder, and have a first frame that passes CheckSize. The listed decode exceptions give
        /// null instead of an error.
        /// </summary>
        internal static ClipboardPicture Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 8 || bytes.Length > MaximumBytes) return null;
            bool png = bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71 && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10;
            bool jpeg = bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
            if (!png && !jpeg) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                {
                    // DelayCreation defers decoding pixel data; only the first frame's size is
                    // examined here.
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                    if (png ? !(decoder is PngBitmapDecoder) : !(decoder is JpegBitmapDecoder)) return null;
                    CheckSize(decoder.Frames[0]);
                }
                return new ClipboardPicture(bytes, png ? ".png" : ".jpg");
            }
            catch (IOException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (FormatException) { return null; }
            catch (System.Runtime.InteropServices.COMException) { return null; }
        }

        /// <summary>
        /// The product is taken as long so large sides cannot overflow int. For example, 10000 by
        /// 10000 (100,000,000 pixels) passes, but 10001 by 10000 throws.
        /// </summary>
        private static void CheckSize(BitmapSource image)
        {
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || (long)image.PixelWidth * image.PixelHeight > 100000000L)
                throw new InvalidDataException(BackupUi.T("L’image du presse-papiers est trop grande ou illisible.", "The clipboard image is too large or unreadable."));
        }

        internal string Save(string directory, string baseName = "Image")
        {
            // The staging file is in the target directory, so the final File.Move stays on the
            // same volume.
            string staging = Path.Combine(directory, ".rbdb-image-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool cleanup = false;
            try {
                using (FileStream stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // cleanup is set only after CreateNew succeeded, so a staging file created by
                    // another process is never deleted.
                    cleanup = true;
                    if (encoded != null) stream.Write(encoded, 0, encoded.Length);
                    else new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
                }
                // Tries Image, Image (2), Image (3) and so on (or the given base name). File.Move
                // never overwrites, and only a taken name moves on to the next number. Other
                // errors propagate and the stage is deleted.
                for (int number = 1; ; number++)
                {
                    string name = number == 1 ? baseName : baseName + " (" + number + ")";
                    string target = Path.Combine(directory, name + Extension);
                    try { File.Move(staging, target); cleanup = false; return target; }
                    catch (IOException) when (File.Exists(target) || Directory.Exists(target)) { }
                }
            }
            finally
            {
                // Delete failures are swallowed so they cannot hide the original exception or the
                // returned path.
                if (cleanup) { try { File.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
    }
}

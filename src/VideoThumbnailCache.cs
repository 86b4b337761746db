/*
 * Caches video thumbnails as small PNG files under a shared cache root, keyed by a SHA-256 hash of
 * the source's full path, size and last-write time, so changing a video yields a new key.
 * EntryPath builds the key and returns null on cache errors; Read and Save treat a null path as a
 * miss or a no-op. Save writes a temporary file and moves it into place, then TrimAfterWrite
 * deletes the oldest entries while the total exceeds 128 MiB. A static lock guards the trim
 * counter, and any entry that Read fails to decode or rejects is deleted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal static class VideoThumbnailCache
    {
        /// <summary>
        /// Total cache budget; TrimAfterWrite deletes oldest entries until the sum of entry sizes
        /// is at or below this.
        /// </summary>
        private const long MaxBytes = 128L * 1024 * 1024;
        /// <summary>
        /// Read rejects and deletes entries larger than 512 KiB, as well as empty ones.
        /// </summary>
        private const long MaxEntryBytes = 512L * 1024;
        private const string Prefix = "frame-v1-";
        private static readonly object trimGate = new object();
        /// <summary>
        /// Trim bookkeeping shared by all callers and changed only under trimGate: a write to a
        /// different root than last time trims at once, otherwise every 32nd write does.
        /// </summary>
        private static string lastTrimmedRoot;
        private static int writesSinceTrim;

        internal static string EntryPath(string source)
        {
            try
            {
                var root = TemporaryStorage.ThumbnailCacheRoot;
                CopyEngine.CheckNoLinks(root);
                var info = new FileInfo(source);
                // Newline-joined identity, so a changed length or timestamp yields a different
                // hash and the stale entry is left for trimming to remove.
                var identity = string.Join("\n", new[] {
                    info.FullName,
                    info.Length.ToString(CultureInfo.InvariantCulture),
                    info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                });
                using (var sha = SHA256.Create())
                {
                    // 32 hash bytes become 64 uppercase hex characters, giving names of 9 + 64 + 4
                    // = 77 characters, which is the exact length IsCacheEntry checks.
                    var key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
                    return Path.Combine(root, Prefix + key + ".png");
                }
            }
            catch (Exception ex)
            {
                if (!IsCacheError(ex)) throw;
                return null;
            }
        }

        internal static BitmapSource Read(string path)
        {
            if (path == null) return null;
            try
            {
                var info = new FileInfo(path);
                // Missing files and reparse points return without deletion; every other rejection
                // below falls through to DeleteEntry.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                if (info.Length > 0 && info.Length <= MaxEntryBytes)
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        // OnLoad decodes fully before the stream closes, and Freeze lets the
                        // returned frame be used from other threads.
                        var decoder = new PngBitmapDecoder(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        var frame = decoder.Frames[0];
                        if (frame.PixelWidth <= 256 && frame.PixelHeight <= 256)
                        {
                            frame.Freeze();
                            return frame;
                        }
                    }
            }
            catch (Exception ex)
            {
                // FormatException covers a corrupt PNG; such an entry is deleted like an oversized
                // one.
                if (!IsCacheError(ex) && !(ex is FormatException)) throw;
            }
            DeleteEntry(path);
            return null;
        }

        internal static void Save(string path, BitmapSource image)
        {
            if (path == null) return;
            var root = Path.GetDirectoryName(path);
            string temporary = null;
            try
            {
                Directory.CreateDirectory(root);
                var target = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew on a GUID name never overwrites another file, and temporary is set
                // only after creation succeeds, so the finally block deletes only a file this call
                // created.
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    temporary = target;
                    var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(image) } };
                    encoder.Save(output);
                }
                // If the destination already exists, the move throws an IOException, which is
                // swallowed as a cache error, and the pending file is removed in finally.
                File.Move(target, path);
                temporary = null;
                TrimAfterWrite(root);
            }
            catch (Exception ex)
            {
                if (!IsCacheError(ex)) throw;
            }
            finally { if (temporary != null) DeleteEntry(temporary); }
        }

        private static void TrimAfterWrite(string root)
        {
            FileInfo[] entries;
            long total, deleted;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(trimGate, ref lockTaken);
                // Example: after a trim of root R, writes 1 to 31 return here; the 32nd write
                // reaches 32 and trims again.
                if (root == lastTrimmedRoot && ++writesSinceTrim < 32) return;
                entries = new DirectoryInfo(root).EnumerateFiles("frame-v1-*.png")
                    .Where(IsCacheEntry).OrderBy(info => info.LastWriteTimeUtc).ToArray();
                total = entries.Sum(info => info.Length);
                foreach (var entry in entries)
                {
                    if (total <= MaxBytes) break;
                    deleted = entry.Length;
                    // The running total drops only when the delete succeeds, so an undeletable
                    // file still counts toward the budget.
                    if (DeleteEntry(entry.FullName)) total -= deleted;
                }
                lastTrimmedRoot = root;
                writesSinceTrim = 0;
            }
            finally { if (lockTaken) Monitor.Exit(trimGate); }
        }

        private static bool IsCacheEntry(FileInfo info)
        {
            var name = info.Name;
            // Requires prefix, exactly 64 hex characters and the .png suffix, so pending .tmp
            // files and foreign files are never trimmed.
            if (name.Length != Prefix.Length + 64 + 4 || !name.StartsWith(Prefix, StringComparison.Ordinal) ||
                !name.EndsWith(".png", StringComparison.Ordinal)) return false;
            return name.Skip(Prefix.Length).Take(64).All(c => c >= '0' && c <= '9' || c >= 'A' && c <= 'F') &&
                (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }

        private static bool DeleteEntry(string path)
        {
            try { File.Delete(path); return true; }
            catch (Exception ex)
            {
                if (!IsCacheError(ex)) throw;
                return false;
            }
        }

        private static bool IsCacheError(Exception ex)
        {
            // These exception types count as cache misses; any other exception propagates to the
            // caller.
            return ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException ||
                ex is ArgumentException || ex is NotSupportedException || ex is System.Runtime.InteropServices.COMException;
        }
    }
}

/*
 * Cuts the object out of a photo taken on a plain backdrop and returns it as a cropped, frozen
 * BGRA bitmap, or null when the photo has no usable answer. Get builds a key from the photo's
 * path, file stamp and pixel size, then checks an in-memory list of recent results under a lock,
 * then the disk folder (a .png or an empty .none marker), and only then runs Cut and writes its
 * result back. Cut checks that the photo's edge band is mostly smooth, floods the backdrop in from
 * the outermost pixels, reclaims dark backdrop inside the object's hull, closes the mask, drops
 * small specks, crops, and derives alpha and rim shading from a chamfer distance map. BaseSink and
 * BaseFootprint measure where a cutout's foot lies, computing this once per bitmap instance, and
 * FootShadow is a shared shadow disc drawn under it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace ExplorateurPlus
{
    // Cuts an object out of a photo taken on a plain backdrop. The backdrop is
    // flooded in from the photo's edges, the object mask is closed and cropped,
    // and its rim is feathered and lightly shaded. Results are cached in memory
    // and on disk.
    internal static class ObjectCutout
    {
        /// <summary>
        /// Every cache key starts with this value, so changing it makes all memory and disk entries
        /// unreachable and forces fresh cuts.
        /// </summary>
        private const string AlgorithmVersion = "4";
        /// <summary>
        /// The largest neighbour step, as a per-channel maximum difference, at which a pixel still
        /// counts as smooth; it is used for border sampling and for choosing flood seeds.
        /// </summary>
        private const int SmoothBorder = 14;
        /// <summary>
        /// The largest step allowed between a flooded pixel and the neighbour that floods it.
        /// </summary>
        private const int FloodStep = 10;
        /// <summary>
        /// A pixel is only flooded if its own largest step to any neighbour stays at or under this,
        /// so the flood stops at edges even where they rise gradually.
        /// </summary>
        private const int ContourLimit = 26;
        // A flood may drift only this far from the edge pixel that seeded it, so a
        // backdrop gradient cannot carry it into the object.
        private const int FloodDrift = 100;
        // Backdrop pixels inside the object's hull whose seed is darker than this
        // are taken back as object.
        private const int DarkBackdrop = 45;
        /// <summary>
        /// Number of keys held in memory; older ones are trimmed from the tail of recent.
        /// </summary>
        private const int MemoryCapacity = 48;
        /// <summary>
        /// Guards memory and recent together; Touch relies on its caller holding it.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly Dictionary<string, BitmapSource> memory = new Dictionary<string, BitmapSource>();
        private static readonly LinkedList<string> recent = new LinkedList<string>();

        // Cached in place of a cutout for photos that yield none.
        private static readonly BitmapSource none = Frozen(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4));
        /// <summary>
        /// Base measurements per cutout, keyed weakly so an entry goes away together with its
        /// bitmap.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, object> sinks = new ConditionalWeakTable<BitmapSource, object>();

        // The soft shadow a cutout casts under its feet when it stands on a tile.
        private static readonly Lazy<BitmapSource> footShadow = new Lazy<BitmapSource>(() =>
        {
            // Only the alpha bytes are set and the format is premultiplied, so the disc is pure
            // black with alpha 255 × 0.42 × fade^1.6. At the centre fade is 1, giving alpha 107;
            // at half radius the smoothstep is 0.5, so fade is 0.5 and alpha is about 35; at the
            // rim it falls to 0.
            byte[] pixels = new byte[128 * 128 * 4];
            for (int row = 0; row < 128; row++)
            {
                for (int column = 0; column < 128; column++)
                {
                    // Coordinates are normalised so that a disc of radius 1 around the centre
                    // point 63.5 touches all four edges.
                    double dx = (column - 63.5) / 64, dy = (row - 63.5) / 64;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance >= 1) continue;
                    double fade = 1 - distance * distance * (3 - 2 * distance);
                    pixels[(row * 128 + column) * 4 + 3] = (byte)Math.Round(255 * 0.42 * Math.Pow(fade, 1.6));
                }
            }
            BitmapSource bitmap = BitmapSource.Create(128, 128, 96, 96, PixelFormats.Pbgra32, null, pixels, 512);
            bitmap.Freeze();
            return bitmap;
        });
        internal static BitmapSource FootShadow { get { return footShadow.Value; } }
        /// <summary>
        /// The z component of (a−o)×(b−o): its sign tells which way the path o→a→b turns, and zero
        /// means the three points are collinear.
        /// </summary>
        private static double Cross(System.Windows.Point o, System.Windows.Point a, System.Windows.Point b) { return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X); }

        private static BitmapSource Frozen(BitmapSource bitmap)
        {
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// When the thumbnail root has no parent directory, the folder is placed inside the root
        /// itself.
        /// </summary>
        internal static string CacheFolder
        {
            get
            {
                // Beside the thumbnail cache.
                string thumbs = TemporaryStorage.ThumbnailCacheRoot;
                string parent = Path.GetDirectoryName(thumbs);
                return Path.Combine(string.IsNullOrEmpty(parent) ? thumbs : parent, "Detourages-Objets");
            }
        }

        /// <summary>
        /// Only the memory lookup happens under the lock; the disk read and Cut run outside it, so
        /// two callers asking for the same key may both compute, and the later store replaces the
        /// earlier one.
        /// </summary>
        internal static BitmapSource Get(string path, BitmapSource photo)
        {
            if (photo == null || string.IsNullOrEmpty(path)) return null;
            string key = Key(path, photo);
            lock (gate)
            {
                BitmapSource hit;
                // The none sentinel is compared by reference and returned to callers as null.
                if (memory.TryGetValue(key, out hit)) { Touch(key); return hit == none ? null : hit; }
            }

            // The .png is tried first, then the .none marker. A Cut that throws counts as no
            // cutout and gets a marker, so it is not retried until the key changes.
            BitmapSource stored = ReadDisk(key);
            if (stored == null && !File.Exists(DiskPath(key, ".none")))
            {
                try { stored = Cut(photo); } catch (Exception) { stored = null; }
                WriteDisk(key, stored);
            }

            lock (gate)
            {
                // Storing none for a null result lets a negative answer be remembered as well.
                memory[key] = stored ?? none;
                Touch(key);
                // recent holds each key once, most recent first, so dropping from its tail evicts
                // the least recently used entries until 48 remain.
                while (recent.Count > MemoryCapacity) { memory.Remove(recent.Last.Value); recent.RemoveLast(); }
            }
            return stored;
        }

        /// <summary>
        /// Moves the key to the front of recent; removal is a linear search, which stays small at
        /// this capacity. The caller must hold gate.
        /// </summary>
        private static void Touch(string key)
        {
            recent.Remove(key);
            recent.AddFirst(key);
        }

        /// <summary>
        /// The full path is upper-cased so that case variants map to one key. If the file cannot be
        /// read, the stamp stays empty, and if GetFullPath throws, the raw path is used. The pixel
        /// size is included so that a different decode size of the same file gets its own entry.
        /// The key is 40 lower-case hex digits and doubles as a file name.
        /// </summary>
        private static string Key(string path, BitmapSource photo)
        {
            // Name, modified time and size: a renamed or replaced photo is re-examined,
            // an untouched one is not touched at all.
            string stamp = "";
            string full = path;
            try
            {
                full = Path.GetFullPath(path);
                var info = new FileInfo(path);
                if (info.Exists) stamp = info.LastWriteTimeUtc.Ticks + "|" + info.Length;
            }
            catch (Exception) { }
            string basis = AlgorithmVersion + "|" + full.ToUpperInvariant() + "|" + stamp + "|" + photo.PixelWidth + "x" + photo.PixelHeight;
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        private static string DiskPath(string key, string extension) { return Path.Combine(CacheFolder, key + extension); }

        /// <summary>
        /// Decoding with OnLoad reads the whole image before the stream closes. The frame is
        /// converted to Bgra32 and copied into a new frozen bitmap at 96 dpi. Any failure reads as
        /// a miss, which leads to a fresh cut.
        /// </summary>
        private static BitmapSource ReadDisk(string key)
        {
            string path = DiskPath(key, ".png");
            try
            {
                if (!File.Exists(path)) return null;
                using (FileStream stream = File.OpenRead(path))
                {
                    BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                    BitmapSource bgra = frame.Format == PixelFormats.Bgra32 ? (BitmapSource)frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                    int stride = bgra.PixelWidth * 4;
                    byte[] pixels = new byte[stride * bgra.PixelHeight];
                    bgra.CopyPixels(pixels, stride, 0);
                    BitmapSource result = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
                    result.Freeze();
                    return result;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A null result writes an empty .none marker. A PNG is first written to a .tmp file and
        /// then moved, so a reader looking for the .png does not find a partly written file. Errors
        /// are swallowed, and the result still lands in memory.
        /// </summary>
        private static void WriteDisk(string key, BitmapSource result)
        {
            try
            {
                Directory.CreateDirectory(CacheFolder);
                if (result == null) { File.WriteAllBytes(DiskPath(key, ".none"), new byte[0]); return; }
                string path = DiskPath(key, ".png"), temporary = path + ".tmp";
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(result));
                using (FileStream stream = File.Create(temporary)) encoder.Save(stream);
                // File.Move throws when the target already exists, so any old file is deleted
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
            }
            catch (Exception) { }
        }

        private static int ColorDistance(byte[] p, int a, int b0, int g0, int r0)
        {
            return Math.Max(Math.Abs(p[a] - b0), Math.Max(Math.Abs(p[a + 1] - g0), Math.Abs(p[a + 2] - r0)));
        }

        /// <summary>
        /// The largest absolute difference over the B, G and R channels; alpha is ignored. For
        /// example (10,20,30) against (15,12,30) gives max(5,8,0) = 8.
        /// </summary>
        private static int StepDistance(byte[] p, int a, int b)
        {
            return Math.Max(Math.Abs(p[a] - p[b]), Math.Max(Math.Abs(p[a + 1] - p[b + 1]), Math.Abs(p[a + 2] - p[b + 2])));
        }

        private static int Median(List<int> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }

        // The detour itself: the backdrop is flooded in from the photo's edges, the
        // object mask is closed and cleared of small specks, then the object is
        // cropped with a feathered, lightly shaded rim. Returns null when there is
        // no sensible answer.
        internal static BitmapSource Cut(BitmapSource photo)
        {
            // Pixel index i runs row-major, i = y·width + x, and its bytes start at i·4.
            BitmapSource bgra = photo.Format == PixelFormats.Bgra32 ? photo : new FormatConvertedBitmap(photo, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth, height = bgra.PixelHeight;
            if (width < 48 || height < 48) return null;
            int stride = width * 4;
            int count = width * height;
            byte[] pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);

            // ---- border: sample every few pixels along a band round the edges ----
            int band = Math.Max(2, Math.Min(width, height) / 100);
            int sampleStep = Math.Max(1, 2 * (width + height) * band / 6000);
            int seen = 0, smoothSeen = 0, visited = 0;
            for (int row = 0; row < height; row++)
            {
                bool edgeRow = row < band || row >= height - band;
                for (int column = 0; column < width; column++)
                {
                    // Inside the band rows, jumping to width−band−1 lets the loop's increment land
                    // on the first pixel of the right band, so the interior is never visited.
                    if (!edgeRow && column >= band && column < width - band) { column = width - band - 1; continue; }
                    if (visited++ % sampleStep != 0) continue;
                    seen++;
                    if (Contour(pixels, row * width + column, width, count) <= SmoothBorder) smoothSeen++;
                }
            }
            // At least 16 samples are needed, and 60% of them must be smooth, or the backdrop is
            // not plain and there is no cutout.
            if (seen < 16 || smoothSeen < seen * 0.6) return null;

            // ---- flood fill the backdrop from every smooth edge pixel ----
            bool[] background = new bool[count];
            int[] origin = new int[count];
            var queue = new Queue<int>();
            for (int i = 0; i < count; i++)
            {
                int x = i % width, y = i / width;
                if ((x == 0 || y == 0 || x == width - 1 || y == height - 1) && Contour(pixels, i, width, count) <= SmoothBorder)
                {
                    background[i] = true;
                    origin[i] = i;
                    queue.Enqueue(i);
                }
            }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % width;
                // −1 marks a left or right neighbour that would wrap to another row; an up or down
                // neighbour outside the image is caught by the bounds check below.
                int[] next = { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, i - width, i + width };
                foreach (int n in next)
                {
                    // A neighbour joins the backdrop only if it is unvisited, within 10 of the
                    // current pixel, has its own contour at or under 26, and stays within 100 of
                    // the seed's colour.
                    if (n >= 0 && n < count && !background[n] && StepDistance(pixels, n * 4, i * 4) <= FloodStep && Contour(pixels, n, width, count) <= ContourLimit && StepDistance(pixels, n * 4, origin[i] * 4) <= FloodDrift)
                    {
                        background[n] = true;
                        origin[n] = origin[i];
                        queue.Enqueue(n);
                    }
                }
            }

            // Dark pixels are reclaimed before closing so that they take part in it. The radius is
            // the shorter side / 60, at least 2; for a 600-pixel short side it is 10.
            RestoreDarkInside(background, origin, pixels, width, height);
            CloseAndFill(background, width, height, Math.Max(2, Math.Min(width, height) / 60));

            // ---- drop object specks too small to matter, and find the bounds ----
            int[] labels = new int[count];
            var sizes = new List<int> { 0 };
            for (int i = 0; i < count; i++)
            {
                if (background[i] || labels[i] != 0) continue;
                int id = sizes.Count, size = 0;
                labels[i] = id;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int at = queue.Dequeue(), x = at % width;
                    size++;
                    if (x > 0) Spread(background, labels, queue, at - 1, id);
                    if (x < width - 1) Spread(background, labels, queue, at + 1, id);
                    if (at >= width) Spread(background, labels, queue, at - width, id);
                    if (at < count - width) Spread(background, labels, queue, at + width, id);
                }
                sizes.Add(size);
            }
            int largest = 0;
            foreach (int size in sizes) largest = Math.Max(largest, size);
            // Components below 64 pixels or 2% of the largest are turned into backdrop; with a
            // largest component of 50000 pixels the cut-off is 1000.
            int minSize = Math.Max(64, largest / 50);
            int kept = 0, left = width, top = height, right = -1, bottom = -1;
            for (int i = 0; i < count; i++)
            {
                if (background[i]) continue;
                if (sizes[labels[i]] < minSize) { background[i] = true; continue; }
                kept++;
                int x = i % width, y = i / width;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
            // The kept object must cover between 3% and 97% of the photo; right < left means
            // nothing was kept.
            if (kept < count * 0.03 || kept > count * 0.97 || right < left) return null;
            // A 2-pixel margin is added on the left, top and right, but not at the bottom, so the
            // lowest object row stays on the crop's bottom edge.
            left = Math.Max(0, left - 2);
            top = Math.Max(0, top - 2);
            right = Math.Min(width - 1, right + 2);
            int cropWidth = right - left + 1, cropHeight = bottom - top + 1;

            // ---- alpha and rim shading from the 3-4-5 chamfer distance to the backdrop ----
            bool[] cropBackground = new bool[cropWidth * cropHeight];
            for (int y = 0; y < cropHeight; y++)
                for (int x = 0; x < cropWidth; x++)
                    cropBackground[y * cropWidth + x] = background[(y + top) * width + x + left];
            int[] distance = Distance(cropBackground, cropWidth, cropHeight);

            // The width of the shaded rim in pixels: 3.5% of the shorter crop side, at least 3; a
            // 400-pixel side gives 14.
            double reach = Math.Max(3, 0.035 * Math.Min(cropWidth, cropHeight));
            byte[] result = new byte[cropWidth * 4 * cropHeight];
            for (int y = 0; y < cropHeight; y++)
            {
                for (int x = 0; x < cropWidth; x++)
                {
                    int at = y * cropWidth + x, o = at * 4;
                    // Backdrop pixels keep the all-zero bytes of result and stay fully
                    // transparent.
                    if (distance[at] == 0) continue;
                    // inside is the distance to the backdrop in pixels; the cap keeps the huge
                    // value used when no backdrop exists from dominating. Opacity = 0.75·(inside −
                    // 0.6): at a straight distance of 1 it is 0.3, at a diagonal distance of 4/3
                    // it is 0.55, and from 2 on it is 1, so the edge fades over about two pixels.
                    double inside = Math.Min(distance[at], 1048576) / 3.0;
                    double opacity = Math.Max(0, Math.Min(1, 0.75 * (inside - 0.6)));
                    if (opacity <= 0) continue;
                    double depth = Math.Min(1, inside / reach), rim = 1 - depth;
                    // The gradient of the capped distance points away from the backdrop; deeper
                    // than reach both samples are capped, and it becomes zero.
                    double gx = Sample(distance, cropWidth, cropHeight, x + 1, y, reach) - Sample(distance, cropWidth, cropHeight, x - 1, y, reach);
                    double gy = Sample(distance, cropWidth, cropHeight, x, y + 1, reach) - Sample(distance, cropWidth, cropHeight, x, y - 1, reach);
                    double length = Math.Sqrt(gx * gx + gy * gy);
                    // Light comes from the upper left; an upward facing rim stays opaque.
                    double facing = length < 1e-6 ? 0 : (0.6 * gx + 0.8 * gy) / length;
                    // upward is the share of that gradient pointing toward smaller rows, which
                    // happens where the backdrop lies below the pixel. It cuts the darkening terms
                    // and, above 0.5, lifts opacity.
                    double upward = length < 1e-6 ? 0 : Math.Max(0, -gy / length);
                    double side = 1 - upward;
                    // At the rim (rim = 1, side = 1), shade is 0.8 when facing is 0, 1.02 when
                    // facing is 1, and 0.7 when facing is −1; deep inside, rim is 0 and shade is
                    // 1.
                    double shade = 1 - side * 0.2 * rim * rim + 0.22 * Math.Max(0, facing) * rim - side * 0.1 * Math.Max(0, -facing) * rim;
                    // This lifts opacity to inside/1.2, so at distance 1 it becomes 0.83 instead
                    // of 0.3.
                    if (upward > 0.5) opacity = Math.Max(opacity, Math.Min(1, inside / 1.2));
                    int source = ((y + top) * width + x + left) * 4;
                    result[o] = Clamp(pixels[source] * shade);
                    result[o + 1] = Clamp(pixels[source + 1] * shade);
                    result[o + 2] = Clamp(pixels[source + 2] * shade);
                    // The format is straight Bgra32, so colour is not multiplied by alpha; the
                    // source alpha scales the computed opacity.
                    result[o + 3] = (byte)Math.Round(opacity * pixels[source + 3]);
                }
            }
            BitmapSource cut = BitmapSource.Create(cropWidth, cropHeight, 96, 96, PixelFormats.Bgra32, null, result, cropWidth * 4);
            cut.Freeze();
            return cut;
        }

        // How far the cutout's foot sits above its bottom edge, as a share of its height.
        internal static double BaseSink(BitmapSource cutout)
        {
            if (cutout == null) return 0;
            return Base(cutout)[0];
        }

        // The width and centre of the cutout's foot, as shares of its width.
        internal static void BaseFootprint(BitmapSource cutout, out double width, out double center)
        {
            double[] measured = cutout != null ? Base(cutout) : new double[] { 0, 1, 0.5 };
            width = measured[1];
            center = measured[2];
        }

        /// <summary>
        /// GetValue runs MeasureBase once per bitmap instance and hands every caller the same
        /// array, which is only read.
        /// </summary>
        private static double[] Base(BitmapSource cutout)
        {
            return (double[])sinks.GetValue(cutout, bitmap => MeasureBase(bitmap));
        }

        /// <summary>
        /// Each row's span runs from its first to its last pixel with alpha at least 128, gaps
        /// included. The foot is the lowest row, within height/7 rows of the bottom opaque row,
        /// whose span reaches 90% of the widest span in that window. For height 140 the window is
        /// 20 rows; a foot at row 130 gives a sink of 9/140 ≈ 0.064.
        /// </summary>
        private static double[] MeasureBase(BitmapSource bitmap)
        {
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = width * 4;
            // Cutouts under 4 wide or 8 tall get the same default as a null cutout.
            if (width < 4 || height < 8) return new double[] { 0, 1, 0.5 };
            byte[] pixels = new byte[stride * height];
            bitmap.CopyPixels(pixels, stride, 0);
            int[] spans = new int[height];
            double[] centers = new double[height];
            for (int row = 0; row < height; row++)
            {
                int first = -1, last = -1;
                for (int column = 0; column < width; column++)
                {
                    if (pixels[row * stride + column * 4 + 3] < 128) continue;
                    if (first < 0) first = column;
                    last = column;
                }
                spans[row] = first < 0 ? 0 : last - first + 1;
                centers[row] = first < 0 ? width / 2.0 : (first + last + 1) / 2.0;
            }
            int bottom = height - 1;
            while (bottom > 0 && spans[bottom] == 0) bottom--;
            int reach = Math.Max(2, height / 7), widest = 0;
            for (int row = bottom; row > bottom - reach && row >= 0; row--) widest = Math.Max(widest, spans[row]);
            // No opaque row was found in the window.
            if (widest == 0) return new double[] { 0, 1, 0.5 };
            int foot = bottom;
            while (foot > bottom - reach && foot > 0 && spans[foot] < widest * 0.9) foot--;
            double sink = (double)(height - 1 - foot) / height;
            return new double[] { Math.Min(0.08, Math.Max(0, sink)), (double)spans[foot] / width, centers[foot] / width };
        }

        // Dark backdrop pixels inside the convex hull of the object are shadow or
        // shading of the object itself, not backdrop: they are taken back.
        private static void RestoreDarkInside(bool[] background, int[] origin, byte[] pixels, int width, int height)
        {
            int count = width * height;
            int[] labels = new int[count];
            var sizes = new List<int> { 0 };
            var touchesEdge = new List<bool> { false };
            var queue = new Queue<int>();
            for (int i = 0; i < count; i++)
            {
                if (background[i] || labels[i] != 0) continue;
                int id = sizes.Count, size = 0;
                bool edge = false;
                labels[i] = id;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int at = queue.Dequeue(), x = at % width, y = at / width;
                    size++;
                    if (x == 0 || y == 0 || x == width - 1 || y == height - 1) edge = true;
                    if (x > 0) Spread(background, labels, queue, at - 1, id);
                    if (x < width - 1) Spread(background, labels, queue, at + 1, id);
                    if (at >= width) Spread(background, labels, queue, at - width, id);
                    if (at < count - width) Spread(background, labels, queue, at + width, id);
                }
                sizes.Add(size);
                touchesEdge.Add(edge);
            }
            int largest = 0;
            for (int j = 1; j < sizes.Count; j++) if (sizes[j] > sizes[largest]) largest = j;
            // Index 0 is the placeholder, so no object component exists.
            if (largest == 0) return;
            bool[] kept = new bool[sizes.Count];
            for (int j = 1; j < sizes.Count; j++)
                kept[j] = j == largest || (sizes[j] >= sizes[largest] / 100 && !touchesEdge[j]);

            // The hull of each row's leftmost and rightmost kept pixels equals the hull of all
            // kept pixels, because every pixel lies between its row's extremes.
            var points = new List<System.Windows.Point>();
            for (int row = 0; row < height; row++)
            {
                int first = -1, last = -1;
                for (int column = 0; column < width; column++)
                {
                    int id = labels[row * width + column];
                    if (id == 0 || !kept[id]) continue;
                    if (first < 0) first = column;
                    last = column;
                }
                if (first < 0) continue;
                points.Add(new System.Windows.Point(first, row));
                if (last != first) points.Add(new System.Windows.Point(last, row));
            }
            if (points.Count < 3) return;
            // Monotone chain needs the points ordered by X, then by Y.
            points.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

            // Monotone chain: lower hull, then upper hull.
            var hull = new List<System.Windows.Point>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                for (int k = 0; k < points.Count; k++)
                {
                    System.Windows.Point point = points[pass == 0 ? k : points.Count - 1 - k];
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(point);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            if (hull.Count < 3) return;

            // Each row is cut with every hull edge; a horizontal edge adds both ends. Since the
            // hull is convex, the lowest and highest crossings bound its interior on that row.
            for (int row = 0; row < height; row++)
            {
                double from = double.MaxValue, to = double.MinValue;
                for (int k = 0; k < hull.Count; k++)
                {
                    System.Windows.Point a = hull[k], b = hull[(k + 1) % hull.Count];
                    if (row < Math.Min(a.Y, b.Y) || row > Math.Max(a.Y, b.Y)) continue;
                    if (a.Y == b.Y)
                    {
                        from = Math.Min(from, Math.Min(a.X, b.X));
                        to = Math.Max(to, Math.Max(a.X, b.X));
                    }
                    else
                    {
                        double x = a.X + (row - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                        from = Math.Min(from, x);
                        to = Math.Max(to, x);
                    }
                }
                if (from > to) continue;
                int firstColumn = Math.Max(0, (int)Math.Ceiling(from)), lastColumn = Math.Min(width - 1, (int)Math.Floor(to));
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int i = row * width + column;
                    if (!background[i]) continue;
                    int o = origin[i] * 4;
                    // The test uses the seed's colour, not the pixel's own: backdrop flooded from
                    // a seed whose brightest channel is under 45 is returned to the object
                    // wherever it lies inside the hull.
                    if (Math.Max(pixels[o], Math.Max(pixels[o + 1], pixels[o + 2])) < DarkBackdrop) background[i] = false;
                }
            }
        }

        // The largest colour step from a pixel to any of its four neighbours.
        private static int Contour(byte[] pixels, int index, int width, int count)
        {
            // Neighbours beyond the image are skipped, and a uniform patch gives 0.
            int x = index % width, o = index * 4, step = 0;
            if (x > 0) step = Math.Max(step, StepDistance(pixels, o, o - 4));
            if (x < width - 1) step = Math.Max(step, StepDistance(pixels, o, o + 4));
            if (index >= width) step = Math.Max(step, StepDistance(pixels, o, o - width * 4));
            if (index < count - width) step = Math.Max(step, StepDistance(pixels, o, o + width * 4));
            return step;
        }

        // Closes the object mask by the given radius and fills every hole that the
        // backdrop outside cannot reach.
        private static void CloseAndFill(bool[] background, int width, int height, int radius)
        {
            // The object is grown by radius pixels, in chamfer units radius·3, e.g. 30 for radius
            // 10. Backdrop that stays reachable from the edge through pixels that were not grown
            // becomes outside. A pixel ends as backdrop only if it is outside, or was backdrop
            // within radius of outside; bridged gaps and enclosed holes become object.
            int count = width * height;
            bool[] solid = new bool[count];
            for (int i = 0; i < count; i++) solid[i] = !background[i];
            int[] fromSolid = Distance(solid, width, height);
            bool[] grown = new bool[count];
            for (int i = 0; i < count; i++) grown[i] = fromSolid[i] <= radius * 3;

            bool[] outside = new bool[count];
            var queue = new Queue<int>();
            for (int i = 0; i < count; i++)
            {
                int x = i % width, y = i / width;
                if ((x == 0 || y == 0 || x == width - 1 || y == height - 1) && !grown[i])
                {
                    outside[i] = true;
                    queue.Enqueue(i);
                }
            }
            while (queue.Count > 0)
            {
                int at = queue.Dequeue(), x = at % width;
                if (x > 0) Reach(grown, outside, queue, at - 1);
                if (x < width - 1) Reach(grown, outside, queue, at + 1);
                if (at >= width) Reach(grown, outside, queue, at - width);
                if (at < count - width) Reach(grown, outside, queue, at + width);
            }

            int[] fromOutside = Distance(outside, width, height);
            for (int i = 0; i < count; i++)
                background[i] = outside[i] || (background[i] && fromOutside[i] <= radius * 3);
        }

        /// <summary>
        /// The caller checks bounds; blocked pixels and pixels already reached are not queued.
        /// </summary>
        private static void Reach(bool[] blocked, bool[] reached, Queue<int> queue, int index)
        {
            if (blocked[index] || reached[index]) return;
            reached[index] = true;
            queue.Enqueue(index);
        }

        // 3-4-5 chamfer distance to the nearest source pixel (3 per straight step).
        private static int[] Distance(bool[] source, int width, int height)
        {
            int count = width * height;
            int[] distance = new int[count];
            for (int i = 0; i < count; i++) distance[i] = source[i] ? 0 : 536870911;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x, d = distance[i];
                    if (d == 0) continue;
                    if (x > 0) d = Math.Min(d, distance[i - 1] + 3);
                    if (y > 0)
                    {
                        d = Math.Min(d, distance[i - width] + 3);
                        if (x > 0) d = Math.Min(d, distance[i - width - 1] + 4);
                        if (x < width - 1) d = Math.Min(d, distance[i - width + 1] + 4);
                    }
                    distance[i] = d;
                }
            }
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = width - 1; x >= 0; x--)
                {
                    int i = y * width + x, d = distance[i];
                    if (d == 0) continue;
                    if (x < width - 1) d = Math.Min(d, distance[i + 1] + 3);
                    if (y < height - 1)
                    {
                        d = Math.Min(d, distance[i + width] + 3);
                        if (x < width - 1) d = Math.Min(d, distance[i + width + 1] + 4);
                        if (x > 0) d = Math.Min(d, distance[i + width - 1] + 4);
                    }
                    distance[i] = d;
                }
            }
            return distance;
        }

        /// <summary>
        /// Coordinates are clamped so that edge pixels reuse themselves, and the value is capped so
        /// the gradient vanishes deeper than cap.
        /// </summary>
        private static double Sample(int[] distance3, int width, int height, int x, int y, double cap)
        {
            x = Math.Max(0, Math.Min(width - 1, x));
            y = Math.Max(0, Math.Min(height - 1, y));
            return Math.Min(cap, Math.Min(distance3[y * width + x], 1048576) / 3.0);
        }

        /// <summary>
        /// The value is rounded, then limited to 0–255; shade can reach 1.02 and push bright
        /// channels past 255.
        /// </summary>
        private static byte Clamp(double value)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }

        private static void Seed(byte[] pixels, bool[] background, Queue<int> queue, int index, int b, int g, int r, int tolerance)
        {
            if (background[index] || ColorDistance(pixels, index * 4, b, g, r) > tolerance) return;
            background[index] = true;
            queue.Enqueue(index);
        }

        /// <summary>
        /// Backdrop pixels are never labelled, and the caller checks bounds.
        /// </summary>
        private static void Spread(bool[] background, int[] label, Queue<int> queue, int index, int id)
        {
            if (background[index] || label[index] != 0) return;
            label[index] = id;
            queue.Enqueue(index);
        }
    }
}

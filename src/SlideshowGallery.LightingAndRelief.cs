/*
 * Drives the per-floor lighting of a 3D gallery scene and builds the layered relief used to make
 * flat photos look raised. SetFloorLighting takes a FloorLighting state, picks the nearest lamps
 * and wall spots on one level through the cached FloorOrder, and switches only the fixtures whose
 * state changed; ApplyBackroomsAmbient and ApplyStairGlow then dim the ambient light and brighten
 * the stairs in the opposite direction. ClearFloorLighting resets every cache and flag this state
 * depends on. LevelsFor splits a photo into thresholded cutouts with matching drop shadows and
 * coverage rects, and ReliefNormalMap turns the same smoothed luminance into a normal map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal sealed partial class SlideshowGallery : Grid
    {
        /// <summary>
        /// Builds a frozen wall fixture from three boxes, a twelve-sided tapered shade and a flat
        /// disc at the shade mouth; only the disc's material depends on on, so the lit and unlit
        /// models differ in that one child.
        /// </summary>
        private static Model3DGroup BuildWallSpot(bool on)
        {
            Model3DGroup group = new Model3DGroup();
            Material gold = Paint(Color.FromRgb(31, 29, 28));
            Material shade = Paint(Color.FromRgb(47, 43, 40));
            Func<double, double, double, Point3D> point = (u, y, d) => new Point3D(u, y, d);
            // Each AddSpotBox call gives a half width, a vertical span (low to high) and a depth
            // span (back to front), so these three boxes form the mounting plate, arm and head in
            // depth order.
            AddSpotBox(group, point, 0.024, 0.076, 0.108, 0.000, 0.009, gold, shade);
            AddSpotBox(group, point, 0.0065, 0.086, 0.099, 0.009, 0.098, gold, shade);
            AddSpotBox(group, point, 0.007, 0.054, 0.088, 0.092, 0.108, gold, shade);
            MeshGeometry3D window = new MeshGeometry3D();
            window.Positions.Add(new Point3D(0, 0, NearPlane));
            Material[] faces = { gold, shade, Paint(Color.FromRgb(64, 56, 48)) };
            // Each segment i joins rim angles a and b: radius 0.025 at y = 0 narrowing to 0.018 at
            // y = 0.057, centred on NearPlane in depth. Segments 0 to 2 take the third colour, 3
            // to 6 take shade and 7 to 11 take gold.
            for (int i = 0; i < 12; i++)
            {
                double a = 2 * Math.PI * i / 12, b = 2 * Math.PI * (i + 1) / 12;
                Point3D p = new Point3D(0.025 * Math.Cos(a), 0, NearPlane + 0.025 * Math.Sin(a));
                Point3D q = new Point3D(0.025 * Math.Cos(b), 0, NearPlane + 0.025 * Math.Sin(b));
                Point3D r = new Point3D(0.018 * Math.Cos(a), 0.057, NearPlane + 0.018 * Math.Sin(a));
                Point3D t = new Point3D(0.018 * Math.Cos(b), 0.057, NearPlane + 0.018 * Math.Sin(b));
                group.Children.Add(Quad(r, t, q, p, i < 3 ? faces[2] : i < 7 ? faces[1] : faces[0]));
                window.Positions.Add(p);
                // Fan triangles share the centre vertex 0; rim vertex i + 1 joins (i + 1) % 12 +
                // 1, so for i = 11 the last triangle is (0, 12, 1) and closes the disc.
                window.TriangleIndices.Add(0);
                window.TriangleIndices.Add(i + 1);
                window.TriangleIndices.Add((i + 1) % 12 + 1);
            }
            Material bulb = on
                ? new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(255, 232, 195)))
                : gold;
            // The bulb material is set on both sides so the disc shows from either direction.
            group.Children.Add(new GeometryModel3D(window, bulb) { BackMaterial = bulb });
            group.Freeze();
            return group;
        }

        /// <summary>
        /// Adds one box to fixture: a front face at depth front spanning -half to half and low to
        /// high, plus edge faces running back to front in the edge material.
        /// </summary>
        private static void AddSpotBox(Model3DGroup fixture, Func<double, double, double, Point3D> point,
            double half, double low, double high, double back, double front, Material face, Material edge)
        {
            Face(fixture, point, -half, half, low, high, front, face);
            Edges(fixture, point, -half, half, low, high, back, front, edge, edge);
        }

        /// <summary>
        /// A spot is lit unless it is the single spotOutage index or has been dimmed by
        /// SetFloorLighting.
        /// </summary>
        private bool SpotLit(int index)
        {
            return index != spotOutage && !darkSpots.Contains(index);
        }

        /// <summary>
        /// A null darkLamps counts as all lamps on, so only ceilingOutage can be dark before
        /// SetFloorLighting allocates the array.
        /// </summary>
        private bool LampLit(int index)
        {
            return index != ceilingOutage
                && (darkLamps == null || !darkLamps[index]);
        }

        /// <summary>
        /// Applies a glow to the stair surfaces that grows as the floor ambient drops. The stored
        /// original materials are always the base, so repeated calls never stack glows.
        /// </summary>
        private void ApplyStairGlow()
        {
            if (backroomsStairs == null)
            {
                return;
            }

            // Surfaces are collected once, on the first call after ClearFloorLighting empties the
            // list; each entry keeps the original front and back materials for later rebuilds.
            if (stairSurfaces.Count == 0)
            {
                foreach (GeometryModel3D surface in backroomsStairs.Children.OfType<GeometryModel3D>())
                {
                    // Frozen surfaces cannot take a new material, so only
                    // the live ones are collected.
                    if (!surface.IsFrozen)
                    {
                        stairSurfaces.Add(Tuple.Create(surface, surface.Material, surface.BackMaterial));
                    }
                }
            }

            // At floorAmbient 1.0 the step is 0 and StairGlow returns the originals; as ambient
            // falls toward 0 the step rises toward StairGlowSteps scaled by backroomsExposure /
            // 255.
            int step = (int)Math.Round(StairGlowSteps * backroomsExposure / 255.0
                * (1.0 - floorAmbient));
            // Unchanged steps skip reassigning materials; stairGlowStep starts at 0 after a reset,
            // which matches the unmodified originals.
            if (step == stairGlowStep)
            {
                return;
            }
            stairGlowStep = step;
            foreach (Tuple<GeometryModel3D, Material, Material> surface in stairSurfaces)
            {
                surface.Item1.Material = StairGlow(surface.Item2, step);
                surface.Item1.BackMaterial = StairGlow(surface.Item3, step);
            }
        }

        /// <summary>
        /// Returns the original material plus one emissive copy of each diffuse brush, with its
        /// opacity scaled by step / StairGlowSteps. Results are cached per (material, step), so
        /// every surface sharing a material at the same step gets the same frozen group.
        /// </summary>
        private Material StairGlow(Material material, int step)
        {
            if (material == null || step <= 0)
            {
                return material;
            }

            Tuple<Material, int> key = Tuple.Create(material, step);
            Material cached;
            if (stairGlows.TryGetValue(key, out cached))
            {
                return cached;
            }

            MaterialGroup group = new MaterialGroup();
            group.Children.Add(material);
            foreach (DiffuseMaterial diffuse in Diffuses(material))
            {
                if (diffuse.Brush == null)
                {
                    continue;
                }
                // The brush is cloned because its opacity changes here; the original diffuse brush
                // stays as it was.
                Brush brush = diffuse.Brush.CloneCurrentValue();
                brush.Opacity *= step / (double)StairGlowSteps;
                group.Children.Add(new EmissiveMaterial(brush));
            }
            group.Freeze();
            stairGlows[key] = group;
            return group;
        }

        /// <summary>
        /// Drops every per-floor cache and flag so the next floor starts with full ambient, no dark
        /// lamps or spots, and fresh distance orders and glow materials.
        /// </summary>
        private void ClearFloorLighting()
        {
            backroomsStairs = null;
            stairSurfaces.Clear();
            stairGlows.Clear();
            stairGlowStep = 0;
            darkLamps = null;
            darkSpots.Clear();
            floorOrders.Clear();
            floorAmbient = 1.0;
        }

        private void ApplyBackroomsAmbient()
        {
            // backroomsExposure is scaled by the clamped floorAmbient into a grey level; for
            // example, exposure 200 at ambient 0.5 gives grey 100.
            byte level = (byte)Math.Round(backroomsExposure * floorAmbient);
            ambient.Color = Color.FromRgb(level, level, level);
            ApplyStairGlow();
        }

        /// <summary>
        /// Lights the nearest state.Lamps and state.Spots fractions of the fixtures on state.Level,
        /// counted from state.Origin, and sets the ambient. Fixtures on other levels are not in the
        /// order, so they always end up dark. Returns without change when the layout, its backrooms
        /// part or the light array is missing.
        /// </summary>
        internal void SetFloorLighting(FloorLighting state)
        {
            if (layout == null || layout.Backrooms == null || backroomsLights == null)
            {
                return;
            }
            BackroomsLayout map = layout.Backrooms;
            Tuple<int[], int[]> order = FloorOrder(state.Level, state.Origin);
            // On first use, or when the light count changes, the flags are rebuilt as all on and
            // every light is pushed to the scene so the scene matches the flags before the diff
            // below.
            if (darkLamps == null || darkLamps.Length != backroomsLights.Length)
            {
                darkLamps = new bool[backroomsLights.Length];
                for (int i = 0; i < darkLamps.Length; i++)
                {
                    darkLamps[i] = false;
                }
                for (int i = 0; i < backroomsLights.Length; i++)
                {
                    if (backroomsLights[i] != null)
                    {
                        BackroomsScene.SetLight(backroomsLights[i], LampLit(i));
                    }
                }
            }

            // lit holds a prefix of the distance-sorted lamps; only lamps whose dark flag flips
            // are sent to BackroomsScene, so small changes in the fraction touch few lights.
            HashSet<int> lit = new HashSet<int>(order.Item1.Take(Count(state.Lamps, order.Item1.Length)));
            for (int i = 0; i < backroomsLights.Length; i++)
            {
                if (backroomsLights[i] != null)
                {
                    bool dark = !lit.Contains(i);
                    if (darkLamps[i] != dark)
                    {
                        darkLamps[i] = dark;
                        BackroomsScene.SetLight(backroomsLights[i], LampLit(i));
                    }
                }
            }
            // Nearest-first prefixes: a bulb only changes when it crosses
            // the line. Mounts without a wall spot are skipped.
            HashSet<int> lit2 = new HashSet<int>(order.Item2.Take(Count(state.Spots, order.Item2.Length)));
            // The bulb model and the artwork light both follow SpotLit, so spotOutage keeps a spot
            // dark even when it is inside the lit prefix.
            foreach (BackroomsLayout.Mount mount in map.Mounts)
            {
                if (!mount.HasWallSpot)
                {
                    continue;
                }
                int i = mount.Index;
                bool dark = !lit2.Contains(i);
                if (dark != darkSpots.Contains(i))
                {
                    if (dark)
                    {
                        darkSpots.Add(i);
                    }
                    else
                    {
                        darkSpots.Remove(i);
                    }
                    bool spotLit = SpotLit(i);
                    SetWallSpotBulb(i, spotLit ? wallSpot : unlitWallSpot);
                    SetArtworkLight(i, spotLit);
                }
            }
            // The ambient fraction is clamped to 0..1 and is applied only when it moves by more
            // than 1e-4, which avoids rebuilding the stair glow for tiny changes.
            double ambient = Math.Max(0.0, Math.Min(1.0, state.Ambient));
            if (Math.Abs(ambient - floorAmbient) > 1e-4)
            {
                floorAmbient = ambient;
                ApplyBackroomsAmbient();
            }
        }

        /// <summary>
        /// Clamps fraction to 0..1 and rounds its share of total; 0.3 of 10 gives 3, and 0.5 of 7
        /// gives 4 because Math.Round sends 3.5 to the even integer.
        /// </summary>
        private static int Count(double fraction, int total)
        {
            return (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fraction)) * total);
        }

        /// Distance order of the lamps and wall spots on one level, cached
        /// per level and origin.
        private Tuple<int[], int[]> FloorOrder(int level, Point origin)
        {
            // Orders are never evicted except by ClearFloorLighting, so each distinct origin on a
            // level adds one entry.
            Tuple<int, Point> key = Tuple.Create(level, origin);
            Tuple<int[], int[]> cached;
            if (floorOrders.TryGetValue(key, out cached))
            {
                return cached;
            }
            BackroomsLayout map = layout.Backrooms;
            // Lamp i belongs to room i / 5. Lamps are sorted by squared distance from origin to
            // the centre of their bounds in the X/Z plane, with ties broken by index, so the order
            // is deterministic.
            int[] lamps = Enumerable.Range(0, backroomsLights.Length)
                .Where(i => backroomsLights[i] != null && map.Rooms[i / 5].Level == level)
                .OrderBy(i =>
                {
                    Rect3D bounds = backroomsLights[i].Bounds;
                    return (new Point(bounds.X + bounds.SizeX / 2, bounds.Z + bounds.SizeZ / 2) - origin).LengthSquared;
                })
                .ThenBy(i => i).ToArray();
            // Only mounts with a wall spot on this level take part, sorted by squared distance to
            // origin and then by index.
            int[] spots = map.Mounts.Where(m => m.HasWallSpot && m.Room.Level == level)
                .OrderBy(m => (m.Position - origin).LengthSquared)
                .ThenBy(m => m.Index)
                .Select(m => m.Index).ToArray();
            Tuple<int[], int[]> orders = Tuple.Create(lamps, spots);
            floorOrders[key] = orders;
            return orders;
        }

        /// <summary>
        /// Encodes dark lamp i as i + 1 and dark spot i as -i - 1, so index 0 of either kind stays
        /// nonzero and the sign tells the kinds apart.
        /// </summary>
        private int[] DarkBlenderLights()
        {
            List<int> dark = new List<int>();
            if (darkLamps != null)
            {
                for (int i = 0; i < darkLamps.Length; i++)
                {
                    if (darkLamps[i])
                    {
                        dark.Add(i + 1);
                    }
                }
            }
            foreach (int i in darkSpots)
            {
                dark.Add(-i - 1);
            }
            return dark.ToArray();
        }

        /// <summary>
        /// Per-photo cache of relief levels. BuildLevels runs outside the lock so slow builds do
        /// not block other callers. The second check keeps the first stored result when two threads
        /// build the same photo, and it also stops Add from throwing on a duplicate key.
        /// </summary>
        private static ReliefLevels LevelsFor(BitmapSource photo)
        {
            lock (reliefCache)
            {
                ReliefLevels cached;
                if (reliefCache.TryGetValue(photo, out cached))
                {
                    return cached;
                }
            }

            ReliefLevels levels = BuildLevels(photo);
            lock (reliefCache)
            {
                ReliefLevels cached;
                if (reliefCache.TryGetValue(photo, out cached))
                {
                    return cached;
                }
                reliefCache.Add(photo, levels);
            }
            return levels;
        }

        /// <summary>
        /// Downscales only, so the long edge is at most limit, and converts to premultiplied BGRA
        /// with a stride of width * 4. For example, 4000x3000 with limit 1000 gives factor 0.25 and
        /// 1000x750.
        /// </summary>
        private static byte[] ReliefPixels(BitmapSource photo, int limit, out int width, out int height)
        {
            BitmapSource scaled = photo;
            double longEdge = Math.Max(photo.PixelWidth, photo.PixelHeight);
            double factor = Math.Min(1.0, limit / longEdge);
            if (factor < 1.0)
            {
                scaled = new TransformedBitmap(photo, new ScaleTransform(factor, factor));
            }
            if (scaled.Format != PixelFormats.Pbgra32)
            {
                scaled = new FormatConvertedBitmap(scaled, PixelFormats.Pbgra32, null, 0);
            }
            width = scaled.PixelWidth;
            height = scaled.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            scaled.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }

        /// Smoothed BT.709 luminance, inverted when the border is the
        /// lighter part of the picture.
        private static float[] ReliefHeights(byte[] pixels, int width, int height)
        {
            bool board;
            return ReliefHeights(pixels, width, height, out board);
        }

        private static float[] ReliefHeights(byte[] pixels, int width, int height, out bool board)
        {
            // Bytes are in B, G, R order, so blue takes 0.0722 and red 0.2126. With premultiplied
            // alpha, transparent pixels read as black.
            float[] luminance = new float[width * height];
            for (int i = 0; i < luminance.Length; i++)
            {
                int j = 4 * i;
                luminance[i] = (0.0722f * pixels[j] + 0.7152f * pixels[j + 1] + 0.2126f * pixels[j + 2]) / 255f;
            }

            // A light plaque carries dark glyphs. Analysing its inverse makes
            // those glyphs the local heightfield maxima, so they rise while
            // the board sinks by the same algorithm used for dark plaques.
            board = BackgroundIsLighter(luminance, width, height);
            if (board)
            {
                for (int i = 0; i < luminance.Length; i++) luminance[i] = 1f - luminance[i];
            }

            // Two passes of a separable three-tap blur along each axis; the arrays swap roles so
            // the result ends back in luminance.
            float[] smoothed = new float[luminance.Length];
            for (int pass = 0; pass < 2; pass += 1)
            {
                BoxBlur(luminance, smoothed, width, height, 1, 0);
                BoxBlur(smoothed, luminance, width, height, 0, 1);
            }
            return luminance;
        }

        /// <summary>
        /// Splits the luminance into two classes, then checks a border band one fourteenth of each
        /// side wide (at least one pixel). For 140x70 that band is 10 columns and 5 rows deep. The
        /// border counts as lighter when more than 60% of its samples are above the threshold.
        /// </summary>
        private static bool BackgroundIsLighter(float[] luminance, int width, int height)
        {
            double threshold = ReliefThresholds(luminance, 2)[0];
            int x = Math.Max(1, width / 14), y = Math.Max(1, height / 14), bright = 0, samples = 0;
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    if (i >= x && j >= y && i < width - x && j < height - y) continue;
                    samples++;
                    if (luminance[j * width + i] > threshold) bright++;
                }
            }
            return samples > 0 && bright > 0.6 * samples;
        }

        // Three-tap mean along one axis, taps dx/dy apart, clamped at the edges.
        private static void BoxBlur(float[] from, float[] to, int width, int height, int dx, int dy)
        {
            // from and to must be different arrays, because every output reads three input cells.
            // With dx = 2 the taps are x - 2, x and x + 2, not adjacent pixels.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int x0 = Math.Max(0, x - dx), y0 = Math.Max(0, y - dy);
                    int x1 = Math.Min(width - 1, x + dx), y1 = Math.Min(height - 1, y + dy);
                    to[y * width + x] = (from[y0 * width + x0] + from[y * width + x] + from[y1 * width + x1]) / 3f;
                }
            }
        }

        /// One-dimensional k-means over a 256-bin histogram; each threshold
        /// sits between neighbouring centres, shifted by bias.
        private static double[] ReliefThresholds(float[] heights, int classes, double bias = 0)
        {
            // Values are binned at value * 255, clamped to 0..255; each bin then stands for (bin +
            // 0.5) / 255 in the iterations below.
            double[] histogram = new double[256];
            foreach (float height in heights)
            {
                float value = height;
                histogram[Math.Max(0, Math.Min(255, (int)(value * 255)))] += 1;
            }
            float[] sorted = heights.OrderBy(h => h).ToArray();
            double[] centers = new double[classes];
            for (int i = 0; i < classes; i += 1)
            {
                // Starting centres are taken at the (i + 0.5) / classes quantiles of the sorted
                // heights; with two classes that is the 25th and 75th percentile.
                centers[i] = sorted[(int)((i + 0.5) / classes * (sorted.Length - 1))];
            }

            // Thirty fixed Lloyd passes. A class with no bins keeps its previous centre, and
            // sorting after each pass keeps the centres ascending so the thresholds fall between
            // neighbours.
            for (int pass = 0; pass < 30; pass += 1)
            {
                double[] sums = new double[classes];
                double[] counts = new double[classes];
                for (int bin = 0; bin < 256; bin += 1)
                {
                    if (histogram[bin] == 0) continue;
                    double value = (bin + 0.5) / 255;
                    int nearest = 0;
                    for (int c = 1; c < classes; c += 1)
                    {
                        if (Math.Abs(value - centers[c]) < Math.Abs(value - centers[nearest])) nearest = c;
                    }
                    sums[nearest] += value * histogram[bin];
                    counts[nearest] += histogram[bin];
                }
                for (int c = 0; c < classes; c += 1)
                {
                    if (counts[c] > 0) centers[c] = sums[c] / counts[c];
                }
                Array.Sort(centers);
            }

            double[] thresholds = new double[classes - 1];
            // A bias of 0 gives midpoints. With centres 0.2 and 0.8 and bias 0.22, the threshold
            // is 0.2 + 0.6 * 0.72 = 0.632, closer to the upper class.
            for (int i = 0; i < thresholds.Length; i += 1) thresholds[i] = centers[i] + (centers[i + 1] - centers[i]) * (0.5 + bias);
            return thresholds;
        }

        /// <summary>
        /// Produces one layer per usable threshold: light boards get two classes and one
        /// upward-biased threshold, and other photos get four classes and three thresholds. The
        /// four lists in ReliefLevels grow together, so entry k in each belongs to the same layer.
        /// </summary>
        private static ReliefLevels BuildLevels(BitmapSource photo)
        {
            int width, height;
            byte[] pixels = ReliefPixels(photo, ReliefResolution, out width, out height);
            bool board;
            float[] heights = ReliefHeights(pixels, width, height, out board);
            ReliefLevels packed = new ReliefLevels();
            int cells = width * height;

            // Light plaques are smoothed further before they are split into
            // levels.
            if (board)
            {
                float[] wide = new float[cells];
                for (int pass = 0; pass < 3; pass += 1)
                {
                    BoxBlur(heights, wide, width, height, 2, 0);
                    BoxBlur(wide, heights, width, height, 0, 2);
                }
            }

            // One cutout per threshold; nearly empty and nearly full masks
            // are skipped.
            foreach (double threshold in ReliefThresholds(heights, board ? 2 : 4, board ? 0.22 : 0))
            {
                float[] mask = new float[cells];
                // A soft ramp 0.03 wide around the threshold: a height 0.006 above it maps to 0.7,
                // and anything 0.015 or more away saturates at 0 or 1.
                for (int i = 0; i < cells; i += 1) mask[i] = (float)Math.Max(0.0, Math.Min(1.0, (heights[i] - threshold) / 0.03 + 0.5));
                // Minimum speck size scales with the image; for 1000x750 pixels a photo gets
                // 750000 / 1600 = 468 cells and a board 1500, never less than 24.
                RemoveSpecks(mask, width, height, Math.Max(24, cells / (board ? 500 : 1600)));
                double coverage = mask.Sum() / cells;
                if (coverage < 0.015 || coverage > 0.97) continue;

                packed.Cutouts.Add(Cutout(pixels, mask, width, height));
                packed.Shadows.Add(DropShadow(mask, width, height));
                packed.CutoutCover.Add(Coverage(packed.Cutouts[packed.Cutouts.Count - 1]));
                // Shadow coverage ignores alpha below 4, so the faint blur tail adds no geometry.
                packed.ShadowCover.Add(Coverage(packed.Shadows[packed.Shadows.Count - 1], 4));
            }
            return packed;
        }

        /// Row runs of coarse blocks holding any pixel at or above
        /// minimumAlpha, grown by one block, as fractions of the bitmap.
        private static List<Rect> Coverage(BitmapSource bitmap, byte minimumAlpha = 1)
        {
            // blocks is the block edge in pixels, at least 2; bw and bh are block counts. For
            // 640x480, blocks = 4, giving a 160x120 grid.
            BitmapSource source = bitmap.Format == PixelFormats.Pbgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            source.CopyPixels(pixels, width * 4, 0);
            int blocks = Math.Max(2, (int)Math.Ceiling(Math.Max(width, height) / 192.0));
            int bw = (width + blocks - 1) / blocks, bh = (height + blocks - 1) / blocks;
            bool[] cell = new bool[bw * bh];
            for (int y = 0; y < height; y += 1)
            {
                for (int x = 0; x < width; x += 1)
                {
                    if (pixels[4 * (y * width + x) + 3] >= minimumAlpha) cell[(y / blocks) * bw + x / blocks] = true;
                }
            }
            // Each occupied block marks itself and its eight neighbours, so the covered area is
            // grown by one block at the grid edges too.
            bool[] grown = new bool[cell.Length];
            for (int by = 0; by < bh; by += 1)
            {
                for (int bx = 0; bx < bw; bx += 1)
                {
                    if (!cell[by * bw + bx]) continue;
                    for (int dy = -1; dy <= 1; dy += 1)
                    {
                        for (int dx = -1; dx <= 1; dx += 1)
                        {
                            int y = by + dy, x = bx + dx;
                            if (y >= 0 && y < bh && x >= 0 && x < bw) grown[y * bw + x] = true;
                        }
                    }
                }
            }
            List<Rect> runs = new List<Rect>();
            for (int by = 0; by < bh; by += 1)
            {
                int bx = 0;
                while (bx < bw)
                {
                    if (!grown[by * bw + bx]) { bx += 1; continue; }
                    int start = bx;
                    while (bx < bw && grown[by * bw + bx]) bx += 1;
                    // Runs are stored as 0..1 fractions of the bitmap, and the right and bottom
                    // edges are clamped at 1.0 where the last block overhangs.
                    double left = start * (double)blocks / width, right = Math.Min(1.0, bx * (double)blocks / width);
                    double top = by * (double)blocks / height, bottom = Math.Min(1.0, (by + 1) * (double)blocks / height);
                    runs.Add(new Rect(left, top, right - left, bottom - top));
                }
            }
            return runs;
        }

        /// <summary>
        /// Turns coverage runs into quads on one plane at depth. u runs from -halfWidth to
        /// halfWidth and run.Top maps to top, and the texture coordinates are the run rect itself,
        /// so the texture lines up with the full image.
        /// </summary>
        private static MeshGeometry3D CoverMesh(Func<double, double, double, Point3D> point,
            List<Rect> runs, double halfWidth, double bottom, double top, double depth)
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            foreach (Rect run in runs)
            {
                int i = mesh.Positions.Count;
                double left = -halfWidth + 2 * halfWidth * run.Left, right = -halfWidth + 2 * halfWidth * run.Right;
                double high = top - (top - bottom) * run.Top, low = top - (top - bottom) * run.Bottom;
                mesh.Positions.Add(point(left, high, depth));
                mesh.Positions.Add(point(right, high, depth));
                mesh.Positions.Add(point(right, low, depth));
                mesh.Positions.Add(point(left, low, depth));
                mesh.TextureCoordinates.Add(new Point(run.Left, run.Top));
                mesh.TextureCoordinates.Add(new Point(run.Right, run.Top));
                mesh.TextureCoordinates.Add(new Point(run.Right, run.Bottom));
                mesh.TextureCoordinates.Add(new Point(run.Left, run.Bottom));
                // Two triangles per quad, (0, 1, 2) and (0, 2, 3), offset by the vertex count
                // before this run.
                foreach (int offset in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(i + offset);
            }
            mesh.Freeze();
            return mesh;
        }

        // Connected components smaller than minimum are cleared, together
        // with the soft fringe around them.
        private static void RemoveSpecks(float[] mask, int width, int height, int minimum)
        {
            // Flood fill over 4-connected cells at 0.5 or above with an explicit stack, so large
            // regions cannot overflow the call stack; seen keeps each cell in only one component.
            bool[] seen = new bool[mask.Length];
            Stack<int> stack = new Stack<int>();
            List<int> component = new List<int>();
            for (int start = 0; start < mask.Length; start += 1)
            {
                if (seen[start] || mask[start] < 0.5f) continue;
                component.Clear();
                stack.Push(start);
                seen[start] = true;
                while (stack.Count > 0)
                {
                    int cell = stack.Pop();
                    component.Add(cell);
                    int x = cell % width, y = cell / width;
                    if (x > 0) Visit(mask, seen, stack, cell - 1);
                    if (x < width - 1) Visit(mask, seen, stack, cell + 1);
                    if (y > 0) Visit(mask, seen, stack, cell - width);
                    if (y < height - 1) Visit(mask, seen, stack, cell + width);
                }
                // Removing a small component also zeroes its below-0.5 8-neighbours, so no faint
                // halo is left where the speck was.
                if (component.Count < minimum)
                {
                    foreach (int cell in component)
                    {
                        mask[cell] = 0;
                        int cx = cell % width, cy = cell / width;
                        for (int dy = -1; dy <= 1; dy += 1)
                        {
                            for (int dx = -1; dx <= 1; dx += 1)
                            {
                                int x = cx + dx, y = cy + dy;
                                if (x < 0 || y < 0 || x >= width || y >= height) continue;
                                if (mask[y * width + x] < 0.5f) mask[y * width + x] = 0;
                            }
                        }
                    }
                }
            }
        }

        private static void Visit(float[] mask, bool[] seen, Stack<int> stack, int i)
        {
            // Cells are marked when pushed, not when popped, so no cell enters the stack twice.
            if (seen[i] || mask[i] < 0.5f) return;
            seen[i] = true;
            stack.Push(i);
        }

        /// The raised plaque: original pixels scaled by the mask confidence.
        private static BitmapSource Cutout(byte[] pixels, float[] mask, int width, int height)
        {
            // All four channels are scaled by the same confidence, so the pixels stay valid
            // premultiplied BGRA; cells with zero confidence stay transparent black.
            byte[] c = new byte[pixels.Length];
            for (int y = 0; y < height; y += 1)
            {
                for (int x = 0; x < width; x += 1)
                {
                    int i = y * width + x;
                    float confidence = mask[i];
                    if (confidence <= 0) continue;
                    int p = 4 * i;
                    for (int k = 0; k < 3; k += 1) c[p + k] = (byte)Math.Round(pixels[p + k] * confidence);
                    c[p + 3] = (byte)Math.Round(pixels[p + 3] * confidence);
                }
            }
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, c, width * 4);
            bitmap.Freeze();
            return bitmap;
        }

        /// Erode and blur a downscaled mask into an alpha-only shadow.
        private static BitmapSource DropShadow(float[] mask, int width, int height)
        {
            const double alphaLimit = 158.1;
            // The mask is sampled nearest-neighbour down to a long edge of at most 450; for
            // 900x600 the factor is 0.5, giving 450x300.
            double factor = Math.Min(1.0, 450.0 / Math.Max(width, height));
            int w = Math.Max(1, (int)(width * factor)), h = Math.Max(1, (int)(height * factor));
            float[] coarse = new float[w * h];
            for (int y = 0; y < h; y += 1)
            {
                for (int x = 0; x < w; x += 1)
                {
                    coarse[y * w + x] = mask[Math.Min(height - 1, (int)(y / factor)) * width + Math.Min(width - 1, (int)(x / factor))];
                }
            }
            float[] tmp = new float[coarse.Length];
            // A four-pixel min filter on each axis shrinks the shape before the blur softens it.
            Erode(coarse, tmp, w, h, 4, 0);
            Erode(tmp, coarse, w, h, 0, 4);
            for (int pass = 0; pass < 3; pass += 1)
            {
                BoxBlur(coarse, tmp, w, h, 2, 0);
                BoxBlur(tmp, coarse, w, h, 0, 2);
            }
            byte[] pixels = new byte[w * h * 4];
            // Only alpha is written, up to round(158.1), and the colour bytes stay zero, so the
            // shadow is a valid premultiplied black of limited darkness.
            for (int i = 0; i < coarse.Length; i += 1) pixels[i * 4 + 3] = (byte)Math.Round(alphaLimit * coarse[i]);
            BitmapSource bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, w * 4);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Min filter along one axis over 2 * radius + 1 taps, clamped at the edges; the start
        /// value of 1 assumes inputs in 0..1.
        /// </summary>
        private static void Erode(float[] from, float[] to, int width, int height, int dx, int dy)
        {
            int radius = Math.Max(dx, dy);
            for (int y = 0; y < height; y += 1)
            {
                for (int x = 0; x < width; x += 1)
                {
                    float value = 1;
                    for (int p = -radius; p <= radius; p += 1)
                    {
                        int x2 = Math.Max(0, Math.Min(width - 1, x + (dx > 0 ? p : 0)));
                        int y2 = Math.Max(0, Math.Min(height - 1, y + (dy > 0 ? p : 0)));
                        value = Math.Min(value, from[y2 * width + x2]);
                    }
                    to[y * width + x] = value;
                }
            }
        }

        /// Tangent-space normal map from the smoothed heights, its slope
        /// scaled with the map width.
        private static BitmapSource ReliefNormalMap(BitmapSource photo)
        {
            int width, height;
            float[] heights = ReliefHeights(ReliefPixels(photo, ReliefNormalResolution, out width, out height), width, height);
            // Slope scale grows with resolution: 7 at width 640 and 14 at width 1280, so the
            // relief angle stays similar across map sizes.
            double scale = 7.0 * width / 640.0;
            byte[] pixels = new byte[width * height * 3];
            for (int y = 0; y < height; y += 1)
            {
                for (int x = 0; x < width; x += 1)
                {
                    // Central differences with clamped neighbours, halved to give a per-pixel
                    // slope.
                    double dx = (heights[y * width + Math.Min(width - 1, x + 1)] - heights[y * width + Math.Max(0, x - 1)]) * scale / 2;
                    double dy = (heights[Math.Min(height - 1, y + 1) * width + x] - heights[Math.Max(0, y - 1) * width + x]) * scale / 2;
                    double length = Math.Sqrt(dx * dx + dy * dy + 1);
                    int i = 3 * (y * width + x);
                    // Bgr24 bytes hold z, y and -x of the normal, each mapped from -1..1 to
                    // 0..255; a flat pixel gives blue 255 and green and red 128, since Math.Round
                    // sends 127.5 to the even integer.
                    pixels[i] = (byte)Math.Round(127.5 * (1 / length + 1));
                    pixels[i + 1] = (byte)Math.Round(127.5 * (dy / length + 1));
                    pixels[i + 2] = (byte)Math.Round(127.5 * (-dx / length + 1));
                }
            }
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, pixels, width * 3);
            bitmap.Freeze();
            return bitmap;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus {
    // One artwork of the gallery: its file, labels, physical size and the support it is shown on.
    internal sealed partial class GalleryArtwork {
        internal readonly string Path;
        internal readonly string Title;
        internal readonly string Comment;
        internal readonly string Sale;
        internal readonly Size Size;
        internal readonly ArtworkSupport Support;
        internal readonly bool KeepBackground;
        internal readonly bool Marquetry;
        internal readonly int Place;
        private GalleryArtwork(string path, string title, string comment, string dimensionsTitle, double ratio, string keywords, Size? physicalSize, string sale, int place = 0) {
            Path = path;
            Sale = sale;
            Place = place;
            string fallback = System.IO.Path.GetFileNameWithoutExtension(path);
            Title = string.IsNullOrWhiteSpace(title) ? fallback : title;
            Comment = SlideshowGallery.WithoutPlaceWords(comment ?? "");
            Size = physicalSize ?? SlideshowGallery.ArtworkSize(dimensionsTitle, fallback, ratio);
            // A size derived only from the pixel ratio does not count as measured, so the weight
            // then comes from the words.
            bool measured = physicalSize.HasValue || SlideshowGallery.HasDimensions(dimensionsTitle) || SlideshowGallery.HasDimensions(fallback);
            // Uses the raw title, not the file-name fallback, and the comment after place words
            // are removed.
            string text = fallback + " " + title + " " + Comment + " " + dimensionsTitle + " " + keywords;
            Support = DetectSupport(text, measured ? Size : (Size?)null, fallback);
            KeepBackground = Regex.IsMatch(text, @"\[(fond|photo|background)\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Marquetry = Regex.IsMatch(text, @"\b(marqueteries?|marquetr(y|ies))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Flat works and anything not recognised as an object hang on the wall; jewellery and vitrine pieces go in a
        // display stand. Other objects take the support their description names, or else one chosen from their
        // weight class with a deterministic seed, so the same picture keeps its support after a rebuild.
        internal static ArtworkSupport DetectSupport(string description) {
            return DetectSupport(description, null, description);
        }

        internal static ArtworkSupport DetectSupport(string description, Size? realSize, string seed) {
            if (Regex.IsMatch(description, @"\[2D\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.Wall;
            // Jewellery is tested before the object words, so it goes in a stand even when no
            // object word appears.
            if (Regex.IsMatch(description, @"\b(bijou[x]?|collier|pendentif|bracelet|bague|joaillerie|jewellery|jewelry|necklace|pendant)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.DisplayStand;
            bool sculpture = Regex.IsMatch(description, @"\b(sculptures?|statues?|bustes?|busts?|jarres?|amphores?|jars?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            bool small = Regex.IsMatch(description, @"\b(statuettes?|figurines?|poup[ée]es?|dolls?|kokeshi|canettes?|cannettes?|tasses?|bols?|bowls?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            bool wall = Regex.IsMatch(description, @"\[3D\]|\b(vases?|poteries?|pottery|c[ée]ramiques?|ceramics?|bo[îi]tes?|box(es)?|coffrets?|th[ée]i[èe]res?|teapots?|surcyclages?|upcycl(ing|ed)|junk[\s-]?art)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Vitrine, sellette, pedestal and plinth words only count once an object word is
            // found, so a flat work that mentions a vitrine still hangs.
            if (!sculpture && !small && !wall) return ArtworkSupport.Wall;
            if (Regex.IsMatch(description, @"\bvitrines?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.DisplayStand;
            if (Regex.IsMatch(description, @"\b(sellettes?|plant\s*stands?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.Sellette;
            if (Regex.IsMatch(description, @"\b(pi[ée]destal|pi[ée]destaux|pedestals?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.Pedestal;
            if (Regex.IsMatch(description, @"\b(socles?|plinths?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ArtworkSupport.Plinth;
            ObjectWeight weight;
            // Measured dimensions decide the weight class; without them the material and object words do.
            if (realSize.HasValue && realSize.Value.Width > 0 && realSize.Value.Height > 0) {
                double longest = Math.Max(realSize.Value.Width, realSize.Value.Height);
                double shortest = Math.Min(realSize.Value.Width, realSize.Value.Height);
                double volume = realSize.Value.Width * realSize.Value.Height * shortest;
                // Depth is taken as the shorter side. Example: 0.3 × 0.2 m gives a volume of
                // 0.3·0.2·0.2 = 0.012, which is Medium; 0.2 × 0.1 m gives 0.002 with longest 0.2,
                // which is Light.
                weight = longest >= .6 || volume >= .04 ? ObjectWeight.Heavy : longest <= .25 && volume <= .004 ? ObjectWeight.Light : ObjectWeight.Medium;
            } else {
                bool durable = Regex.IsMatch(description, @"\b(marbre|marble|bronze|fonte|granit|granite)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                weight = sculpture || durable ? ObjectWeight.Heavy : small ? ObjectWeight.Light : ObjectWeight.Medium;
            }
            // From the constructor the seed is the file name without extension, so renaming the
            // file can change the support.
            double choice = StableRandom(seed);
            switch (weight) {
                // Heavy: 75 % plinth, 25 % pedestal. Light: 60 % sellette, 40 % pedestal. Medium:
                // 55 % pedestal, 25 % sellette, 20 % plinth.
                case ObjectWeight.Heavy: return choice < .75 ? ArtworkSupport.Plinth : ArtworkSupport.Pedestal;
                case ObjectWeight.Light: return choice < .6 ? ArtworkSupport.Sellette : ArtworkSupport.Pedestal;
                default: return choice < .55 ? ArtworkSupport.Pedestal : choice < .8 ? ArtworkSupport.Sellette : ArtworkSupport.Plinth;
            }
        }

        private static double StableRandom(string seed) {
            unchecked {
                uint hash = 2166136261;
                // The seed is upper-cased first, so names that differ only in case get the same
                // support. A null seed hashes like an empty one.
                foreach (char value in (seed ?? "").ToUpperInvariant()) { hash ^= value; hash *= 16777619; }
                hash ^= hash >> 13; hash *= 1540483477; hash ^= hash >> 15;
                // Gives a value from 0 to 0.9999 in steps of 0.0001.
                return (hash % 10000u) / 10000.0;
            }
        }

        // Reads each file's pixel ratio and keywords, resolves its labels and classifies it.
        // `dimensionsTitle` selects which stored title holds a `(height x width)` statement. `physicalSize` returns a
        // stored height/width in metres; when absent the dimensional statement or the pixel ratio is used.
        // Labels are read again on every call.
        internal static GalleryArtwork[] Read(string[] paths, Func<string, Tuple<string, string>> labels,
                CancellationToken token, Func<string, string> dimensionsTitle = null, Func<string, Size?> physicalSize = null, Func<string, string> commentProperty = null) {
            var artworks = new GalleryArtwork[paths.Length];
            for (int i = 0; i < paths.Length; i++) {
                token.ThrowIfCancellationRequested(); string path = paths[i];
                // Without a label source, title and comment are empty and the title falls back to
                // the file name.
                var label = labels == null ? Tuple.Create("", "") : labels(path);
                string measurementTitle = dimensionsTitle == null ? label.Item1 : dimensionsTitle(path);
                // Defaults used when the file cannot be decoded: a 4:3 ratio and no keywords.
                double ratio = 4d / 3d; string keywords = "";
                try {
                    using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        var frame = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default).Frames[0];
                        int angle = ImageViewer.OrientationAngle(frame);
                        // A 90° or 270° orientation swaps the pixel sides, so the ratio matches
                        // the picture as shown.
                        int width = angle % 180 == 0 ? frame.PixelWidth : frame.PixelHeight;
                        int height = angle % 180 == 0 ? frame.PixelHeight : frame.PixelWidth;
                        if (width > 0 && height > 0) ratio = width / (double)height;
                        if (frame.Metadata is BitmapMetadata metadata && metadata.Keywords != null) keywords = string.Join(" ", metadata.Keywords);
                    }
                } catch (Exception) { }
                string sale = null; int place = 0;
                try {
                    // The file's comment property carries both the sale label and the place in the sequence.
                    string comment = commentProperty != null ? commentProperty(path) : ItemComments.Normalize(NativeProperties.Single(path, "System.Comment"));
                    // The sale becomes an empty string when the comment has no sale label, but
                    // stays null when reading the comment throws.
                    sale = SlideshowGallery.SaleLabel(comment) ?? ""; place = SlideshowGallery.SequencePlace(comment);
                } catch (Exception) { }
                artworks[i] = new GalleryArtwork(paths[i], label.Item1, label.Item2, measurementTitle, ratio, keywords, physicalSize == null ? null : physicalSize(path), sale, place);
            }
            return artworks;
        }
    }

    // The wall layout. The circular gallery places the paintings as one continuous loop; the rectangular gallery
    // puts the longest run that fits on the rear wall and the paintings before and after it on the left and right
    // walls. The backrooms mode hands the framed sizes to its own layout.
    internal sealed class GalleryLayout {
        internal const double HalfWidth = 2.85;
        internal const double Entrance = -3;
        private const double RearCapacity = 5.34;
        private const double CornerClearance = 2.65;
        internal readonly double Height;
        internal readonly int LeftCount;
        internal readonly int RearCount;
        internal readonly int RightCount;
        internal readonly int Count;
        internal readonly double Rear;
        internal readonly double Radius; // walls of the circular gallery
        // Length of the circular wall, at least about 40.2 m.
        internal readonly double Circumference;
        internal readonly double FrameWidth;
        internal readonly bool Circular;
        internal readonly BackroomsLayout Backrooms;
        private readonly double[] depths;   // position along its wall
        private readonly double[] rearCenters;
        private readonly string[] paths;
        private readonly Size[] artworkSizes;
        internal int RightStart { get { return LeftCount + RearCount; } }

        internal GalleryLayout(GalleryArtwork[] items, SlideshowGalleryAppearance appearance) {
            Height = appearance.Height;
            Count = items.Length; paths = Array.ConvertAll(items, delegate(GalleryArtwork item) { return item.Path; });
            // Backrooms mode overrides the circular setting.
            Circular = appearance.Circular && !appearance.UseBackrooms;
            depths = new double[Count];
            rearCenters = new double[Count];
            double gap = appearance.Gap;
            FrameWidth = appearance.FrameWidth;
            if (appearance.UseBackrooms) {
                BackroomsModel model = appearance.Backrooms ?? new BackroomsModel { RoomCount = 10 };
                Size[] frames = BackroomsFrames(items, appearance, model);
                // Artwork sizes are the frames minus their borders, so both modes report the
                // picture without its frame.
                artworkSizes = Array.ConvertAll(frames, delegate(Size frame) { return new Size(frame.Width - 2 * FrameWidth, frame.Height - 2 * FrameWidth); });
                // The gap is capped at 1 m here.
                BackroomsLayout backrooms = new BackroomsLayout(model, frames, Math.Min(gap, 1), Height, paths,
                        BackroomsSupports(items, model), appearance.FloorLine, items.Any(delegate(GalleryArtwork item) { return item.Place != 0; }) ? Array.ConvertAll(items, delegate(GalleryArtwork item) { return item.Place; }) : null);
                Backrooms = backrooms;
                return;
            }
            // Leaves 0.28 m below the ceiling height, matching the wall mount height in the
            // backrooms.
            artworkSizes = Array.ConvertAll(items, delegate(GalleryArtwork item) { return FitArtwork(item, appearance, appearance.ImageScale, appearance.Height - .28); });
            // The framed width is at least 0.2 m, so even a tiny work takes wall space.
            double[] widths = Array.ConvertAll(artworkSizes, delegate(Size size) { return Math.Max(.2, size.Width + 2 * FrameWidth); });
            if (Circular) {
                // A continuous loop: each painting follows the previous one after the gap.
                double total = Math.Max(.65, gap) / 2;
                for (int i = 0; i < Count; i++) { depths[i] = total + widths[i] / 2; total += widths[i] + gap; }
                // The circumference is never below 2π·6.4 ≈ 40.2 m, so the radius is never below
                // 6.4 m.
                Circumference = Math.Max(Math.PI * 2 * 6.4, total - gap / 2); Radius = Circumference / (Math.PI * 2);
                return;
            }
            // The chosen block goes on the rear wall; the paintings before it fill the left wall and those after it
            // the right wall. Each side is measured on its own and the shorter one is spread to match the longer.
            int rearFirst, rearCount; FindRearGroup(widths, gap, out rearFirst, out rearCount);
            LeftCount = rearFirst; RearCount = rearCount; RightCount = Count - RightStart;
            double west = 1.3, east = 1.3;
            for (int i = 0; i < LeftCount; i++) { depths[i] = west + widths[i] / 2; west += widths[i] + gap; }
            // The right wall is filled from the last painting backwards, so the sequence runs up
            // the left wall, across the rear and back down the right.
            for (int i = Count - 1; i >= RightStart; i--) { depths[i] = east + widths[i] / 2; east += widths[i] + gap; }
            double longWall = Math.Max(west, east);
            // The shorter side's slack grows linearly along it. Example: 3 paintings with 0.6 m
            // slack move by 0, 0.3 and 0.6; a single painting takes all of it.
            SpreadSide(0, LeftCount, 1, longWall - west);
            SpreadSide(Count - 1, RightCount, -1, longWall - east);
            // Subtracts the trailing gap of the longer side; 5 is used when every painting is on
            // the rear wall.
            Rear = LeftCount == 0 && RightCount == 0 ? 5 : longWall - gap + CornerClearance;
            double contoured = 0;
            for (int i = LeftCount; i < RightStart; i++) contoured += widths[i];
            contoured += gap * Math.Max(0, RearCount - 1);
            double cursor = contoured / 2;
            for (int i = LeftCount; i < RightStart; i++) {
                depths[i] = Rear;
                // Rear centres start at +half the block and run toward negative, so the block is
                // centred on 0.
                rearCenters[i] = cursor - widths[i] / 2; cursor -= widths[i] + gap;
            }
        }

        // Folders with a rate below 100 keep only part of their paintings as stops: the rate accumulates from 50
        // and each painting that reaches 100 stops. Without rates there is no selection.
        internal bool[] SelectStops(IDictionary<string, int> rates, out bool[] reduced) {
            reduced = null; if (rates == null || rates.Count == 0) return null;
            bool[] stop = Enumerable.Repeat(true, Count).ToArray();
            reduced = new bool[Count];
            foreach (var group in Enumerable.Range(0, Count).GroupBy(delegate(int i) { return System.IO.Path.GetDirectoryName(paths[i]); }, StringComparer.OrdinalIgnoreCase)) {
                // Paths without a directory and folders at 100 or more are left out, so their
                // paintings stay stops and are not marked reduced.
                int rate; if (group.Key == null || !rates.TryGetValue(group.Key, out rate) || rate >= 100) continue;
                int[] members = group.ToArray(); int accumulator = 50;
                // Example with rate 30: the accumulator goes 80, 110→10, 40, 70, 100→0, so the 2nd
                // and 5th paintings stop. Rate 50 stops the 1st, 3rd, 5th…; rate 0 or less stops
                // none.
                foreach (int i in members) { reduced[i] = true; accumulator += rate; stop[i] = accumulator >= 100; if (stop[i]) accumulator -= 100; }
            }
            return stop;
        }

        private void SpreadSide(int first, int count, int direction, double slack) {
            for (int i = 0; i < count; i++) depths[first + i * direction] += count == 1 ? slack : slack * i / (count - 1);
        }

        // The longest run of consecutive paintings that fits the rear wall; among equally long runs, the one that
        // leaves the two side walls most even.
        private static void FindRearGroup(double[] widths, double gap, out int leftCount, out int rearCount) {
            int first = 0;
            double run = 0, before = 0, through = 0, best = double.PositiveInfinity;
            double total = widths.Sum() + widths.Length * gap;
            leftCount = rearCount = 0;
            for (int last = 0; last < widths.Length; last++) {
                double step = widths[last] + gap;
                through += step; run += step;
                // The run is measured without its trailing gap, and the tiny margin over 5.34 lets
                // a run that exactly fills the rear wall still count as fitting. A painting wider
                // than that on its own is dropped at once, so its run counts zero.
                while (first <= last && run - gap > 5.340000001) { step = widths[first++] + gap; run -= step; before += step; }
                int count = last - first + 1;
                double imbalance = Math.Abs(before - (total - through));
                // Among runs of equal length, only a strictly smaller imbalance replaces the
                // earlier one. If no painting fits, both counts stay 0 and every painting goes to
                // the right wall.
                if (count > rearCount || count == rearCount && !(imbalance >= best)) { leftCount = first; rearCount = count; best = imbalance; }
            }
        }

        // The supports of the artworks when the backrooms model detects objects; otherwise everything hangs.
        internal static ArtworkSupport[] BackroomsSupports(GalleryArtwork[] items, BackroomsModel model) {
            return model.DetectObjects ? Array.ConvertAll(items, delegate(GalleryArtwork item) { return item.Support; }) : null;
        }

        // Outside sizes of the framed artworks for the backrooms: one shared scale keeps the physical proportions
        // between artworks while every one fits the cell's width and the height left above its support.
        internal static Size[] BackroomsFrames(GalleryArtwork[] items, SlideshowGalleryAppearance appearance, BackroomsModel model) {
            var outside = new Size[items.Length];
            double borders = 2 * appearance.FrameWidth;
            double scale = model.ImageScale / 100;
            double widthLimit = 1.5499999999999998 - borders;
            var supports = BackroomsSupports(items, model);
            for (int i = 0; i < items.Length; i++) {
                var support = supports == null ? ArtworkSupport.Wall : supports[i];
                // Wall works start 0.28 above the floor; supported works start 0.24 above their
                // support's top.
                double mountHeight = support == ArtworkSupport.Wall ? .28 : .24 + BackroomsLayout.Mount.SupportHeight(support);
                double heightLimit = appearance.Height - mountHeight - borders;
                // The scale only ever shrinks and is shared, so the tightest artwork sets it for
                // all.
                scale = Math.Min(scale, Math.Min(widthLimit / items[i].Size.Width, heightLimit / items[i].Size.Height));
            }
            for (int i = 0; i < items.Length; i++) outside[i] = new Size(items[i].Size.Width * scale + borders, items[i].Size.Height * scale + borders);
            return outside;
        }

        // Physical size scaled by the chosen percentage, reduced where needed to fit the rear wall's width and the
        // given maximum height.
        private static Size FitArtwork(GalleryArtwork item, SlideshowGalleryAppearance appearance, int scalePercent, double maximumHeight) {
            double width = RearCapacity - 2 * appearance.FrameWidth;
            // Never enlarges beyond the chosen percentage.
            double scale = Math.Min(scalePercent / 100d, Math.Min(maximumHeight / item.Size.Height, width / item.Size.Width));
            return new Size(item.Size.Width * scale, item.Size.Height * scale);
        }
        internal Size ArtworkSizeAt(int index) { return artworkSizes[index]; }
        /// <summary>
        /// Pulls the work inward so both frame edges sit on the curved wall, not behind it.
        /// Example: radius 6.4 and half-width 0.6 give √(40.96 − 0.36) ≈ 6.372, less 3 mm.
        /// </summary>
        internal double CircularArtworkRadius(int index) { double half = ArtworkSizeAt(index).Width / 2 + FrameWidth; return Math.Sqrt(Radius * Radius - half * half) - .003; }
        internal bool OnRear(int index) { return !Circular && index >= LeftCount && index < RightStart; }
        internal bool OnLeft(int index) { return index < LeftCount; }
        internal double Depth(int index) { return depths[index]; }
        internal double RearCenter(int index) { return rearCenters[index]; }
        /// <summary>
        /// On the loop the shorter way round counts. Example: circumference 40, positions 1 and 39
        /// are 2 apart.
        /// </summary>
        internal double DistanceTo(double a, double b) { double d = Math.Abs(a - b); return Circular ? Math.Min(d, Circumference - d) : d; }
        internal Point3D CirclePoint(double depth, double radius, double y) {
            // Depth is arc length; depth 0 lies at (0, y, −radius).
            double angle = depth / Radius;
            return new Point3D(Math.Sin(angle) * radius, y, -Math.Cos(angle) * radius);
        }
    }
}

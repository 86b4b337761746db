/*
 * Draws a folder tree as a treemap whose tile areas follow allocated or logical size. The map is
 * cached in a DrawingGroup, and search highlights plus hover and selection frames are drawn over
 * it on each render. Update, SetSearch and Select only store state and invalidate. OnRender
 * rebuilds the cached layer when it was cleared or the size changed, and Rebuild refills the tile
 * list that BuildSearchGeometry, Hit and the frames all read. Layout recursively halves each
 * folder's running child weights along the longer side, shares a split budget between the halves,
 * and merges what it cannot draw into grey group tiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus {
    // Carte de l'occupation disque colorée par type de fichier, avec mise en
    // évidence des résultats de recherche.
    internal sealed class DiskUsageMap : FrameworkElement {
        /// <summary>
        /// Only the first 1500 children of a folder can get their own slot; any weight beyond them
        /// falls into one remainder group tile.
        /// </summary>
        const int VisibleChildren = 1500;
        /// <summary>
        /// Total number of splits for the whole map; DrawRange gives each half a proportional part,
        /// and a range left with less than 2 becomes a group tile.
        /// </summary>
        const int TileBudget = 18000;
        static readonly Brush MapBackground = Solid(Color.FromRgb(25, 37, 51));
        static readonly Brush Muted = Solid(Color.FromRgb(66, 80, 94));
        static readonly Brush LabelBackground = Solid(Color.FromArgb(224, 13, 23, 36));
        static readonly Pen TileEdge = Outline(Color.FromArgb(155, 13, 23, 36), .7);
        static readonly Pen FolderEdge = Outline(Color.FromArgb(188, 221, 236, 249), 1);
        static readonly Pen HoverEdge = Outline(Color.FromRgb(151, 236, 255), 1.5);
        static readonly Pen SelectionShadow = Outline(Colors.Black, 4), SelectionEdge = Outline(Colors.White, 2);
        static readonly Pen SearchOutline = Outline(Color.FromRgb(255, 221, 78), 2);
        static readonly Brush SearchFill = Solid(Color.FromArgb(115, 255, 226, 87));
        /// <summary>
        /// tiles lists every drawn rectangle in drawing order, with each folder tile before its
        /// contents, so searching from the end finds the innermost one; folderLabels holds caption
        /// areas of top-level folders.
        /// </summary>
        readonly List<Tile> tiles = new List<Tile>(), folderLabels = new List<Tile>();
        /// <summary>
        /// Gradient brushes per file type, built lazily in Fill and cleared on each Rebuild.
        /// </summary>
        readonly Dictionary<DiskUsageExtension, Brush> fills = new Dictionary<DiskUsageExtension, Brush>();
        /// <summary>
        /// A null layer, or a layerSize different from RenderSize, forces a rebuild in OnRender.
        /// </summary>
        DrawingGroup layer; DiskUsageSearch search; Geometry searchGeometry; bool brightSearch; Size layerSize;
        DiskUsageEntry root, selected; Tile hover; string extension; bool physical;
        /// <summary>
        /// Smallest side, in layout units, worth subdividing; Rebuild sets it to about 1.2 device
        /// pixels.
        /// </summary>
        double minTile;
        Action<DiskUsageEntry> picked; Action<DiskUsageEntry, long?> hovered;

        internal event Action<DiskUsageEntry> Picked { add => picked += value; remove => picked -= value; }
        internal event Action<DiskUsageEntry, long?> Hovered { add => hovered += value; remove => hovered -= value; }

        /// <summary>
        /// Does nothing when nothing changed; otherwise it drops the cached layer and hover so the
        /// next render lays everything out again. allocated picks Allocated over Logical as tile
        /// weight, and a non-null highlightedExtension greys out every other type.
        /// </summary>
        internal void Update(DiskUsageEntry folder, bool allocated, string highlightedExtension) {
            if (ReferenceEquals(root, folder) && physical == allocated && extension == highlightedExtension) return;
            root = folder; physical = allocated; extension = highlightedExtension; hover = null; layer = null; InvalidateVisual();
        }

        internal bool HasSearchMatches => search != null && search.Count > 0;
        /// <summary>
        /// The matches become one geometry built from the current tiles; Rebuild builds it again
        /// after each layout.
        /// </summary>
        internal void SetSearch(DiskUsageSearch matches) {
            search = matches; brightSearch = false; BuildSearchGeometry(); InvalidateVisual();
        }
        /// <summary>
        /// Switches between a filled yellow overlay and a plain outline, repainting only when there
        /// is an overlay.
        /// </summary>
        internal void SetSearchPulse(bool bright) {
            brightSearch = bright;
            if (searchGeometry != null) InvalidateVisual();
        }
        /// <summary>
        /// Unions the rectangles of every matching leaf or group tile into one frozen geometry, or
        /// leaves null when nothing matches so OnRender skips the overlay.
        /// </summary>
        void BuildSearchGeometry() {
            searchGeometry = null;
            if (!HasSearchMatches) return;
            var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var context = geometry.Open()) {
                foreach (var tile in tiles) {
                    // Subdivided folders are covered by their own child tiles, which are tested
                    // instead.
                    if (tile.HasDetail) continue;
                    // A group tile matches on its child index range.
                    bool match = tile.GroupWeight.HasValue
                        ? search.Matches(tile.Entry, tile.GroupStart, tile.GroupEnd)
                        : search.Matches(tile.Entry);
                    if (!match) continue;
                    var b = tile.Bounds;
                    // Slivers under 2 units grow by 1 on each side so they stay visible; OnRender
                    // clips any overflow to the control.
                    if (b.Width < 2 || b.Height < 2) b.Inflate(1, 1);
                    context.BeginFigure(b.TopLeft, true, true);
                    context.LineTo(b.TopRight, true, false);
                    context.LineTo(b.BottomRight, true, false);
                    context.LineTo(b.BottomLeft, true, false);
                }
            }
            geometry.Freeze();
            if (!geometry.IsEmpty()) searchGeometry = geometry;
        }

        internal void Select(DiskUsageEntry entry) {
            if (ReferenceEquals(selected, entry)) return;
            selected = entry; InvalidateVisual();
        }

        static Brush Solid(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
        static Pen Outline(Color color, double width) { var pen = new Pen(Solid(color), width); pen.Freeze(); return pen; }

        /// <summary>
        /// Hue advances 137.508 degrees per index from 25 degrees, measured in sixths of the wheel,
        /// and goes through a hue-to-RGB step with chroma .68, each channel lifted by 62. Example:
        /// index 0 gives hue 0.417 and chroma 0.283, so red .68, green .283 and blue 0, which is
        /// RGB (235, 134, 62).
        /// </summary>
        internal static Brush Colour(int index) {
            double hue = (25 + index * 137.508) % 360 / 60, chroma = .68 * (1 - Math.Abs(hue % 2 - 1));
            double red = hue < 1 || hue >= 5 ? .68 : hue < 2 || hue >= 4 ? chroma : 0;
            double green = hue >= 1 && hue < 3 ? .68 : hue < 1 || hue < 4 ? chroma : 0;
            double blue = hue >= 3 && hue < 5 ? .68 : hue >= 2 ? chroma : 0;
            return Solid(Color.FromRgb((byte)(62 + 255 * red), (byte)(62 + 255 * green), (byte)(62 + 255 * blue)));
        }

        /// <summary>
        /// Scales each channel and adds a fixed lightness; with Fill's values a channel peaks at
        /// 255 × .81 + 45.9, below 255.
        /// </summary>
        static Color Shade(Color color, double scale, double light) =>
            Color.FromRgb((byte)(color.R * scale + 255 * light), (byte)(color.G * scale + 255 * light), (byte)(color.B * scale + 255 * light));

        /// <summary>
        /// Gives Muted to entries without a type and, while an extension is highlighted, to every
        /// other type. Small tiles get the flat type colour, larger ones a gradient from light
        /// top-left to dark bottom-right, cached per type. type.Colour must be a SolidColorBrush.
        /// </summary>
        Brush Fill(DiskUsageEntry entry, bool textured) {
            DiskUsageExtension type = entry == null ? null : entry.FileType;
            if (type == null || extension != null && type.Key != extension) return Muted;

            Brush cached;
            if (!textured) return type.Colour;
            if (fills.TryGetValue(type, out cached)) return cached;

            var color = ((SolidColorBrush)type.Colour).Color;
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            brush.GradientStops.Add(new GradientStop(Shade(color, .81, .18), 0));
            brush.GradientStops.Add(new GradientStop(color, .42));
            brush.GradientStops.Add(new GradientStop(Shade(color, .57, 0), 1));
            brush.Freeze(); fills[type] = brush; return brush;
        }

        protected override void OnRender(DrawingContext drawing) {
            base.OnRender(drawing);
            Size size = RenderSize;
            // Layout only happens here, so Update and resizes cost nothing until the next paint.
            if (layer == null || layerSize != size) Rebuild(size);
            drawing.DrawDrawing(layer);
            if (searchGeometry != null) {
                // Inflated slivers can reach past the control edge.
                drawing.PushClip(new RectangleGeometry(new Rect(size)));
                drawing.DrawGeometry(brightSearch ? SearchFill : null,
                    brightSearch ? SearchOutline : HoverEdge, searchGeometry);
                drawing.Pop();
            }
            // Hovering a folder caption frames the folder tile it belongs to.
            Frame(drawing, hover == null ? null : hover.FolderTile ?? hover, HoverEdge, null);
            // Group tiles are skipped because their Entry is the parent folder, not the grouped
            // items.
            if (selected != null) Frame(drawing, tiles.FirstOrDefault(item => ReferenceEquals(item.Entry, selected) && !item.GroupWeight.HasValue), SelectionEdge, SelectionShadow);
        }

        void Rebuild(Size size) {
            // Old tiles are discarded, so any hover on them is cleared and reported through
            // Hovered.
            tiles.Clear(); folderLabels.Clear(); if (hover != null) SetHover(null); fills.Clear();
            // Dividing by PixelsPerDip turns 1.2 device pixels into layout units, e.g. 0.8 at 150
            // % scaling.
            layerSize = size; minTile = 1.2 / VisualTreeHelper.GetDpi(this).PixelsPerDip;
            layer = new DrawingGroup(); var drawing = layer.Open();
            try {
                var bounds = new Rect(size);
                drawing.DrawRectangle(MapBackground, null, bounds);
                // Nothing is laid out for a weightless root or a control under 3 units on a side.
                if (root != null && root.Weight(physical) > 0 && Math.Min(size.Width, size.Height) >= 3) {
                    DrawFolder(drawing, root, bounds, 0, TileBudget);
                    // Captions come after all tiles so they sit on top; each caption tile's Bounds
                    // becomes the drawn strip, or Rect.Empty when too small, which Hit never
                    // matches.
                    foreach (var tile in folderLabels) tile.Bounds = Label(drawing, tile.Bounds, Caption(tile.Entry), true);
                }
            } finally { drawing.Close(); }
            // Tiles were replaced, so the search rectangles are recomputed.
            BuildSearchGeometry();
        }

        /// <summary>
        /// Draws 1 unit inside the tile, with the wider shadow pen first so the edge shows on any
        /// fill; tiles under 3 units get no frame.
        /// </summary>
        static void Frame(DrawingContext drawing, Tile tile, Pen edge, Pen shadow) {
            if (tile == null || tile.Bounds.Width < 3 || tile.Bounds.Height < 3) return;
            var rect = tile.Bounds; rect.Inflate(-1, -1);
            if (shadow != null) drawing.DrawRectangle(null, shadow, rect);
            drawing.DrawRectangle(null, edge, rect);
        }

        void DrawFolder(DrawingContext drawing, DiskUsageEntry folder, Rect bounds, int depth, int budget) {
            // offsets holds running totals, so children[i] spans offsets[i] to offsets[i+1].
            var children = folder.Children; int count = Math.Min(children.Count, VisibleChildren);
            if (count == 0) return;
            var offsets = new List<long>(count + 2) { 0 };
            long shown = 0;
            int visible = 0;
            while (visible < count) {
                long weight = children[visible].Weight(physical);
                // Counting stops at the first child with zero or negative weight; it and every
                // later child get no slot.
                if (weight <= 0) break;
                shown += weight;
                offsets.Add(shown);
                visible++;
            }
            // Folder weight not covered by the counted children becomes one extra slot at index
            // visible, drawn as a group. Example: children of 70 and 20 in a folder of 100 give
            // offsets [0, 70, 90, 100].
            if (shown < folder.Weight(physical)) offsets.Add(folder.Weight(physical));
            DrawRange(drawing, folder, offsets, 0, offsets.Count - 1, visible, bounds, depth, budget);
        }

        string Caption(DiskUsageEntry item) => item.Name + " · " + Ui.FormatBytes(item.Weight(physical));

        /// <summary>
        /// Entry is the parent folder; GroupStart to GroupEnd is the child index range, end
        /// excluded.
        /// </summary>
        void DrawGroup(DrawingContext drawing, DiskUsageEntry folder, Rect bounds, long weight, int start, int end) {
            drawing.DrawRectangle(Muted, TileEdge, bounds);
            tiles.Add(new Tile { Entry = folder, Bounds = bounds, GroupWeight = weight, GroupStart = start, GroupEnd = end });
            string title = BackupUi.T("Éléments regroupés", "Grouped items") + " · " + Ui.FormatBytes(weight);
            Label(drawing, bounds, title + " · " + folder.Name, false);
        }

        /// <summary>
        /// Lays out the slots between offsets from and to inside bounds. A single slot becomes a
        /// tile, recursing into folders, and a wider range is split near its weight midpoint along
        /// the longer side.
        /// </summary>
        void DrawRange(DrawingContext drawing, DiskUsageEntry folder, List<long> weights, int from, int to, int visible, Rect bounds, int depth, int budget) {
            if (to <= from || bounds.Width <= 0 || bounds.Height <= 0) return;
            long weight = weights[to] - weights[from]; if (weight <= 0) return;
            double side = Math.Min(bounds.Width, bounds.Height);
            if (to == from + 1) {
                // The extra remainder slot groups everything from here to the end of the child
                // list.
                if (from >= visible) { DrawGroup(drawing, folder, bounds, weight, from, folder.Children.Count); return; }
                var item = folder.Children[from];
                var tile = new Tile { Entry = item, Bounds = bounds }; tiles.Add(tile);
                // Files get a gradient from 4 units and an edge from 3.
                if (!item.IsFolder) { drawing.DrawRectangle(Fill(item, side >= 4), side >= 3 ? TileEdge : null, bounds); Label(drawing, bounds, Caption(item), false); return; }
                drawing.DrawRectangle(MapBackground, side >= 3 ? TileEdge : null, bounds);
                // Folders are subdivided only with budget left, under 24 levels deep and at least
                // two minimum tiles wide; otherwise they stay a dark tile with a caption.
                if (budget > 1 && depth < 24 && side >= 2 * minTile) {
                    // The 0.7 inset keeps the folder's own edge visible around its contents.
                    var detail = bounds; if (side > 10) detail.Inflate(-.7, -.7);
                    // The search overlay skips tiles covered by their children.
                    tile.HasDetail = true;
                    DrawFolder(drawing, item, detail, depth + 1, budget - 1);
                    if (side >= 18) drawing.DrawRectangle(null, FolderEdge, detail);
                    // Only top-level folders get a caption strip, 18 high, along their top edge;
                    // Rebuild draws it later.
                    if (depth == 0 && bounds.Width >= 60 && bounds.Height >= 23) folderLabels.Add(new Tile { Entry = item, FolderTile = tile, Bounds = new Rect(bounds.X + 3, bounds.Y + 3, bounds.Width - 6, 18) });
                } else Label(drawing, bounds, Caption(item), false);
                return;
            }
            // Out of budget or space, the whole range becomes one group tile; if the range
            // includes the remainder slot, the group runs to the end of the child list.
            if (budget < 2 || side < minTile) { DrawGroup(drawing, folder, bounds, weight, from, to > visible ? folder.Children.Count : to); return; }
            // Searching only offsets from+1 to to-1 leaves at least one slot per half; a miss
            // returns the complement of the first larger offset.
            long target = weights[from] + weight / 2;
            int split = weights.BinarySearch(from + 1, to - from - 1, target, null);
            if (split < 0) split = ~split;
            split = Math.Min(to - 1, split);
            // Steps back when the previous offset is nearer the midpoint. Example: offsets [0, 60,
            // 90, 100] from 0 to 3 give target 50 and split 1, so share is .6 and child 0 gets 60
            // % of the longer side.
            if (split > from + 1 && target - weights[split - 1] < weights[split] - target) split--;
            double share = (double)(weights[split] - weights[from]) / weight;
            // Budget is split in the same proportion, at least 1 per side: 18000 at share .6
            // leaves 10800 for the first half.
            int first = Math.Max(1, Math.Min(budget - 1, (int)Math.Round(budget * share)));
            Rect left, right;
            if (bounds.Width >= bounds.Height) {
                double width = bounds.Width * share; left = new Rect(bounds.X, bounds.Y, width, bounds.Height); right = new Rect(bounds.X + width, bounds.Y, bounds.Width - width, bounds.Height);
            } else {
                double height = bounds.Height * share; left = new Rect(bounds.X, bounds.Y, bounds.Width, height); right = new Rect(bounds.X, bounds.Y + height, bounds.Width, bounds.Height - height);
            }
            DrawRange(drawing, folder, weights, from, split, visible, left, depth, first);
            DrawRange(drawing, folder, weights, split, to, visible, right, depth, budget - first);
        }

        /// <summary>
        /// Draws a one-line, ellipsis-trimmed caption on a dark rounded strip 18 high at the
        /// top-left of bounds and returns that strip, or Rect.Empty when bounds are under 105×26
        /// (54×18 for folders).
        /// </summary>
        Rect Label(DrawingContext drawing, Rect bounds, string label, bool folder) {
            if (bounds.Width < (folder ? 54 : 105) || bounds.Height < (folder ? 18 : 26)) return Rect.Empty;
            double top = bounds.Y + (folder ? 0 : 3), left = bounds.X + 3;
            var text = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, folder ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip) {
                MaxTextWidth = bounds.Width - 14, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            double width = Math.Min(text.Width + 12, bounds.Width - 6);
            drawing.DrawRoundedRectangle(LabelBackground, null, new Rect(left, top, width, 18), 2, 2);
            drawing.DrawText(text, new Point(left + 6, top + 1));
            return new Rect(left, top, width, 18);
        }

        /// <summary>
        /// Captions are checked first, then tiles from last to first, so nested tiles win over the
        /// folder tiles added before them.
        /// </summary>
        Tile Hit(Point point) {
            for (int index = folderLabels.Count - 1; index >= 0; index--)
                if (folderLabels[index].Bounds.Contains(point)) return folderLabels[index];
            for (int index = tiles.Count - 1; index >= 0; index--)
                if (tiles[index].Bounds.Contains(point)) return tiles[index];
            return null;
        }

        /// <summary>
        /// Hovered gets the entry and, for group tiles, their weight; both are null when the
        /// pointer leaves.
        /// </summary>
        void SetHover(Tile tile) {
            if (ReferenceEquals(tile, hover)) return;
            hover = tile; Cursor = tile == null ? Cursors.Arrow : Cursors.Hand;
            if (hovered != null) hovered(tile == null ? null : tile.Entry, tile == null ? (long?)null : tile.GroupWeight);
            InvalidateVisual();
        }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SetHover(Hit(e.GetPosition(this))); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); SetHover(null); }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            var tile = Hit(e.GetPosition(this));
            // Only the first click of a sequence raises Picked, and a group tile reports its
            // parent folder.
            if (tile != null && picked != null && e.ClickCount == 1) picked(tile.Entry);
        }

        /// <summary>
        /// GroupWeight is set only on group tiles, and FolderTile links a caption tile to its
        /// folder tile.
        /// </summary>
        sealed class Tile { internal Rect Bounds; internal DiskUsageEntry Entry; internal long? GroupWeight; internal int GroupStart, GroupEnd; internal bool HasDetail; internal Tile FolderTile; }
    }
}

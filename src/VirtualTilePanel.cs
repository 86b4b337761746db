/*
 * Lays out items as a vertically scrolling grid of fixed-size tiles and creates containers only
 * for the visible rows. MeasureOverride sets the column count, scroll extent and clamped offset,
 * removes containers outside the visible index range and generates the missing ones.
 * ArrangeOverride places each realized child from its item index. IScrollInfo members report a
 * vertical-only extent to the owning ScrollViewer, and every offset change goes through
 * SetVerticalOffset, which clamps the offset and requests a new measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ExplorateurPlus
{
    /// <summary>Virtualizing grid of fixed-size tiles that scrolls vertically.</summary>
    public sealed class VirtualTilePanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// AffectsMeasure makes a size change recompute columns, extent and the realized range.
        /// </summary>
        public static readonly DependencyProperty TileWidthProperty = DependencyProperty.Register(
            "TileWidth", typeof(double), typeof(VirtualTilePanel), new FrameworkPropertyMetadata(140d, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty TileHeightProperty = DependencyProperty.Register(
            "TileHeight", typeof(double), typeof(VirtualTilePanel), new FrameworkPropertyMetadata(150d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        private double extent;
        private double viewportWidth;
        private double viewportHeight;
        private double offset;

        public double TileWidth
        {
            get { return (double)GetValue(TileWidthProperty); }
            set { SetValue(TileWidthProperty, value); }
        }
        public double TileHeight
        {
            get { return (double)GetValue(TileHeightProperty); }
            set { SetValue(TileHeightProperty, value); }
        }

        protected override Size MeasureOverride(Size available)
        {
            var owner = ItemsControl.GetItemsOwner(this); var count = owner == null ? 0 : owner.Items.Count;
            // Under infinite space the panel falls back to its actual size, with a floor of 300,
            // so the column and row counts stay finite.
            viewportWidth = double.IsInfinity(available.Width) ? Math.Max(300, ActualWidth) : available.Width;
            viewportHeight = double.IsInfinity(available.Height) ? Math.Max(300, ActualHeight) : available.Height;
            // Example: width 700, TileWidth 140 gives 5 columns; 23 items then need ceil(4.6) = 5
            // rows, so extent is 5 × 150 = 750.
            across = Math.Max(1, (int)(viewportWidth / TileWidth));
            extent = Math.Ceiling(count / (double)across) * TileHeight;
            // Re-clamps the offset after the extent shrinks, such as when items are removed, so
            // the view never scrolls past the last row.
            offset = Math.Max(0, Math.Min(offset, Math.Max(0, extent - viewportHeight)));
            if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo();
            var first = Math.Min(count, (int)(offset / TileHeight) * across);
            // One extra row is realized. With offset 0, viewport 300 and TileHeight 150 across 5,
            // first is 0 and last is min(count − 1, 2 × 5 + 4) = 14, which covers rows 0 to 2.
            var last = Math.Min(count - 1, (int)Math.Ceiling((offset + viewportHeight) / TileHeight) * across + across - 1);
            // Walks backward so removing a child does not shift the positions of children not yet
            // visited.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                var position = new GeneratorPosition(i, 0);
                var index = ItemContainerGenerator.IndexFromGeneratorPosition(position);
                if (index < first || index > last)
                {
                    ItemContainerGenerator.Remove(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
            if (first <= last)
            {
                var start = ItemContainerGenerator.GeneratorPositionFromIndex(first);
                // Offset 0 means the first item is already realized at start.Index; otherwise its
                // child slot comes right after that realized neighbour.
                var childIndex = start.Offset == 0 ? start.Index : start.Index + 1;
                using (ItemContainerGenerator.StartAt(start, GeneratorDirection.Forward, true))
                    for (int index = first; index <= last; index++, childIndex++)
                    {
                        bool fresh;
                        var child = (UIElement)ItemContainerGenerator.GenerateNext(out fresh);
                        // Only fresh containers are inserted and prepared; an item that is already
                        // realized keeps its existing child and is just re-measured.
                        if (fresh)
                        {
                            if (childIndex >= InternalChildren.Count) AddInternalChild(child); else InsertInternalChild(childIndex, child);
                            ItemContainerGenerator.PrepareItemContainer(child);
                        }
                        child.Measure(new Size(TileWidth, TileHeight));
                    }
            }
            return new Size(viewportWidth, viewportHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                var index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                // Example: index 7 across 5 sits in column 2, row 1, at x = 280 and y = 150 −
                // offset.
                InternalChildren[i].Arrange(new Rect((index % across) * TileWidth, (index / across) * TileHeight - offset, TileWidth, TileHeight));
            }
            return finalSize;
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            // Drops the UI children for reset, removed, replaced or moved items, so the child
            // order keeps matching the generator positions used in measure and arrange.
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                RemoveInternalChildRange(0, InternalChildren.Count);
            else if (args.ItemUICount > 0 && args.Position.Index >= 0 && (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace))
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
            else if (args.ItemUICount > 0 && args.OldPosition.Index >= 0 && args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
                RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
            InvalidateMeasure();
        }

        /// <summary>
        /// Puts the item's row at the top of the viewport; SetVerticalOffset clamps this near the
        /// end.
        /// </summary>
        protected override void BringIndexIntoView(int index) { SetVerticalOffset((index / across) * TileHeight); }

        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        /// <summary>
        /// Extent width equals viewport width, so there is nothing to scroll horizontally and the
        /// horizontal members do nothing.
        /// </summary>
        public double ExtentWidth { get { return viewportWidth; } }
        public double ExtentHeight { get { return extent; } }
        public double ViewportWidth { get { return viewportWidth; } }
        public double ViewportHeight { get { return viewportHeight; } }
        public double HorizontalOffset { get { return 0; } }
        public double VerticalOffset { get { return offset; } }
        public ScrollViewer ScrollOwner { get; set; }
        public void LineUp() { SetVerticalOffset(offset - TileHeight); }
        public void LineDown() { SetVerticalOffset(offset + TileHeight); }
        public void MouseWheelUp() { SetVerticalOffset(offset - TileHeight * 3); }
        public void MouseWheelDown() { SetVerticalOffset(offset + TileHeight * 3); }
        public void PageUp() { SetVerticalOffset(offset - viewportHeight); }
        public void PageDown() { SetVerticalOffset(offset + viewportHeight); }
        public void LineLeft() { }
        public void LineRight() { }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
        public void PageLeft() { }
        public void PageRight() { }
        public void SetHorizontalOffset(double value) { }
        public void SetVerticalOffset(double value)
        {
            // A NaN value becomes 0, and the offset is limited to between 0 and extent minus
            // viewport height.
            offset = Math.Max(0, Math.Min(double.IsNaN(value) ? 0 : value, Math.Max(0, extent - viewportHeight)));
            InvalidateMeasure();
            if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo();
        }
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            for (int i = 0; i < InternalChildren.Count; i++)
                if (InternalChildren[i] == visual || InternalChildren[i].IsAncestorOf(visual))
                {
                    var index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                    var top = (index / across) * TileHeight;
                    // Scrolls only as far as needed: up to the row's top, or down until its bottom
                    // edge meets the viewport's bottom.
                    if (top < offset) SetVerticalOffset(top); else if (top + TileHeight > offset + viewportHeight) SetVerticalOffset(top + TileHeight - viewportHeight);
                    // Uses the updated offset, so the rectangle is relative to the new scroll
                    // position.
                    return new Rect(0, Math.Max(0, top - offset), TileWidth, TileHeight);
                }
            // Returns an empty rectangle when the visual belongs to no realized child.
            return Rect.Empty;
        }

        /// <summary>
        /// Starts at 1 so that arrange and scroll calls before the first measure divide by a
        /// nonzero column count.
        /// </summary>
        private int across = 1;
    }
}

/*
 * Draws a 31-unit drive glyph, a folder silhouette with a 2×2 grid of colored tiles. The drawing
 * is scaled from 31 units to the element's actual size, so it stays proportional when resized.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public sealed class WindowsDriveIcon : FrameworkElement
    {
        private static readonly Geometry Folder = Geometry.Parse("M2,6 L12,6 L15,9 L29,9 L29,25 L2,25 Z");

        public WindowsDriveIcon()
        {
            Width = Height = 31; SnapsToDevicePixels = true;
            AutomationProperties.SetName(this, L10n.T("Lecteur de Windows"));
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.PushTransform(new ScaleTransform(ActualWidth / 31, ActualHeight / 31));
            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x6A, 0x81, 0x99)), null, Folder);
            Color[] tiles = { Color.FromRgb(0xF2, 0x50, 0x22), Color.FromRgb(0x7F, 0xBA, 0x00), Color.FromRgb(0x00, 0xA4, 0xEF), Color.FromRgb(0xFF, 0xB9, 0x00) };
            for (int i = 0; i < tiles.Length; i++)
                dc.DrawRectangle(new SolidColorBrush(tiles[i]), null, new Rect(4 + (i % 2) * 12, 10 + (i / 2) * 7, 11, 6));
            dc.Pop();
        }
    }
}

/*
 * A plain mutable property bag with no validation, so unset members keep the language defaults:
 * false, 0 or null.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExplorateurPlus;

namespace ExplorateurPlus
{
    public sealed class SlideshowCommentOptions
    {
        public bool Enabled { get; set; }
        public double Seconds { get; set; }
        public string Color { get; set; }
        public string Placement { get; set; }
        public string Exclusions { get; set; }
        /// <summary>
        /// Nullable, so an unset opacity stays distinct from zero; no range is enforced here.
        /// </summary>
        public int? Opacity { get; set; }
        public string Background { get; set; }
        public int FontSize { get; set; }
        public string Font { get; set; }
    }
}

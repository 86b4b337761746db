using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ExplorateurPlus
{
    /// <summary>
    /// The Rating column's cell: the 0 to 5 value that NativeProperties reads, drawn as five
    /// stars. An empty value shows nothing.
    /// </summary>
    internal static class RatingStars
    {
        internal const int Maximum = 5;

        internal static DataTemplate CellTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // The indexer path must match the column key, or the cell shows nothing.
            text.SetBinding(TextBlock.TextProperty, new Binding("[System.Rating]") { Converter = new Stars() });
            text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("[System.Rating]") { Converter = new Tip() });
            text.SetValue(TextBlock.ForegroundProperty, Ui.Brush("#E0A100"));
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            return new DataTemplate { VisualTree = text };
        }

        /// <summary>"3" gives ★★★☆☆; values outside 0 to 5 are clamped, text that is not a number gives "".</summary>
        internal static string Label(string value)
        {
            int stars;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)) return "";
            stars = Math.Max(0, Math.Min(Maximum, stars));
            return new string('★', stars) + new string('☆', Maximum - stars);
        }

        private sealed class Stars : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return Label(value as string); }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
        }

        private sealed class Tip : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string stars = Label(value as string);
                return stars.Length == 0 ? null : (object)string.Format(BackupUi.T("{0} étoile(s) sur 5", "{0} star(s) out of 5"), stars.IndexOf('☆') < 0 ? Maximum : stars.IndexOf('☆'));
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
        }
    }
}

/*
 * Holds a tab's color name, gradient style and a flag that turns the color off. Copy returns an
 * independent instance with the same values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ExplorateurPlus
{
    public sealed class TabAppearance
    {
        public string Color { get; set; }
        public string Gradient { get; set; }
        public bool ColorDisabled { get; set; }

        /// <summary>
        /// Serializers that honour the ShouldSerialize pattern write ColorDisabled only when it is
        /// true.
        /// </summary>
        public bool ShouldSerializeColorDisabled()
        {
            return ColorDisabled;
        }

        public TabAppearance()
        {
            Color = "";
            Gradient = "Uni";
        }

        public TabAppearance Copy()
        {
            return new TabAppearance { Color = Color, Gradient = Gradient, ColorDisabled = ColorDisabled };
        }
    }
}

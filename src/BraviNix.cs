/*
 * Picks text and ink colors that stay readable on solid or gradient backgrounds, and writes the
 * named resources that give controls a Windows 11 or Windows XP look in light or dark mode.
 * BackgroundRange reduces any background to its darkest and lightest relative luminance, and every
 * contrast check goes through its Ratio, using the WCAG-style formula with 4.5 as the default
 * threshold. ReadableText, AdjustInk, ForInk, InkPalette and Swatch build on that check.
 * ControlSkin.Apply builds a dictionary of radii, sizes and frozen brushes, lets the system dark
 * palette override some of them, and then copies them into the window's and the application's
 * resources. Before that copy it merges a shared control-style dictionary, which is loaded once
 * from embedded XAML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;


namespace ExplorateurPlus {
    internal static class ContrastColors {
        /// <summary>
        /// Maps a 0–255 channel to linear light with the sRGB curve: values up to 0.04045 use the
        /// straight segment, the rest the 2.4 power, so 0 gives 0 and 255 gives 1.
        /// </summary>
        static double Linear(byte channel) { double c = channel / 255.0; return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        /// <summary>
        /// The weights sum to 1, so black has luminance 0 and white has luminance 1.
        /// </summary>
        static double Luminance(Color color) { return .2126 * Linear(color.R) + .7152 * Linear(color.G) + .0722 * Linear(color.B); }
        // Preserve an existing readable label color when it also works on gradients.
        // Otherwise select black or white, whichever contrasts more.
        internal static Brush ReadableText(Brush background, Brush preferred = null) {
            // A null brush, or one that is neither solid nor gradient, is measured as white.
            BackgroundRange range = new BackgroundRange(background);
            SolidColorBrush preferredBrush = preferred as SolidColorBrush;
            // A preferred brush is kept only if it is solid; on a gradient it has to clear 4.5
            // against both ends of the range.
            if (preferredBrush != null && range.Ratio(preferredBrush.Color) >= 4.5) return preferred;
            // On a tie black wins.
            return range.Ratio(Colors.Black) >= range.Ratio(Colors.White) ? Brushes.Black : Brushes.White;
        }
        /// <summary>
        /// Returns the ink unchanged if it already meets the minimum. Otherwise it blends the ink
        /// toward black or white in sixteen steps of 1/16 and returns the first blend that passes.
        /// The sixteenth step is pure black or white, and it is returned even if it still falls
        /// short.
        /// </summary>
        internal static Color AdjustInk(Color ink, BackgroundRange range, double minimum = 4.5) {
            if (range.Ratio(ink) >= minimum) return ink;
            byte target = range.Ratio(Colors.Black) >= range.Ratio(Colors.White) ? (byte)0 : (byte)255;
            for (int i = 1; i <= 16; i++) {
                double t = i / 16.0;
                // Each channel moves by the same fraction. For example, R = 100 toward 255 at t =
                // 0.5 gives 177.5, which Math.Round rounds to even, 178.
                Color candidate = Color.FromRgb((byte)Math.Round(ink.R + (target - ink.R) * t), (byte)Math.Round(ink.G + (target - ink.G) * t), (byte)Math.Round(ink.B + (target - ink.B) * t));
                if (range.Ratio(candidate) >= minimum || i == 16) return candidate;
            }
            return ink;
        }
        /// <summary>
        /// Color.ToString yields "#AARRGGBB", so Substring(3) drops the hash and alpha, and the
        /// result is re-prefixed as "#RRGGBB" with any alpha discarded.
        /// </summary>
        internal static string ForInk(string hex, Brush background, double minimum = 4.5) { return AdjustInk((Color)ColorConverter.ConvertFromString(hex), new BackgroundRange(background), minimum).ToString().Substring(3).Insert(0, "#"); }
        internal static readonly string[] LightSurfaces = { "#FFF0AC", "#F7C6A9", "#F3B3C4", "#F18F9E", "#D8C8D9", "#A6D5CF", "#71C3B3", "#A6C7E9" };
        internal static readonly string[] DarkSurfaces = { "#9D813F", "#B87553", "#A8677F", "#B36368", "#8A76A4", "#57928B", "#52917A", "#638CB3" };
        static readonly string[] LightInk = { "#185E99", "#8A3D70", "#884413", "#006653", "#624298", "#9E3439" };
        static readonly string[] DarkInk = { "#75BAF5", "#EF97C5", "#F6B16C", "#6CD9BA", "#C3A8F8", "#FF9293" };
        internal static string[] InkPalette(Brush background) {
            BackgroundRange range = new BackgroundRange(background);
            // The light-on-dark set is chosen as soon as the darkest part of the background is
            // below 0.18, even if other gradient stops are light. Each of the six entries is then
            // pushed to 4.5 contrast against the whole range, and their order is kept.
            string[] source = range.Darkest < .18 ? DarkInk : LightInk;
            return source.Select(hex => ForInk(hex, background)).ToArray();
        }
        internal static Button Swatch(string hex, Action choose, string label = "") {
            // Throws if the hex string cannot be parsed as a color.
            SolidColorBrush fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            Button button = Ui.Button(label, choose);
            // The label color comes from ReadableText with no preference, so it is always black or
            // white against the swatch's own fill.
            button.Background = fill; button.Foreground = ReadableText(fill, null); button.BorderBrush = Ui.Brush("#64748B"); button.ToolTip = hex;
            // A button without a label gets the hex as its automation name, so assistive tools
            // still announce something.
            if (string.IsNullOrEmpty(label)) AutomationProperties.SetName(button, hex);
            return button;
        }
        /// <summary>
        /// Holds the lowest and highest luminance of a background so that one check covers every
        /// point of a gradient.
        /// </summary>
        internal struct BackgroundRange {
            internal readonly double Darkest;
            internal readonly double Lightest;
            internal BackgroundRange(Brush background) {
                SolidColorBrush solid = background as SolidColorBrush;
                GradientBrush gradient = background as GradientBrush;
                // A solid brush sets both bounds to its color. Anything else starts at white, and
                // a gradient without stops keeps that white.
                Darkest = Lightest = Luminance(solid == null ? Colors.White : solid.Color);
                if (gradient != null && gradient.GradientStops.Count > 0) {
                    Darkest = gradient.GradientStops.Min(stop => Luminance(stop.Color));
                    Lightest = gradient.GradientStops.Max(stop => Luminance(stop.Color));
                }
            }
            /// <summary>
            /// Ink at or below the darkest point is compared with the darkest point, ink at or
            /// above the lightest point with the lightest point, and ink inside the range gets 1.0.
            /// For example, black on white gives 1.05 / 0.05 = 21, while white on white gives 1.
            /// </summary>
            internal double Ratio(Color ink) {
                double value = Luminance(ink);
                return value <= Darkest ? (Darkest + .05) / (value + .05) : value >= Lightest ? (value + .05) / (Lightest + .05) : 1.0;
            }
        }
    }

    internal static class ControlSkin
    {
        internal const string Windows11 = "Windows 11";
        internal const string WindowsXp = "Windows XP";
        /// <summary>
        /// Every value other than the exact XP string, including null, becomes Windows 11.
        /// </summary>
        internal static string Normalize(string skin) { return skin == WindowsXp ? WindowsXp : Windows11; }
        internal static bool IsKnown(string skin) { return skin == WindowsXp || skin == Windows11; }
        /// <summary>
        /// XP values are used only when the string equals the XP constant exactly; any other string
        /// gets the Windows 11 values. The dark flag picks between the two palettes within each
        /// skin.
        /// </summary>
        internal static void Apply(Window owner, string skin, bool dark)
        {
            bool xp = skin == WindowsXp;
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "SkinControlRadius", new CornerRadius(xp ? 2 : 5) }, { "SkinPaneRadius", new CornerRadius(xp ? 4 : 10) },
                { "SkinTabRadius", xp ? new CornerRadius(3, 3, 0, 0) : new CornerRadius(7) }, { "SkinPopupRadius", new CornerRadius(xp ? 0 : 8) },
                { "SkinPopupPadding", new Thickness(xp ? 2 : 4) }, { "SkinMenuMaxHeight", Math.Max(160, SystemParameters.WorkArea.Height - 80) },
                { "SkinHoverOverlay", Brush(dark ? "#14FFFFFF" : xp ? "#163C87D0" : "#0E122D46") },
                { "SkinPressedOverlay", Brush(dark ? "#28FFFFFF" : xp ? "#363C87D0" : "#21122D46") },
                { "SkinRowRadius", new CornerRadius(xp ? 0 : 4) },
                { "SkinScrollRadius", new CornerRadius(xp ? 1 : 5) }, { "SkinScrollSize", xp ? 18d : 14d },
                { "SkinScrollInset", new Thickness(xp ? 1 : 4, 0, xp ? 1 : 4, 0) },
                { "SkinScrollHoverInset", new Thickness(xp ? 1 : 2, 0, xp ? 1 : 2, 0) },
                { "SkinScrollHorizontalInset", new Thickness(0, xp ? 1 : 4, 0, xp ? 1 : 4) },
                { "SkinScrollHorizontalHoverInset", new Thickness(0, xp ? 1 : 2, 0, xp ? 1 : 2) },
                { "SkinScrollCorner", xp ? Brush(dark ? "#182331" : "#E5EBF4") : Brushes.Transparent },
                { "SkinScrollArrowOpacity", xp ? 1d : 0d }, { "SkinScrollTrackOpacity", xp ? 1d : 0d }, { "SkinScrollButtonBorder", new Thickness(xp ? 1 : 0) }, { "SkinComboButtonWidth", xp ? 24d : 28d },
                { "SkinControlFill", xp ? Ramp(dark ? "#3E4B61" : "#FFFFFF", dark ? "#242F42" : "#DEE6F3") : Brush(dark ? "#2A333E" : "#FAFBFC") },
                { "SkinControlHover", xp ? Ramp(dark ? "#4C607E" : "#F7FCFF", dark ? "#314662" : "#CDE4FF") : Brush(dark ? "#35404D" : "#EEF2F6") },
                { "SkinControlPressed", xp ? Ramp(dark ? "#263D5A" : "#AFCEF2", dark ? "#344A66" : "#E1F0FF") : Brush(dark ? "#3D4A59" : "#E1E8EF") },
                { "SkinControlBorder", Brush(xp ? (dark ? "#687D9A" : "#7F9DB9") : (dark ? "#505D6B" : "#ACB8C4")) },
                { "SkinInputFill", Brush(dark ? "#202833" : "#FFFFFF") },
                { "SkinAccent", Brush(xp ? (dark ? "#82B8FF" : "#165AAE") : (dark ? "#79C6F5" : "#17669D")) },
                { "SkinCheckedFill", Brush(xp && !dark ? "#FFFFFF" : "#17669D") }, { "SkinCheckMark", Brush(xp && !dark ? "#164D99" : "#FFFFFF") },
                { "SkinProgressFill", Brush(xp ? (dark ? "#7CC977" : "#318520") : (dark ? "#79C6F5" : "#17669D")) },
                { "SkinComboButtonFill", xp ? Ramp(dark ? "#425777" : "#F7FAFF", dark ? "#31435E" : "#BCDAFA") : Brushes.Transparent },
                { "SkinComboChevron", Geometry.Parse(xp ? "M0,0 L8,0 L4,4 Z" : "M0,0.5 L4,4.5 L8,0.5") },
                { "SkinComboChevronFill", xp ? ThemeManager.Brush("#192C43") : Brushes.Transparent },
                { "SkinScrollTrack", Brush(dark ? (xp ? "#182331" : "#27333F") : (xp ? "#E5EBF4" : "#E6EBF0")) },
                { "SkinScrollThumb", xp ? Ramp(dark ? "#9EAEC8" : "#E3EFFF", dark ? "#5D7699" : "#90B5E4") : Brush(dark ? "#9FAAB7" : "#657586") },
                { "SkinScrollThumbHover", xp ? Ramp(dark ? "#C0D1EC" : "#F0F6FF", dark ? "#7796BC" : "#72A7EA") : Brush(dark ? "#C4D0DC" : "#435466") }
            };
            // The system dark palette replaces these entries with neutral grays whatever the dark
            // argument is, so this must run after the dictionary is built and before it is
            // applied.
            if (ThemeManager.UseSystemDarkPalette)
            {
                values["SkinControlFill"] = xp ? Ramp("#3D3D3D", "#292929") : Brush("#2E2E2E");
                values["SkinControlHover"] = Brush("#3A3A3A");
                values["SkinControlPressed"] = Brush("#414141");
                values["SkinControlBorder"] = Brush("#565656");
                values["SkinInputFill"] = ThemeManager.Brush("#FFFFFF");
                values["SkinScrollTrack"] = Brush("#292929");
                values["SkinScrollThumb"] = Brush("#AAAAAA");
                values["SkinScrollThumbHover"] = Brush("#D0D0D0");
            }
            Apply(owner.Resources, values);
            // The same values go to the application as well, when one exists, so resources looked
            // up outside this window resolve alike.
            if (Application.Current != null) Apply(Application.Current.Resources, values);
        }
        /// <summary>
        /// Loaded on first use and then shared: the same instance is merged into every dictionary
        /// Apply touches.
        /// </summary>
        private static ResourceDictionary controlStyles;
        private static void Apply(ResourceDictionary resources, Dictionary<string, object> values)
        {
            if (controlStyles == null)
                using (Stream document = typeof(ControlSkin).Assembly.GetManifestResourceStream("SkinControls.xaml"))
                    controlStyles = (ResourceDictionary)XamlReader.Load(document);
            // Repeated calls for the same dictionary merge the styles only once.
            if (!resources.MergedDictionaries.Contains(controlStyles)) resources.MergedDictionaries.Add(controlStyles);
            // The indexer adds or overwrites, so applying another skin later replaces the earlier
            // values key by key.
            foreach (KeyValuePair<string, object> item in values) resources[item.Key] = item.Value;
        }
        private static Color ColorOf(string value) { return (Color)ColorConverter.ConvertFromString(value); }
        /// <summary>
        /// Frozen brushes cannot be modified and can be shared across threads.
        /// </summary>
        private static SolidColorBrush Brush(string value) { SolidColorBrush brush = new SolidColorBrush(ColorOf(value)); brush.Freeze(); return brush; }
        /// <summary>
        /// An angle of 90 gives a vertical ramp from the top color to the bottom color.
        /// </summary>
        private static Brush Ramp(string top, string bottom) { LinearGradientBrush brush = new LinearGradientBrush(ColorOf(top), ColorOf(bottom), 90); brush.Freeze(); return brush; }
    }
}

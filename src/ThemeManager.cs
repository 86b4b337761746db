/*
 * Themed colours are looked up by their light-palette hex string. Brush hands out one
 * SolidColorBrush per key, and its Color is bound to a shared PaletteEntry, so Apply only has to
 * recompute each entry's colour for the new mode and every bound brush follows. Apply first
 * resolves the custom colour, mode and darkness, then updates entries, republishes brushes into
 * window and application resources, applies the control skin and raises Changed. Custom-theme
 * artwork is reused when the path matches the cached image; otherwise it loads in the background,
 * and artworkRequest drops results from superseded Apply calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using SysColor = System.Drawing.Color;

namespace ExplorateurPlus {
  public static class ThemeManager {
    /// <summary>
    /// Case-insensitive, so "#ffffff" and "#FFFFFF" share one brush and one entry.
    /// </summary>
    static readonly Dictionary<string, System.Windows.Media.SolidColorBrush> brushes = new Dictionary<string, System.Windows.Media.SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
    // A frozen SolidColorBrush cannot change, so themed colours are bound to this
    // small notifying wrapper. Existing bindings follow its PropertyChanged event.
    sealed class PaletteEntry : System.ComponentModel.INotifyPropertyChanged {
      Color color;
      public Color Color { get { return color; } set { color = value; if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Color")); } }
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
    /// <summary>
    /// Holds one entry per key ever requested through Brush, and Apply recomputes exactly these
    /// keys.
    /// </summary>
    static readonly Dictionary<string, PaletteEntry> entries = new Dictionary<string, PaletteEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Light-to-dark mapping used whenever IsDark is true; a key missing here is parsed unchanged.
    /// </summary>
    static readonly Dictionary<string, string> dark = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { "#FFFFFF", "#202833" }, { "#F4F6FA", "#151C25" }, { "#F5F7FA", "#26313F" },
      { "#ECF0F5", "#1C2531" }, { "#E9EEF4", "#25303E" }, { "#E9EFF3", "#334150" },
      { "#DCE3EB", "#485464" }, { "#DFE6EE", "#485464" }, { "#E6EBF0", "#3A4757" },
      { "#EDF1F5", "#374555" }, { "#192C43", "#E5ECF5" }, { "#243B53", "#E5ECF5" },
      { "#64748B", "#BCCBDD" }, { "#6B7D90", "#BCCBDD" }, { "#8090A1", "#AABACD" },
      { "#5D7187", "#BCCBDD" }, { "#087F78", "#1AA99C" }, { "#B91C28", "#FF6271" },
      { "#226AB2", "#8DCBFF" } };
    /// <summary>
    /// Neutral mapping for "Système" when Windows is dark. Accent keys absent here fall through to
    /// dark, e.g. "#087F78" misses this table and becomes "#1AA99C".
    /// </summary>
    static readonly Dictionary<string, string> systemDark = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { "#FFFFFF", "#242424" }, { "#F4F6FA", "#191919" }, { "#F5F7FA", "#2C2C2C" },
      { "#ECF0F5", "#202020" }, { "#E9EEF4", "#303030" }, { "#E9EFF3", "#383838" },
      { "#DCE3EB", "#505050" }, { "#DFE6EE", "#505050" }, { "#E6EBF0", "#454545" },
      { "#EDF1F5", "#414141" }, { "#192C43", "#F0F0F0" }, { "#243B53", "#F0F0F0" },
      { "#64748B", "#C6C6C6" }, { "#6B7D90", "#C6C6C6" }, { "#8090A1", "#AAAAAA" },
      { "#5D7187", "#C6C6C6" } };
    public static string Mode { get; private set; }
    static CustomThemeOptions customOptions = new CustomThemeOptions();
    static System.Windows.Media.Color customColor;
    static System.Windows.Media.Imaging.BitmapSource artworkImage;
    static string artworkPath;
    /// <summary>
    /// Incremented by every Apply; LoadArtwork carries its captured value and publishes only if no
    /// later Apply has run.
    /// </summary>
    static int artworkRequest;
    internal static bool IsCustom { get { return Mode == "Personnalisé"; } }
    internal static System.Windows.Media.ImageBrush PaneArtwork { get; private set; }
    public static event Action Changed;
    static System.Windows.Media.Color Parse(string color) { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color); }
    internal static bool UseSystemDarkPalette { get { return Mode == "Système" && IsDark; } }
    /// <summary>
    /// Lookup order is custom overrides, then systemDark, then dark, then the key itself. For
    /// example, with a custom colour that gets white text, "#64748B" returns White and "#FFFFFF"
    /// returns the custom colour.
    /// </summary>
    static System.Windows.Media.Color PaletteColor(string original) {
      // A custom theme paints the main surfaces in the chosen colour and uses
      // black or white text, whichever is readable on it.
      if (IsCustom) {
        if (original == "#FFFFFF" || original == "#F4F6FA" || original == "#ECF0F5")
          return customColor;
        if (original == "#192C43" || original == "#243B53" || original == "#64748B"
            || original == "#6B7D90" || original == "#8090A1" || original == "#5D7187")
          return IsDark ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black;
      }
      string value;
      // Use Windows' own neutral dark theme rather than the blue-grey palette.
      if (UseSystemDarkPalette && systemDark.TryGetValue(original, out value)) return Parse(value);
      return Parse(IsDark && dark.TryGetValue(original, out value) ? value : original);
    }
    public static SolidColorBrush Brush(string original) {
      System.Windows.Media.SolidColorBrush brush;
      // A cached brush is replaced when missing or frozen, because a frozen brush cannot carry a
      // live binding.
      if (!brushes.TryGetValue(original, out brush) || brush.IsFrozen) {
        PaletteEntry entry;
        if (!entries.TryGetValue(original, out entry)) {
          // The entry's first colour comes from the current state; later changes arrive only
          // through Apply.
          entry = new PaletteEntry { Color = PaletteColor(original) };
          entries[original] = entry;
        }
        brush = new System.Windows.Media.SolidColorBrush();
        System.Windows.Data.BindingOperations.SetBinding(brush, System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Data.Binding("Color") { Source = entry });
        brushes[original] = brush;
      }
      return brush;
    }
    /// <summary>
    /// AppsUseLightTheme equal to 0 means dark apps. A missing key or value counts as 1 (light),
    /// and any exception is treated as light.
    /// </summary>
    static bool SystemDark() {
      try {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) {
          return key != null && Convert.ToInt32(key.GetValue("AppsUseLightTheme", 1)) == 0;
        }
      } catch { return false; }
    }
    // Mode and custom colour must be resolved before any bound palette colour
    // is recalculated. Otherwise some controls briefly keep the previous text
    // colour through the next theme application.
    internal static bool IsDarkMode(string mode) {
      // A custom theme counts as dark when ContrastColors returns the White brush, compared by
      // reference, for text on customColor. This reads customColor, so Apply parses it before
      // calling here.
      return mode == "Sombre" || (mode == "Système" && SystemDark())
          || (mode == "Personnalisé" && ContrastColors.ReadableText(new System.Windows.Media.SolidColorBrush(customColor), null) == System.Windows.Media.Brushes.White);
    }
    public static bool IsDark { get; private set; }
    /// <summary>
    /// A null custom keeps the previous options, and a null skin keeps the previous InterfaceSkin.
    /// </summary>
    public static void Apply(Window owner, string mode, string skin = null, CustomThemeOptions custom = null) {
      if (custom != null) customOptions = custom.Normalized();
      // Parsed on every call, even outside custom mode, so IsDarkMode and PaletteColor never see a
      // stale value.
      customColor = Parse(customOptions.Color);
      // Any other value, such as null, becomes "Clair".
      Mode = mode == "Sombre" || mode == "Système" || mode == "Personnalisé" ? mode : "Clair";
      IsDark = IsDarkMode(Mode);
      // Cleared first so no earlier artwork stays visible while a different image loads or when
      // the mode is not custom.
      PaneArtwork = null;
      int request = ++artworkRequest;
      if (IsCustom && customOptions.UseImage) {
        // The cached bitmap is reused only for the same path; the brush is rebuilt because
        // placement may have changed.
        if (artworkImage != null && customOptions.ImagePath == artworkPath) PaneArtwork = CustomThemeOptions.Artwork(artworkImage, customOptions.Placement);
        else LoadArtwork(owner, customOptions, request);
      }
      // Must run after Mode, IsDark and customColor are set, since PaletteColor reads all three.
      foreach (var item in entries) item.Value.Color = PaletteColor(item.Key);
      // Keep legacy local background/surface resources in sync too.
      foreach (var pair in new[] {
        new[] { "AppBg", "#F4F6FA" }, new[] { "SurfaceBrush", "#FFFFFF" }, new[] { "MutedSurfaceBrush", "#F5F7FA" },
        new[] { "SidebarBrush", "#ECF0F5" }, new[] { "ChromeBrush", "#E9EEF4" }, new[] { "BorderBrush", "#DCE3EB" },
        new[] { "TextBrush", "#192C43" }, new[] { "MutedTextBrush", "#64748B" }}) {
        // The same bound brush goes into both dictionaries, so both follow later palette changes.
        owner.Resources[pair[0]] = Brush(pair[1]);
        if (System.Windows.Application.Current != null) System.Windows.Application.Current.Resources[pair[0]] = Brush(pair[1]);
      }
      // A gently tinted light-blue selection in light mode, while dark mode
      // keeps contrast.
      System.Windows.Media.SolidColorBrush selection = new System.Windows.Media.SolidColorBrush(Parse(UseSystemDarkPalette ? "#42464B" : IsDark ? "#35516B" : "#D9EAF6"));
      System.Windows.Media.SolidColorBrush selectionText = new System.Windows.Media.SolidColorBrush(Parse(IsDark ? "#FFFFFF" : "#192C43"));
      owner.Resources["SelectionBrush"] = selection; owner.Resources["SelectionTextBrush"] = selectionText;
      System.Windows.Media.SolidColorBrush star = new System.Windows.Media.SolidColorBrush(Parse(IsDark ? "#FFD54F" : "#D9A000"));
      owner.Resources["StarBrush"] = star;
      if (System.Windows.Application.Current != null) System.Windows.Application.Current.Resources["StarBrush"] = star;
      if (System.Windows.Application.Current != null) { System.Windows.Application.Current.Resources["SelectionBrush"] = selection; System.Windows.Application.Current.Resources["SelectionTextBrush"] = selectionText; }
      if (System.Windows.Application.Current != null) { var appBrushes = System.Windows.Application.Current.Resources;
        // Overriding the system colour keys makes standard controls that use them pick up the
        // themed palette.
        appBrushes[SystemColors.WindowBrushKey] = Brush("#FFFFFF"); appBrushes[SystemColors.WindowTextBrushKey] = Brush("#192C43");
        appBrushes[SystemColors.ControlBrushKey] = Brush("#F5F7FA"); appBrushes[SystemColors.ControlTextBrushKey] = Brush("#192C43");
        appBrushes[SystemColors.MenuBrushKey] = Brush("#FFFFFF"); appBrushes[SystemColors.MenuTextBrushKey] = Brush("#192C43"); }
      // Skin is independent of Light/Dark and keeps geometry separate from
      // colours.
      InterfaceSkin = ControlSkin.Normalize(skin ?? InterfaceSkin);
      // The skin receives IsDark, so it runs after the palette is resolved.
      ControlSkin.Apply(owner, InterfaceSkin, IsDark);
      // Raised synchronously; artwork still loading raises Changed again once it arrives.
      if (Changed != null) Changed();
    }
    /// <summary>
    /// A null look, empty colour or unparseable colour gives the palette's white brush. Angle 90
    /// runs the gradient top to bottom, so "Couleur → blanc" starts with the tab colour at the top.
    /// </summary>
    public static System.Windows.Media.Brush TabBrush(TabAppearance look) {
      if (look == null || string.IsNullOrEmpty(look.Color)) return Brush("#FFFFFF");
      System.Windows.Media.Color tabBase;
      try { tabBase = Parse(look.Color); } catch { return Brush("#FFFFFF"); }
      switch (look.Gradient) {
        case "Couleur → blanc": return new System.Windows.Media.LinearGradientBrush(tabBase, System.Windows.Media.Colors.White, 90);
        case "Blanc → couleur": return new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Colors.White, tabBase, 90);
        default: return new System.Windows.Media.SolidColorBrush(tabBase);
      }
    }
    internal static string InterfaceSkin { get; private set; }
    static async void LoadArtwork(Window owner, CustomThemeOptions options, int request) {
      // Decoding runs off the UI thread. With ConfigureAwait(false) the continuation may resume
      // elsewhere, so the UI state below is touched only through the dispatcher.
      System.Windows.Media.Imaging.BitmapSource image = await System.Threading.Tasks.Task.Run(() => CustomThemeOptions.LoadImage(options.ImagePath)).ConfigureAwait(false);
      // A failed load leaves PaneArtwork null and raises no Changed.
      if (image == null || owner.Dispatcher.HasShutdownStarted) return;
      try {
        await owner.Dispatcher.InvokeAsync(() => {
          // Checked on the UI thread, where Apply increments the counter, so a newer Apply always
          // wins.
          if (request != artworkRequest) return;
          artworkImage = image; artworkPath = options.ImagePath;
          PaneArtwork = CustomThemeOptions.Artwork(image, options.Placement);
          if (Changed != null) Changed();
        });
      } catch (System.Threading.Tasks.TaskCanceledException) { }
    }
  }
}

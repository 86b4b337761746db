/*
 * Builds the 3D materials, cached bitmaps and text patterns for a gallery slideshow, plus the
 * layered relief drawn over a photo and the opening title card. AddRelief takes the stacked levels
 * for a photo, turns each level into several ReliefParts that AddReliefPart adds to the panel, and
 * files the resulting ReliefLayer under its picture index. UpdateRelief later reads that picture's
 * amount from ReliefAmounts and slides, fades and shows the parts to match. SlideshowTitle holds
 * the card's settings, clamps its timing and fade, and caches its decoded logo and decoration per
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Windows.UI.ViewManagement;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace ExplorateurPlus {
internal sealed partial class SlideshowGallery : Grid {
  /// <summary>
  /// Derives two unit directions in panel space by sending offset points through the point mapping:
  /// outward is the step from depth to depth plus one at mid-height, and down is the step one unit
  /// lower. Each level s yields five parts: a shadow at level s+0.02 that also falls 1.2 units
  /// down, three darkened cutouts at s+0.3, s+0.6 and s+0.85, and a white cutout at s+1. A layer
  /// stored earlier under the same index is replaced before the first update.
  /// </summary>
  private void AddRelief(Model3DGroup panel, Func<double, double, double, Point3D> point, BitmapSource photo, int index, double halfWidth, double bottom, double top, double depth) {
    var levels = LevelsFor(photo);
    if (levels.Cutouts.Count == 0) return;
    var height = (bottom + top) / 2;
    var origin = point(0, height, depth + 0.0006);
    var outward = point(0, height, depth + 0.0006 + 1.0) - origin;
    var down = point(0, height - 1.0, depth + 0.0006) - origin;
    outward.Normalize(); down.Normalize();
    var layer = new ReliefLayer { Index = index, Outward = outward, Down = down };
    for (var s = 0; s < levels.Cutouts.Count; s++) {
      var shadow = CoverMesh(point, levels.ShadowCover[s], halfWidth, bottom, top, depth + 0.0006);
      var shade = CoverMesh(point, levels.CutoutCover[s], halfWidth, bottom, top, depth + 0.0006);
      AddReliefPart(panel, layer, shadow, levels.Shadows[s], Colors.White, s + 0.02, 1.2);
      // Three darkened copies between consecutive levels, each a fraction of a level deeper.
      foreach (var tint in new[] { 0.3, 0.6, 0.85 }) {
        var f = (double)tint;
        AddReliefPart(panel, layer, shade, levels.Cutouts[s], Color.FromRgb(112, 104, 96), s + f, 0);
      }
      AddReliefPart(panel, layer, shade, levels.Cutouts[s], Color.FromRgb(255, 255, 255), s + 1, 0);
    }
    reliefLayers[index] = layer;
    UpdateRelief(layer);
  }

  // One part is a sheet filled by the bitmap under a uniform transparency, added to layer.Parts.
  private static void AddReliefPart(Model3DGroup panel, ReliefLayer layer, Geometry3D geometry, BitmapSource bitmap, Color tint, double level, double fall) {
    // Opacity starts at 0 and the model gets no material, so the part stays invisible until
    // UpdateRelief shows it. The absolute 0..1 viewport stretches the bitmap across the sheet's
    // texture coordinates.
    var brush = new ImageBrush(bitmap) {
      Stretch = Stretch.Fill, Opacity = 0, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1)
    };
    // Material is kept on the part because UpdateRelief clears the model's material to hide it and
    // must be able to put it back.
    var part = new ReliefPart { Material = new DiffuseMaterial(brush) { Color = tint }, Brush = brush, Shift = new TranslateTransform3D(), Base = level, Fall = fall };
    part.Model = new GeometryModel3D(geometry, null) { Transform = part.Shift };
    layer.Parts.Add(part);
    panel.Children.Add(part.Model);
  }

  private void UpdateRelief() { foreach (var layer in reliefLayers.Values) UpdateRelief(layer); }
  private void UpdateRelief(ReliefLayer layer) {
    if (!ReliefAmounts.TryGetValue(layer.Index, out var amount)) amount = 0;
    // The amount is clamped to 0..1 and rounded to four decimals, so tiny changes compare equal
    // and skip the whole loop.
    amount = Math.Round(Math.Max(0, Math.Min(1, amount)), 4);
    if (amount == layer.Amount) return;
    layer.Amount = amount;
    var scale = amount * reliefStep;
    for (var i = 0; i < layer.Parts.Count; i++) {
      var part = layer.Parts[i];
      // Staggered: part k stays hidden until the amount crosses its threshold.
      if (amount <= ReliefPartThreshold * (i + 1) / layer.Parts.Count) {
        if (part.Model.Material != null) { part.Model.Material = part.Model.BackMaterial = null; }
        continue;
      }
      // Offset grows linearly with the amount: a part with Base 1.3 and Fall 0 at amount 0.5 moves
      // 0.65 times reliefStep along the outward direction.
      var drop = layer.Outward * (part.Base * scale) + layer.Down * (part.Fall * scale);
      part.Shift.OffsetX = drop.X; part.Shift.OffsetY = drop.Y; part.Shift.OffsetZ = drop.Z;
      part.Brush.Opacity = amount;
      // Setting BackMaterial as well keeps the sheet visible from behind.
      if (part.Model.Material == null) part.Model.Material = part.Model.BackMaterial = part.Material;
    }
  }

  /// <summary>
  /// When relief is off, nothing is computed and an already-completed task is returned; otherwise
  /// LevelsFor runs on the thread pool and its result is discarded.
  /// </summary>
  private Task PrepareRelief(BitmapSource photo) {
    if (!relief) return Task.FromResult(0);
    return Task.Run(() => { LevelsFor(photo); });
  }

  private static readonly BitmapSource reference = ReadResource("GalleryReference.png");
  private static readonly BitmapSource doorImage = ReadResource("GalleryDoor.png");
  /// <summary>
  /// Crop of the door image: 514 pixels wide by 1113 tall, starting at x 10 and y 11.
  /// </summary>
  private static readonly Int32Rect doorCrop = new Int32Rect(10, 11, 514, 1113);

  /// <summary>
  /// Five shadow materials, for shapes 0 through 4, each drawn only the first time it is read.
  /// </summary>
  private static readonly Lazy<Material>[] shadowShapes = Enumerable.Range(0, 5).Select(
      shape => new Lazy<Material>(() => BitmapMaterial(BackroomsShadow.Draw(shape)))).ToArray();
  internal static readonly Color DefaultFrameColor = Color.FromRgb(153, 113, 65);
  private static readonly Material objectStandSide = Paint(Color.FromRgb(85, 77, 65));
  private static readonly Material objectStandFront = Paint(Color.FromRgb(115, 104, 85));
  private static readonly Material objectStandTop = Paint(Color.FromRgb(149, 135, 111));
  private static readonly Material footShadow = SlideshowBlender.Tag(BitmapMaterial(ObjectCutout.FootShadow), "painted-shadow");
  private static readonly Material copperEdge = Paint(Color.FromRgb(106, 74, 46));
  private static readonly Material copperTop = Paint(Color.FromRgb(172, 136, 88));
  private static readonly Material darkFloor = Paint(Color.FromRgb(45, 45, 46));
  private static readonly Material galleryLight = Paint(Color.FromRgb(255, 246, 228));
  private static readonly BitmapSource haloBitmap = GalleryHalo();
  private static readonly Material warmHalo = BitmapMaterial(haloBitmap);
  private static readonly Material track = Paint(Color.FromRgb(49, 50, 53));
  private static readonly Material lamp = Paint(Color.FromRgb(255, 249, 229));
  private static readonly Material copper = Paint(Color.FromRgb(177, 110, 75));
  private static readonly Material parquet = Texture(
      new Rect(0.08, 0.78, 0.78, 0.20), new Rect(0, 0, 0.5, 0.15), Color.FromRgb(172, 116, 65), 0.85);
  /// <summary>
  /// Matches a "height x width" size with optional cm, mm or m after either number and a point or
  /// comma as decimal mark; "120 x 80,5 cm" gives height 120, width 80,5 and b "cm". The lookbehind
  /// stops a match from starting inside a longer number.
  /// </summary>
  private static readonly Regex dimensions = new Regex(
      @"(?<![\d.,])(?<height>\d+(?:[.,]\d+)?)\s*(?<a>cm|mm|m)?\s*[x×]\s*(?<width>\d+(?:[.,]\d+)?)\s*(?<b>cm|mm|m)?(?=\W|$)",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
  private static readonly Material roundLight = MakeRoundLight();
  /// <summary>
  /// Matches a first or last keyword, French or English, between tildes, as in "~ first ~".
  /// </summary>
  private static readonly Regex placeTokens = new Regex(
      @"~\s*(premi[eèÈ]re?|first|derni[eèÈ]re?|last)\s*~",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  /// <summary>
  /// Matches whole words meaning reserved or sold in French or English, with optional feminine e
  /// and plural s.
  /// </summary>
  private static readonly Regex saleWords = new Regex(
      @"\b(?:r[eéÉ]serv[eéÉ]e?s?|reserved|vendue?s?|sold)\b",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  /// <summary>
  /// Strips separator runs from either end of a string; a closing parenthesis is only removed at
  /// the start, so a trailing ")" survives.
  /// </summary>
  private static readonly Regex looseSeparators = new Regex(@"^[\s\-–—,;:/|·•()]+|[\s\-–—,;:/|·•(]+$");
  private static readonly Dictionary<string, Material> saleSashes = new Dictionary<string, Material>();
  private static readonly Material dimCircularFloor = Paint(Color.FromRgb(17, 17, 18));
  /// <summary>
  /// Takes the bitmap out of the parquet material; the casts throw if parquet is not a
  /// DiffuseMaterial over an ImageBrush.
  /// </summary>
  private static readonly Lazy<Material> dimParquet = new Lazy<Material>(() => DarkMaterial((BitmapSource)((ImageBrush)((DiffuseMaterial)parquet).Brush).ImageSource, 0.66, null));
  private static readonly Model3DGroup wallSpot = BuildWallSpot(true);
  private static readonly Model3DGroup unlitWallSpot = BuildWallSpot(false);
  // Flat luminous glow behind a spot: the halo bitmap as an emissive material.
  private static readonly Lazy<Material> backroomsSpotHalo = new Lazy<Material>(() => {
    var glow = new EmissiveMaterial(new ImageBrush(haloBitmap) { Stretch = Stretch.Fill });
    // Freezing makes the shared material read-only, which lets it be used from any thread.
    glow.Freeze();
    return glow;
  });
  // A fainter version of the same glow.
  private static readonly Lazy<Material> softBackroomsSpotHalo = new Lazy<Material>(() => {
    var glow = new EmissiveMaterial(new ImageBrush(haloBitmap) { Stretch = Stretch.Fill, Opacity = 0.45 });
    glow.Freeze();
    return glow;
  });
  /// <summary>
  /// Entries vanish with their source bitmap, so lit variants, keyed by string, are not kept alive
  /// by this cache.
  /// </summary>
  private static readonly ConditionalWeakTable<BitmapSource, Dictionary<string, BitmapSource>> litPhotos = new ConditionalWeakTable<BitmapSource, Dictionary<string, BitmapSource>>();
  /// <summary>
  /// The four lists run in parallel by level: AddRelief reads index s from each for every s below
  /// Cutouts.Count.
  /// </summary>
  private sealed class ReliefLevels {
    internal readonly List<BitmapSource> Cutouts = new List<BitmapSource>();
    internal readonly List<BitmapSource> Shadows = new List<BitmapSource>();
    internal readonly List<List<Rect>> CutoutCover = new List<List<Rect>>();
    internal readonly List<List<Rect>> ShadowCover = new List<List<Rect>>();
  }
  private static readonly ConditionalWeakTable<BitmapSource, ReliefLevels> reliefCache = new ConditionalWeakTable<BitmapSource, ReliefLevels>();

  private sealed class OpticalSurface {
    internal GeometryModel3D Model;
    internal Rect3D Bounds;
    internal Material Standard;
    internal Material Detailed;
    internal Func<Material> BuildDetail;
    internal Func<Material> RebuildLight;
    internal Predicate<int> ContainsSpot;
  }

  private sealed class LitSurface {
    internal int Spot; internal OpticalSurface Surface; internal Material Lit, Unlit;
  }

  /// <summary>
  /// Target point, surface normal and radius for aiming a spot.
  /// </summary>
  internal sealed class SpotAim { internal Point3D Target; internal Vector3D Normal; internal double Radius; }
  /// <summary>
  /// Base is the distance outward in relief levels and Fall the distance down, both scaled by
  /// amount times reliefStep.
  /// </summary>
  private sealed class ReliefPart {
    internal GeometryModel3D Model; internal Material Material; internal Brush Brush;
    internal TranslateTransform3D Shift; internal double Base, Fall;
  }
  // One picture's relief stack. Amount starts negative so the first update always applies.
  private sealed class ReliefLayer {
    internal int Index;
    internal Vector3D Outward, Down;
    internal readonly List<ReliefPart> Parts = new List<ReliefPart>();
    internal double Amount = -1;
  }

  // Every diffuse material in a material, descending into groups.
  private static IEnumerable<DiffuseMaterial> Diffuses(Material material) {
    if (material is DiffuseMaterial diffuse) {
      yield return diffuse;
      yield break;
    }
    if (material is MaterialGroup group) {
      foreach (var child in group.Children)
        foreach (var inner in Diffuses(child)) yield return inner;
    }
  }
}
/// <summary>
/// Settings for the slideshow's opening card, with derived timing and cached images.
/// </summary>
public sealed class SlideshowTitle {
  // A hard ceiling on the opening card's length.
  internal const int MaximumSeconds = 30;
  internal bool HasText { get { return ShowText && !string.IsNullOrWhiteSpace(Text); } }
  /// <summary>
  /// Reading Logo or Decoration may decode an image, so this check can touch the disk.
  /// </summary>
  internal bool HasContent { get { return HasText || Logo != null || Decoration != null; } }
  /// <summary>
  /// Zero when there is nothing to show, otherwise Seconds clamped to 1..30: 0.5 gives 1 and 45
  /// gives 30.
  /// </summary>
  internal double Duration { get { return HasContent ? Math.Max(1, Math.Min(MaximumSeconds, Seconds)) : 0; } }
  public bool Glow;
  public int Fill;
  public int Motion;
  /// <summary>
  /// NaN means use the default 22; other values are clamped to 5..40.
  /// </summary>
  internal double LogoSize { get { return double.IsNaN(LogoSizePercent) ? 22 : Math.Max(5, Math.Min(40, LogoSizePercent)); } }
  // Decode once per path, not per frame.
  private readonly CardImage logo = new CardImage(path => SlideshowVideo.Decode(path, 1600));
  private readonly CardImage decoration = new CardImage(LoadDecoration);

  // The lock keeps a second thread from reading a half-published (path, image) pair.
  private sealed class CardImage {
    private readonly Func<string, BitmapSource> decode;
    private string loadedPath;
    private BitmapSource image;
    private readonly object gate = new object();
    internal CardImage(Func<string, BitmapSource> decode) { this.decode = decode; }

    internal BitmapSource Read(string path) {
      lock (gate) {
        // A decode runs only when the path changes, compared ordinally; a null result is cached
        // too, so a failed decode is not retried until the path changes.
        if (!string.Equals(loadedPath, path, StringComparison.Ordinal)) {
          // Decoding happens under the lock, so concurrent readers wait rather than decode twice.
          image = string.IsNullOrEmpty(path) ? null : decode(path);
          loadedPath = path;
        }
        return image;
      }
    }

    internal void Cache(string path, BitmapSource source) {
      lock (gate) { loadedPath = path; image = source; }
    }
  }
  internal BitmapSource Logo { get { return logo.Read(LogoPath); } }
  internal BitmapSource Decoration { get { return decoration.Read(DecorationPath); } }

  // Prime the cache from an already-decoded image so the path is not read again.
  internal void CacheLogo(BitmapSource image) { logo.Cache(LogoPath, image); }
  internal void CacheDecoration(BitmapSource image) { decoration.Cache(DecorationPath, image); }

  /// <summary>
  /// Decodes with 1920 as the size argument, then crops the artwork; a null decode stays null.
  /// </summary>
  internal static BitmapSource LoadDecoration(string path) {
    var source = SlideshowVideo.Decode(path, 1920);
    return source == null ? null : ImageTransparency.CropArtwork(source, 1);
  }
  public string LogoPath;
  public string DecorationPath;
  public string Text = "";
  public bool ShowText = true;
  public string Color = "#FFFFFF";
  public double Opacity = 0.9;
  public double Seconds = 4.0;
  public string Outline = "#000000";
  public string Background = "#000000";
  public string Font = "Segoe UI";
  public double FontSize = 72.0;
  public bool Fade = true;
  public double LogoSizePercent = 22.0;
  public int DecorationSizePercent = 100;
  public int DecorationPosition = 1;

  /// <summary>
  /// A stored opening card wins as is; otherwise one is built from the older single title fields.
  /// </summary>
  public static SlideshowTitle From(Preferences p) {
    return p.SlideshowOpeningCard ?? new SlideshowTitle {
      Text = p.SlideshowTitleText ?? "",
      Color = CustomThemeOptions.IsHex(p.SlideshowTitleColor) ? p.SlideshowTitleColor : "#FFFFFF",
      Opacity = p.SlideshowTitleOpacity <= 0 ? 0.9 : Math.Max(0.1, Math.Min(1, p.SlideshowTitleOpacity / 100.0)),
      Seconds = p.SlideshowTitleSeconds <= 0 ? 4 : Math.Min(MaximumSeconds, p.SlideshowTitleSeconds)
    };
  }

  /// <summary>
  /// Returns 0 outside the card's time, 1 when fading is off, otherwise a ramp over an envelope of
  /// min(0.8, Duration/4). With Duration 4 the envelope is 0.8, so t 0.4 gives 0.5, t 2 gives 1 and
  /// t 3.8 gives 0.25; with fadeIn false only the end ramps.
  /// </summary>
  internal double FadeAt(double time, bool fadeIn = true) {
    if (time < 0 || time >= Duration) return 0;
    if (!Fade) return 1;
    var envelope = Math.Min(0.8, Duration / 4.0);
    return Math.Min(1, (fadeIn ? Math.Min(time, Duration - time) : Duration - time) / envelope);
  }

  internal Brush FillBrush() {
    var ink = DecodeColor(Background, Colors.Black);
    switch (Fill) {
      // An angle of 90 runs the gradient top to bottom, so the background colour is at the top and
      // white at the bottom; cases 2 to 4 swap ends or use black, and any other value is solid.
      case 1: return new LinearGradientBrush(ink, Colors.White, 90);
      case 2: return new LinearGradientBrush(Colors.White, ink, 90);
      case 3: return new LinearGradientBrush(ink, Colors.Black, 90);
      case 4: return new LinearGradientBrush(Colors.Black, ink, 90);
      default: return new SolidColorBrush(ink);
    }
  }

  internal static Color DecodeColor(string value, Color fallback) {
    // Only strings passing the hex check reach ColorConverter; anything else returns the fallback.
    return CustomThemeOptions.IsHex(value) ? (Color)ColorConverter.ConvertFromString(value) : fallback;
  }
}
}

/*
 * Renders a walk-through 3D picture gallery as a WPF Grid, placing a Viewport3D inside a black
 * Border with a timecode label drawn on top. Every scene group hangs from one world group, under
 * an ambient light whose colour Clear resets to white. Reset installs a layout and the paintings;
 * Clear drops them along with the per-painting caches, which are keyed by painting index. The
 * Blender export methods reuse the room and panel geometry, tagging backroom lights with positive
 * indices and a panel's emissive surfaces with negative ones.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ExplorateurPlus
{
	internal sealed partial class SlideshowGallery : Grid
	{
		const double Wall = 2.85;

		/// <summary>
		/// Used as the camera's far plane, so geometry farther than 128 units from the camera is
		/// clipped.
		/// </summary>
		const double RoomReach = 128;

		const double ArtworkReach = 30;

		const double NearPlane = 0.1;

		/// <summary>
		/// Replaces NearPlane whenever Reset receives a layout that has Backrooms.
		/// </summary>
		const double BackroomsNearPlane = 0.35;

		const double StraightSectionLength = 8;

		const double CameraWallMargin = 0.25;

		const double AdvancedWallLight = 0.45;

		const double LowerBlack = 1.03, LowerFade = 1.34, UpperFade = 1.78, UpperBlack = 2.04;

		const int StairGlowSteps = 96;

		readonly Viewport3D viewport;

		readonly Border cameraImage;

		readonly PerspectiveCamera camera = new PerspectiveCamera { FieldOfView = 66, NearPlaneDistance = NearPlane, FarPlaneDistance = RoomReach };

		/// <summary>
		/// The constructor adds these to the world after the ambient light, in the order room,
		/// backrooms wall lighting, mysteryShadow, then artwork.
		/// </summary>
		readonly Model3DGroup room = new Model3DGroup(), artwork = new Model3DGroup(), mysteryShadow = new Model3DGroup();

		readonly Dictionary<int, Model3DGroup> panels = new Dictionary<int, Model3DGroup>();

		readonly HashSet<int> loaded = new HashSet<int>();

		readonly TextBlock timecodeText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 17 };

		readonly Border timecode = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(12), Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(4), IsHitTestVisible = false, Visibility = Visibility.Collapsed };

		long timecodeSeconds = -1;

		readonly Dictionary<int, Model3DGroup> roomSections = new Dictionary<int, Model3DGroup>();

		readonly Dictionary<int, BitmapSource> residentPhotos = new Dictionary<int, BitmapSource>();

		readonly Dictionary<int, Tuple<Material, double>> plaqueCache = new Dictionary<int, Tuple<Material, double>>();

		/// <summary>
		/// NaN until set elsewhere; Clear puts it back to NaN.
		/// </summary>
		double artworkDepth = double.NaN;

		GalleryMotionBlur motionBlur;

		readonly AmbientLight ambient = new AmbientLight(Colors.White);

		Material wall, frameShadow;

		bool warmLighting, dimLighting, artworkSpots, advancedSpots;

		int roomFirst = int.MinValue, roomEnd = int.MinValue;

		Material ceilingSurface, innerWall, endWall;

		bool wallContinuous, ceilingContinuous, floorContinuous;

		Material floorSurface, floorHd;

		bool customFloorTexture;

		BitmapSource litWallSource, litWallHd;

		Material wallHd, innerWallHd, ceilingHd;

		Material frameHorizontal, frameVertical, frameSide, frameTop, frameBacking;

		int shadowDensity;

		SlideshowCommentOptions plaqueTitle, plaqueComment;

		/// <summary>
		/// Holds photos that survive a Reset called with keepPhotos; Clear empties it, and Reset
		/// then refills it.
		/// </summary>
		readonly Dictionary<int, BitmapSource> carriedPhotos = new Dictionary<int, BitmapSource>();

		readonly Dictionary<Model3DGroup, List<OpticalSurface>> roomOptics = new Dictionary<Model3DGroup, List<OpticalSurface>>();

		readonly Dictionary<Model3DGroup, List<OpticalSurface>> artworkOptics = new Dictionary<Model3DGroup, List<OpticalSurface>>();

		/// <summary>
		/// A ConditionalWeakTable does not keep its Material keys alive, so an entry goes away once
		/// its material is no longer referenced.
		/// </summary>
		readonly ConditionalWeakTable<Material, Material[]> softness = new ConditionalWeakTable<Material, Material[]>();

		GalleryLayout layout;

		GalleryArtwork[] items;

		double cameraDepth;

		Point3D backroomsCamera, backroomsPanels;

		GeometryModel3D[] backroomsLights;

		double focusDepth = 4, focusTolerance = 2;

		bool depthOfField;

		int focusIntensity;

		/// <summary>
		/// Any exception while reading or normalizing the System.Comment property yields an empty
		/// string rather than propagating.
		/// </summary>
		internal Func<string, string> CommentProperty = path => {
			try { return ItemComments.Normalize(NativeProperties.Single(path, "System.Comment")); }
			catch (Exception) { return ""; }
		};

		/// <summary>
		/// -1 means no outage; BlenderFrame reports ceilingOutage + 1 and -spotOutage - 1, so -1
		/// becomes 0 in both, and a spotOutage of 2 becomes -3.
		/// </summary>
		int currentDarkness, spotOutage = -1, ceilingOutage = -1;

		readonly Model3DGroup backroomsWallLighting = new Model3DGroup();

		readonly Dictionary<int, GeometryModel3D> backroomsSpotHalos = new Dictionary<int, GeometryModel3D>();

		readonly Dictionary<int, LitSurface> litArtworks = new Dictionary<int, LitSurface>();

		readonly HashSet<int> darkSpots = new HashSet<int>();

		SpotAim exportSpotAim;

		SlideshowGalleryAppearance surfaceAppearance;

		BitmapSource surfaceWall, surfaceCeiling, surfaceFloor;

		double floorAmbient = 1;

		double dimAmbientStrength;

		byte backroomsExposure = 255;

		bool[] darkLamps;

		readonly Dictionary<Tuple<int, Point>, Tuple<int[], int[]>> floorOrders = new Dictionary<Tuple<int, Point>, Tuple<int[], int[]>>();

		Model3DGroup backroomsStairs;

		readonly List<Tuple<GeometryModel3D, Material, Material>> stairSurfaces = new List<Tuple<GeometryModel3D, Material, Material>>();

		readonly Dictionary<Tuple<Material, int>, Material> stairGlows = new Dictionary<Tuple<Material, int>, Material>();

		int stairGlowStep;

		bool relief;

		readonly Dictionary<int, ReliefLayer> reliefLayers = new Dictionary<int, ReliefLayer>();

		internal readonly Dictionary<int, double> ReliefAmounts = new Dictionary<int, double>();

		double reliefStep = 0.003;

		const int ReliefResolution = 900, ReliefShadowResolution = 450, ReliefNormalResolution = 1024, ReliefClasses = 4;

		const double ReliefNormalDepth = 7, ReliefPartThreshold = 0.06;

		/// <summary>
		/// Checked by ExportBlenderPanel after Place; it is cleared before and after each panel, so
		/// one panel's relief never reaches the next.
		/// </summary>
		Material exportReliefPicture;

		BitmapSource exportReliefNormal;

		/// <summary>
		/// Needs backroomsLights assigned, since its Length is read unguarded; Clear sets it to
		/// null.
		/// </summary>
		internal void ExportBlenderRoom(SlideshowBlender export, System.Threading.CancellationToken token)
		{
			// Lights get 1-based numbers, so the callback's 0 can mean a model that is not a
			// light.
			var lights = new Dictionary<GeometryModel3D, int>();
			for (var i = 0; i < backroomsLights.Length; i++)
				if (backroomsLights[i] != null)
					lights[backroomsLights[i]] = i + 1;
			foreach (Model3D child in room.Children)
			{
				// Cancellation is checked once per room child, before that child is exported.
				token.ThrowIfCancellationRequested();
				export.AddGeometry(child, Matrix3D.Identity, model => lights.TryGetValue(model, out var light) ? light : 0);
			}
		}

		/// <summary>
		/// Builds the panel in a throwaway group and exports it. Emissive surfaces are tagged
		/// -index - 1, so panel 0 gets -1 and never collides with room lights (positive) or plain
		/// geometry (0).
		/// </summary>
		internal void ExportBlenderPanel(SlideshowBlender export, int index, BitmapSource photo, System.Threading.CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			var group = new Model3DGroup();
			exportReliefPicture = null;
			exportReliefNormal = null;
			Place(group, index, photo, true);
			if (exportReliefPicture != null)
				export.AddNormalMap(exportReliefPicture, exportReliefNormal);
			exportReliefPicture = null;
			exportReliefNormal = null;
			export.AddGeometry(group, Matrix3D.Identity, model => SlideshowBlender.IsEmissive(model.Material) ? -index - 1 : 0);
			// Place registered optics for the throwaway group; removing them stops the exported
			// panel from lingering in artworkOptics.
			artworkOptics.Remove(group);
			var aim = TakeExportSpotAim();
			if (aim != null) {
				var direction = aim.Normal;
				direction.Normalize();
				// The spotlight sits one unit out along the normalized surface normal.
				var spotlight = aim.Target + direction * 1;
				// Height is 0.65 above the target, capped just under the ceiling: with Ceiling
				// 3.0, a target at Y 1.5 gives min(2.94, 2.15) = 2.15, while one at Y 2.5 gives
				// 2.94.
				spotlight.Y = Math.Min(Ceiling - ReliefPartThreshold, aim.Target.Y + 0.65);
				export.AddSpotAim(-index - 1, spotlight, aim.Target, aim.Radius);
			}
		}

		internal object BlenderFrame(SlideshowBlender export)
		{
			// Only the first child of mysteryShadow is exported, and it must be a GeometryModel3D
			// or the cast throws.
			object shadow = mysteryShadow.Children.Count == 0 ? null : export.Shadow((GeometryModel3D)mysteryShadow.Children[0]);
			return new { position = SlideshowBlender.Coords(camera.Position), look = SlideshowBlender.Coords(camera.LookDirection), up = SlideshowBlender.Coords(camera.UpDirection), fov = camera.FieldOfView, brightness = currentDarkness, ceiling = ceilingOutage + 1, spot = -spotOutage - 1, focus = focusDepth, shadow, dark = DarkBlenderLights(), ambient = floorAmbient };
		}

		/// <summary>
		/// Collapsing cameraImage also hides the viewport inside it, leaving only the timecode over
		/// a transparent background.
		/// </summary>
		internal void UseBlenderBackdrop()
		{
			Background = Brushes.Transparent;
			cameraImage.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Reads layout, so it throws between Clear and the next Reset.
		/// </summary>
		double Ceiling { get { return layout.Height; } }

		internal SlideshowGallery()
		{
			Background = Brushes.Black;
			var world = new Model3DGroup();
			world.Children.Add(ambient);
			world.Children.Add(room);
			world.Children.Add(backroomsWallLighting);
			world.Children.Add(mysteryShadow);
			world.Children.Add(artwork);
			// Hit testing is off, so mouse input falls through to the grid.
			viewport = new Viewport3D { Camera = camera, IsHitTestVisible = false, ClipToBounds = true };
			RenderOptions.SetBitmapScalingMode(viewport, BitmapScalingMode.HighQuality);
			viewport.Children.Add(new ModelVisual3D { Content = world });
			cameraImage = new Border { Child = viewport, Background = Brushes.Black, ClipToBounds = true };
			Children.Add(cameraImage);
			timecode.Child = timecodeText;
			// Added after cameraImage, so the grid draws the timecode above the 3D view.
			Children.Add(timecode);
		}

		internal void SetPreviewResolution(int divisor)
		{
			// A divisor of 1 or less removes caching; 2 renders the viewport at half scale.
			viewport.CacheMode = divisor <= 1 ? (CacheMode)null : new BitmapCache(1d / divisor);
		}

		internal static BitmapSource ReadResource(string resource)
		{
			using (var stream = typeof(SlideshowGallery).Assembly.GetManifestResourceStream(resource)) {
				// A missing resource yields null instead of throwing.
				if (stream == null) return null;
				var decoded = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
				// Row bytes are rounded up from bits: 3 pixels at 24 bpp give (72 + 7) / 8 = 9
				// bytes.
				var stride = (decoded.PixelWidth * decoded.Format.BitsPerPixel + 7) / 8;
				var pixels = new byte[stride * decoded.PixelHeight];
				decoded.CopyPixels(pixels, stride, 0);
				// The pixels are copied into a new bitmap, so the result does not depend on the
				// stream closed by the using block; freezing it lets other threads read it.
				var source = BitmapSource.Create(decoded.PixelWidth, decoded.PixelHeight, decoded.DpiX, decoded.DpiY, decoded.Format, decoded.Palette, pixels, stride);
				source.Freeze();
				return source;
			}
		}

		internal static Material Paint(Color color)
		{
			var material = new DiffuseMaterial(new SolidColorBrush(color));
			material.Freeze();
			return material;
		}

		static Material Texture(Rect crop, Rect tiles, Color color, double opacity)
		{
			// With no reference image the material falls back to a flat colour.
			if (reference == null) return Paint(color);
			var drawing = new DrawingVisual();
			var full = new Rect(0, 0, 768, 768);
			using (var context = drawing.RenderOpen()) {
				// The flat colour is drawn first, so the tiled crop blends over it at the given
				// opacity.
				context.DrawRectangle(new SolidColorBrush(color), null, full);
				context.DrawRectangle(new ImageBrush(reference) {
					Viewbox = crop,
					Viewport = tiles,
					TileMode = TileMode.FlipXY,
					Stretch = Stretch.Fill,
					Opacity = opacity
				}, null, full);
			}
			// The drawing is baked at 768 by 768, matching the full rectangle drawn above.
			return BitmapMaterial(Bake(drawing, 768, 768));
		}

		internal void Clear()
		{
			ClearMotionBlur();
			layout = null;
			items = null;
			// Both outages return to -1, which means none.
			spotOutage = ceilingOutage = -1;
			backroomsLights = null;
			ClearFloorLighting();
			ClearMysteryShadow();
			backroomsWallLighting.Children.Clear();
			backroomsSpotHalos.Clear();
			litArtworks.Clear();
			reliefLayers.Clear();
			ambient.Color = Colors.White;
			ClearRoom();
			artworkDepth = double.NaN;
			artworkOptics.Clear();
			artwork.Children.Clear();
			panels.Clear();
			loaded.Clear();
			residentPhotos.Clear();
			plaqueCache.Clear();
			carriedPhotos.Clear();
		}

		internal void Reset(GalleryLayout roomLayout, GalleryArtwork[] paintings, bool keepPhotos = false)
		{
			var preserved = new Dictionary<int, BitmapSource>();
			// Photos are kept only when the same array instance is passed again; an equal but
			// distinct array discards them.
			if (keepPhotos && items == paintings) {
				foreach (var photo in carriedPhotos)
					if (photo.Value != null)
						preserved[photo.Key] = photo.Value;
				// Resident photos are copied second, so they win over carried ones with the same
				// index.
				foreach (var photo in residentPhotos)
					if (photo.Value != null)
						preserved[photo.Key] = photo.Value;
			}
			// Clear empties carriedPhotos, which is why the preserved photos are collected before
			// it runs and copied back after.
			Clear();
			foreach (var photo in preserved)
				carriedPhotos.Add(photo.Key, photo.Value);
			layout = roomLayout;
			items = paintings;
			camera.NearPlaneDistance = roomLayout != null && roomLayout.Backrooms != null ? BackroomsNearPlane : NearPlane;
		}

		/// <summary>
		/// Circular rooms default to a dark grey floor, and all other rooms to a brown one.
		/// </summary>
		internal static Color DefaultFloorColor(bool circular) { return circular ? Color.FromRgb(45, 45, 46) : Color.FromRgb(172, 116, 65); }
	}
}

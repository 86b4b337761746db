/*
 * Builds and restyles the 3D gallery room from appearance settings and wall, ceiling and floor
 * textures. StyleSurfaces bakes colours, textures and lighting overlays into bitmaps through
 * SurfaceBitmap and Bake, and stores the results as material fields. It then either builds a
 * backrooms scene once, or clears the room and adds the rear wall and entrance of a straight
 * gallery. UpdateRoom later streams 8-unit sections of wall, floor and ceiling in and out around
 * the camera's z position, using those fields. Because ClearRoom resets the section cache, each
 * restyle makes the next UpdateRoom rebuild every visible section with the new materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal sealed partial class SlideshowGallery : Grid
    {
        /// <summary>
        /// Restyles every room surface. The order matters: the lighting and relief flags are
        /// compared with their previous values before they are overwritten, and the fields that
        /// SurfaceBitmap reads (warmLighting, dimLighting) are set before any bitmap is baked.
        /// </summary>
        internal void StyleSurfaces(SlideshowGalleryAppearance appearance,
            BitmapSource wallTexture, BitmapSource ceilingTexture,
            BitmapSource floorTexture = null, int? timelineDarkness = null)
        {
            surfaceAppearance = appearance;
            surfaceWall = wallTexture;
            surfaceCeiling = ceilingTexture;
            surfaceFloor = floorTexture;
            // Warm lighting is ignored while dim lighting is on, and advanced spots count only
            // when artwork spots are on.
            bool warmLighting = appearance.WarmLighting && !appearance.DimLighting,
                artworkSpots = appearance.HasArtworkSpots,
                advancedSpots = artworkSpots && appearance.AdvancedSpots;
            // Reads the fields from the previous call, so the panels are rebuilt only when a
            // lighting mode, depth of field or relief actually changed; on the first call it
            // compares against the fields' defaults.
            bool rebuildPanels = this.warmLighting != warmLighting
                || this.dimLighting != appearance.DimLighting
                || this.artworkSpots != artworkSpots
                || this.advancedSpots != advancedSpots
                || depthOfField != appearance.DepthOfField
                || relief != appearance.Relief;
            relief = appearance.Relief;
            // ReliefDepth is in thousandths, so a depth of 25 gives a step of 0.025. On a change,
            // every cached relief layer gets Amount -1 before UpdateRelief runs, and the panels
            // are rebuilt only if relief is on.
            if (reliefStep != appearance.ReliefDepth / 1000.0)
            {
                if (relief) rebuildPanels = true;
                reliefStep = appearance.ReliefDepth / 1000.0;
                foreach (ReliefLayer cached in reliefLayers.Values) cached.Amount = -1;
                UpdateRelief();
            }
            depthOfField = appearance.DepthOfField;
            focusIntensity = appearance.FocusIntensity;
            dimLighting = appearance.DimLighting;
            this.artworkSpots = artworkSpots;
            this.advancedSpots = advancedSpots;
            // Backrooms layouts use their own flicker setting; when spots or flicker are off,
            // SetSpotOutage(-1) is called.
            bool spotFlicker = layout.Backrooms == null ? appearance.SpotFlicker : appearance.BackroomsWallSpotFlicker;
            if (!this.artworkSpots || !spotFlicker) SetSpotOutage(-1);
            // A timeline darkness overrides the configured ambient level. With dim lighting and
            // darkness 3, dimAmbientStrength is (9-3)/9 ≈ 0.67; it is 0 whenever dim lighting is
            // off.
            currentDarkness = timelineDarkness ?? appearance.AmbientLevel;
            dimAmbientStrength = dimLighting ? (9 - currentDarkness) / 9.0 : 0;
            this.warmLighting = warmLighting;
            // "single" tiling stretches one texture over the whole room length instead of
            // repeating it in each section.
            wallContinuous = appearance.WallTextureTiling == "single";
            ceilingContinuous = appearance.CeilingTextureTiling == "single";
            // Backrooms branch: warm lighting is forced off, and exposure is 100 plus darkness
            // scaled by 99 (dim) or 155; darkness 9 gives 199 or 255, darkness 0 gives 100. It
            // returns before any standard room surface is styled.
            if (layout.Backrooms != null)
            {
                this.warmLighting = false;
                backroomsExposure = (byte)(100 + Math.Round(currentDarkness * (dimLighting ? 99 : 155) / 9.0));
                ApplyBackroomsAmbient();
                // The scene is built only while backroomsLights is null, with five light slots per
                // room; later calls only update ambient, outages and panels.
                if (backroomsLights == null)
                {
                    ClearRoom();
                    ClearFloorLighting();
                    backroomsLights = new GeometryModel3D[layout.Backrooms.Rooms.Length * 5];
                    backroomsStairs = new Model3DGroup();
                    room.Children.Add((Model3D)BackroomsScene.Build(layout.Backrooms, appearance.Backrooms == null ? 0 : appearance.Backrooms.Decor, Ceiling, false, backroomsLights, backroomsStairs));
                    timecode.Background = Brushes.Black;
                    timecodeText.Foreground = Brushes.White;
                }
                if (!appearance.SpotFlicker) SetCeilingOutage(-1);
                if (rebuildPanels) RebuildPanels();
                return;
            }
            // Standard room: the fallback wall colour depends on whether the layout is circular.
            Color fallback = layout.Circular
                ? Color.FromRgb(227, 224, 216) : Color.FromRgb(70, 91, 104);
            Color wallColor = SlideshowTitle.DecodeColor(appearance.WallColor, fallback);
            Color ceilingColor = SlideshowTitle.DecodeColor(appearance.CeilingColor,
                Color.FromRgb(225, 225, 223));
            // A straight room runs from the entrance at z=-3 to Rear, hence Rear+3; its section
            // length of 8 matches the section grid in UpdateRoom. A circular room splits its
            // circumference into CircularSections() pieces.
            double length = layout.Circular ? layout.Circumference : layout.Rear + 3,
                section = layout.Circular ? length / CircularSections() : 8;
            double wallSectionLength = wallContinuous ? length : section;
            double ceilingSectionLength = ceilingContinuous ? length : section;
            // Straight rooms use 1; in circular rooms the ratio shortens the inner wall and
            // averages (1+innerRatio)/2 the ceiling and floor widths.
            double innerRatio = layout.Circular ? (layout.Radius - 5.7) / layout.Radius : 1;
            // Top-to-bottom shading baked into the walls; dim lighting omits it.
            Brush lighting = dimLighting ? null : new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(32, 255, 255, 255), 0),
                new GradientStop(Colors.Transparent, 0.42),
                new GradientStop(Color.FromArgb(56, 0, 0, 0), 0.92),
                new GradientStop(layout.Circular ? Color.FromArgb(210, 255, 248, 232)
                    : Color.FromArgb(62, 0, 0, 0), 1)
            }, new Point(0, 0), new Point(0, 1));
            // sideSurface is also sampled by StyleTimecode, so the timecode overlay follows the
            // wall colour.
            BitmapSource sideSurface = SurfaceBitmap(wallColor, wallTexture, wallSectionLength, Ceiling,
                appearance.WallTextureScale, appearance.WallTextureTiling, lighting);
            StyleTimecode(sideSurface);
            wall = BitmapMaterial(sideSurface);
            // A non-null litWallSource tells UpdateRoom to relight each wall section with LitWall
            // through AddLitGalleryWall instead of using the plain wall material. The
            // high-definition caches are cleared here so that none are carried over from the
            // previous style.
            litWallSource = dimLighting || artworkSpots || warmLighting && !layout.Circular ? sideSurface : null;
            litWallHd = null;
            ceilingHd = null;
            wallHd = innerWallHd = null;
            Brush amberEdge = DimEdgeBrush(Ceiling);
            // The inner wall gets its own bitmap only in a circular room with a texture or dim
            // lighting; otherwise it shares the wall material.
            innerWall = layout.Circular && (wallTexture != null || dimLighting)
                ? BitmapMaterial(SurfaceBitmap(wallColor, wallTexture, wallSectionLength * innerRatio, Ceiling,
                    appearance.WallTextureScale, appearance.WallTextureTiling, lighting,
                    darkness: dimLighting ? .79 : 0, edgeShade: amberEdge))
                : wall;
            // A textured straight room bakes its rear wall at its real 2*Wall width so the texture
            // is not distorted; otherwise the side bitmap is reused.
            BitmapSource rearSurface = !layout.Circular && wallTexture != null
                ? SurfaceBitmap(wallColor, wallTexture, 2 * Wall, Ceiling,
                    appearance.WallTextureScale, appearance.WallTextureTiling, lighting)
                : sideSurface;
            endWall = dimLighting ? DarkMaterial(rearSurface, .79, amberEdge)
                : rearSurface == sideSurface ? wall : BitmapMaterial(rearSurface);
            // A flat paint is enough when there is no ceiling texture and no warm or dim overlay
            // to bake. In circular rooms width and height are swapped: width is the averaged
            // section length and height spans 2*Wall.
            ceilingSurface = ceilingTexture == null && !warmLighting && !dimLighting
                ? Paint(ceilingColor)
                : BitmapMaterial(SurfaceBitmap(ceilingColor, ceilingTexture,
                    layout.Circular ? ceilingSectionLength * (1 + innerRatio) / 2 : 2 * Wall,
                    layout.Circular ? 2 * Wall : ceilingSectionLength,
                    appearance.CeilingTextureScale, appearance.CeilingTextureTiling, null,
                    darkness: dimLighting ? DimOpacity(.81) : 0));
            // When walls are relit, the high-definition bitmap is kept raw so LitWall can relight
            // it; otherwise it becomes a ready material.
            if (appearance.HighDefinitionTextures && wallTexture != null)
            {
                BitmapSource hdWall = SurfaceBitmap(wallColor, wallTexture, wallSectionLength, Ceiling,
                    appearance.WallTextureScale, appearance.WallTextureTiling, lighting, true);
                if (litWallSource != null) litWallHd = hdWall;
                else wallHd = BitmapMaterial(hdWall);
                if (layout.Circular)
                    innerWallHd = BitmapMaterial(SurfaceBitmap(wallColor, wallTexture,
                        wallSectionLength * innerRatio, Ceiling,
                        appearance.WallTextureScale, appearance.WallTextureTiling, lighting,
                        true, dimLighting ? .79 : 0, amberEdge));
            }
            if (appearance.HighDefinitionTextures && ceilingTexture != null)
                ceilingHd = BitmapMaterial(SurfaceBitmap(ceilingColor, ceilingTexture,
                    layout.Circular ? ceilingSectionLength * (1 + innerRatio) / 2 : 2 * Wall,
                    layout.Circular ? 2 * Wall : ceilingSectionLength,
                    appearance.CeilingTextureScale, appearance.CeilingTextureTiling, null, true,
                    dimLighting ? DimOpacity(.81) : 0));
            // The floor is styled after dimAmbientStrength and the lighting flags are set, because
            // StyleFloor reads them.
            StyleFloor(appearance, floorTexture, length, section, innerRatio);
            // Clearing empties the section cache, so the next UpdateRoom rebuilds sections with
            // the new materials.
            ClearRoom();
            if (rebuildPanels) RebuildPanels();
            // Circular rooms have no rear wall or entrance.
            if (layout.Circular) return;
            // The 4096-pixel rear bitmap is wrapped in a delegate rather than baked here.
            Func<BitmapSource> rearHd = appearance.HighDefinitionTextures && wallTexture != null
                ? () => SurfaceBitmap(wallColor, wallTexture, 2 * Wall, Ceiling,
                    appearance.WallTextureScale, appearance.WallTextureTiling, lighting, true)
                : (Func<BitmapSource>)null;
            // The lit rear wall spans x from -Wall to Wall with the full texture width (u 0 to 1),
            // and carries the artworks LeftCount to LeftCount+RearCount-1, placed by RearCenter.
            if (warmLighting || dimLighting || artworkSpots)
                AddLitGalleryWall(room, material => EndWall(layout.Rear, material), rearSurface, rearHd, 0, 1, -Wall,
                    Wall, Enumerable.Range(layout.LeftCount, layout.RearCount), layout.RearCenter);
            else AddOpticalSurface(room, roomOptics, EndWall(layout.Rear, endWall),
                rearHd == null ? null : (Func<Material>)(() => BitmapMaterial(rearHd())), false);
            BuildEntrance();
        }

        /// <summary>
        /// Chooses the floor material. An untextured floor uses a hex colour as flat paint, or a
        /// default material; a textured floor is baked with the same width and length rules as the
        /// ceiling. floorHd is reset first so an untextured floor never keeps a stale
        /// high-definition material.
        /// </summary>
        private void StyleFloor(SlideshowGalleryAppearance appearance, BitmapSource texture,
            double fullLength, double sectionLength, double innerRatio)
        {
            floorHd = null;
            customFloorTexture = texture != null;
            floorContinuous = customFloorTexture && appearance.FloorTextureTiling == "single";
            Color defaultColor = DefaultFloorColor(layout.Circular), floorColor;
            if (!customFloorTexture)
            {
                if (CustomThemeOptions.IsHex(appearance.FloorColor))
                {
                    floorColor = SlideshowTitle.DecodeColor(appearance.FloorColor, defaultColor);
                    // Dim darkening shrinks as ambient strength grows: with strength 0.67 the
                    // amount is .38*0.33 ≈ 0.13.
                    floorSurface = Paint(dimLighting ? DarkColor(floorColor, .38 * (1 - dimAmbientStrength)) : floorColor);
                }
                else floorSurface = dimLighting ? DimDefaultFloor()
                    : layout.Circular ? darkFloor : parquet;
                return;
            }
            floorColor = SlideshowTitle.DecodeColor(appearance.FloorColor, defaultColor);
            double floorLength = floorContinuous ? fullLength : sectionLength;
            double innerWidth = layout.Circular ? floorLength * (1 + innerRatio) / 2 : 2 * Wall;
            double length = layout.Circular ? 2 * Wall : floorLength;
            floorSurface = BitmapMaterial(SurfaceBitmap(floorColor, texture, innerWidth, length,
                appearance.FloorTextureScale, appearance.FloorTextureTiling, null,
                darkness: dimLighting ? DimOpacity(.66) : 0));
            if (appearance.HighDefinitionTextures)
                floorHd = BitmapMaterial(SurfaceBitmap(floorColor, texture, innerWidth, length,
                    appearance.FloorTextureScale, appearance.FloorTextureTiling, null, true,
                    dimLighting ? DimOpacity(.66) : 0));
        }

        /// <summary>
        /// Builds a full-width, full-height vertical quad at depth z, with its texture mapped 0 to
        /// 1 in both directions.
        /// </summary>
        private GeometryModel3D EndWall(double z, Material material)
        {
            return Quad(new Point3D(-Wall, Ceiling, z), new Point3D(Wall, Ceiling, z),
                new Point3D(Wall, 0, z), new Point3D(-Wall, 0, z), material,
                0, 1, 0, 1);
        }

        /// <summary>
        /// Without a door image the entrance is a plain end wall at z=-3. Otherwise the wall at
        /// z=-3 has a doorway cut into it, with a 0.13-deep reveal, a threshold and the cropped
        /// door image set back behind it.
        /// </summary>
        private void BuildEntrance()
        {
            if (doorImage == null)
            {
                room.Children.Add(EndWall(-3, endWall));
                return;
            }
            // The door height is 2.24, capped at 0.09 below the ceiling; its width follows the
            // crop's aspect, so a 100×200 crop at height 2.24 gives halfWidth 0.56.
            double width = System.Math.Min(2.24, Ceiling - 0.09);
            double height = width;
            double halfWidth = width * doorCrop.Width / doorCrop.Height / 2;
            // Vertices 0-3 are the wall corners and 4-7 the doorway corners; the six triangles
            // form top, left and right bands around the doorway. There is no band below it because
            // the doorway reaches the floor.
            var geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection
                {
                    new Point3D(-Wall, Ceiling, -3),
                    new Point3D(Wall, Ceiling, -3),
                    new Point3D(Wall, 0, -3),
                    new Point3D(-Wall, 0, -3),
                    new Point3D(-halfWidth, height, -3),
                    new Point3D(halfWidth, height, -3),
                    new Point3D(halfWidth, 0, -3),
                    new Point3D(-halfWidth, 0, -3)
                },
                TriangleIndices = new Int32Collection
                {
                    0, 1, 5, 0, 5, 4, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5
                }
            };
            // Texture coordinates are taken from each vertex's position, with v flipped so the
            // ceiling edge is 0, so the wall texture lines up around the cut-out.
            foreach (Point3D point in geometry.Positions) geometry.TextureCoordinates.Add(new Point((point.X + Wall) / (2 * Wall), 1 - point.Y / Ceiling));
            // The back material keeps the wall visible from behind as well.
            var model = new GeometryModel3D(geometry, endWall) { BackMaterial = endWall };
            model.Freeze();
            room.Children.Add(model);
            // depth moves points behind the wall plane, toward more negative z.
            Func<double, double, double, Point3D> point3 = (x, y, depth) => new Point3D(x, y, -3 - depth);
            Material side = Paint(Color.FromRgb((byte)StairGlowSteps, 74, 54));
            Material edge = Paint(Color.FromRgb(66, 50, 37));
            // Each jamb is a 0.13-deep side quad at x = ±halfWidth; the next two calls add the
            // lintel's underside and the floor threshold between z -3.13 and -3.
            foreach (double x in new[] { -halfWidth, halfWidth })
            {
                room.Children.Add(Quad(point3(x, height, 0), point3(x, height, .13), point3(x, 0, .13), point3(x, 0, 0), side, 0, 1, 0, 1));
            }
            room.Children.Add(Quad(point3(-halfWidth, height, 0), point3(halfWidth, height, 0),
                point3(halfWidth, height, .13), point3(-halfWidth, height, .13), edge, 0, 1, 0, 1));
            room.Children.Add(Plane(0, -halfWidth, halfWidth, -3.13, -3, Paint(Color.FromRgb(73, 56, 44)), 0, 1));
            var cropped = new CroppedBitmap(doorImage, doorCrop);
            Material door = dimLighting ? DarkMaterial(cropped, .75, DimEdgeBrush(height)) : BitmapMaterial(cropped);
            Face(room, point3, -halfWidth, halfWidth, 0, height, .13, door);
        }

        /// <summary>
        /// Rasterises the visual at 96 dpi in premultiplied BGRA and freezes the bitmap, which
        /// makes it read-only and shareable between materials.
        /// </summary>
        private static BitmapSource Bake(DrawingVisual drawing, int width, int height)
        {
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Stretch.Fill maps the whole bitmap onto the mesh's texture coordinate range.
        /// </summary>
        private static Material BitmapMaterial(BitmapSource bitmap)
        {
            var material = new DiffuseMaterial(new ImageBrush(bitmap) { Stretch = Stretch.Fill });
            material.Freeze();
            return material;
        }

        /// <summary>
        /// Composites layers in order: base colour, texture, lighting gradient, warm tint, darkness
        /// and edge shade. Untextured surfaces bake at 16×128, which is enough for vertical
        /// gradients; textured ones bake at 1200×640, or 4096×2048 for high detail.
        /// </summary>
        private BitmapSource SurfaceBitmap(Color color, BitmapSource texture, double width,
            double height, double scalePercent, string tiling, Brush lighting, bool highDetail = false,
            double darkness = 0, Brush edgeShade = null)
        {
            int widthPixels = texture == null ? 16 : highDetail ? 4096 : 1200;
            int heightPixels = texture == null ? 128 : highDetail ? 2048 : 640;
            var drawing = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);
            var rectangle = new Rect(0, 0, widthPixels, heightPixels);
            using (DrawingContext context = drawing.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(color), null, rectangle);
                if (texture != null)
                {
                    double scale = SlideshowGalleryAppearance.TextureScale(scalePercent) / 100.0;
                    double aspect = texture.PixelWidth / (double)texture.PixelHeight;
                    var brush = new ImageBrush(texture) { Stretch = Stretch.Fill };
                    // One centred copy, fitted to the surface's aspect and then scaled; the brush
                    // has no tile mode set, so the base colour shows around it. For an 8×3 surface
                    // with a 1.5-aspect texture at scale 1, the tile is 0.5625 wide and 1 high.
                    if (tiling == "single")
                    {
                        double tileWidth = Math.Min(1, height * aspect / width) * scale,
                            tileHeight = Math.Min(1, width / (height * aspect)) * scale;
                        brush.Viewport = new Rect((1 - tileWidth) / 2, (1 - tileHeight) / 2,
                            tileWidth, tileHeight);
                    }
                    else
                    {
                        // Tiles are nominally 1.5 units times the scale. The Viewbox crops the
                        // texture's centre so each cell keeps the texture's aspect instead of
                        // stretching. For an 8×3 surface, a square texture and scale 1, this gives
                        // 5 columns and 2 rows, with viewHeight ≈ 0.94.
                        double tileSize = 1.5 * scale;
                        bool mirror = tiling == "mirror";
                        int columns = TileCount(width / (tileSize * Math.Min(1, aspect)), mirror),
                            rows = TileCount(height / (tileSize * Math.Min(1, 1 / aspect)), mirror);
                        double sourceAspect = width / columns / (height / rows),
                            viewWidth = Math.Min(1, sourceAspect / aspect),
                            viewHeight = Math.Min(1, aspect / sourceAspect);
                        brush.Viewbox = new Rect((1 - viewWidth) / 2, (1 - viewHeight) / 2, viewWidth, viewHeight);
                        brush.Viewport = new Rect(0, 0, 1.0 / columns, 1.0 / rows);
                        brush.TileMode = mirror ? TileMode.FlipXY : TileMode.Tile;
                    }
                    context.DrawRectangle(brush, null, rectangle);
                }
                if (lighting != null) context.DrawRectangle(lighting, null, rectangle);
                // Reads the warmLighting field, which StyleSurfaces sets before baking.
                if (warmLighting) context.DrawRectangle(new SolidColorBrush(
                    Color.FromArgb(86, 62, 42, 24)), null, rectangle);
                if (darkness > 0) context.DrawRectangle(DarkBrush(darkness), null, rectangle);
                if (edgeShade != null) context.DrawRectangle(edgeShade, null, rectangle);
            }
            return Bake(drawing, widthPixels, heightPixels);
        }

        /// <summary>
        /// Rounds to the nearest multiple of unit and clamps the result between unit and 64. Mirror
        /// tiling uses pairs so that each flip completes; a count of 5.33 gives 6. Math.Round
        /// rounds halves to even, so a count of 5 gives 4.
        /// </summary>
        private static int TileCount(double count, bool mirror)
        {
            int unit = mirror ? 2 : 1;
            return unit * Math.Max(1, Math.Min(64 / unit, (int)Math.Round(count / unit)));
        }

        /// <summary>
        /// Draws a procedural 128×128 halo. Alpha falls off with an elliptical distance from a
        /// point 0.36 down, and the ellipse widens toward the bottom; both vertical edges fade to
        /// zero. Every colour byte is alpha scaled by at most 1, as premultiplied Pbgra32 needs,
        /// and bytes are stored in B, G, R, A order.
        /// </summary>
        private static BitmapSource GalleryHalo()
        {
            const int size = 128;
            var pixels = new byte[size * size * 4];
            for (int vertical = 0; vertical < size; ++vertical)
            {
                double height = (vertical + .5) / size;
                for (int horizontal = 0; horizontal < size; ++horizontal)
                {
                    double across = (horizontal + .5) / size;
                    double x = (across - .5) / (.23 + .56 * height);
                    double distance = Math.Sqrt(x * x + Math.Pow((height - .36) / .61, 2));
                    double fade = Math.Min(1, Math.Min(height * 14, (1 - height) * 8));
                    byte alpha = (byte)(184 * fade * Math.Pow(Math.Max(0, 1 - distance), 1.65));
                    int index = (vertical * size + horizontal) * 4;
                    pixels[index] = (byte)(alpha * 165 / 255);
                    pixels[index + 1] = (byte)(alpha * 224 / 255);
                    pixels[index + 2] = alpha;
                    pixels[index + 3] = alpha;
                }
            }
            var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Pbgra32, null, pixels, size * 4);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Samples one pixel at 7/8 of the width and 4/5 of the height; the bytes are read as B, G,
        /// R because the tile comes from Bake in Pbgra32.
        /// </summary>
        private void StyleTimecode(BitmapSource tile)
        {
            var pixel = new byte[4];
            tile.CopyPixels(new Int32Rect(tile.PixelWidth * 7 / 8, tile.PixelHeight * 4 / 5, 1, 1), pixel, 4, 0);
            var color = Color.FromRgb(pixel[2], pixel[1], pixel[0]);
            timecodeText.Foreground = ContrastColors.ReadableText(new SolidColorBrush(color));
            timecode.Background = new SolidColorBrush(Color.FromArgb(230, color.R, color.G, color.B));
        }

        /// <summary>
        /// Negative positions show as zero. The text is rebuilt only when the whole second changes;
        /// 3725.9 shows 01:02:05, and hours do not wrap at 24.
        /// </summary>
        internal void SetTimecode(bool visible, double position)
        {
            timecode.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) return;
            long seconds = (long)Math.Max(0, Math.Floor(position));
            if (seconds == timecodeSeconds) return;
            timecodeSeconds = seconds;
            timecodeText.Text = string.Format(CultureInfo.InvariantCulture,
                "{0:D2}:{1:D2}:{2:D2}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        /// <summary>
        /// Setting the range to int.MinValue makes the next UpdateRoom miss its unchanged-range
        /// shortcut and rebuild.
        /// </summary>
        private void ClearRoom()
        {
            room.Children.Clear();
            roomSections.Clear();
            roomOptics.Clear();
            roomFirst = roomEnd = int.MinValue;
        }

        /// <summary>
        /// Straight rooms are split into sections, where section i covers z from 8i to 8i+8,
        /// clipped to -3 and Rear; section -1 holds the entrance strip from -3 to 0. Sections
        /// inside the camera's reach are built and cached, and the others are removed.
        /// </summary>
        private void UpdateRoom(double zCamera)
        {
            if (layout.Circular)
            {
                UpdateCircularRoom(zCamera);
                return;
            }
            // last is exclusive. When zCamera - RoomReach is -10, first is max(-1, -2) = -1; when
            // the reach goes past Rear, it is capped at Rear.
            int first = Math.Max(-1, (int)Math.Floor((zCamera - RoomReach) / 8.0));
            int last = (int)Math.Ceiling(Math.Min(layout.Rear, zCamera + RoomReach) / 8.0);
            if (roomFirst == first && roomEnd == last) return;
            roomFirst = first;
            roomEnd = last;
            // ToArray snapshots the keys so the dictionary can be changed in the loop. Each
            // removed section is also taken out of roomOptics and the scene.
            foreach (int index in roomSections.Keys.Where(i => i < first || i >= last).ToArray())
            {
                roomOptics.Remove(roomSections[index]);
                room.Children.Remove(roomSections[index]);
                roomSections.Remove(index);
            }
            for (int index = first; index < last; index++)
            {
                if (roomSections.ContainsKey(index)) continue;
                double start = Math.Max(-3, index * 8.0),
                    end = Math.Min((index + 1) * 8.0, layout.Rear);
                Model3DGroup sectionModel = new Model3DGroup();
                // Continuous tiling maps z across the whole room from -3 to Rear. Section tiling
                // maps within the section's own 8 units, so section -1 (z -3 to 0) uses u 0.625 to
                // 1.
                double Start = -3, Length = layout.Rear - Start;
                double u0 = wallContinuous ? (start - Start) / Length
                    : (start - index * 8.0) / 8;
                double u1 = wallContinuous ? (end - Start) / Length
                    : (end - index * 8.0) / 8;
                // Without relighting, both side walls share one material. With it, the wall at
                // -Wall gets mirrored u (1-u1 to 1-u0), a negated z range, the artworks from
                // RightStart and negated depths; the wall at +Wall gets artworks 0 to LeftCount-1.
                if (litWallSource == null)
                {
                    AddOpticalSurface(sectionModel, roomOptics,
                        Side(-Wall, 0, Ceiling, start, end, wall, u0, u1),
                        HighDetail(wallHd), false);
                    AddOpticalSurface(sectionModel, roomOptics,
                        Side(Wall, 0, Ceiling, start, end, wall, u0, u1),
                        HighDetail(wallHd), false);
                }
                else
                {
                    Func<BitmapSource> sideHd = litWallHd == null ? (Func<BitmapSource>)null : () => litWallHd;
                    AddLitGalleryWall(sectionModel,
                        material => Side(-Wall, 0, Ceiling, start, end, material, 0, 1),
                        litWallSource, sideHd,
                        1 - u1, 1 - u0, -end, -start, Enumerable.Range(layout.RightStart, layout.RightCount), i => -layout.Depth(i));
                    AddLitGalleryWall(sectionModel,
                        material => Side(Wall, 0, Ceiling, start, end, material, 0, 1),
                        litWallSource, sideHd, u0, u1, start, end,
                        Enumerable.Range(0, layout.LeftCount), layout.Depth);
                }
                double u0Floor = floorContinuous ? (start - Start) / Length : (start - index * 8.0) / 8,
                    u1Floor = floorContinuous ? (end - Start) / Length : (end - index * 8.0) / 8;
                // Default floor materials always span 0 to 1 per section; only a custom texture
                // follows the tiling mode.
                AddOpticalSurface(sectionModel, roomOptics,
                    Plane(0, -Wall, Wall, start, end, floorSurface, customFloorTexture ? u0Floor : 0,
                        customFloorTexture ? u1Floor : 1),
                    HighDetail(floorHd), false);
                double u0Ceiling = ceilingContinuous ? (start - Start) / Length : (start - index * 8.0) / 8,
                    u1Ceiling = ceilingContinuous ? (end - Start) / Length : (end - index * 8.0) / 8;
                AddOpticalSurface(sectionModel, roomOptics,
                    Plane(Ceiling, -Wall, Wall, start, end, ceilingSurface,
                        u0Ceiling, u1Ceiling),
                    HighDetail(ceilingHd), false);
                // Without dim lighting, two ceiling tracks run at x ±1.32, with lamps at odd
                // offsets every 2 units. Lamps closer than 0.15 to a section end are skipped, so
                // section -1 gets only the lamp at z=-1.
                if (!dimLighting) foreach (double x in new[] { -1.32, 1.32 })
                {
                    sectionModel.Children.Add(Plane(Ceiling - .014, x - .045, x + .045, start, end, track, 0, 1));
                    for (double z = index * 8.0 + 1; z < end - .15; z += 2)
                        if (z > start + .15) sectionModel.Children.Add(Plane(Ceiling - .027, x - .025, x + .025,
                            z - .13, z + .13, lamp, 0, 1));
                }
                // Only sections with no roomOptics entry keyed by this section are frozen.
                if (!roomOptics.ContainsKey(sectionModel)) sectionModel.Freeze();
                roomSections.Add(index, sectionModel);
                room.Children.Add(sectionModel);
            }
        }

        /// <summary>
        /// Bakes one wall section. The surface is cropped horizontally to u0 to u1 and stretched
        /// over a 960×480 card (4096×2048 in high detail). Warm halos and the light mask from
        /// WallLightMask are added on top; the mask gets artwork indices only when spots are on.
        /// The clip cuts halos that straddle the section edge.
        /// </summary>
        private Material LitWall(BitmapSource surface, double u0, double u1,
            double start, double end, IEnumerable<int> indices, Func<int, double> centre,
            bool highDetail = false)
        {
            int width = highDetail ? 4096 : 960, height = highDetail ? 2048 : 480;
            var drawing = new DrawingVisual();
            var card = new Rect(0, 0, width, height);
            using (DrawingContext context = drawing.RenderOpen())
            {
                context.PushClip(new RectangleGeometry(card));
                var brush = new ImageBrush(surface)
                {
                    Viewbox = new Rect(u0, 0, u1 - u0, 1), Stretch = Stretch.Fill
                };
                context.DrawRectangle(brush, null, card);
                if (warmLighting)
                    DrawWarmHalos(context, width, height, start, end, indices, centre);
                if (dimLighting || artworkSpots) context.DrawImage(WallLightMask(start, end,
                    artworkSpots ? indices : Enumerable.Empty<int>(), centre), card);
                context.Pop();
            }
            return BitmapMaterial(Bake(drawing, width, height));
        }

        /// <summary>
        /// Converts z to pixels with width/(end-start): a 960-pixel card for z 8 to 16 gives 120 px
        /// per unit. An artwork 1.0 wide centred at 10 has half-size max(.52, .72) = .72, so its
        /// halo starts at x 153.6 and is 172.8 wide. Artworks wholly outside the section are
        /// skipped, and every halo is shortened by CameraWallMargin relative to the ceiling.
        /// </summary>
        private void DrawWarmHalos(DrawingContext context, int width, int height,
            double start, double end, IEnumerable<int> indices, Func<int, double> centre)
        {
            double scale = width / (end - start);
            foreach (int index in indices)
            {
                double chosen = centre(index);
                double gallerySize = Math.Max(.52, items[index].Size.Width / 2 + .22);
                if (chosen + gallerySize <= start || chosen - gallerySize >= end) continue;
                var rectangle = new Rect((chosen - gallerySize - start) * scale, 0,
                    2 * gallerySize * scale, height * (1 - CameraWallMargin / Ceiling));
                context.DrawImage(haloBitmap, rectangle);
            }
        }

        /// <summary>
        /// Uses one section per 4 units of circumference, rounded up, with a minimum of 12; a
        /// circumference of 70 gives 18.
        /// </summary>
        private int CircularSections() { return Math.Max(12, (int)Math.Ceiling(layout.Circumference / 4)); }
    }
}

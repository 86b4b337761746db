/*
 * Builds the 3D model for each artwork panel: frame or stand, photo or cut-out object, lighting
 * props, sale sash and engraved plaque, all placed through a point function that maps wall
 * coordinates into the scene. Styling methods store shared materials, such as the frame set, the
 * painted shadow and plaque options, and then call RebuildPanels, which runs Place again on every
 * panel with its resident photo. Place clears the panel and its entries in the optical, halo and
 * relief state before it adds geometry, so it can be repeated safely. Static text helpers read
 * sale, availability and sequence tokens from comments and strip them from the visible text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ExplorateurPlus
{
    internal sealed partial class SlideshowGallery : Grid
    {
        /// <summary>
        /// Parses a number that may use a comma or a dot as the decimal mark, with no sign or
        /// grouping allowed, and returns 0 when it cannot be read; "m" keeps the value, "mm"
        /// divides by 1000 and any other unit divides by 100, so ("2,5", "mm") gives 0.0025.
        /// </summary>
        static double Meters(string value, string unit)
        {
            double n;
            if (!double.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n) ||
                double.IsInfinity(n)) return 0;
            double r;
            if (unit.Equals("m", StringComparison.OrdinalIgnoreCase)) r = n;
            else if (unit.Equals("mm", StringComparison.OrdinalIgnoreCase)) r = n / 1000;
            else r = n / 100;
            return r;
        }

        /// <summary>
        /// Does nothing when the density is unchanged; otherwise it rebuilds every panel, because
        /// each frame's shadow is added in Place. A density of zero or less removes the shadow.
        /// </summary>
        internal void SetShadow(int density)
        {
            if (density == shadowDensity) return;
            shadowDensity = density;
            frameShadow = density > 0 ? SlideshowBlender.Tag(ShadowMaterial(density), "painted-shadow") : null;
            RebuildPanels();
        }
        /// <summary>
        /// Replaces all five frame materials together and re-places every panel. Side edges are
        /// darkened with black at alpha 72 and top edges are lightened with white at alpha 29, so
        /// frames read as lit from above.
        /// </summary>
        internal void StyleFrames(string hex, BitmapSource texture, double scalePercent, string tiling)
        {
            var color = SlideshowTitle.DecodeColor(hex, DefaultFrameColor);
            frameBacking = SlideshowBlender.Tag(Paint(color), "frame");
            // The scale is a fraction of the texture tile: a value of 1 gives one full image per
            // span in single mode, or four tiles across the 192 px bitmap otherwise.
            double scale = SlideshowGalleryAppearance.TextureScale(scalePercent) / 100;
            frameHorizontal = SlideshowBlender.Tag(FrameMaterial(color, texture, true, Colors.Transparent, scale, tiling), "frame");
            frameVertical = SlideshowBlender.Tag(FrameMaterial(color, texture, false, Colors.Transparent, scale, tiling), "frame");
            frameSide = SlideshowBlender.Tag(FrameMaterial(color, texture, false, Color.FromArgb(72, 0, 0, 0), scale, tiling), "frame-side");
            frameTop = SlideshowBlender.Tag(FrameMaterial(color, texture, true, Color.FromArgb(29, 255, 255, 255), scale, tiling), "frame-top");
            RebuildPanels();
        }
        /// <summary>
        /// Without a texture, the shade is mixed into the flat colour by its alpha: shade alpha 72
        /// gives about 0.28, so a red channel of 200 over black becomes 143. With a texture, a
        /// 192×192 bitmap is baked from the base colour, the image and the shade overlay.
        /// </summary>
        static Material FrameMaterial(Color color, BitmapSource texture, bool horizontal, Color shade, double scale, string tiling)
        {
            if (texture == null)
            {
                double alpha = shade.A / 255.0;
                return Paint(Color.FromRgb((byte)(color.R * (1 - alpha) + shade.R * alpha), (byte)(color.G * (1 - alpha) + shade.G * alpha), (byte)(color.B * (1 - alpha) + shade.B * alpha)));
            }
            var visual = new DrawingVisual();
            var bounds = new Rect(0, 0, 192, 192);
            using (var d = visual.RenderOpen())
            {
                d.DrawRectangle(new SolidColorBrush(color), null, bounds);
                // The viewport is relative to the bitmap. In "single" mode the image takes scale
                // of the length and is centred: a scale of 0.5 gives span 0.5 and offset 0.25.
                // Other modes repeat tiles a quarter of the scale long, plain for "repeat" and
                // mirrored for any other value.
                bool single = tiling == "single";
                double span = single ? scale : scale / 4;
                double offset = single ? (1 - span) / 2 : 0;
                d.DrawRectangle(new ImageBrush(texture)
                {
                    TileMode = single ? TileMode.None : tiling == "repeat" ? TileMode.Tile : TileMode.FlipXY,
                    Stretch = Stretch.Fill,
                    Viewport = horizontal ? new Rect(offset, 0, span, 1) : new Rect(0, offset, 1, span)
                }, null, bounds);
                // The shade is drawn over the texture, so textured side and top edges darken or
                // lighten like the flat ones.
                if (shade.A != 0) d.DrawRectangle(new SolidColorBrush(shade), null, bounds);
            }
            return BitmapMaterial(Bake(visual, 192, 192));
        }

        /// <summary>
        /// The plaque cache is cleared because the cached bitmaps were drawn with the old font
        /// options.
        /// </summary>
        internal void StylePlaques(SlideshowCommentOptions title, SlideshowCommentOptions comment)
        {
            plaqueTitle = title;
            plaqueComment = comment;
            plaqueCache.Clear();
            RebuildPanels();
        }

        /// <summary>
        /// A panel whose photo is not resident gets null, so Place still builds its frame and
        /// plaque but no image.
        /// </summary>
        void RebuildPanels()
        {
            foreach (var pair in panels)
            {
                BitmapSource photo;
                residentPhotos.TryGetValue(pair.Key, out photo);
                Place(pair.Value, pair.Key, photo);
            }
        }

        /// <summary>
        /// Builds a 128×128 alpha-only bitmap in which RGB stays zero, so it reads as black: the
        /// central 96 px square has full strength and the shade fades over 15 px outside it along a
        /// smoothstep curve. Density 100 gives a core alpha of 165. The bitmap stride is 128 × 4 =
        /// 512 bytes.
        /// </summary>
        static Material ShadowMaterial(int density)
        {
            var pixels = new byte[128 * 128 * 4];
            for (int row = 0; row < 128; row++) for (int col = 0; col < 128; col++)
            {
                double dx = Math.Max(0, Math.Abs(col - 63.5) - 48), dy = Math.Max(0, Math.Abs(row - 63.5) - 48);
                double f = Math.Min(1, Math.Sqrt(dx * dx + dy * dy) / 15);
                pixels[(row * 128 + col) * 4 + 3] = (byte)(density * 1.65 * (1 - f * f * (3 - 2 * f)));
            }
            var image = BitmapSource.Create(128, 128, 96, 96, PixelFormats.Pbgra32, null, pixels, 512);
            var material = new DiffuseMaterial(new ImageBrush(image) { Stretch = Stretch.Fill });
            material.Freeze();
            return material;
        }

        /// <summary>
        /// During export the spot halo and relief layers of the live scene are left untouched. Only
        /// the panel's own children and optical entries are reset.
        /// </summary>
        void Place(Model3DGroup panel, int index, BitmapSource photo, bool exporting = false)
        {
            panel.Children.Clear();
            if (!exporting) { RemoveBackroomsSpotHalo(index); reliefLayers.Remove(index); }
            artworkOptics.Remove(panel);
            bool rear = layout.OnRear(index), left = layout.OnLeft(index);
            var a = items[index];
            double z = layout.Depth(index);
            var size = layout.ArtworkSizeAt(index);
            double halfWidth = size.Width / 2, halfHeight = size.Height / 2;
            // Backrooms mounts supply their own heights and wall mapping. Otherwise the centre
            // sits at 1.54, or lower when the top would come within 0.12 of the ceiling: with
            // Ceiling 3 and halfHeight 0.4 the limit is 2.48, so 1.54 is used.
            BackroomsLayout.Mount mount = layout.Backrooms == null ? null : layout.Backrooms.Mounts[index];
            bool supportedFloor = mount != null && mount.OnFloor;
            double centerY = supportedFloor ? mount.FloorCenter : mount != null && !mount.OnSupport ? mount.CenterHeight : Math.Min(1.54, Ceiling - 0.12 - halfHeight);
            double topY = centerY - halfHeight, bottomY = centerY + halfHeight, frame = layout.FrameWidth;
            // The point function takes (u along the wall, y, d out from the wall). On circular
            // walls, z is an arc length turned into an angle on the artwork's chord radius. On the
            // rear wall u runs toward -x, on the left wall the scene moves toward -x as d grows,
            // and on the right wall toward +x.
            Func<double, double, double, Point3D> point = mount != null ? (Func<double, double, double, Point3D>)mount.WallPoint : layout.Circular
                ? (u, y, d) => { double angle = z / layout.Radius, chordRadius = layout.CircularArtworkRadius(index); return new Point3D(Math.Sin(angle) * (chordRadius - d) + Math.Cos(angle) * u, y, -Math.Cos(angle) * (chordRadius - d) + Math.Sin(angle) * u); }
                : (u, y, d) => rear ? new Point3D(layout.RearCenter(index) - u, y, z - d) : left ? new Point3D(Wall - d, y, z + u) : new Point3D(-Wall + d, y, z - u);
            if (artworkSpots && (mount == null || mount.HasWallSpot)) AddWallSpot(panel, index, point, exporting);
            if (warmLighting)
            {
                // The halo reaches at least 0.52, or 0.22 past the artwork's half width: halfWidth
                // 0.5 gives 0.72. The round ceiling light is an 18 cm square, 0.48 in from the
                // wall.
                double spotRadius = Math.Max(0.52, halfWidth + 0.22);
                if (layout.Circular) panel.Children.Add(Arc(z - spotRadius, z + spotRadius, layout.Radius - 0.008, Ceiling, layout.Radius - 0.008, CameraWallMargin, warmHalo, 0, 1));
                var center = layout.Circular ? layout.CirclePoint(z, layout.Radius - 0.48, Ceiling) : rear ? new Point3D(layout.RearCenter(index), Ceiling, z - 0.48) : new Point3D(left ? Wall - .48 : -Wall + .48, Ceiling, z);
                panel.Children.Add(Plane(Ceiling - (layout.Circular ? 0.027 : 0.037), center.X - .09, center.X + .09, center.Z - .09, center.Z + .09, roundLight, 0, 1));
            }
            bool supported = mount != null && mount.OnSupport;
            // Works on a support get no sale label. An explicit empty Sale hides any label, and a
            // null Sale falls back to reading the comment through CommentProperty.
            string sale = supported ? null : a.Sale != null ? (a.Sale.Length > 0 ? a.Sale : null) : CommentProperty == null ? null : SaleLabel(CommentProperty(a.Path));
            double shaftRadius = 0;
            // Floor mounts draw the frame through their own frame mapping rather than the wall
            // mapping.
            if (supportedFloor) point = mount.FramePoint;
            if (supported)
            {
                double height = BackroomsLayout.Mount.SupportHeight(mount.Support);
                double half = Math.Max(NearPlane, halfWidth + frame);
                double back = .07;
                double front = AdvancedWallLight;
                double plaqueTop = height - frame - .032;
                double plaqueDepth = front;
                // The display stand is two boxes: a shaft at 55% of the top width rising to 8 cm
                // below the top, then the top slab. Every other support comes from GalleryStands,
                // whose returned dimensions replace the defaults.
                if (mount.Support == ArtworkSupport.DisplayStand)
                {
                    Face(panel, point, -half * .55, half * .55, 0, height - .08, front - ReliefPartThreshold, objectStandFront);
                    Edges(panel, point, -half * .55, half * .55, 0, height - .08, back + ReliefPartThreshold, front - ReliefPartThreshold, objectStandSide, objectStandTop);
                    Face(panel, point, -half, half, height - .08, height, front, objectStandFront);
                    Edges(panel, point, -half, half, height - .08, height, back, front, objectStandSide, objectStandTop);
                }
                else
                {
                    var style = mount.Support == ArtworkSupport.Sellette ? GalleryStands.Style.IonicColumn : mount.Support == ArtworkSupport.Pedestal ? GalleryStands.PedestalStyle(a.Path) : GalleryStands.Style.PanelledSocle;
                    double sellatteSpan = mount.Support == ArtworkSupport.Sellette ? Math.Max(0.11, Math.Min(0.22, halfWidth + 0.03)) : half;
                    var stand = GalleryStands.Build(panel, point, style, height, sellatteSpan, .26);
                    half = stand.Half; back = stand.Back; front = stand.Front; plaqueTop = stand.PlaqueTop; plaqueDepth = stand.PlaqueDepth; shaftRadius = stand.ShaftRadius;
                }
                var cutoutImage = photo == null || a.KeepBackground ? null : ObjectCutout.Get(a.Path, photo);
                if (cutoutImage != null)
                {
                    // Preserve the camera aspect ratio.
                    double aspect = (double)cutoutImage.PixelWidth / cutoutImage.PixelHeight;
                    // The cut-out fits inside the artwork box: halfWidth 0.3, halfHeight 0.4 and
                    // aspect 0.5 give width min(0.6, 0.4) = 0.4 and height 0.8. On a sellette it
                    // also stays 1 cm inside the top on each side.
                    double width = Math.Min(halfWidth * 2, halfHeight * 2 * aspect);
                    if (mount.Support == ArtworkSupport.Sellette) width = Math.Min(width, (half - .010) * 2);
                    double cutoutHeight = width / aspect;
                    double cutoutBottom = height - ObjectCutout.BaseSink(cutoutImage) * cutoutHeight;
                    double footprintHeight, footprintCenter; ObjectCutout.BaseFootprint(cutoutImage, out footprintHeight, out footprintCenter);
                    // The contact shadow is sized from the image's base footprint, clamped between
                    // 2 cm and the stand top. It sits 68% of the way from back to front, 1 mm
                    // above the top so it does not flicker against it.
                    double footHalf = Math.Min(half - .005, Math.Max(.02, footprintHeight * width * .58));
                    double footCenter = (footprintCenter - .5) * width;
                    double footDepth = back + .68 * (front - back);
                    double footBand = Math.Min(Math.Min(front - footDepth - .004, footDepth - back - .004), Math.Max(.015, footHalf * .30));
                    panel.Children.Add(Quad(point(footCenter - footHalf, height + .001, footDepth - footBand * .6), point(footCenter + footHalf, height + .001, footDepth - footBand * .6),
                        point(footCenter + footHalf, height + .001, footDepth + footBand), point(footCenter - footHalf, height + .001, footDepth + footBand), footShadow));
                    AddOpticalSurface(panel, artworkOptics, FaceMesh(point, -width / 2, width / 2, cutoutBottom, cutoutBottom + cutoutHeight, footDepth, BitmapMaterial(cutoutImage)));
                }
                else if (photo != null)
                    AddOpticalSurface(panel, artworkOptics, FaceMesh(point, -halfWidth, halfWidth, height + .002, height + 2 * halfHeight + .002, .26, BitmapMaterial(photo)));
                // Resets topY so that the shared plaque code below yields plaqueY = plaqueTop, and
                // shifts the point function forward by the stand's plaque depth.
                topY = plaqueTop + frame + .032;
                var pedestalPoint = point;
                point = (u, y, d) => pedestalPoint(u, y, d + plaqueDepth);
            }
            else
            {
                // The painted shadow extends further right (7.5 cm) and above (11 cm) than left
                // and below, and it is left out for floor mounts.
                if (frameShadow != null && !supportedFloor) Face(panel, point, -halfWidth - frame - .035, halfWidth + frame + .075, topY - frame - .11, bottomY + frame + .025, .003, frameShadow);
                Face(panel, point, -halfWidth - frame, halfWidth + frame, bottomY, bottomY + frame, .0335, frameHorizontal);
                Face(panel, point, -halfWidth - frame, halfWidth + frame, topY - frame, topY, .0335, frameHorizontal);
                Face(panel, point, -halfWidth - frame, -halfWidth, topY, bottomY, .0335, frameVertical);
                Face(panel, point, halfWidth, halfWidth + frame, topY, bottomY, .0335, frameVertical);
                // The frame bars stand 3.35 cm proud of the wall, and their edge faces span from 4
                // mm to that front.
                Edges(panel, point, -halfWidth - frame, halfWidth + frame, topY - frame, bottomY + frame, .004, .0335, frameSide, frameTop);
                if (photo != null) PlacePhoto(panel, point, photo, halfWidth, halfHeight, centerY, index, exporting);
                if (sale != null)
                {
                    // The sash is a square in the frame's top-right corner, 24% of the frame's
                    // smaller outer side and clamped to 8–30 cm: an outer size of 0.8 × 1.0 gives
                    // 0.192.
                    double longest = Math.Max(.08, Math.Min(.30, .24 * Math.Min(2 * (halfWidth + frame), 2 * halfHeight + 2 * frame)));
                    AddOpticalSurface(panel, artworkOptics, FaceMesh(point, halfWidth + frame - longest, halfWidth + frame, topY - frame, topY - frame + longest, SashDepth(.0335), SaleSash(sale)));
                }
            }
            // A missing options object counts as enabled. Sale words are removed from the comment
            // because the sash already shows them.
            var plaqueTitle = this.plaqueTitle == null || this.plaqueTitle.Enabled ? a.Title : null;
            var plaqueComment = this.plaqueComment == null || this.plaqueComment.Enabled ? a.Comment : null;
            if (sale != null) plaqueComment = WithoutSaleWords(plaqueComment);
            // Without a title or comment, no plaque is built.
            if (String.IsNullOrWhiteSpace(plaqueTitle) && String.IsNullOrWhiteSpace(plaqueComment)) return;
            double plaqueWidth = shaftRadius > 0 ? GalleryStands.CurvedPlaqueWidth(shaftRadius, .20) : .20;
            Tuple<Material, double> cached;
            // The cache is keyed by panel index and stores the inscription with its height plus 6
            // mm, the 3 mm copper border on each side.
            if (!plaqueCache.TryGetValue(index, out cached))
            {
                double h; Material material = SlideshowBlender.Tag(Plaque(plaqueTitle, plaqueComment, plaqueWidth - .006, out h), "plaque"); plaqueCache[index] = cached = Tuple.Create(material, h + .006);
            }
            // Floor plaques start at height 0. Others hang 3.2 cm below the frame's top edge, or
            // at the stand's plaque top for supported works.
            double plaqueHeight = cached.Item2, plaqueY = supportedFloor ? 0 : topY - frame - .032;
            if (supportedFloor) point = mount.GroundPlaquePoint;
            if (shaftRadius > 0) CurvedPlaque(panel, point, shaftRadius, plaqueWidth, plaqueY, plaqueHeight, cached.Item1);
            else
            {
                var plaqueFrame = .003;
                // A copper plate 9 mm deep, with its inscription 2 mm in front of it, inset by the
                // 3 mm border.
                Face(panel, point, -plaqueWidth / 2, plaqueWidth / 2, plaqueY - plaqueHeight, plaqueY, .009, copper);
                Edges(panel, point, -plaqueWidth / 2, plaqueWidth / 2, plaqueY - plaqueHeight, plaqueY, plaqueFrame, .009, copperEdge, copperTop);
                AddOpticalSurface(panel, artworkOptics, FaceMesh(point, -plaqueWidth / 2 + plaqueFrame, plaqueWidth / 2 - plaqueFrame, plaqueY - plaqueHeight + plaqueFrame, plaqueY - plaqueFrame, .011, cached.Item1));
            }
        }
        /// <summary>
        /// Wraps a plaque around a column of the given radius: curve turns arc length u into an
        /// angle and pushes the point out by lift. Sixteen segments form the front at 4 mm, the top
        /// and bottom rims from 0 to 4 mm, and two end caps. The inscription is a strip of 17
        /// vertex pairs at 5.5 mm, inset 3 mm on every side, with texture u running from 0 to 1.
        /// Vertex 2i is top and 2i+1 bottom, giving two triangles per segment. The back material
        /// keeps the text visible whichever way the winding faces.
        /// </summary>
        void CurvedPlaque(Model3DGroup panel, Func<double, double, double, Point3D> point, double radius, double width, double top, double height, Material inscription)
        {
            Func<double, double, double, Point3D> curve = (u, y, lift) => { double s = u / radius, r = radius + lift; return point(r * Math.Sin(s), y, r * Math.Cos(s)); };
            const int segments = 16;
            for (int i = 0; i < segments; i++)
            {
                double a = -width / 2 + width * i / segments, b = -width / 2 + width * (i + 1) / segments;
                panel.Children.Add(Quad(curve(a, top, .004), curve(b, top, .004), curve(b, top - height, .004), curve(a, top - height, .004), copper));
                panel.Children.Add(Quad(curve(a, top, 0), curve(b, top, 0), curve(b, top, .004), curve(a, top, .004), copperTop));
                panel.Children.Add(Quad(curve(a, top - height, 0), curve(b, top - height, 0), curve(b, top - height, .004), curve(a, top - height, .004), copperEdge));
            }
            foreach (double side in new[] { -width / 2, width / 2 }) panel.Children.Add(Quad(curve(side, top, 0), curve(side, top, .004), curve(side, top - height, .004), curve(side, top - height, 0), copperEdge));
            var letters = new MeshGeometry3D();
            double samples = width - .006;
            for (int i = 0; i <= 16; i++)
            {
                double u = -samples / 2 + samples * i / 16;
                letters.Positions.Add(curve(u, top - .003, .0055)); letters.Positions.Add(curve(u, top - height + .003, .0055));
                letters.TextureCoordinates.Add(new Point(i / 16.0, 0)); letters.TextureCoordinates.Add(new Point(i / 16.0, 1));
                if (i == 16) break;
                int o = 2 * i;
                foreach (var index in new[] { o, o + 2, o + 3, o, o + 3, o + 1 }) letters.TriangleIndices.Add(index);
            }
            letters.Freeze();
            var lettering = new GeometryModel3D(letters, inscription) { BackMaterial = inscription }; lettering.Freeze();
            AddOpticalSurface(panel, artworkOptics, lettering);
        }

        /// <summary>
        /// Fits the photo inside the artwork box at its own aspect: halfWidth 0.4, halfHeight 0.3
        /// and aspect 1.5 give 0.4 × 0.267. Frame-backing bars fill the gap, skipped below 1e-8 to
        /// avoid slivers. Export records the spot aim (normal one unit out, radius the half
        /// diagonal) and always uses the unlit image.
        /// </summary>
        void PlacePhoto(Model3DGroup panel, Func<double, double, double, Point3D> point, BitmapSource photo, double halfWidth, double halfHeight, double centerY, int index, bool exporting)
        {
            double aspect = (double)photo.PixelWidth / photo.PixelHeight;
            double photoHalfWidth = Math.Min(halfWidth, halfHeight * aspect), photoHalfHeight = Math.Min(halfHeight, halfWidth / aspect);
            double top = centerY - photoHalfHeight, bottom = centerY + photoHalfHeight;
            Material unlit = SlideshowBlender.Tag(BitmapMaterial(photo), "artwork");
            if (exporting && (!advancedSpots || AdvancedSpotSource(index) == index))
            {
                double midY = (top + bottom) / 2;
                Point3D spotTarget = point(0, midY, .0355);
                exportSpotAim = new SpotAim { Target = spotTarget, Normal = point(0, midY, 1.0355) - spotTarget, Radius = Math.Sqrt(photoHalfWidth * photoHalfWidth + (bottom - midY) * (bottom - midY)) };
            }
            int source = exporting ? -1 : AdvancedSpotSource(index);
            if (source < 0) AddOpticalSurface(panel, artworkOptics, FaceMesh(point, -photoHalfWidth, photoHalfWidth, top, bottom, .0355, unlit));
            else
            {
                var lit = BitmapMaterial(LitArtwork(photo, source, photoHalfWidth, top, bottom));
                // Lit and unlit materials are both kept in litArtworks so the surface can be
                // switched when the spot changes, without rebuilding the panel.
                var surface = AddOpticalSurface(panel, artworkOptics, FaceMesh(point, -photoHalfWidth, photoHalfWidth, top, bottom, .0355, SpotLit(source) ? lit : unlit), editableLight: true);
                litArtworks[index] = new LitSurface { Spot = source, Surface = surface, Lit = lit, Unlit = unlit };
            }
            // Marquetry works get no relief. Export stores the picture and its normal map instead
            // of adding layers.
            if (relief && !this.items[index].Marquetry)
            {
                if (exporting) { exportReliefPicture = unlit; exportReliefNormal = ReliefNormalMap(photo); }
                else AddRelief(panel, point, photo, index, photoHalfWidth, top, bottom, .0355);
            }
            if (halfWidth - photoHalfWidth > .00000001)
            {
                Face(panel, point, -halfWidth, -photoHalfWidth, centerY - halfHeight, centerY + halfHeight, .0355, frameBacking);
                Face(panel, point, photoHalfWidth, halfWidth, centerY - halfHeight, centerY + halfHeight, .0355, frameBacking);
            }
            if (halfHeight - photoHalfHeight > .00000001)
            {
                Face(panel, point, -halfWidth, halfWidth, centerY - halfHeight, top, .0355, frameBacking);
                Face(panel, point, -halfWidth, halfWidth, bottom, centerY + halfHeight, .0355, frameBacking);
            }
        }
        /// <summary>
        /// Plaque text is laid out at 1250 px per unit of width with 6 px margins. The title and
        /// comment are separated by 4 px, the height is at least 48 px, and a lone text is centred
        /// vertically. The returned height is the pixel height divided by 1250.
        /// </summary>
        Material Plaque(string title, string comment, double width, out double height)
        {
            double px = width * 1250 - 12;
            var titleText = String.IsNullOrWhiteSpace(title) ? null : PlaqueText(title, plaqueTitle, 18, FontWeights.SemiBold, px, 122, 2);
            var commentText = String.IsNullOrWhiteSpace(comment) ? null : PlaqueText(comment, plaqueComment, 16, FontWeights.Normal, px, 140, 3);
            double contentHeight = 6 + (titleText == null ? 0 : titleText.Height + (commentText == null ? 0 : 4));
            var size = new Rect(0, 0, width * 1250, Math.Max(48, contentHeight + (commentText == null ? 0 : commentText.Height) + 6));
            height = size.Height / 1250;
            var visual = new DrawingVisual();
            using (var d = visual.RenderOpen()) {
                d.DrawRectangle(Brushes.White, null, size);
                if (titleText != null) d.DrawText(titleText, new Point(6, commentText == null ? (size.Height - titleText.Height) / 2 : 6));
                if (commentText != null) d.DrawText(commentText, new Point(6, titleText == null ? (size.Height - commentText.Height) / 2 : contentHeight));
            }
            return BitmapMaterial(Bake(visual, (int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)));
        }
        /// <summary>The visible transaction word.</summary>
        internal static string SaleLabel(string comment)
        {
            // Sold words are checked before reserved ones, so a comment containing both shows the
            // sold label.
            if (string.IsNullOrWhiteSpace(comment)) return null;
            if (HasWord(comment, "vendu") || HasWord(comment, "vendue") || HasWord(comment, "sold")) return BackupUi.T("VENDU", "SOLD");
            if (HasWord(comment, "réservé") || HasWord(comment, "réservée") || HasWord(comment, "reserved")) return BackupUi.T("RÉSERVÉ", "RESERVED");
            return null;
        }
        /// <summary>A standalone NA word marks work that is off display.</summary>
        internal static bool NotAvailable(string comment)
        { return !string.IsNullOrWhiteSpace(comment) && HasWord(comment, "NA"); }

        /// <summary>
        /// Moves works placed first to the front and works placed last to the end; the rest keep
        /// their order and the source array is never touched.
        /// </summary>
        internal static string[] PlaceFirstAndLast(string[] paths, Func<string, string> comment)
        {
            var places = paths.Select(path => SequencePlace(comment(path))).ToArray();
            // Returns the same array when no comment has a place token. Otherwise the stable
            // OrderBy puts first-place works (-1) first, then unplaced ones (0), then last-place
            // ones (1), each group keeping its order.
            if (places.All(place => place == 0)) return paths;
            return Enumerable.Range(0, paths.Length).OrderBy(i => places[i]).Select(i => paths[i]).ToArray();
        }
        /// <summary>
        /// 1 for a last-place token, -1 for any other place token, 0 without one.
        /// </summary>
        internal static int SequencePlace(string comment)
        {
            // A comment without '~' is rejected before the regex runs. A token whose captured tail
            // starts with "d", or equals "last", means last place.
            if (String.IsNullOrEmpty(comment) || comment.IndexOf('~') < 0) return 0;
            var match = placeTokens.Match(comment);
            if (!match.Success) return 0;
            var tail = match.Groups[1].Value.ToLowerInvariant();
            return tail.StartsWith("d") || tail == "last" ? 1 : -1;
        }
        internal static string WithoutPlaceWords(string comment)
        {
            // Each token becomes a space, then runs of spaces and tabs collapse. Line endings are
            // normalised to "\n" and lines left empty are dropped.
            if (String.IsNullOrEmpty(comment) || !placeTokens.IsMatch(comment)) return comment;
            var kept = comment.Replace("\r\n", "\n").Split('\n').Select(line =>
                Regex.Replace(placeTokens.Replace(line, " "), @"[ \t]{2,}", " ").Trim()).Where(line => line.Length > 0);
            return String.Join("\n", kept);
        }
        /// <summary>The wall comment without its sale words and the separators they leave behind.</summary>
        internal static string WithoutSaleWords(string comment)
        {
            if (String.IsNullOrEmpty(comment)) return comment;
            // The steps run in order on each line: remove sale words, remove emptied parentheses,
            // merge runs of separators into one spaced separator, remove loose separators, and
            // collapse whitespace. "Huile – vendu – 40 cm" becomes "Huile – 40 cm".
            var kept = comment.Replace("\r\n", "\n").Split('\n').Select(line =>
                    saleWords.Replace(line, String.Empty)).Select(
                line => Regex.Replace(line, @"\(\s*\)", String.Empty)).Select(
                line => Regex.Replace(line, @"\s*([\-–—,;:/|·•])\s*(?:[\-–—,;:/|·•]\s*)+", " $1 ")).Select(
                line => Regex.Replace(looseSeparators.Replace(line, String.Empty), @"\s{2,}", " ").Trim()).Select(
                // A sale word removed from inside parentheses can leave an unmatched closing one
                // at the end of the line; it goes too.
                line => line.Count(c => c == ')') > line.Count(c => c == '(') && line.EndsWith(")") ? line.Substring(0, line.Length - 1).TrimEnd() : line).Where(line => line.Length > 0);
            return String.Join("\n", kept);
        }
        static bool HasWord(string text, string word)
        {
            var cmp = CultureInfo.InvariantCulture.CompareInfo;
            const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            // The comparison ignores case and accents, so "reserve" matches "réservé". A match
            // counts only when no letter or digit touches either side. After a rejected match the
            // loop restarts one character later.
            for (int start = 0; start <= text.Length - word.Length; start++)
            {
                int index = cmp.IndexOf(text, word, start, options);
                if (index < 0) return false;
                int end = index + word.Length;
                if ((index == 0 || !Char.IsLetterOrDigit(text[index - 1])) && (end >= text.Length || !Char.IsLetterOrDigit(text[end]))) return true;
                start = index;
            }
            return false;
        }
        // The sash sits just in front of the frame and of any relief layers.
        double SashDepth(double frameFront)
        {
            // With relief, the sash sits in front of the fourth relief layer. In every case it
            // sits 3 mm in front of the nearer surface, so it is 3.65 cm out for a 3.35 cm frame.
            double front = relief ? 0.0361+4*reliefStep : 0;
            return Math.Max(frameFront, front) + 0.0030;
        }
    }
}

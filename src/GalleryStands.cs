/*
 * Builds the 3D meshes of a picture stand in a WPF scene: a file path is hashed to pick a stand
 * style, and Build passes a Model3DGroup, a coordinate mapper and the stand's height, half-width
 * and depth centre to one of four builder methods. Each builder fills one or more Builder objects,
 * each holding one mesh and one material. It does this by turning Profile outlines about the
 * vertical axis, sampling parametric Grid surfaces and adding flat quads. It then adds every
 * non-empty mesh to the group and returns a Top giving the extent of the top surface and where a
 * plaque goes. Lighting is baked into lazily created stone textures. On most surfaces a vertex's
 * texture coordinates come from its normal's direction, so the texture works as a lookup of
 * brightness by direction. Every Builder must receive all its geometry before AddTo, which freezes
 * its mesh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    /// <summary>
    /// The marble and plaster stands of the gallery, modelled mostly as solids
    /// of revolution about the stand's own axis, with baked, shaded stone
    /// textures tagged through <see cref="SlideshowBlender"/>.
    ///
    /// A stand is one of four kinds: the marble column, the Ionic sellette with
    /// its twin volutes and egg ring, the leaf-carved column, or the panelled
    /// socle. The kind chosen by path follows the photograph's file path, so a
    /// given picture keeps its stand between visits.
    /// </summary>
    internal static class GalleryStands
    {
        /// <summary>
        /// Build sends each value to its own builder; any value outside these four reaches the
        /// marble column through the switch's default.
        /// </summary>
        internal enum Style { MarbleColumn, IonicColumn, LeafColumn, PanelledSocle }

        /// <summary>
        /// What a builder reports about the finished stand: Half is the top's half-width, Back and
        /// Front its extent in z, PlaqueTop the height and PlaqueDepth the z where a plaque sits,
        /// and ShaftRadius the radius a plaque curves round, which the socle leaves at zero.
        /// </summary>
        internal struct Top
        {
            internal double Half, Back, Front, ShaftRadius, PlaqueTop, PlaqueDepth;
        }

        /// <summary>
        /// Hashes the path without regard to case, reading null as empty, so equal paths always
        /// give the same style; the lowest bit of the mixed hash picks between just two styles, the
        /// marble column and the leaf column.
        /// </summary>
        internal static Style PedestalStyle(string path)
        {
            // Unchecked keeps the multiplications wrapping modulo 2^32 even when the project
            // checks arithmetic overflow.
            unchecked
            {
                // FNV-1a over UTF-16 code units: each character is xored in, then the state is
                // multiplied by the FNV prime.
                uint h = 2166136261u;
                foreach (char c in (path ?? "").ToUpperInvariant())
                {
                    h ^= c;
                    h *= 16777619u;
                }
                // Multiplying by an odd number never changes bit 0, so without this mixing the
                // lowest bit would depend only on the parity of the characters; the shifts fold
                // higher bits down so the choice depends on the whole path.
                h ^= h >> 15;
                h *= 739982445u;
                h ^= h >> 12;
                return (h & 1) == 0 ? Style.MarbleColumn : Style.LeafColumn;
            }
        }

        /// <summary>
        /// point maps stand-local coordinates to scene positions, with x across, y up and z towards
        /// the front, and the stand's axis at x = 0, z = center; height, half and center pass
        /// through unchanged.
        /// </summary>
        internal static Top Build(Model3DGroup group, Func<double, double, double, Point3D> point, Style style,
                                  double height, double half, double center)
        {
            switch (style)
            {
                case Style.IonicColumn:
                    return IonicSellette(group, point, height, half, center);
                case Style.LeafColumn:
                    return LeafColumn(group, point, height, half, center);
                case Style.PanelledSocle:
                    return Panelled(group, point, height, half, center);
                default:
                    return MarbleColumn(group, point, height, half, center);
            }
        }

        #region marbles

        const double Tau = 2.0 * Math.PI;

        /// <summary>
        /// ShadeMaterial compares a colour against plaster and cream to choose its tag, so these
        /// values also identify each stone.
        /// </summary>
        static readonly Color marble = Color.FromRgb(232, 229, 224);
        static readonly Color plaster = Color.FromRgb(238, 236, 231);
        static readonly Color cream = Color.FromRgb(236, 228, 214);

        /// <summary>
        /// Each material is baked once on first use and then shared by every stand; Lazy's default
        /// mode runs that first bake on one thread only.
        /// </summary>
        static readonly Lazy<Material> marbleStone = new Lazy<Material>(() => ShadeMaterial(marble, Texture.Shading));
        static readonly Lazy<Material> marbleShaft = new Lazy<Material>(() => ShadeMaterial(marble, Texture.Shaft));
        /// <summary>
        /// The top disc's stone: a Flat texture lit as a face looking straight up.
        /// </summary>
        static readonly Lazy<Material> marbleTop = new Lazy<Material>(() => ShadeMaterial(marble, Texture.Flat, new Vector3D(0, 1, 0)));
        static readonly Lazy<Material> plasterStone = new Lazy<Material>(() => ShadeMaterial(plaster, Texture.Shading));
        static readonly Lazy<Material> creamStone = new Lazy<Material>(() => ShadeMaterial(cream, Texture.Shading));
        /// <summary>
        /// Face directions in a fixed order: up, front, right, left. Panelled indexes its frame
        /// builders by this order, using index 0 for the top cap and 1 to 3 for the die's faces.
        /// The back face has no entry and takes the plain shading.
        /// </summary>
        static readonly Vector3D[] faces =
        {
            new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), new Vector3D(1, 0, 0), new Vector3D(-1, 0, 0),
        };
        /// <summary>
        /// One lazily baked material per direction in faces, so each flat face carries grain lit
        /// for its own direction.
        /// </summary>
        static readonly Lazy<Material>[] creamFaces = Array.ConvertAll(faces,
            n => new Lazy<Material>(() => ShadeMaterial(cream, Texture.Flat, n)));

        /// <summary>
        /// A shaded stand texture: the shading is baked, in the material's own
        /// colour and, for a shaft or a flat face, its grain. A <c>Flat</c> face
        /// is shaded by the direction it looks, so the light lies the same way
        /// over every face.
        /// </summary>
        enum Texture { Shading, Shaft, Flat }

        /// <summary>A pixel's brightness for the stand's light, which comes over the shoulder.</summary>
        static double Brightness(Vector3D n)
        {
            // The key light comes from above, left and front; the fill from the front enters only
            // the half vector of the highlight. For n = (0, 1, 0) the key's y is 0.85 / 1.031 ≈
            // 0.825 and the highlight is near zero, so the result is about 0.4 + 0.66 × 0.825 ≈
            // 0.94.
            Vector3D key = Normalize(new Vector3D(-0.3, 0.85, 0.5));
            Vector3D fill = Normalize(new Vector3D(0, 0.25, 1));
            Vector3D half = Normalize(key + fill);
            double sun = Math.Max(0, Vector3D.DotProduct(n, key));
            double hot = Math.Pow(Math.Max(0, Vector3D.DotProduct(n, half)), 28);
            // Ranges from 0.4, for a normal facing away from the key, up to 1.13, so ShadeMaterial
            // caps each channel at 255.
            return 0.4 + 0.66 * sun + 0.07 * hot;
        }

        /// <summary>The texture row for a normal's vertical component, kept inside the shading map.</summary>
        static double Tilt(double ny) => Clamp((1 - ny) / 2, 0.5 / ShadeHeight, 1 - 0.5 / ShadeHeight);

        /// <summary>
        /// Returns min below the range and max above it; when min exceeds max, any value not below
        /// min returns max.
        /// </summary>
        static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        /// <summary>
        /// A stone material shaded over the stand's cylindrical parameterization,
        /// so the sculpted geometry is lit rather than flat.
        /// </summary>
        const int ShadeWidth = 128, ShadeHeight = 64;

        /// <summary>
        /// Bakes a texture and wraps it in a frozen, tiled DiffuseMaterial. A Shading texture is a
        /// 128 × 64 map indexed by normal direction, with azimuth across and tilt down, so the
        /// Builder's normal-derived coordinates read out baked light. Shaft and Flat textures are
        /// 256 × 256 and add marble grain: a Shaft is lit as a horizontal normal turning across the
        /// columns, a Flat by its face direction alone. face is read only for Flat.
        /// </summary>
        static Material ShadeMaterial(Color color, Texture kind, Vector3D face = default)
        {
            int width = kind == Texture.Shading ? ShadeWidth : 256;
            int height = kind == Texture.Shading ? ShadeHeight : 256;
            var pixels = new byte[width * height * 4];
            for (int ty = 0; ty < height; ty++)
            {
                // Row centre in 0..1. For Shading this inverts Tilt, so row 0 holds normals
                // pointing nearly straight up: ty = 0 gives tilt = 1/128 and ny ≈ 0.984.
                double tilt = (ty + 0.5) / height;
                double ny = kind == Texture.Shading ? 1 - 2 * tilt : 0;
                // The horizontal length of a unit normal whose vertical part is ny.
                double ring = Math.Sqrt(Math.Max(0, 1 - ny * ny));
                for (int tx = 0; tx < width; tx++)
                {
                    double turn = (tx + 0.5) / width;
                    // Columns run phi from −π to π, the same angle Atan2(normal.X, normal.Z) gives
                    // in Builder, so u = phi / Tau + 0.5 reads back the column lit for that
                    // direction.
                    double phi = (turn - 0.5) * Tau;
                    double shade = Brightness(kind == Texture.Flat
                        ? face
                        : new Vector3D(ring * Math.Sin(phi), ny, ring * Math.Cos(phi)));

                    double r = color.R, g = color.G, blue = color.B;
                    if (kind != Texture.Shading)
                    {
                        // a marble: drifts of warmth and a fine vein through the grain
                        double x, z, w;
                        // A shaft's grain is sampled on a circle of radius 1.2 in x and z, so the
                        // noise meets itself where phi wraps from π to −π and no seam shows round
                        // the column.
                        if (kind == Texture.Shaft)
                        {
                            x = 1.2 * Math.Cos(phi);
                            z = 1.2 * Math.Sin(phi);
                            w = 2.6 * tilt;
                        }
                        else
                        {
                            // A flat face samples a plane of noise shifted by its direction, so
                            // different faces of the socle take different patches.
                            x = 1.6 * turn + 3 * face.X;
                            w = 1.6 * tilt + 5 * face.Y;
                            z = 3 * face.Z;
                        }
                        // Four octaves of Fbm lie within ±0.9375; scaling by 1.6 about 0.5,
                        // clamping and a smoothstep turn them into a warmth from 0 to 1.
                        double drift = Fbm(x * 1.4 + 7, w * 1.4, z * 1.4, 4);
                        double warmth = Clamp(0.5 + 1.6 * drift, 0, 1);
                        warmth = warmth * warmth * (3 - 2 * warmth);

                        // Sine bands along a slanted direction, bent by noise; the power of 40
                        // keeps a vein only where the sine is near zero, blending at most 16%
                        // towards a grey-brown.
                        double vein = Math.Sin(2.6 * (x * 0.5 + w * 0.8 + z * 0.3) + 5 * Fbm(x, w, z, 4));
                        double cut = Math.Pow(1 - Math.Abs(vein), 40) * 0.16;

                        // Warmth pulls the colour up to 30% towards a sand tone before the vein is
                        // laid over it.
                        double k = 0.3 * warmth;
                        r = r * (1 - k) + 196 * k; g = g * (1 - k) + 180 * k; blue = blue * (1 - k) + 160 * k;
                        r = r * (1 - cut) + 150 * cut; g = g * (1 - cut) + 140 * cut; blue = blue * (1 - cut) + 130 * cut;
                    }

                    // Bgr32 stores blue, green, red and an unused byte per pixel, with rows width
                    // × 4 bytes apart.
                    int i = (ty * width + tx) * 4;
                    // Brightness can exceed 1, so each channel is capped at 255 before the byte
                    // cast.
                    pixels[i + 0] = (byte)Math.Min(255, blue * shade);
                    pixels[i + 1] = (byte)Math.Min(255, g * shade);
                    pixels[i + 2] = (byte)Math.Min(255, r * shade);
                    pixels[i + 3] = 255;
                }
            }
            var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
            source.Freeze();
            // Absolute units with a 0..1 viewport and tiling make texture coordinates outside 0..1
            // wrap. Builder relies on this when it unwraps angles past the seam and when Planar
            // quads use raw positions.
            var diffuse = new DiffuseMaterial(new ImageBrush(source)
            {
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1),
                TileMode = TileMode.Tile,
            });
            diffuse.Freeze();
            // The tag is chosen by colour equality: plaster and cream get their own names, and any
            // other colour is tagged as marble.
            return SlideshowBlender.Tag(diffuse, color == plaster ? "plaster" : color == cream ? "cream-marble" : "marble");
        }

        /// <summary>A few octaves of value noise, for the drifts of colour.</summary>
        static double Fbm(double x, double y, double z, int octaves)
        {
            // Octave weights halve from 0.5 while the frequency grows by 2.03 each time; with
            // Noise in −1..1, four octaves stay within ±0.9375.
            double sum = 0, weight = 0.5;
            for (int o = 0; o < octaves; o++)
            {
                sum += weight * Noise(x, y, z);
                x *= 2.03; y *= 2.03; z *= 2.03;
                weight *= 0.5;
            }
            return sum;
        }

        /// <summary>Value noise with smoothed, random corners.</summary>
        static double Noise(double x, double y, double z)
        {
            // Floor rather than truncation puts negative coordinates in the cell below: x = −0.25
            // gives ix = −1 and fx = 0.75.
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y), iz = (int)Math.Floor(z);
            double fx = x - ix, fy = y - iy, fz = z - iz;
            // A smoothstep of each fraction, so the blend has no kink at cell faces.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
            double sum = 0;
            // A trilinear blend of the eight corner values; the weights sum to 1, so the result
            // stays within the corners' −1..1.
            for (int s = 0; s < 8; s++)
            {
                // Bits 0, 1 and 2 of s choose the corner's offset in x, y and z.
                int dx = s & 1, dy = (s >> 1) & 1, dz = (s >> 2) & 1;
                double w = (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);
                sum += w * Hash(ix + dx, iy + dy, iz + dz);
            }
            return sum;
        }

        /// <summary>
        /// Hashes a lattice corner. Products wrap in unchecked arithmetic, and the low 16 bits map
        /// 0 to −1 and 65535 to 1.
        /// </summary>
        static double Hash(int x, int y, int z)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + z * 1274126177);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = h ^ (h >> 16);
                return (h & 0xFFFF) / 32767.5 - 1;
            }
        }
        #endregion

        #region common

        /// <summary>Evenly spaced values from one end to the other, inclusive.</summary>
        static double[] Uniform(double from, double to, int segments)
        {
            // Returns segments + 1 values with both ends included: Uniform(−π, π, 4) gives −π,
            // −π/2, 0, π/2, π.
            double[] values = new double[segments + 1];
            for (int i = 0; i <= segments; i++) values[i] = from + (to - from) * i / segments;
            return values;
        }

        /// <summary>
        /// Vector3D is a struct, so the argument is a copy, normalized and returned.
        /// </summary>
        static Vector3D Normalize(Vector3D v)
        {
            v.Normalize();
            return v;
        }

        /// <summary>
        /// A section profile, as distance from the axis and height, built from
        /// pieces that are each turned about the axis.
        /// </summary>
        sealed class Profile
        {
            /// <summary>
            /// Each point holds its distance from the axis in X and its height in Y.
            /// </summary>
            internal readonly List<Point> Points = new List<Point>();
            /// <summary>
            /// A piece lists point indices as doubles because Build feeds them to Lathe as t values
            /// and rounds them back. Consecutive pieces share an end point, so the turned surfaces
            /// meet without a gap, but each gets its own normals and a hard edge.
            /// </summary>
            internal readonly List<double[]> Pieces = new List<double[]>();   // runs of point indices

            /// <summary>
            /// The starting point opens no piece; only the moves below add one.
            /// </summary>
            internal Profile(double r, double y) { Points.Add(new Point(r, y)); }

            internal double R => Points[Points.Count - 1].X;
            internal double Y => Points[Points.Count - 1].Y;

            /// <summary>
            /// A straight move from the current end, as a two-point piece. A move at the same
            /// height sweeps a flat ring; one at the same radius sweeps a cylinder.
            /// </summary>
            internal Profile Line(double r, double y)
            {
                int a = Points.Count - 1;
                Points.Add(new Point(r, y));
                Pieces.Add(new[] { (double)a, a + 1.0 });
                return this;
            }

            /// <summary>A half-round, bulging outwards.</summary>
            internal Profile Torus(double radius)
            {
                // The centre sits radius above the current end. The arc starts there, swings out
                // to radius further from the axis at mid-height, and ends 2 × radius higher at the
                // starting distance. Torus(0.01) from (0.1, 0) passes (0.11, 0.01) and ends at
                // (0.1, 0.02).
                double r = R, y = Y;
                return Arc(r, y + radius, radius, -Math.PI / 2, Math.PI / 2, 10);
            }

            /// <summary>A half-round hollowed inwards.</summary>
            internal Profile Cove(double radius)
            {
                // The same 2 × radius rise, but swinging through −π, so the midpoint lies radius
                // nearer the axis: Cove(0.01) from (0.1, 0) passes (0.09, 0.01).
                double r = R, y = Y;
                return Arc(r, y + radius, radius, -Math.PI / 2, -3 * Math.PI / 2, 10);
            }

            internal Profile Ovolo(double @out, double rise)
            {
                double r = R, y = Y;
                // Goes out first and up later: the offset follows sin while the rise follows 1 −
                // cos, ending at (R + out, Y + rise).
                return Quarter(@out, rise, upFirst: false);
            }

            internal Profile UpThenOut(double @out, double rise)
            {
                // Rises first, then goes out. A negative out turns inward, so UpThenOut(−0.008,
                // 0.008) rounds an upper edge in by 0.008 while climbing 0.008.
                return Quarter(@out, rise, upFirst: true);
            }

            /// <summary>
            /// Adds eight points along a quarter ellipse, plus one nine-index piece that starts at
            /// the current end.
            /// </summary>
            Profile Quarter(double @out, double rise, bool upFirst)
            {
                double r = R, y = Y;
                int a = Points.Count - 1;
                for (int i = 1; i <= 8; i++)
                {
                    double t = Math.PI / 2 * i / 8.0;
                    Points.Add(upFirst
                        ? new Point(r + @out * (1 - Math.Cos(t)), y + rise * Math.Sin(t))
                        : new Point(r + @out * Math.Sin(t), y + rise * (1 - Math.Cos(t))));
                }
                Pieces.Add(new[] { (double)a, a + 1.0, a + 2.0, a + 3.0,
                                   a + 4.0, (double)(a + 5), (double)(a + 6), (double)(a + 7), (double)(a + 8) });
                return this;
            }

            /// <summary>
            /// Adds steps points from angle a0 to a1 about (cr, cy). The −cos(a0) term shifts the
            /// arc so its angle-a0 point falls on x = cr; for a0 = −π/2 that point is the current
            /// end.
            /// </summary>
            Profile Arc(double cr, double cy, double radius, double a0, double a1, int steps)
            {
                int a = Points.Count - 1;
                for (int i = 1; i <= steps; i++)
                {
                    double t = a0 + (a1 - a0) * i / steps;
                    Points.Add(new Point(cr + radius * Math.Cos(t) + radius * -Math.Cos(a0),
                                         cy + radius * Math.Sin(t)));
                }
                double[] piece = new double[steps + 1];
                for (int i = 0; i <= steps; i++) piece[i] = a + i;
                Pieces.Add(piece);
                return this;
            }

            /// <summary>
            /// Turns every piece separately about (cu, cd) over segments + 1 angles from −π to π;
            /// the last angle repeats the first, so each ring closes.
            /// </summary>
            internal void Build(Builder stone, double cu, double cd, int segments)
            {
                foreach (double[] piece in Pieces)
                    stone.Lathe(cu, cd, Uniform(-Math.PI, Math.PI, segments), piece,
                                t => Points[(int)Math.Round(t)]);
            }
        }
        #endregion

        #region the column

        /// <summary>
        /// Adds an Attic base turned at 48 segments, starting 1.12 r out at height y, and returns
        /// the height where it ends. Once r passes 0.11, scale grows with r, so r = 0.22 doubles
        /// the height of every moulding.
        /// </summary>
        static double AtticBase(Builder stone, double cd, double r, double y, double scale)
        {
            // The Attic base: a smaller torus, a fillet, a scotia between
            // fillets, a deeper torus, and a fillet over the neck.
            scale *= Math.Max(1, r / 0.11);
            var profile = new Profile(1.12 * r, y);
            profile.Torus(0.019 * scale);
            profile.Line(1.08 * r, profile.Y);
            profile.Line(1.08 * r, profile.Y + 0.004 * scale);
            profile.Cove(0.009 * scale);
            profile.Line(1.05 * r, profile.Y);
            profile.Torus(0.012 * scale);
            profile.Line(r, profile.Y);
            profile.Line(r, profile.Y + 0.006 * scale);
            profile.Build(stone, 0, cd, 48);
            return profile.Y;
        }

        /// <summary>
        /// A fluted shaft tapering from <paramref name="r"/> at its foot to
        /// <paramref name="top"/> at its head. Each groove bows the wall inwards,
        /// deepest down the groove's middle, with a fillet between grooves; near
        /// both ends the grooves fade out so they meet the plain mouldings exactly.
        /// </summary>
        static void Fluted(Builder stone, double cd, double r, double top, double bottom, double shaftTop, int flutes, double fillet)
        {
            // Each flute gets its own run of angles, with its fillet edges as seams.
            var thetas = new List<double>();
            // Each flute gets ten angles: its start, the fillet's end, seven across the groove,
            // and the next fillet's start. π is added once to close the ring, so 12 flutes give
            // 121 angles and lattice edges fall exactly on the grooves' borders.
            for (int gi = 0; gi < flutes; gi++)
            {
                double start = -Math.PI + gi * Tau / flutes;
                thetas.Add(start);
                thetas.Add(start + fillet / 2 * Tau / flutes);
                for (int k = 1; k < 8; k++)
                    thetas.Add(start + (fillet / 2 + (1 - fillet) * k / 8) * Tau / flutes);
                thetas.Add(start + (1 - fillet / 2) * Tau / flutes);
            }
            thetas.Add(Math.PI);

            // Near both ends the groove's depth falls back to nothing, so the
            // flute meets the plain shaft exactly.
            double length = shaftTop - bottom;
            // The fade length as a fraction of the shaft: 0.035 units of height, but at most 15%.
            // A shaft 0.7 long gets merge = 0.05.
            double merge = Math.Min(0.15, 0.035 / length);
            // Rows in t: four close rows within the first 60% of the fade, the fade's end, the
            // middle, and the mirror of these at the top. They are sorted, so the fade's curve is
            // resolved where it changes fastest.
            var seams = new List<double> { 0 };
            for (int i = 1; i <= 4; i++) seams.Add(merge * (i / 4.0) * 0.6);
            seams.Add(merge);
            seams.Add(0.5);
            seams.Add(1 - merge);
            for (int i = 4; i >= 1; i--) seams.Add(1 - merge * (i / 4.0) * 0.6);
            seams.Add(1);
            seams.Sort();

            // The groove bows inward only along the arc of the flute itself: the
            // fillet between grooves is uncarved shaft.
            double flute = Math.PI * r / flutes * (1 - fillet) * 0.8;
            // The profile tapers as t^1.6, so most of the narrowing from r to top comes high on
            // the shaft; when r equals top the shaft is straight.
            stone.Lathe(0, cd, thetas.ToArray(), seams.ToArray(),
                t => new Point(r - (r - top) * Math.Pow(t, 1.6), bottom + t * length),
                (theta, t, radius) =>
                {
                    // The position within the current flute, from 0 at its start to 1. A value a
                    // hair below 1, which rounding can give at θ = π, is read as 0 so the last
                    // seam matches the first.
                    double around = (theta + Math.PI) / Tau * flutes;
                    around -= Math.Floor(around);
                    if (around > 1 - 1e-9) around = 0;
                    // u runs from 0 to 1 across the groove between the fillets; outside it the
                    // fillet keeps the shaft's radius.
                    double u = (around - fillet / 2) / (1 - fillet);
                    if (u <= 0 || u >= 1) return radius;
                    // A semicircular cross-section: 1 at the groove's middle and 0 at its edges.
                    double across = Math.Sqrt(Math.Max(0, 1 - (2 * u - 1) * (2 * u - 1)));
                    double towards = Math.Min(t, 1 - t) / merge;
                    // Within the fade, the carving rises along a quarter circle from 0 at the
                    // shaft's end to full depth at merge.
                    double carving = towards >= 1 ? 1 : Math.Sqrt(Math.Max(0, 1 - (1 - towards) * (1 - towards)));
                    // The depth is 0.8 × half the groove's arc width. With r = 0.09, 12 flutes and
                    // fillet 0.22 it is π × 0.09 / 12 × 0.78 × 0.8 ≈ 0.0147 at full carving.
                    return radius - flute * across * carving;
                });
        }

        /// <summary>
        /// An Ionic volute: a drum with slightly waisted sides, capped by a flat
        /// disc on each face; the front face carries a raised spiral ribbon and a
        /// boss over the eye.
        /// </summary>
        static void Volute(Builder stone, double cu, double cy, double rv, double cd, double depth, int side)
        {
            // The drum is a cylinder of radius rv about (cu, cy) running along z from cd − depth
            // to cd + depth, pinched by 7% at mid-depth; the hint points radially out in the x–y
            // plane.
            stone.Grid(Uniform(0, 2 * Math.PI, 32), Uniform(-1, 1, 6),
                (phi, v) =>
                {
                    double length = rv * (1 - 0.07 * (1 - v * v));
                    return new Vector3D(cu + length * Math.Cos(phi), cy + length * Math.Sin(phi), cd + v * depth);
                },
                p => new Vector3D(p.X - cu, p.Y - cy, 0));

            // Both end discs are built; only the front one, face = +1, carries the spiral and the
            // boss.
            for (int face = -1; face <= 1; face += 2)
            {
                double front = cd + face * depth;

                // With a fixed normal the hint is never read. The disc's shading is looked up for
                // a direction tilted 0.45 downward, not for the disc's own direction.
                stone.Grid(Uniform(0, 2 * Math.PI, 32), new[] { 0.0, 1.0 },
                    (phi, t) => new Vector3D(cu + t * rv * Math.Cos(phi), cy + t * rv * Math.Sin(phi), front),
                    p => new Vector3D(0, 0, face),
                    Normalize(new Vector3D(0, -0.45, face)));

                if (face < 0) continue;

                double outer = 0.9 * rv, inner = 0.2 * rv;
                // Set so the logarithmic spiral ends at inner: outer × exp(−decay × end) = outer ×
                // inner / outer, which is 0.2 × rv.
                double decay = Math.Log(outer / inner) / (4 * 4.084070449666731);
                double start = side > 0 ? Math.PI / 2 : Math.PI / 2;
                // 140 steps along the spiral and 4 across the ribbon; side flips the direction in
                // which it turns.
                stone.Grid(Uniform(0, 4 * 4.084070449666731, 140), Uniform(0, 1, 4),
                    (phi, t) =>
                    {
                        double radius = outer * Math.Exp(-decay * phi);
                        // The ribbon narrows with the spiral: 20% of the radius plus 0.002.
                        double width = 0.2 * radius + 0.002;
                        double angle = start + side * phi;
                        double across = radius + width * (0.5 - t);
                        // Across t the ribbon spans radius ± width / 2 and crowns to 0.006 at its
                        // middle; the extra 0.001 keeps even its edges in front of the disc.
                        return new Vector3D(cu + across * Math.Cos(angle), cy + across * Math.Sin(angle),
                                            front + 0.006 * Math.Sin(Math.PI * t) + 0.001);
                    },
                    p => new Vector3D(0, 0, 1));

                // A dome over the eye, of radius 0.8 × inner and height 0.007, lifted 0.001 like
                // the ribbon.
                stone.Grid(Uniform(0, 2 * Math.PI, 20), Uniform(0, 1, 3),
                    (phi, t) => new Vector3D(cu + inner * 0.8 * t * Math.Cos(phi),
                                             cy + inner * 0.8 * t * Math.Sin(phi),
                                             front + 0.007 * Math.Sqrt(Math.Max(0, 1 - t * t)) + 0.001),
                    p => new Vector3D(0, 0, 1));
            }
        }
        #endregion

        #region the leaves and the scrolls

        /// <summary>
        /// An acanthus leaf laid on the bell: it stands off the bell's surface,
        /// swells in the middle, is notched along its length and curls outward
        /// near its tip.
        /// </summary>
        static void Leaf(Builder stone, double cd, Func<double, double> bell,
                         double angle, double bottom, double length, double width, double lift, double curl)
        {
            // w runs across the leaf from edge to edge, and s from its foot to its tip; positions
            // are measured about the axis at x = 0, z = cd.
            stone.Grid(Uniform(-1, 1, 8), Uniform(0, 1, 14),
                (w, s) =>
                {
                    // Zero for the lower 55% of the leaf, rising to 1 at the tip; its square
                    // drives the droop, the narrowing and the outward curl.
                    double past = Math.Max(0, (s - 0.55) / 0.45);
                    // The tip sinks up to 10% of the length below a straight rise.
                    double height = bottom + length * (s - 0.1 * past * past);
                    // The half-width envelope is about 0.77 at the foot, widest near s ≈ 0.48, and
                    // cut to about 0.22 at the tip by the falling factor.
                    double bulge = Math.Pow(Math.Sin(Math.PI * (0.2 + 0.62 * s)), 0.5) * (1 - 0.7 * past * past);
                    // Narrows by up to 8% where |sin 3πs| is 1, at s = 1/6, 1/2 and 5/6, giving
                    // the notches.
                    double across = 1 - 0.08 * Math.Pow(Math.Abs(Math.Sin(3 * Math.PI * s)), 2);
                    // width is an angle in radians, so the leaf spans angle ± width × bulge ×
                    // across round the axis.
                    double theta = angle + w * width * bulge * across;
                    // The leaf stands lift off the bell and curls out by curl at the tip. It also
                    // adds a midrib ridge of 0.004 and raised edges of 0.005.
                    double radius = bell(height) + lift + curl * past * past + 0.004 * Math.Pow(1 - Math.Abs(w), 2) + 0.005 * w * w;
                    return new Vector3D(radius * Math.Sin(theta), height, cd + radius * Math.Cos(theta));
                },
                p => new Vector3D(p.X, 0, p.Z - cd));
        }

        /// <summary>
        /// A helix of the capital: a flat ribbon rolled into a shrinking spiral
        /// in the vertical plane facing outward at the given angle, with its two
        /// side walls.
        /// </summary>
        static void Helix(Builder stone, double cd, double angle, double radius, double y, double size)
        {
            // outward and across are horizontal unit vectors at the given angle, measured from +z
            // towards +x. With up, they span the spiral's plane and its width.
            Vector3D outward = new Vector3D(Math.Sin(angle), 0, Math.Cos(angle));
            Vector3D across = new Vector3D(Math.Cos(angle), 0, -Math.Sin(angle));
            Vector3D up = new Vector3D(0, 1, 0);

            // The spiral's centre lies 0.9 × size beyond radius, so at θ = 0 the ribbon's point
            // sits back at radius from the axis, at height y, against the surface it grows from.
            Vector3D center = new Vector3D(0, y, cd) + outward * (radius + 0.9 * size);
            const int side = 48;
            // Starting at π puts the first point on the axis side of the spiral's centre.
            double start = Math.PI, reach = 11.938052083641214;

            stone.Grid(Uniform(0, reach, side), Uniform(-1, 1, 3),
                (theta, w) =>
                {
                    // The spiral shrinks by e^(−0.2) per radian as it swings, and the ribbon's
                    // half-width narrows to 65% of 0.32 × size at the end.
                    double outer = 0.9 * size * Math.Exp(-0.2 * theta);
                    double swing = start - theta;
                    double half = 0.32 * size * (1 - 0.35 * theta / reach);
                    return center + outward * (outer * Math.Cos(swing))
                                  + up * (outer * Math.Sin(swing))
                                  + across * (w * half);
                },
                p =>
                {
                    // The hint drops the across component, leaving the direction from the spiral's
                    // centre within its plane, so the ribbon's normals face outward from the
                    // scroll's centre.
                    var d = p - center;
                    var tangent = across * Vector3D.DotProduct(d, across);
                    return d - tangent;
                });

            // Side walls at ±half across, reaching 18% of the spiral radius inward from the
            // ribbon; the across hint turns each wall's normals away from the ribbon's middle.
            for (int side2 = -1; side2 <= 1; side2 += 2)
                stone.Grid(Uniform(0, reach, side), new[] { 0.0, 1.0 },
                    (theta, t) =>
                    {
                        double outer = 0.9 * size * Math.Exp(-0.2 * theta);
                        double swing = start - theta;
                        double half = 0.32 * size * (1 - 0.35 * theta / reach);
                        return center + outward * (outer * (1 - 0.18 * t) * Math.Cos(swing))
                                      + up * (outer * (1 - 0.18 * t) * Math.Sin(swing))
                                      + across * (side2 * half);
                    },
                    p => across * side2);
        }

        /// <summary>A palmette of five fanned lobes laid on a surface of revolution.</summary>
        static void Palmette(Builder stone, double cd, Func<double, double> surface,
            double angle, double bottom, double length, double width)
        {
            // Five lobes, w = −2 to 2, fanned 0.42 rad apart; each lobe is a grid of 4 steps
            // across and 8 along.
            const int teeth = 2, side = 4, rib = 8;
            for (int w = -teeth; w <= teeth; w++)
            {
                // Outer lobes are shorter and narrower: w = ±2 gives 68% of length and 20% of
                // width, against 100% and 26% for the middle lobe.
                double phi = w * 0.42, reach = length * (1 - 0.16 * Math.Abs(w)), wide = width * (0.26 - 0.03 * Math.Abs(w));
                stone.Grid(Uniform(-1, 1, side), Uniform(0, 1, rib),
                    (u, t) =>
                    {
                        double bulge = Math.Pow(Math.Sin(Math.PI * Math.Min(1, 0.1 + t)), 0.7) * wide * u;
                        // The lobe's direction is rotated by phi on the unrolled surface. along is
                        // the sideways distance and height the rise, with the bulge set
                        // perpendicular to the lobe.
                        double along = Math.Sin(phi) * t * reach + Math.Cos(phi) * bulge;
                        double height = bottom + Math.Cos(phi) * t * reach - Math.Sin(phi) * bulge;
                        // A lift of 0.003 off the surface, a midrib swell up to 0.005, and a curl
                        // of 0.004 × t² towards the tip.
                        double radius = surface(height) + 0.003 + 0.005 * (1 - u * u) * Math.Sin(Math.PI * t) + 0.004 * t * t;
                        // Dividing by the radius turns the sideways distance into an angle, so the
                        // lobe keeps its width as arc length.
                        double theta = angle + along / radius;
                        return new Vector3D(radius * Math.Sin(theta), height, cd + radius * Math.Cos(theta));
                    },
                    p => new Vector3D(p.X, 0, p.Z - cd));
            }
        }
        #endregion

        #region the slab and the plaque

        /// <summary>A ring of eggs round a shaft, each egg domed out of a swelling band.</summary>
        static void EggRing(Builder stone, double cd, double r, double bottom, double height, int count)
        {
            // Within each egg's pitch, the dome covers the middle 72%, since |k| < 1 while |f −
            // 0.5| < 0.36. A short plain stretch follows, and the last 8.6% at each joint is
            // pulled in as the waist; crest scales the dome's height.
            const double pitch = 0.36, spur = 0.15, crest = 0.32;
            // Eight angles per egg.
            double[] thetas = Uniform(-Math.PI, Math.PI, count * 8);
            // The band swells by 0.35 × height at mid-height; the radius function adds the eggs on
            // top of that.
            stone.Lathe(0, cd, thetas, Uniform(0, 1, 6),
                t => new Point(r + 0.35 * height * Math.Sin(Math.PI * t), bottom + height * t),
                (theta, t, radius) =>
                {
                    // which egg is under this angle, and how deep it stands from
                    // its own centre: the waist pinches between one egg and the next
                    double f = (theta + Math.PI) / (2 * Math.PI) * count;
                    f -= Math.Floor(f);
                    double k = (f - 0.5) / pitch;
                    double dome = Math.Abs(k) < 1 ? Math.Sqrt(1 - k * k) : 0;
                    double waist = Math.Abs(k) > 1 + spur ? -0.4 : 0;
                    // The sin^0.6 factor is 0 at the band's top and bottom, so the eggs and waists
                    // fade into the plain band there.
                    return radius + crest * height * (dome + waist) * Math.Pow(Math.Sin(Math.PI * t), 0.6);
                });
        }

        /// <summary>
        /// A horizontal slab between y0 and y1, centred at (0, cd) with half-sizes hu in x and hd
        /// in z. Each side dishes inward by hollow at its middle, and each corner is cut back by
        /// clip along both edges.
        /// </summary>
        static void ConcaveSlab(Builder stone, double cd, double hu, double hd, double hollow, double y0, double y1, double clip)
        {
            // Each Point carries x and z in X and Y. The corners run front-left, front-right,
            // back-right, back-left.
            var corners = new[]
            {
                new Point(-hu, cd + hd), new Point(hu, cd + hd),
                new Point(hu, cd - hd), new Point(-hu, cd - hd),
            };

            // The outline runs round the rectangle, clipped at each corner and
            // dipping inwards between them.
            var centre = new Point(0, cd);
            var outline = new List<Point>();
            var seams = new List<int>();

            for (int side = 0; side < 4; side++)
            {
                Point a = corners[side], b = corners[(side + 1) % 4];
                Vector direction = b - a;
                double length = direction.Length;
                direction /= length;
                Vector inward = new Vector(-direction.Y, direction.X);
                // Turns the perpendicular to face the centre. For the front side it starts as +z;
                // (centre − a) · (0, 1) = −hd, so it flips to −z.
                if ((centre - a) * inward < 0) inward = -inward;

                // Records where each side starts; each side adds 13 points.
                seams.Add(outline.Count);
                const int steps = 12;
                for (int i = 0; i <= steps; i++)
                {
                    double t = (double)i / steps;
                    // A side starts clip in from its first corner and ends clip short of the next,
                    // so the gap between sides is a straight chamfer across the corner.
                    outline.Add(a + direction * (clip + t * (length - 2 * clip))
                                  + inward * (hollow * Math.Sin(Math.PI * t)));
                }
            }
            // Closes the loop at 53 points, the last repeating the first.
            outline.Add(outline[0]);

            // the side walls: each dished side, and the clipped corner after it
            for (int side = 0; side < 4; side++)
            {
                int from = seams[side];
                int to = side < 3 ? seams[side + 1] : outline.Count - 1;
                // The dished side spans 13 points. The chamfer spans the side's last point and the
                // next side's first, which for the last side is the closing copy.
                foreach (var range in new[] { Tuple.Create(from, from + 12), Tuple.Create(from + 12, to) })
                {
                    double[] along = new double[range.Item2 - range.Item1 + 1];
                    for (int i = 0; i < along.Length; i++) along[i] = range.Item1 + i;
                    // Indices are passed as the a values and cast back. Each wall is a vertical
                    // strip from y0 to y1, with normals turned away from the centre.
                    stone.Grid(along, new double[] { y0, y1 },
                        (i, y) => new Vector3D(outline[(int)i].X, y, outline[(int)i].Y),
                        p => new Vector3D(p.X - centre.X, 0, p.Z - centre.Y));
                }
            }

            // the top and bottom faces, fanned from the centre to the outline
            double[] rim = new double[outline.Count];
            for (int i = 0; i < rim.Length; i++) rim[i] = i;
            // Each face is a fan from the centre. At v = 0 every sample collapses onto the centre,
            // so a fixed normal replaces the computed one.
            foreach (double y in new[] { y0, y1 })
                stone.Grid(rim, new double[] { 0, 1 },
                    (i, v) => new Vector3D(centre.X + v * (outline[(int)i].X - centre.X),
                                           y, centre.Y + v * (outline[(int)i].Y - centre.Y)),
                    null, new Vector3D(0, y == y1 ? 1 : -1, 0));
        }

        /// <summary>A low three-lobed rosette standing off a vertical face.</summary>
        static void Rosette(Builder stone, Vector3D center, double radius)
        {
            // |cos 3a| peaks six times round the circle, swinging the reach between 72% and 100%
            // of radius. The dome rises to 0.45 × radius and sits 0.001 off a face that looks
            // towards +z.
            stone.Grid(Uniform(0, 2 * Math.PI, 48), Uniform(0, 1, 4),
                (a, t) =>
                {
                    double reach = radius * t * (0.72 + 0.28 * Math.Abs(Math.Cos(3 * a)));
                    return center + new Vector3D(reach * Math.Cos(a), reach * Math.Sin(a),
                                                 0.45 * radius * Math.Sqrt(Math.Max(0, 1 - t * t)) + 0.001);
                },
                p => new Vector3D(0, 0, 1));
        }
        #endregion

        #region the socle

        /// <summary>Texture coordinates for a point on a flat top, from its offsets about the centre.</summary>
        static Point Planar(double x, double y) => new Point(0.5 + 0.5 * x, 0.5 + 0.5 * y);

        /// <summary>One beaded panel frame on a plane of the socle, raised off it.</summary>
        static void Panel(Builder stone, Vector3D normal, double face,
            double a0, double a1, double y0, double y1, double bead, double raise)
        {
            // A panel on a z-facing plane runs a along x; otherwise it lies on the plane x = face
            // with a along z.
            Func<double, double, Vector3D> at = (a, y) =>
                normal.Z != 0 ? new Vector3D(a, y, face) : new Vector3D(face, y, a);

            // the panel's own rectangle; each side's bead is inset from its edge
            // towards the panel's centre
            var dd = new[]
            {
                new Point(a0, y0), new Point(a1, y0), new Point(a1, y1), new Point(a0, y1),
            };
            double cx = (a0 + a1) / 2, cy = (y0 + y1) / 2;
            // Four edge strips. Along each edge s runs from corner to corner and t runs across the
            // bead, with both ends moved towards the centre by bead × t so the strips meet in
            // mitres.
            for (int c = 0; c < 4; c++)
            {
                Point p0 = dd[c], p1 = dd[(c + 1) % 4];
                stone.Grid(new[] { 0.0, 1.0 }, Uniform(0, 1, 6),
                    (s, t) =>
                    {
                        double inset = bead * t;
                        Point h0 = Inset(p0, cx, cy, inset), h1 = Inset(p1, cx, cy, inset);
                        double a = h0.X + (h1.X - h0.X) * s, Y = h0.Y + (h1.Y - h0.Y) * s;
                        // The bead rounds up to raise at its middle and sits 0.0005 off the face;
                        // the normal also serves as the hint, so the strip's normals face out of
                        // the plane.
                        return at(a, Y) + normal * (raise * Math.Sin(Math.PI * t) + 0.0005);
                    },
                    p => normal);
            }
        }

        /// <summary>
        /// Steps a corner towards the centre by inset on each axis; Sign gives 0 where the corner
        /// already shares the centre's coordinate.
        /// </summary>
        static Point Inset(Point corner, double cx, double cy, double inset)
            => new Point(corner.X + Math.Sign(cx - corner.X) * inset,
                         corner.Y + Math.Sign(cy - corner.Y) * inset);

        /// <summary>A profile swept straight along the sides of a rectangle.</summary>
        static void Sweep(Builder stone, double cu, double cd, double hu, double hd, Profile profile, int sides)
        {
            // Corner signs in x and z, running front-left, front-right, back-right, back-left, the
            // same order as ConcaveSlab; sides says how many of these sides are swept.
            var edges = new[] { new Point(-1, 1), new Point(1, 1), new Point(1, -1), new Point(-1, -1) };
            var points = profile.Points;
            for (int side = 0; side < sides; side++)
            {
                Point s0 = edges[side], s1 = edges[(side + 1) % 4];
                Func<double, double, Vector3D> point = (a, t) =>
                {
                    var p = points[(int)Math.Round(t)];
                    // Each corner is pushed out by the profile's offset in both x and z, so
                    // adjacent sides meet in a mitre. An offset of 0.03 at corner (1, 1) lands at
                    // (hu + 0.03, cd + hd + 0.03).
                    double x0 = cu + s0.X * (hu + p.X), z0 = cd + s0.Y * (hd + p.X);
                    double x1 = cu + s1.X * (hu + p.X), z1 = cd + s1.Y * (hd + p.X);
                    return new Vector3D(x0 + (x1 - x0) * a, p.Y, z0 + (z1 - z0) * a);
                };
                // Each profile piece becomes a strip two samples wide along the side, with one
                // sample per profile point; rounding t recovers the point index.
                foreach (double[] pt in profile.Pieces)
                    stone.Grid(new[] { 0.0, 1.0 }, pt, point, null);
            }
        }
        #endregion

        /// <summary>
        /// Collects the faces of one material into a mesh, with shading
        /// texture coordinates taken from each vertex's normal.
        /// </summary>
        class Builder
        {
            /// <summary>
            /// One mesh for one material. No normals are stored, so WPF derives the rendered ones
            /// itself; the normals computed here only choose texture coordinates.
            /// </summary>
            readonly MeshGeometry3D mesh = new MeshGeometry3D();
            /// <summary>
            /// Maps stand-local x, y and z to each vertex's scene position.
            /// </summary>
            readonly Func<double, double, double, Point3D> point;
            readonly Material material;
            /// <summary>
            /// When set, Quad takes texture coordinates from position rather than from its normal;
            /// Lathe and Grid never read it.
            /// </summary>
            internal bool Planar;

            internal Builder(Func<double, double, double, Point3D> point, Material material)
            {
                this.point = point;
                this.material = material;
            }

            /// <summary>
            /// A solid of revolution, about a vertical axis through (cu, cd).
            /// `profile' gives a point's distance from the axis and its height;
            /// `radius', if given, reshapes that distance by angle; `thetas' and
            /// `ts' give the lattice the surface is evaluated on.
            /// </summary>
            internal void Lathe(double cu, double cd, double[] thetas, double[] ts,
                                Func<double, Point> profile, Func<double, double, double, double> radius = null,
                                Func<double, double, Vector3D, Point> texture = null)
            {
                // x = cu + across × sin θ and z = cd + across × cos θ, so θ = 0 faces +z. For a
                // profile rising with t, the cross product in Grid gives normals pointing away
                // from the axis.
                Grid(thetas, ts,
                    (theta, t) =>
                    {
                        Point section = profile(t);
                        // The reshaping function gets the profile's own radius at t and returns
                        // the distance to use.
                        double across = radius != null ? radius(theta, t, section.X) : section.X;
                        return new Vector3D(cu + across * Math.Sin(theta), section.Y, cd + across * Math.Cos(theta));
                    },
                    texture: texture);
            }

            /// <summary>
            /// A parametric surface sampled over the lattice of `a' and `b', with
            /// a face between every neighbouring pair of samples.
            /// </summary>
            /// <param name="hint">The outward direction at a point, used to turn a
            /// normal that points inward and to stand in where none can be found.</param>
            internal void Grid(double[] a, double[] b, Func<double, double, Vector3D> f,
                               Func<Vector3D, Vector3D> hint = null, Vector3D? fixedNormal = null,
                               Func<double, double, Vector3D, Point> texture = null)
            {
                // Vertex (i, k) gets index first + i × nb + k. Vertices are never shared with
                // earlier calls, so each call's normals and texture coordinates stand alone, and a
                // crease shows where two calls meet.
                int na = a.Length, nb = b.Length;
                int first = mesh.Positions.Count;

                var samples = new Vector3D[na, nb];
                // All samples are taken first, so every normal can use both neighbours.
                for (int i = 0; i < na; i++)
                    for (int k = 0; k < nb; k++)
                        samples[i, k] = f(a[i], b[k]);

                var seam = new double[nb];
                for (int i = 0; i < na; i++)
                    for (int k = 0; k < nb; k++)
                    {
                        Vector3D normal;
                        if (fixedNormal.HasValue)
                        {
                            normal = fixedNormal.Value;
                        }
                        else
                        {
                            // Central differences along each parameter, one-sided at the lattice's
                            // edges.
                            var du = samples[Math.Min(na - 1, i + 1), k] - samples[Math.Max(0, i - 1), k];
                            var dv = samples[i, Math.Min(nb - 1, k + 1)] - samples[i, Math.Max(0, k - 1)];
                            normal = Vector3D.CrossProduct(du, dv);
                            // Where the central cross product vanishes, as at a fan's centre,
                            // forward differences are tried, then backward ones for any zero step.
                            if (normal.LengthSquared < 1e-20)
                            {
                                du = samples[Math.Min(na - 1, i + 1), k] - samples[i, k];
                                if (du.LengthSquared < 1e-20) du = samples[i, k] - samples[Math.Max(0, i - 1), k];
                                dv = samples[i, Math.Min(nb - 1, k + 1)] - samples[i, k];
                                if (dv.LengthSquared < 1e-20) dv = samples[i, k] - samples[i, Math.Max(0, k - 1)];
                                normal = Vector3D.CrossProduct(du, dv);
                            }
                            // If it is still degenerate, the hint stands in, or straight up when
                            // there is no hint.
                            if (normal.LengthSquared < 1e-20) normal = hint != null ? hint(samples[i, k]) : new Vector3D(0, 1, 0);
                            // The hint only settles which way the normal points; its length does
                            // not matter.
                            if (hint != null && Vector3D.DotProduct(normal, hint(samples[i, k])) < 0)
                                normal = -normal;
                            normal.Normalize();
                        }

                        var p = samples[i, k];
                        mesh.Positions.Add(point(p.X, p.Y, p.Z));
                        Point uv;
                        if (texture != null)
                        {
                            uv = texture(a[i], b[k], normal);
                        }
                        else
                        {
                            // u comes from the normal's azimuth, the same angle the shading map's
                            // columns use.
                            double phi = Math.Atan2(normal.X, normal.Z);
                            // Unwraps against the same k in the previous i, or the previous k when
                            // i = 0, so u never jumps by 1 between neighbours. A previous 3.1 and
                            // phi −3.1 shift phi by one turn to ≈ 3.18, so u ≈ 1.007, which the
                            // tiled brush wraps.
                            double previous = i > 0 ? seam[k] : (k > 0 ? seam[k - 1] : phi);
                            phi += Tau * Math.Round((previous - phi) / Tau);
                            seam[k] = phi;
                            uv = new Point(phi / Tau + 0.5, Tilt(normal.Y));
                        }
                        mesh.TextureCoordinates.Add(uv);
                    }

                // Two triangles per lattice cell: (i, k), (i + 1, k), (i + 1, k + 1) and (i, k),
                // (i + 1, k + 1), (i, k + 1).
                for (int i = 0; i + 1 < na; i++)
                    for (int k = 0; k + 1 < nb; k++)
                    {
                        int a00 = first + i * nb + k, a01 = a00 + nb;
                        int a10 = a00 + 1, a11 = a01 + 1;
                        mesh.TriangleIndices.Add(a00); mesh.TriangleIndices.Add(a01); mesh.TriangleIndices.Add(a11);
                        mesh.TriangleIndices.Add(a00); mesh.TriangleIndices.Add(a11); mesh.TriangleIndices.Add(a10);
                    }
            }

            /// <summary>A single flat quadrilateral; a box's faces carry their own normals, which never meet.</summary>
            internal void Quad(Vector3D p0, Vector3D p1, Vector3D p2, Vector3D p3, Vector3D normal)
            {
                int first = mesh.Positions.Count;
                // A quad has one normal, so all four vertices share this shading coordinate unless
                // Planar replaces it.
                var uv = new Point(Math.Atan2(normal.X, normal.Z) / Tau + 0.5, Tilt(normal.Y));
                foreach (Vector3D p in new[] { p0, p1, p2, p3 })
                {
                    mesh.Positions.Add(point(p.X, p.Y, p.Z));
                    // Planar coordinates are position over 0.9: x and z on a horizontal face, x
                    // and −y on a front or back face, z and −y on a side face. Values outside 0..1
                    // tile.
                    if (Planar)
                        uv = new Point(Math.Abs(normal.Y) > 0.5 ? p.X / 0.9 : (Math.Abs(normal.Z) > 0.5 ? p.X / 0.9 : p.Z / 0.9),
                                       Math.Abs(normal.Y) > 0.5 ? p.Z / 0.9 : -p.Y / 0.9);
                    mesh.TextureCoordinates.Add(uv);
                }
                // Two triangles fanned from the first vertex, so the vertices must come in order
                // round the quad.
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                    mesh.TriangleIndices.Add(first + i);
            }

            /// <summary>
            /// An axis-aligned box from (u0, y0, d0) to (u1, y1, d1): its four sides always, its
            /// top unless top is false, and its bottom only when asked.
            /// </summary>
            internal void Box(double u0, double u1, double y0, double y1, double d0, double d1,
                              bool bottom = false, bool top = true)
            {
                Quad(new Vector3D(u0, y1, d1), new Vector3D(u1, y1, d1), new Vector3D(u1, y0, d1), new Vector3D(u0, y0, d1), new Vector3D(0, 0, 1));
                Quad(new Vector3D(u1, y1, d0), new Vector3D(u0, y1, d0), new Vector3D(u0, y0, d0), new Vector3D(u1, y0, d0), new Vector3D(0, 0, -1));
                Quad(new Vector3D(u1, y1, d1), new Vector3D(u1, y1, d0), new Vector3D(u1, y0, d0), new Vector3D(u1, y0, d1), new Vector3D(1, 0, 0));
                Quad(new Vector3D(u0, y1, d0), new Vector3D(u0, y1, d1), new Vector3D(u0, y0, d1), new Vector3D(u0, y0, d0), new Vector3D(-1, 0, 0));
                if (top) Cap(u0, u1, y1, d0, d1);
                if (bottom) Quad(new Vector3D(u0, y0, d0), new Vector3D(u1, y0, d0), new Vector3D(u1, y0, d1), new Vector3D(u0, y0, d1), new Vector3D(0, -1, 0));
            }

            internal void Cap(double u0, double u1, double y, double d0, double d1)
            {
                Quad(new Vector3D(u0, y, d0), new Vector3D(u1, y, d0), new Vector3D(u1, y, d1), new Vector3D(u0, y, d1), new Vector3D(0, 1, 0));
            }

            internal void AddTo(Model3DGroup group)
            {
                // A builder that received nothing adds no model.
                if (mesh.Positions.Count == 0) return;
                // Freezing makes the mesh read-only, so no geometry may be added to this builder
                // afterwards.
                mesh.Freeze();
                // The same material on the back means faces show whichever way their winding
                // points.
                var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
                model.Freeze();
                group.Children.Add(model);
            }
        }

        #region the stands themselves

        /// <summary>
        /// A marble column: base, shaft and capital turned about the stand's own
        /// axis, so no joint shows between them, under a polished round top.
        /// </summary>
        static Top MarbleColumn(Model3DGroup group, Func<double, double, double, Point3D> point, double height,
                                double half, double cd)
        {
            // Three meshes: the base and capital lit by normal, the shaft with marble grain round
            // its axis, and the top disc with flat, upward-lit grain.
            var stone = new Builder(point, marbleStone.Value);      // light
            var back = new Builder(point, marbleShaft.Value);       // shaft: axis-textured, same stone
            var facet = new Builder(point, marbleTop.Value);        // cap

            // half = 0.2 gives r = 0.2, a shaft radius scale ≈ 0.164 and unit ≈ 1.37. r never
            // falls below 0.165, so unit is always above 1.
            double r = Clamp(half, 0.165, 0.235);           // the top's radius
            double scale = r / 1.22;
            double unit = Math.Max(1, scale / 0.12);

            // The profile starts on the axis at floor level, so its first piece is the base's
            // underside; it then climbs the plinth's edge and rounds it.
            var profile = new Profile(0, 0).Line(1.3 * scale, 0);
            profile.Line(1.3 * scale, 0.045 * unit).UpThenOut(-0.008, 0.008).Line(1.2 * scale, profile.Y);
            profile.Line(1.2 * scale, profile.Y + 0.014 * unit).UpThenOut(-0.005, 0.005).Line(1.12 * scale, profile.Y);
            profile.Torus(0.018 * unit);
            profile.Line(1.06 * scale, profile.Y);
            profile.Line(1.06 * scale, profile.Y + 0.008 * unit);
            profile.Line(scale, profile.Y);
            profile.Build(stone, 0, cd, 56);

            // The shaft starts where the base's last fillet ends, at radius scale.
            double shaftBottom = profile.Y;

            double capital = 0.045 * unit;
            double neck = height - capital - 0.004 - 0.03 * unit;
            double shaftTop = neck - 0.008 * unit;

            // A plain cylinder of radius scale. Its texture runs u once round the shaft and v from
            // foot to head, matching the Shaft texture's layout.
            back.Lathe(0, cd, Uniform(-Math.PI, Math.PI, 56), Uniform(0, 1, 4),
                t => new Point(scale, shaftBottom + t * (shaftTop - shaftBottom)), null,
                (theta, t, n) => new Point(theta / Tau + 0.5, t));

            // The capital: a ring and its necking, the abacus, and a quarter
            // round under the top.
            var up = new Profile(scale, shaftTop).Line(1.05 * scale, shaftTop).Line(1.05 * scale, neck);
            // The capital steps out to 1.05 × scale at the shaft's head and rises to the neck
            // before the ring.
            up.Torus(0.015 * unit);
            up.Line(1.04 * scale, up.Y);
            up.Line(1.04 * scale, height - capital);
            // Steps out to just inside r under the abacus. The ovolo then reaches r, and the
            // rounded edge ends at r − 0.008 at full height, the radius of the top disc.
            up.Line(r - 0.006, height - capital);
            up.Ovolo(0.006, 0.006).Line(r, height - 0.008).UpThenOut(-0.008, 0.008);
            up.Build(stone, 0, cd, 56);

            // The top disc: radius r − 0.008 at height, a fixed upward normal, and texture
            // coordinates from Planar, which maps the unit disc into the texture square.
            facet.Grid(Uniform(-Math.PI, Math.PI, 56), new[] { 0.0, 1.0 },
                (a, b) => new Vector3D((r - 0.008) * b * Math.Sin(a), height, cd + (r - 0.008) * b * Math.Cos(a)),
                null, new Vector3D(0, 1, 0), (a, b, n) => Planar(b * Math.Sin(a), b * Math.Cos(a)));

            // Each builder is added once, after all its geometry.
            stone.AddTo(group);
            back.AddTo(group);
            facet.AddTo(group);
            // The plaque sits on the axis plane 0.03 below the shaft's head, wraps round a radius
            // of scale + 0.002, and the square top has half-size r − 0.01.
            return ShaftPlaque(r - 0.01, cd, r - 0.01, scale, shaftTop - 0.03);
        }

        /// <summary>
        /// A fluted plaster column with an acanthus bell, palmettes and helices
        /// for its capital, under a dished slab with a rosette on its face.
        /// </summary>
        static Top LeafColumn(Model3DGroup group, Func<double, double, double, Point3D> point, double height,
                              double half, double cd)
        {
            var stone = new Builder(point, plasterStone.Value);
            // half = 0.2 gives scale = 0.11 and unit ≈ 1.22; scale stays between 0.075 and 0.13.
            double scale = Clamp(0.55 * half, 0.075, 0.13);
            double unit = scale / 0.09;

            double slab = Math.Min(1.5 * scale, 0.235);
            // The square plinth, open underneath.
            stone.Box(-slab, slab, 0, 0.09 * unit, cd - slab, cd + slab, bottom: false, top: true);

            var foot = new Profile(1.32 * scale, 0.09 * unit);
            foot.Torus(0.026 * unit);
            foot.Line(1.12 * scale, foot.Y).Line(1.12 * scale, foot.Y + 0.006 * unit);
            foot.Torus(0.012 * unit);
            foot.Line(scale, foot.Y).Line(scale, foot.Y + 0.008 * unit);
            foot.Build(stone, 0, cd, 48);

            // top is the slab's underside; the bell fills the 1.75 × scale below it.
            double top = height - 0.05 * unit;
            double capital = 1.75 * scale;
            double bellBottom = top - capital;
            // The shaft stops 0.016 × unit short of the bell, exactly the rise of the ring torus
            // of radius 0.008 × unit laid on it.
            double shaftTop = bellBottom - 0.016 * unit;
            // An untapered shaft of radius scale with 12 flutes.
            Fluted(stone, cd, scale, scale, foot.Y, shaftTop, 12, 0.22);

            var band = new Profile(scale, shaftTop).Torus(0.008 * unit);
            band.Build(stone, 0, cd, 48);

            Func<double, double> bell = y =>
            {
                // Heights outside the bell clamp to its ends; the radius grows from scale at the
                // bottom to 1.25 × scale at the top.
                double t = Clamp((y - bellBottom) / capital, 0, 1);
                return scale + 0.25 * scale * Math.Pow(t, 2);
            };
            stone.Lathe(0, cd, Uniform(-Math.PI, Math.PI, 40), Uniform(0, 1, 6),
                t => new Point(bell(bellBottom + t * capital), bellBottom + t * capital));

            const int count = 8;
            // Eight leaves, offset by half a step, so the first stands at 22.5° and none faces
            // straight forward.
            for (int i = 0; i < count; i++)
                Leaf(stone, cd, bell, (i + 0.5) * Tau / count, bellBottom,
                     0.62 * capital, 0.41233403578366035, 0.003, 0.12 * capital);

            // Palmettes face front, right and left: angle 0 is +z and π/2 is +x.
            foreach (double angle in new[] { 0, Math.PI / 2, -Math.PI / 2 })
                Palmette(stone, cd, bell, angle, bellBottom + 0.18 * capital, 0.75 * capital, 0.55 * scale);

            double neckTop = top;
            double length = 0.33 * capital;
            // Four helices on the diagonals, at 45° plus quarter turns, each starting at height
            // top − 0.9 × length against the bell's radius there.
            for (int i = 0; i < 4; i++)
                Helix(stone, cd, (i + 0.5) * Tau / 4, bell(neckTop - length), neckTop - 0.9 * length, length);

            // size is the slab's half-width, at least 1.85 × scale. depth is its half-depth,
            // clamped at 0.2, and hollow is 16% of the smaller of the two.
            double size = Math.Max(half, 1.85 * scale), depth = Clamp(size, 1.85 * scale, 0.2), hollow = 0.16 * Math.Min(size, depth);
            // A thin lower slab 0.012 inside the main one, then the main slab up to the full
            // height.
            ConcaveSlab(stone, cd, size - 0.012, depth - 0.012, hollow, top, top + 0.014 * unit, 0.03);
            ConcaveSlab(stone, cd, size, depth, hollow, top + 0.014 * unit, height, 0.03);
            // The rosette sits at the middle of the front side's dip, its deepest point, z = cd +
            // depth − hollow.
            Rosette(stone, new Vector3D(0, (top + height) / 2 + 0.004, cd + depth - hollow), 0.016 * unit);

            stone.AddTo(group);
            // The plaque's half-width and depth shrink so they lie within the dished sides.
            return ShaftPlaque(size - hollow * 0.5, cd, depth - hollow, scale, shaftTop - 0.03);
        }

        /// <summary>
        /// An Ionic sellette: a fluted shaft with an egg ring and a flared
        /// capital, a block of twin volutes under the impost, and a dished slab.
        /// </summary>
        static Top IonicSellette(Model3DGroup group, Func<double, double, double, Point3D> point,
                                 double height, double half, double cd)
        {
            var stone = new Builder(point, plasterStone.Value);
            // half = 0.2 gives scale = 0.08 and unit ≈ 1.23.
            double scale = Clamp(0.4 * half, 0.05, 0.085);
            double unit = scale / 0.065;
            double side = 1.75 * scale;

            // base
            stone.Box(-side, side, 0, 0.05 * unit, cd - side, cd + side, bottom: false, top: true);
            var foot = new Profile(1.5 * scale, 0.05 * unit);
            foot.Torus(0.024 * unit);
            foot.Line(1.3 * scale, foot.Y).Line(1.3 * scale, foot.Y + 0.005 * unit);
            foot.Cove(0.008 * unit);
            foot.Line(1.2 * scale, foot.Y);
            foot.Torus(0.012 * unit);
            foot.Line(scale, foot.Y).Line(scale, foot.Y + 0.006 * unit);
            foot.Build(stone, 0, cd, 48);

            // shaft is a length, not the shaft's radius: 0.6 × scale, used as the volutes' radius
            // and to size the palmettes.
            double shaft = 0.6 * scale, imposed = height - 0.045 * unit;
            // Heights measured down from the impost: the volute centres at shaftTop, the egg
            // ring's foot at necking, and the fluting's end at space.
            double shaftTop = imposed - shaft - 0.004 * unit, necking = shaftTop - 0.25 * shaft;
            double space = necking - 0.022 * unit, cushion = 0.92 * scale;
            // The fluted shaft tapers from scale to cushion over 16 flutes.
            Fluted(stone, cd, scale, cushion, foot.Y, space, 16, 0.18);
            // A torus rising 0.012 × unit, then a straight run up the remaining 0.01 × unit to
            // necking.
            var cap = new Profile(cushion, space).Torus(0.006 * unit).Line(cushion, necking);
            cap.Build(stone, 0, cd, 48);
            EggRing(stone, cd, cushion, necking, 0.016 * unit, 22);
            // Starts above the egg ring and beyond it, flares out by 0.25 × scale up to the
            // impost, and closes with a disc to the axis.
            var band = new Profile(cushion + 0.012 * unit, necking + 0.016 * unit)
                .Ovolo(0.25 * scale, imposed - necking - 0.016 * unit).Line(0, imposed);
            band.Build(stone, 0, cd, 48);

            // scrolls: a block below the impost, with a volute at each end
            double member = 1.85 * scale, run = 1.0 * scale;
            // The volute block spans 1.85 × scale either side of the axis, stands 0.6 × shaft tall
            // under the impost, and reaches run either side of cd.
            stone.Box(-member, member, imposed - 0.6 * shaft, imposed, cd - run, cd + run);
            // A volute at each end of the block, centred at height shaftTop with radius shaft, so
            // each top reaches 0.004 × unit below the impost; each drum spans the block's depth.
            foreach (int flip in new[] { -1, 1 })
                Volute(stone, flip * member, shaftTop, shaft, cd, run, flip);

            // These palmettes lie on a plain cylinder rather than a bell.
            foreach (double angle in new[] { 0, Math.PI / 2, -Math.PI / 2 })
                Palmette(stone, cd, _ => cushion + 0.25 * scale + 0.005, angle,
                         necking + 0.012 * unit, 1.5 * shaft, 0.5 * scale);

            // slab and plaque
            double size = Math.Max(half, member + shaft + 0.015), depth = Clamp(0.85 * size, run + 0.03, 0.19), hollow = 0.14 * Math.Min(size, depth);
            // size is at least member + shaft + 0.015, just past the volutes' outer reach; as in
            // the leaf column, a thin inset slab lies under the main one.
            ConcaveSlab(stone, cd, size - 0.01, depth - 0.01, hollow, imposed, imposed + 0.012 * unit, 0.04);
            ConcaveSlab(stone, cd, size, depth, hollow, imposed + 0.012 * unit, height, 0.04);

            stone.AddTo(group);
            return ShaftPlaque(size - hollow * 0.5, cd, depth - hollow, scale, space - 0.03);
        }

        /// <summary>A panelled cream socle with a moulded plinth and an eared cornice.</summary>
        static Top Panelled(Model3DGroup group, Func<double, double, double, Point3D> point, double height,
                            double half, double cd)
        {
            // One plain builder for the mouldings, panels and back, and one Planar builder per
            // face direction, so each flat face carries its own grain.
            var stone = new Builder(point, creamStone.Value);
            var frame = new Builder[faces.Length];
            for (int i = 0; i < faces.Length; i++)
                frame[i] = new Builder(point, creamFaces[i].Value) { Planar = true };

            // The half-width is at least 0.155 and the half-depth is held between 0.15 and 0.2;
            // half = 0.2 gives hu = hd = 0.164.
            double hu = Math.Max(0.155, half - 0.036);
            double hd = Clamp(hu, 0.15, 0.20);

            // a wide plinth, then the panelled die
            stone.Box(-hu - 0.03, hu + 0.03, 0, 0.045, cd - hd - 0.03, cd + hd + 0.03);
            // A stepped moulding from the plinth top at 0.045 to the die's foot at 0.09, stepping
            // in from 0.03 beyond the die's faces to flush, swept round all four sides.
            Sweep(stone, 0, cd, hu, hd, new Profile(0.030, 0.045).Line(0.02, 0.045).Line(0.02, 0.058)
                .Line(0.012, 0.058).Line(0.012, 0.068).UpThenOut(-0.008, 0.008).Line(0.004, 0.080).Line(0, 0.080)
                .Line(0, 0.09), 4);
            // the die's four faces
            const double DieTop = 0.09; double top = height - DieTop;
            // The die's front, right and left faces, from DieTop to top, each on its own grain
            // builder; the back face takes the plain shading.
            frame[1].Quad(new Vector3D(-hu, top, cd + hd), new Vector3D(hu, top, cd + hd),
                          new Vector3D(hu, DieTop, cd + hd), new Vector3D(-hu, DieTop, cd + hd), faces[1]);
            frame[2].Quad(new Vector3D(hu, top, cd + hd), new Vector3D(hu, top, cd - hd),
                          new Vector3D(hu, DieTop, cd - hd), new Vector3D(hu, DieTop, cd + hd), faces[2]);
            frame[3].Quad(new Vector3D(-hu, top, cd - hd), new Vector3D(-hu, top, cd + hd),
                          new Vector3D(-hu, DieTop, cd + hd), new Vector3D(-hu, DieTop, cd - hd), faces[3]);
            stone.Quad(new Vector3D(hu, top, cd - hd), new Vector3D(-hu, top, cd - hd),
                       new Vector3D(-hu, DieTop, cd - hd), new Vector3D(hu, DieTop, cd - hd), new Vector3D(0, 0, -1));
            // cornice, eared
            double cornice = height - 0.050;
            // The cornice steps out 0.006, then 0.013, and curves out to 0.026 by the cornice
            // line. It then steps to 0.036 and rounds in to 0.031 at the top, where the top cap's
            // ±(0.036 − 0.005) edge meets it.
            var cornices = new Profile(0, top).Line(0.006, top).Line(0.006, top + 0.010)
                .Line(0.013, top + 0.010).Line(0.013, top + 0.020).UpThenOut(0.013, cornice - top - 0.020);
            cornices.Line(0.036, cornice).Line(0.036, height - 0.006).UpThenOut(-0.005, 0.006);
            Sweep(stone, 0, cd, hu, hd, cornices, 4);
            // the top face
            frame[0].Cap(-hu - 0.036 + 0.005, hu + 0.036 - 0.005, height, cd - hd - 0.036 + 0.005, cd + hd + 0.036 - 0.005);
            // two beaded frame rings on the front and on both sides of the die
            double Base = top - 0.030;
            // Two frames per face, the second 0.014 further in and 70% as high; the back gets
            // none.
            for (int ring = 0; ring < 2; ring++)
            {
                double bead = 0.030 + ring * 0.014;
                Panel(stone, new Vector3D(0, 0, 1), cd + hd,
                      -hu + bead, hu - bead, DieTop + bead, top - bead, 0.010, 0.005 * (1 - 0.3 * ring));
                Panel(stone, new Vector3D(1, 0, 0), hu, cd - hd + bead, cd + hd - bead,
                      DieTop + bead, top - bead, 0.010, 0.005 * (1 - 0.3 * ring));
                Panel(stone, new Vector3D(-1, 0, 0), -hu, cd - hd + bead, cd + hd - bead,
                      DieTop + bead, top - bead, 0.010, 0.005 * (1 - 0.3 * ring));
            }
            stone.AddTo(group);
            foreach (var f in frame) f.AddTo(group);
            // The top's extent is the cap's. The plaque hangs on the die's front face 0.08 below
            // the die's top, and ShaftRadius stays 0 since there is no round shaft.
            return new Top { Half = hu + 0.036 - 0.005, Back = cd - hd - 0.036 + 0.005, Front = cd + hd + 0.036 - 0.005, PlaqueTop = Base - 0.02 - 0.03, PlaqueDepth = cd + hd };
        }
        #endregion

        /// <summary>
        /// Back and Front lie depth either side of cd; the plaque sits on the axis plane and wraps
        /// at shaft + 0.002.
        /// </summary>
        static Top ShaftPlaque(double abacus, double cd, double depth, double shaft, double plaqueTop)
            => new Top { Half = abacus, Back = cd - depth, Front = cd + depth, ShaftRadius = shaft + 0.002, PlaqueTop = plaqueTop, PlaqueDepth = cd };

        /// <summary>The plaque's width, limited to an arc of 130 degrees round the shaft.</summary>
        internal static double CurvedPlaqueWidth(double shaftRadius, double flatWidth)
            => Math.Min(flatWidth, shaftRadius * 130 * Math.PI / 180);
    }
}

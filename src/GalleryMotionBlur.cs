/*
 * Blurs a rendered 3D gallery view along the screen motion its camera makes, as a WPF pixel shader
 * effect. Update builds a projection for the current, before and after camera frames. It takes the
 * four corners of the current view at the focus distance, projects each into the before and after
 * views, and passes each corner's clamped screen shift to the shader as a constant. The shader is
 * loaded once from an embedded resource and shared by every instance. Update returns false and
 * keeps the earlier constants when all four shifts are under half a pixel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    /// <summary>
    /// FieldOfView is a horizontal angle in degrees, since Projection halves it, converts it to
    /// radians and derives the height from the aspect ratio.
    /// </summary>
    internal struct GalleryCameraFrame
    {
        internal readonly Point3D Position;
        internal readonly Vector3D Look;
        internal readonly Vector3D Up;
        internal readonly double FieldOfView;

        internal GalleryCameraFrame(Point3D position, Vector3D look, Vector3D up, double fieldOfView)
        {
            Position = position;
            Look = look;
            Up = up;
            FieldOfView = fieldOfView;
        }
    }

    internal sealed class GalleryMotionBlur : ShaderEffect
    {
        private static readonly PixelShader shader = LoadShader();
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(GalleryMotionBlur), 0);
        /// <summary>
        /// Each corner shift is a Point bound to shader constant registers 0 to 3, in the order
        /// top-left, top-right, bottom-left, bottom-right.
        /// </summary>
        private static readonly DependencyProperty topLeft = RegisterMotion("TopLeft", 0);
        private static readonly DependencyProperty topRight = RegisterMotion("TopRight", 1);
        private static readonly DependencyProperty bottomLeft = RegisterMotion("BottomLeft", 2);
        private static readonly DependencyProperty bottomRight = RegisterMotion("BottomRight", 3);

        /// <summary>
        /// Pushes the default (0,0) shifts into the registers, so the shader draws with no blur
        /// until the first Update.
        /// </summary>
        internal GalleryMotionBlur()
        {
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(topLeft);
            UpdateShaderValue(topRight);
            UpdateShaderValue(bottomLeft);
            UpdateShaderValue(bottomRight);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        private static DependencyProperty RegisterMotion(string name, int register)
        {
            return DependencyProperty.Register(name, typeof(Point), typeof(GalleryMotionBlur),
                new UIPropertyMetadata(new Point(0, 0), PixelShaderConstantCallback(register)));
        }

        /// <summary>
        /// Freezing the shader lets the one static instance be shared by every effect.
        /// </summary>
        private static PixelShader LoadShader()
        {
            PixelShader result = new PixelShader();
            using (Stream source = typeof(GalleryMotionBlur).Assembly
                .GetManifestResourceStream("GalleryMotionBlur.ps"))
            {
                result.SetStreamSource(source);
            }
            result.Freeze();
            return result;
        }

        internal bool Update(GalleryCameraFrame current, GalleryCameraFrame before,
            GalleryCameraFrame after, double width, double height, double focus)
        {
            double aspect = width / height;
            Projection current_view = new Projection(current, aspect);
            Projection before_view = new Projection(before, aspect);
            Projection after_view = new Projection(after, aspect);
            // Corners at x and y of plus or minus 1 are the view edges: At(1,1,focus) is Position
            // + focus*(Forward + Width*Right + Height*Up).
            Point top_left = Motion(before_view, after_view, current_view.At(-1, 1, focus));
            Point top_right = Motion(before_view, after_view, current_view.At(1, 1, focus));
            Point bottom_left = Motion(before_view, after_view, current_view.At(-1, -1, focus));
            Point bottom_right = Motion(before_view, after_view, current_view.At(1, -1, focus));
            // Skips the update when no corner moves by half a pixel on both axes: a shift of 0.001
            // on a width of 400 is 0.4 pixels.
            if (Subpixel(top_left, width, height) && Subpixel(top_right, width, height)
                && Subpixel(bottom_left, width, height) && Subpixel(bottom_right, width, height))
                return false;
            SetValue(topLeft, top_left);
            SetValue(topRight, top_right);
            SetValue(bottomLeft, bottom_left);
            SetValue(bottomRight, bottom_right);
            return true;
        }

        private struct Projection
        {
            internal Point3D Position;
            internal Vector3D Forward;
            internal Vector3D Right;
            internal Vector3D Up;
            internal double Width;
            internal double Height;

            internal Projection(GalleryCameraFrame frame, double aspect)
            {
                Position = frame.Position;
                Forward = frame.Look;
                Forward.Normalize();
                Right = Vector3D.CrossProduct(Forward, frame.Up);
                Right.Normalize();
                // Up is rebuilt from Right and Forward, so frame.Up need not be perpendicular to
                // Look and the three axes stay orthonormal.
                Up = Vector3D.CrossProduct(Right, Forward);
                // This is the tangent of half the angle: a 90 degree field gives tan(45°) = 1, a
                // half-width of 1 at distance 1.
                Width = Math.Tan(frame.FieldOfView * Math.PI / 360);
                Height = Width / aspect;
            }

            internal Point3D At(double x, double y, double distance)
            {
                return Position + distance * (Forward + x * Width * Right + y * Height * Up);
            }

            internal Point Project(Point3D world)
            {
                Vector3D delta = world - Position;
                // Depth is floored at 0.1, so points on or behind the camera neither divide by
                // zero nor flip sign.
                double depth = Math.Max(0.1, Vector3D.DotProduct(delta, Forward));
                // A point on the view edge at x = 1 maps to 0.5, so the visible range spans -0.5
                // to 0.5. Y is negated to grow downward like screen coordinates.
                return new Point(0.5 * Vector3D.DotProduct(delta, Right) / (depth * Width),
                    -0.5 * Vector3D.DotProduct(delta, Up) / (depth * Height));
            }
        }

        private static Point Motion(Projection first, Projection last, Point3D world)
        {
            Vector shift = last.Project(world) - first.Project(world);
            // Each component is clamped to ±0.09 of the view, so a shift of 0.2 becomes 0.09,
            // which bounds the blur length on fast camera moves.
            return new Point(Math.Max(-0.09, Math.Min(0.09, shift.X)),
                Math.Max(-0.09, Math.Min(0.09, shift.Y)));
        }

        private static bool Subpixel(Point shift, double width, double height)
        {
            return Math.Abs(shift.X) * width < 0.5 && Math.Abs(shift.Y) * height < 0.5;
        }
    }
}

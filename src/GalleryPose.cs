using System;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus {
    // A visitor's pose in the gallery: position, viewing angle, ground elevation and gaze.
    internal struct GalleryPose {
        // Eye height above the ground, in metres.
        internal const double EyeHeight = 1.56;

        internal readonly double X, Z;
        internal readonly double Angle;      // degrees
        // Height of the ground the visitor stands on.
        internal readonly double Elevation;
        internal readonly double Pitch;      // negative is looking slightly down at the work
        internal double SideView;
        // Extra height added to the eye position only.
        internal double Lift;
        // The previous and current focused work and the blend between them.
        internal int FocusFrom, FocusTo;
        internal double FocusBlend;
        // The painting this pose is the reading position of.
        internal readonly int Index;

        /// <summary>
        /// Each pose starts focused on its own painting, with no blend, side view or lift.
        /// </summary>
        internal GalleryPose(double x, double z, double angle, int index, double elevation = 0, double pitch = -.02) { X = x; Z = z; Angle = angle; Index = index; Elevation = elevation; Pitch = pitch; SideView = FocusBlend = Lift = 0; FocusFrom = FocusTo = index; }

        internal Point3D Position { get { return new Point3D(X, Elevation + EyeHeight + Lift, Z); } }

        // Field of view: 72 on the circular walk; otherwise narrowest on-axis and wider the more the angle turns.
        internal double FieldOfView(bool circular) { return circular ? 72 : (66 + 12 * Math.Abs(Math.Sin(Angle * Math.PI / 180))); }

        internal Vector3D Direction {
            get {
                double angle = Angle * Math.PI / 180;
                // Angle 0 looks along +Z. The pitch is used as the raw vertical component without
                // normalising.
                return new Vector3D(Math.Sin(angle), Pitch, Math.Cos(angle));
            }
        }
    }

    internal struct GalleryArtworkStop {
        internal readonly double Start, End;
        internal GalleryArtworkStop(double start, double end) { Start = start; End = end; }
    }
}

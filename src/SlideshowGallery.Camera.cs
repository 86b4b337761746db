/*
 * Positions the 3D camera each frame, keeps only nearby room geometry and artwork panels in the
 * scene, and picks a material for every registered surface according to focus and distance. Move
 * drives a frame: it wraps the depth, builds a frame through CameraFrame, refreshes the room or
 * records the backrooms position, and rebuilds the panel set only after the camera has travelled
 * far enough. Camera offsets are clamped against walls through CameraRoomFor. Surfaces registered
 * by AddOpticalSurface are re-materialized by ApplyOptics, which swaps in lazily built detail
 * materials near the camera and cached low-resolution copies when out of focus. A loader fills
 * panels nearest first through NextPanel and SetPhoto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Text.RegularExpressions;

namespace ExplorateurPlus
{
    internal sealed partial class SlideshowGallery : Grid
    {
        /// <summary>
        /// Builds only the ring sections around the given depth and drops the rest. With 20
        /// sections on a circumference of 200, width is 10. Depth 95 gives first 9, and radius
        /// min(10, ceil(2.6)) = 3, so sections 6 to 12 are kept.
        /// </summary>
        private void UpdateCircularRoom(double depth)
        {
            int sections = CircularSections();
            double width = layout.Circumference / sections;
            // The Min keeps a depth equal to the full circumference from producing an index one
            // past the last section.
            int first = Math.Min(sections - 1, (int)(depth / width));
            // Once the radius reaches half the ring, the visible set covers every section and
            // nothing is ever removed. From then on Count equals sections and rebuilding is
            // skipped.
            if (roomFirst == first || roomSections.Count == sections)
            {
                return;
            }
            roomFirst = first;
            // The radius in sections covers about 26 units of arc on each side. It is capped at
            // half the ring so the window cannot overlap itself.
            int radius = Math.Min(sections / 2, (int)Math.Ceiling(26.0 / width));
            var visible = new HashSet<int>();
            for (int i = first - radius; i <= first + radius; i++)
            {
                // Adding sections before the modulo wraps negative indices. First 0 with radius 3
                // yields 17, 18, 19, 0, 1, 2, 3 in a ring of 20.
                visible.Add((i + sections) % sections);
            }
            // The snapshot is needed because the dictionary is modified inside the loop. The
            // optics entry is removed as well, so ApplyOptics stops updating detached sections.
            foreach (var entry in roomSections.Where(entry => !visible.Contains(entry.Key)).ToArray())
            {
                roomOptics.Remove(entry.Value);
                room.Children.Remove(entry.Value);
                roomSections.Remove(entry.Key);
            }
            double outer = layout.Radius;
            // The inner wall sits 5.7 inside the outer one, the same band width that CameraRoomFor
            // enforces.
            double inner = outer - 5.7;
            double floorCenter = (outer + inner) / 2.0;
            foreach (int index in visible)
            {
                if (roomSections.ContainsKey(index))
                {
                    continue;
                }
                double start = index * width;
                double end = start + width;
                var group = new Model3DGroup();
                // With a continuous wall, each section takes its slice of one texture across the
                // ring: index 3 of 20 maps u from 0.15 to 0.2. Otherwise every section repeats the
                // full texture.
                double u0 = wallContinuous ? (double)index / sections : 0;
                double u1 = wallContinuous ? (double)(index + 1) / sections : 1;
                if (dimLighting || artworkSpots)
                {
                    // The lit path receives a factory rather than a model, so it can build the
                    // outer arc with whatever material it chooses.
                    AddLitGalleryWall(group, material => Arc(start, end, outer, Ceiling, outer, 0, material), litWallSource, litWallHd == null ? null : new Func<BitmapSource>(() => litWallHd), u0, u1, start, end, System.Linq.Enumerable.Range(0, layout.Count), layout.Depth);
                }
                else
                {
                    AddOpticalSurface(group, roomOptics, Arc(start, end, outer, Ceiling, outer, 0, wall, u0, u1), HighDetail(wallHd));
                }
                AddOpticalSurface(group, roomOptics, Arc(start, end, inner, Ceiling, inner, 0, innerWall, u0, u1), HighDetail(innerWallHd));
                double floorU0 = floorContinuous ? (double)index / sections : 0;
                double floorU1 = floorContinuous ? (double)(index + 1) / sections : 1;
                // The floor spans from inner to outer radius at height 0, and the ceiling spans
                // the same band at Ceiling.
                AddOpticalSurface(group, roomOptics, Arc(start, end, inner, 0, outer, 0, floorSurface, floorU0, floorU1), HighDetail(floorHd));
                double ceilingU0 = ceilingContinuous ? (double)index / sections : 0;
                double ceilingU1 = ceilingContinuous ? (double)(index + 1) / sections : 1;
                AddOpticalSurface(group, roomOptics, Arc(start, end, inner, Ceiling, outer, Ceiling, ceilingSurface, ceilingU0, ceilingU1), HighDetail(ceilingHd));
                if (!dimLighting)
                {
                    // This strip 1.3 wide runs along the middle of the band just under the
                    // ceiling, so it sits in front of the ceiling surface.
                    group.Children.Add(Arc(start, end, floorCenter - 0.65, Ceiling - 0.014, floorCenter + 0.65, Ceiling - 0.014, darkFloor));
                    // Thin strips 0.015 off the inner and outer walls run between heights 0.005
                    // and 0.035.
                    group.Children.Add(Arc(start, end, inner + 0.015, 0.035, inner + 0.015, 0.005, galleryLight));
                    group.Children.Add(Arc(start, end, outer - 0.015, 0.035, outer - 0.015, 0.005, galleryLight));
                    // One round light per section, 0.72 long in arc length and centred on the
                    // section, hangs just below the ceiling strip.
                    group.Children.Add(Arc((start + end) / 2 - 0.36, (start + end) / 2 + 0.36, floorCenter - CameraWallMargin, Ceiling - 0.027, floorCenter + CameraWallMargin, Ceiling - 0.027, roundLight));
                }
                // Freezing a group freezes its children. A group that holds registered surfaces
                // must stay mutable so ApplyOptics can replace their materials.
                if (!roomOptics.ContainsKey(group))
                {
                    group.Freeze();
                }
                roomSections.Add(index, group);
                room.Children.Add(group);
            }
        }

        /// <summary>
        /// Draws a filled 64-pixel disc and bakes it into a bitmap material used for the ceiling
        /// lights.
        /// </summary>
        private static Material MakeRoundLight()
        {
            var visual = new DrawingVisual();
            using (DrawingContext d = visual.RenderOpen())
            {
                d.DrawEllipse(Brushes.FloralWhite, null, new Point(32, 32), 32, 32);
            }
            return BitmapMaterial(Bake(visual, 64, 64));
        }

        /// <summary>
        /// Builds a strip of 16 quads between the ring (r0, y0) and the ring (r1, y1) over the arc
        /// positions start to end. Even vertices lie on the first edge with v 0, and odd ones on
        /// the second edge with v 1. For step 1, n is 0, which gives triangles 0-2-3 and 0-3-1.
        /// </summary>
        private GeometryModel3D Arc(double start, double end, double r0, double y0, double r1, double y1, Material material, double u0 = 0, double u1 = 1)
        {
            const int steps = 16;
            var mesh = new MeshGeometry3D();
            for (int i = 0; i <= steps; i++)
            {
                double fraction = (double)i / steps;
                double angle = start + (end - start) * fraction;
                mesh.Positions.Add(layout.CirclePoint(angle, r0, y0));
                mesh.Positions.Add(layout.CirclePoint(angle, r1, y1));
                double u = u0 + (u1 - u0) * fraction;
                mesh.TextureCoordinates.Add(new Point(u, 0));
                mesh.TextureCoordinates.Add(new Point(u, 1));
                if (i == 0)
                {
                    continue;
                }
                int n = (i - 1) * 2;
                int[] triangle = { n, n + 2, n + 3, n, n + 3, n + 1 };
                foreach (int vertex in triangle)
                {
                    mesh.TriangleIndices.Add(vertex);
                }
            }
            // Using the same material on the back makes the strip visible from either side
            // whatever its winding. Freezing lets WPF share the mesh cheaply.
            var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            model.Freeze();
            return model;
        }

        /// <summary>
        /// In the circular layout, pose.Z is a position along the ring, and the camera stands at
        /// height 1.56 and pose.X inside the outer wall. Otherwise the pose's own position, shifted
        /// sideways by SideView, is used. Pan, the offset, then handheld pitch, roll, drift and
        /// bounce are applied in that order.
        /// </summary>
        internal GalleryCameraFrame CameraFrame(GalleryPose pose, double cameraPanDegrees, HandheldOffset handheld, GalleryCameraOffset offset = default(GalleryCameraOffset))
        {
            Point3D position;
            Vector3D look;
            double fieldOfView = pose.FieldOfView(layout.Circular);
            if (layout.Circular)
            {
                double baseAngle = pose.Z / layout.Radius;
                double angle = baseAngle - pose.Angle * Math.PI / 180.0;
                position = layout.CirclePoint(pose.Z, layout.Radius - pose.X, 1.56);
                // The base angle gives straight camera travel; the offset is the optical turn.
                look = new Vector3D(Math.Cos(angle), -0.02, Math.Sin(angle));
            }
            else
            {
                position = pose.Position + new Vector3D(pose.SideView, 0, 0);
                look = pose.Direction;
            }
            // The combined pan rotates the look direction about the vertical axis. A yaw of 90
            // degrees turns (1, 0, 0) into (0, 0, 1).
            cameraPanDegrees += handheld.Pan;
            if (cameraPanDegrees != 0)
            {
                double yaw = cameraPanDegrees * Math.PI / 180.0;
                double cosYaw = Math.Cos(yaw);
                double sinYaw = Math.Sin(yaw);
                look = new Vector3D(look.X * cosYaw - look.Z * sinYaw, look.Y, look.X * sinYaw + look.Z * cosYaw);
            }
            if (!offset.IsZero)
            {
                ApplyCameraOffset(ref position, ref look, offset, pose);
            }
            // Pitch is added straight to the vertical component, and roll tilts the up vector
            // sideways. Drift moves the camera perpendicular to the horizontal look, and bounce
            // moves it vertically.
            look.Y += handheld.Pitch;
            var up = new Vector3D(look.Z * handheld.Roll, 1, -look.X * handheld.Roll);
            position += new Vector3D(look.Z * handheld.Drift, handheld.Bounce, -look.X * handheld.Drift);
            return new GalleryCameraFrame(position, look, up, fieldOfView);
        }

        /// <summary>
        /// Reapplies pitch with the tilt added and rebuilds the look with a unit horizontal part. A
        /// vertical look has no heading to keep, so it returns unchanged. The clamp to ±1.45
        /// radians keeps Tan finite.
        /// </summary>
        private void ApplyCameraOffset(ref Point3D position, ref Vector3D look, GalleryCameraOffset offset, GalleryPose pose)
        {
            double horizontal = Math.Sqrt(look.X * look.X + look.Z * look.Z);
            if (horizontal < 0.000001)
            {
                return;
            }
            double pitch = Math.Atan2(look.Y, horizontal) + offset.Tilt * Math.PI / 180.0;
            pitch = Math.Max(-1.45, Math.Min(1.45, pitch));
            look = new Vector3D(look.X / horizontal, Math.Tan(pitch), look.Z / horizontal);

            if (offset.Pedestal != 0)
            {
                // Height above the floor is clamped to at least 0.3 and at most Height minus the
                // margin, unless the camera is already beyond a limit. For example, at 1.56 a
                // pedestal of -2 stops at 0.3.
                double floor = pose.Elevation;
                double allowedDown = Math.Min(position.Y - floor, 0.3);
                double allowedUp = Math.Max(position.Y - floor, layout.Height - CameraWallMargin);
                position.Y = floor + Math.Max(allowedDown, Math.Min(allowedUp, (position.Y - floor) + offset.Pedestal));
            }

            if (offset.Dolly == 0 && offset.Truck == 0)
            {
                return;
            }
            // Dolly moves along the horizontal look and truck moves perpendicular to it. With a
            // look of (0, y, 1), a truck of 1 gives (-1, 0, 0).
            var move = new Vector3D(look.X * offset.Dolly - look.Z * offset.Truck, 0, look.Z * offset.Dolly + look.X * offset.Truck);
            double amount = 1;
            // The move shrinks by a quarter until CameraRoomFor accepts it. After 11 shrinks the
            // amount is about 0.042, the last one checked. A 12th shrink leaves about 0.032, which
            // the threshold below rejects.
            for (int attempt = 0; attempt < 12 && !CameraRoomFor(position, position + move * amount); attempt++)
            {
                amount *= 0.75;
            }
            if (amount >= 0.04)
            {
                position += move * amount;
            }
        }

        /// <summary>
        /// Accepts a move that stays clear of the walls by the margin, or that at least does not
        /// bring the camera closer to the wall it is already too near.
        /// </summary>
        private bool CameraRoomFor(Point3D from, Point3D to)
        {
            double margin = CameraWallMargin;
            if (layout.Circular)
            {
                double radius = Math.Sqrt(to.X * to.X + to.Z * to.Z);
                double fromRadius = Math.Sqrt(from.X * from.X + from.Z * from.Z);
                // Moving outside the margin is still allowed when it does not bring the camera
                // closer to that wall, so a camera already too close to the outer or inner wall
                // can move back in.
                return (radius <= layout.Radius - margin || radius <= fromRadius) &&
                    (radius >= layout.Radius - 5.7 + margin || radius >= fromRadius);
            }
            // The straight corridor allows |X| up to 2.6, or any move that does not increase |X|.
            if (layout.Backrooms == null)
            {
                return Math.Abs(to.X) <= 2.6 || Math.Abs(to.X) <= Math.Abs(from.X);
            }
            Point start = new Point(from.X, from.Z);
            // This picks the room whose floor lies within 1.2 of the camera's floor, taking camera
            // height as 1.56. Among those it keeps the room giving the most clearance at the start
            // point. With no such room, the move is allowed.
            BackroomsLayout.Room room = layout.Backrooms.Rooms
                .Where(r => Math.Abs(r.Elevation - (from.Y - 1.56)) < 1.2)
                .OrderByDescending(r => r.Clearance(start)).FirstOrDefault();
            if (room == null)
            {
                return true;
            }
            double current = room.Clearance(start);
            double candidate = room.Clearance(new Point(to.X, to.Z));
            // Requiring min(margin, current) lets a camera that is already inside the margin move,
            // as long as its clearance does not shrink further.
            return candidate >= Math.Min(margin, current);
        }

        /// <summary>
        /// Does nothing until the image has a size. One effect instance is created and reused.
        /// Update reports whether blur is needed, and the Effect is assigned only when it changes.
        /// Focus is floored at 1.2.
        /// </summary>
        internal void SetMotionBlur(GalleryCameraFrame before, GalleryCameraFrame after, double focus)
        {
            if (cameraImage.ActualWidth <= 0 || cameraImage.ActualHeight <= 0)
            {
                return;
            }
            if (motionBlur == null)
            {
                motionBlur = new GalleryMotionBlur();
            }
            var current = new GalleryCameraFrame(camera.Position, camera.LookDirection, camera.UpDirection, camera.FieldOfView);
            GalleryMotionBlur next = motionBlur.Update(current, before, after, cameraImage.ActualWidth, cameraImage.ActualHeight, Math.Max(1.2, focus)) ? motionBlur : null;
            if (!object.ReferenceEquals(cameraImage.Effect, next))
            {
                cameraImage.Effect = next;
            }
        }

        internal void ClearMotionBlur()
        {
            if (cameraImage.Effect != null)
            {
                cameraImage.Effect = null;
            }
        }

        internal void Move(GalleryPose pose, bool guided, double cameraPanDegrees, HandheldOffset handheld, GalleryCameraOffset offset = default(GalleryCameraOffset))
        {
            // Wraps depth into [0, circumference). With a circumference of 100, Z of -30 gives -30
            // % 100 = -30, then +100 = 70.
            cameraDepth = layout.Circular
                ? ((pose.Z % layout.Circumference) + layout.Circumference) % layout.Circumference
                : pose.Z;
            GalleryCameraFrame frame = CameraFrame(pose, cameraPanDegrees, handheld, offset);
            camera.Position = frame.Position;
            camera.LookDirection = frame.Look;
            camera.UpDirection = frame.Up;
            camera.FieldOfView = frame.FieldOfView;
            if (layout.Backrooms == null)
            {
                UpdateRoom(cameraDepth);
            }
            else
            {
                // The backrooms position comes from the pose, so handheld motion and offsets do
                // not affect panel distances.
                backroomsCamera = pose.Position;
            }
            // The panel set is rebuilt only after the camera has moved the margin along depth, or
            // 0.25 in the backrooms (0.0625 is 0.25 squared). A NaN artworkDepth forces a rebuild.
            bool panelsFresh = !double.IsNaN(artworkDepth) && (layout.Backrooms == null
                ? layout.DistanceTo(artworkDepth, cameraDepth) < CameraWallMargin
                : (backroomsPanels - backroomsCamera).LengthSquared < 0.0625);
            if (panelsFresh)
            {
                UpdateOptics(pose, guided);
                return;
            }

            artworkDepth = cameraDepth;
            backroomsPanels = backroomsCamera;
            var wanted = new HashSet<int>();
            for (int index = 0; index < items.Length; index++)
            {
                // In the backrooms, existing panels stay until 13.5 away, but new ones appear only
                // within 11. The gap stops panels at the boundary from flickering in and out.
                double reach = layout.Backrooms != null ? (panels.ContainsKey(index) ? 13.5 : 11) : (layout.OnRear(index) ? RoomReach : ArtworkReach);
                if (PanelDistance(index) < reach)
                {
                    wanted.Add(index);
                }
            }
            // Each removal clears every per-index cache, so a panel that returns later is rebuilt
            // from scratch.
            foreach (int index in panels.Keys.Where(i => !wanted.Contains(i)).ToArray())
            {
                artworkOptics.Remove(panels[index]);
                RemoveBackroomsSpotHalo(index);
                reliefLayers.Remove(index);
                artwork.Children.Remove(panels[index]);
                panels.Remove(index);
                loaded.Remove(index);
                residentPhotos.Remove(index);
                plaqueCache.Remove(index);
            }
            foreach (int index in wanted)
            {
                if (panels.ContainsKey(index))
                {
                    continue;
                }
                var holder = new Model3DGroup();
                panels.Add(index, holder);
                artwork.Children.Add(holder);
                BitmapSource arrival;
                // A photo carried in ahead of time is consumed here and marked loaded. Otherwise
                // arrival is null and Place builds the panel without a photo until SetPhoto
                // supplies one.
                if (carriedPhotos.TryGetValue(index, out arrival))
                {
                    carriedPhotos.Remove(index);
                    loaded.Add(index);
                    residentPhotos[index] = arrival;
                }
                Place(holder, index, arrival, false);
            }
            SortObjectPanels();
            UpdateOptics(pose, guided);
        }

        private void SortObjectPanels()
        {
            if (layout == null || layout.Backrooms == null)
            {
                return;
            }
            // Stretched object panels sit close together, and foamboard is not
            // a closed volume: a far face seen around a near one shows through.
            List<Model3DGroup> ordered = panels
                .Where(entry => layout.Backrooms.Mounts[entry.Key].OnSupport)
                .OrderByDescending(entry => PanelDistance(entry.Key))
                .Select(entry => entry.Value).ToList();
            if (ordered.Count == 0)
            {
                return;
            }
            // If the on-support panels already form the tail of the children list in far-to-near
            // order, the reorder is skipped to avoid needless collection changes.
            int first = artwork.Children.Count - ordered.Count;
            bool atEnd = first >= 0;
            for (int i = 0; atEnd && i < ordered.Count; i++)
            {
                atEnd = ReferenceEquals(artwork.Children[first + i], ordered[i]);
            }
            if (atEnd)
            {
                return;
            }
            // Moving them to the end in far-to-near order makes them draw back to front after
            // everything else.
            foreach (Model3DGroup holder in ordered)
            {
                artwork.Children.Remove(holder);
            }
            foreach (Model3DGroup holder in ordered)
            {
                artwork.Children.Add(holder);
            }
        }

        /// <summary>
        /// Returns a completed task for unusable input. The photo must be frozen because it is
        /// handed to a worker thread. Wall-mounted and non-backrooms items get relief preparation.
        /// Supported objects get a background cutout unless KeepBackground is set.
        /// </summary>
        internal Task PrepareObjectAsync(int index, BitmapSource photo)
        {
            if (photo == null || !photo.IsFrozen || items == null || layout == null || index < 0 || index >= items.Length)
            {
                return Task.FromResult(0);
            }
            BackroomsLayout.Mount mount = layout.Backrooms == null ? null : layout.Backrooms.Mounts[index];
            GalleryArtwork item = items[index];
            if (mount == null || !mount.OnSupport)
            {
                // A marquetry panel is already a vector drawing.
                return item.Marquetry ? Task.FromResult(0) : PrepareRelief(photo);
            }
            if (item.KeepBackground)
            {
                return Task.FromResult(0);
            }
            // The path is copied into a local before the lambda so the worker thread does not read
            // items.
            string path = item.Path;
            return Task.Run(() => ObjectCutout.Get(path, photo));
        }

        private double PanelDistance(int index)
        {
            if (layout.Backrooms != null)
            {
                return (layout.Backrooms.Mounts[index].Center3D - backroomsCamera).Length;
            }
            return layout.DistanceTo(layout.Depth(index), cameraDepth);
        }

        internal void ClearMysteryShadow()
        {
            if (mysteryShadow.Children.Count > 0)
            {
                mysteryShadow.Children.Clear();
            }
        }

        /// <summary>
        /// Age is the fraction of the shadow's duration elapsed. When Locate finds no wall, nothing
        /// is shown because the old shadow was already cleared.
        /// </summary>
        internal void ShowMysteryShadow(BackroomsShadow shadow, GalleryPose pose, double pan, double seconds)
        {
            ClearMysteryShadow();
            double age = (seconds - shadow.Start) / shadow.Duration;
            BackroomsLayout.Room room;
            int wall;
            double along;
            if (!shadow.Locate(layout.Backrooms, pose, pan, age, out room, out wall, out along))
            {
                return;
            }
            const double offset = 0.065;
            // The quad sits 0.069 in front of the wall. Shape 4 is wider and taller, and shape 3
            // starts 0.6 above the floor. The top never comes within 0.12 of the ceiling.
            double radius = room.WallRadius(wall) - offset - 0.004;
            double half = shadow.Shape == 4 ? 0.47 : 0.4;
            double bottom = shadow.Shape == 3 ? 0.6 : 0.05;
            double top = Math.Min(Ceiling - 0.12, shadow.Shape == 4 ? 2.03 : 1.83);
            // Direction swaps rear and front, which mirrors the texture to match the way the
            // shadow travels.
            Point rear = room.AlongWall(wall, along - shadow.Direction * half, radius);
            Point front = room.AlongWall(wall, along + shadow.Direction * half, radius);
            top += room.Elevation;
            bottom += room.Elevation;
            mysteryShadow.Children.Add(Quad(new Point3D(rear.X, top, rear.Y),
                new Point3D(front.X, top, front.Y), new Point3D(front.X, bottom, front.Y),
                new Point3D(rear.X, bottom, rear.Y), shadowShapes[shadow.Shape].Value, 0, 1, 0, 1));
        }

        /// <summary>
        /// Returns the nearest panel still without a photo, or -1 when every panel is loaded.
        /// </summary>
        internal int NextPanel()
        {
            return panels.Keys.Where(i => !loaded.Contains(i)).OrderBy(PanelDistance).DefaultIfEmpty(-1).First();
        }

        internal void SetPhoto(int index, BitmapSource photo)
        {
            Model3DGroup holder;
            // A panel dropped because the camera moved away is ignored, so late photos are
            // discarded.
            if (!panels.TryGetValue(index, out holder))
            {
                return;
            }
            loaded.Add(index);
            residentPhotos[index] = photo;
            Place(holder, index, photo, false);
            // Runs optics again so any surfaces the new photo created take the current focus and
            // detail state.
            ApplyOptics();
        }

        /// <summary>
        /// Null stays null so AddOpticalSurface can decide whether registration is needed.
        /// </summary>
        private static Func<Material> HighDetail(Material material)
        {
            return material == null ? null : new Func<Material>(() => material);
        }

        /// <summary>
        /// Surfaces that can never change material are added directly, and null is returned.
        /// Otherwise a fresh unfrozen copy is added and registered under its group, because the
        /// model from Arc is frozen. Softening needs an image-brush diffuse material with depth of
        /// field on.
        /// </summary>
        private OpticalSurface AddOpticalSurface(Model3DGroup group, Dictionary<Model3DGroup, List<OpticalSurface>> registry, GeometryModel3D model, Func<Material> detail = null, bool editableLight = false)
        {
            var brush = model.Material as DiffuseMaterial;
            if (!editableLight && detail == null && (!depthOfField || brush == null || !(brush.Brush is ImageBrush)))
            {
                group.Children.Add(model);
                return null;
            }
            var prepared = new GeometryModel3D(model.Geometry, model.Material) { BackMaterial = model.BackMaterial };
            List<OpticalSurface> surfaces;
            if (!registry.TryGetValue(group, out surfaces))
            {
                registry.Add(group, surfaces = new List<OpticalSurface>());
            }
            // Bounds come from the original model. Standard keeps the base material so each pass
            // starts from it.
            var surface = new OpticalSurface { Model = prepared, Bounds = model.Bounds, Standard = model.Material, BuildDetail = detail };
            surfaces.Add(surface);
            group.Children.Add(prepared);
            return surface;
        }

        internal void SetFocusIntensity(int value)
        {
            // The value acts as a percentage that scales how far out of focus a surface is.
            focusIntensity = Math.Max(0, Math.Min(100, value));
            ApplyOptics();
        }

        /// <summary>
        /// Measures depth along the view direction to the artwork's centre, with a floor of 0.65.
        /// An invalid index gives 4.
        /// </summary>
        private double ArtworkFocus(int index, Vector3D direction)
        {
            if (index < 0 || index >= items.Length)
            {
                return 4;
            }
            double depth = layout.Depth(index);
            if (layout.Backrooms != null)
            {
                return Math.Max(0.65, Vector3D.DotProduct(layout.Backrooms.Mounts[index].Center3D - camera.Position, direction));
            }
            Point3D point = layout.Circular
                ? layout.CirclePoint(depth, layout.Radius, 1.54)
                : layout.OnRear(index)
                    ? new Point3D(layout.RearCenter(index), 1.54, depth)
                    : new Point3D(layout.OnLeft(index) ? Wall : -2.85, 1.54, depth);
            return Math.Max(0.65, Vector3D.DotProduct(point - camera.Position, direction));
        }

        private void UpdateOptics(GalleryPose pose, bool guided)
        {
            if (depthOfField)
            {
                Vector3D direction = camera.LookDirection;
                direction.Normalize();
                if (guided)
                {
                    // Guided tours blend focus between two artworks and use a tight tolerance.
                    // Free movement uses a fixed depth of 4.5 and a wider tolerance.
                    double from = ArtworkFocus(pose.FocusFrom, direction);
                    double to = ArtworkFocus(pose.FocusTo, direction);
                    focusDepth = from + (to - from) * pose.FocusBlend;
                    focusTolerance = 0.8;
                }
                else
                {
                    focusDepth = 4.5;
                    focusTolerance = 2.8;
                }
            }
            // Relief and materials are updated even with depth of field off, because detail
            // materials still depend on distance.
            UpdateRelief();
            ApplyOptics();
        }

        private void ApplyOptics()
        {
            if (roomOptics.Count == 0 && artworkOptics.Count == 0)
            {
                return;
            }
            Vector3D direction = camera.LookDirection;
            direction.Normalize();
            foreach (List<OpticalSurface> surfaces in roomOptics.Values)
            {
                ApplyOptics(surfaces, direction);
            }
            foreach (List<OpticalSurface> surfaces in artworkOptics.Values)
            {
                ApplyOptics(surfaces, direction);
            }
        }

        /// <summary>
        /// For each surface, the box centre relative to the camera is projected onto the view
        /// direction. The radius is the box's half-extent along that direction. With depth 10,
        /// focus 4.5, radius 1, tolerance 2.8 and intensity 100, distance is 1.7, giving softness 2
        /// once past the first threshold.
        /// </summary>
        private void ApplyOptics(List<OpticalSurface> group, Vector3D direction)
        {
            foreach (OpticalSurface surface in group)
            {
                Rect3D bounds = surface.Bounds;
                double depthSpan = bounds.SizeX / 2;
                double widthSpan = bounds.SizeY / 2;
                double heightSpan = bounds.SizeZ / 2;
                var center = new Point3D(bounds.X + depthSpan, bounds.Y + widthSpan, bounds.Z + heightSpan) - camera.Position;
                double center3 = Vector3D.DotProduct(center, direction);
                double radius = Math.Abs(direction.X) * depthSpan + Math.Abs(direction.Y) * widthSpan + Math.Abs(direction.Z) * heightSpan;
                double distance = Math.Max(0, Math.Abs(center3 - focusDepth) - radius - focusTolerance) * focusIntensity / 100.0;
                int softness = !depthOfField || distance < AdvancedWallLight ? 0 : distance < 0.95 ? 1 : distance < 1.8 ? 2 : 3;
                Material material = surface.Standard;
                if (surface.BuildDetail != null)
                {
                    // Detail is built only when the surface is sharp and not wholly behind the
                    // camera. It also needs to be within 5 horizontally to build, and it is kept
                    // until 6.5, so it does not rebuild every frame at the edge. Otherwise it is
                    // dropped.
                    double lateral = Math.Max(0, Math.Abs(center.X) - depthSpan);
                    double along = Math.Max(0, Math.Abs(center.Z) - heightSpan);
                    double maximum = surface.Detailed == null ? 5.0 : 6.5;
                    if (softness == 0 && center3 + radius > 0 && lateral * lateral + along * along < maximum * maximum)
                    {
                        if (surface.Detailed == null)
                        {
                            surface.Detailed = surface.BuildDetail();
                        }
                        material = surface.Detailed;
                    }
                    else
                    {
                        surface.Detailed = null;
                    }
                }
                if (softness > 0)
                {
                    material = SoftMaterial(material, softness);
                }
                // The material is set only when it changes, and front and back always match.
                if (!ReferenceEquals(surface.Model.Material, material))
                {
                    surface.Model.Material = surface.Model.BackMaterial = material;
                }
            }
        }

        /// <summary>
        /// Only image-brush diffuse materials are softened. Three levels are cached per source
        /// material and baked once at low resolution, so stretching them back blurs the image.
        /// Level 2 on a 2000 by 1000 image uses min(0.16, 220/2000) = 0.11, giving 220 by 110.
        /// </summary>
        private Material SoftMaterial(Material material, int level)
        {
            var diffuse = material as DiffuseMaterial;
            var brush = diffuse == null ? null : diffuse.Brush as ImageBrush;
            var source = brush == null ? null : brush.ImageSource as BitmapSource;
            if (source == null)
            {
                return material;
            }
            Material[] levels = softness.GetValue(material, _ => new Material[3]);
            if (levels[level - 1] == null)
            {
                double ratio = level == 2 ? 0.16 : level == 1 ? BackroomsNearPlane : 0.075;
                int cap = level == 2 ? 220 : level == 1 ? 480 : 100;
                double scale = Math.Min(ratio, (double)cap / Math.Max(source.PixelWidth, source.PixelHeight));
                int width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
                int height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
                var visual = new DrawingVisual();
                RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
                using (DrawingContext d = visual.RenderOpen())
                {
                    d.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                }
                levels[level - 1] = BitmapMaterial(Bake(visual, width, height));
            }
            return levels[level - 1];
        }

        /// <summary>
        /// Null or empty text has no dimensions.
        /// </summary>
        internal static bool HasDimensions(string text)
        {
            return !string.IsNullOrEmpty(text) && dimensions.IsMatch(text);
        }

        /// <summary>
        /// The title is tried first, then the name. When only one unit is present, it applies to
        /// both values. Without usable dimensions, the ratio gives the size: ratio 1.5 gives 1.38
        /// by 0.92, and ratio 0.75 gives 0.78 by 1.04.
        /// </summary>
        internal static Size ArtworkSize(string title, string name, double ratio)
        {
            Match match = dimensions.Match(title ?? "");
            if (!match.Success)
            {
                match = dimensions.Match(name ?? "");
            }
            double width, height;
            if (match.Success)
            {
                string unitA = match.Groups["a"].Value;
                string unitB = match.Groups["b"].Value;
                height = Meters(match.Groups["height"].Value, unitA.Length == 0 ? unitB : unitA);
                width = Meters(match.Groups["width"].Value, unitB.Length == 0 ? unitA : unitB);
            }
            else
            {
                width = height = 0;
            }
            if (width <= 0 || height <= 0)
            {
                width = Math.Min(1.38, 1.04 * ratio);
                height = width / ratio;
            }
            else if (Math.Abs(Math.Log(ratio) - Math.Log(width / height)) > Math.Abs(Math.Log(ratio) - Math.Log(height / width)))
            {
                double dimension = width;
                width = height;
                height = dimension;
            }
            return new Size(width, height);
        }
    }
}

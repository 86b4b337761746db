/*
 * Turns a gallery route and the user's camera keyframes into the camera state for each frame of a
 * slideshow video. Move is the per-frame entry: it gets a pose from Sample and FramedView and adds
 * pan, tilt, dolly, truck and pedestal offsets from the keyed tracks. It then pushes darkness,
 * floor lighting, flicker outages, motion blur and mystery shadows onto the SlideshowGallery and
 * returns the pose's artwork index. Keys live in eight tracks indexed by the setting's numeric
 * value and are read in clip time, which ClipTime derives from route time. Other distances or
 * framing modes use extra GalleryRoute instances, built on demand and mapped onto the main route's
 * timing.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ExplorateurPlus
{
    internal sealed class GalleryCameraTimeline
    {
        internal const int TrackCount = 8;
        /// <summary>
        /// Seconds to ease out of a key that ReturnsToFraming and back in before the next key; also
        /// the longest ease FramingAt uses when framing switches.
        /// </summary>
        internal const double FramingReturnSeconds = .6;
        /// <summary>
        /// Seconds before a stair pass's Leave time at which the old floor starts to fade.
        /// </summary>
        private const double FloorLeaveLead = 1.5;
        /// <summary>
        /// FloorBlack, FloorSpotsOn and FloorLampsOn are back-to-back phase lengths in seconds of a
        /// floor switching on: all dark, then spots ramping, then lamps ramping.
        /// </summary>
        private const double FloorBlack = .25;
        private const double FloorSpotsOn = 1.1;
        private const double FloorLampsOn = 1.9;
        /// <summary>
        /// SpotAmbient is the ambient share of fully lit spots before any lamp is on; FloorShade is
        /// the ambient floor left when everything is dark.
        /// </summary>
        private const double SpotAmbient = .14;
        private const double FloorShade = .2;
        /// <summary>
        /// Display order of the lanes, which differs from the enum's numeric order used to index
        /// tracks; LaneRow maps a setting to its row and returns -1 for a setting that isn't
        /// listed.
        /// </summary>
        internal static readonly GalleryCameraSetting[] LaneOrder = { GalleryCameraSetting.Pan, GalleryCameraSetting.Tilt,
            GalleryCameraSetting.Dolly, GalleryCameraSetting.Truck, GalleryCameraSetting.Pedestal,
            GalleryCameraSetting.Distance, GalleryCameraSetting.Framing, GalleryCameraSetting.Darkness };
        internal static int LaneRow(GalleryCameraSetting setting) { return Array.IndexOf(LaneOrder, setting); }
        private readonly GalleryLayout layout;
        private readonly GalleryRoute route;
        private readonly bool guided;
        private readonly bool loop;
        private readonly bool framing;
        private readonly double speed;
        private readonly double beat;
        private readonly double stop;
        private readonly double distance;
        private readonly double pan;
        private readonly double tilt;
        private readonly double dolly;
        private readonly double truck;
        private readonly double pedestal;
        private readonly double opening;
        private readonly double firstStop;
        private readonly double duration;
        private readonly double darkness;
        /// <summary>
        /// Half the span the shutter stays open, in seconds; Move samples poses this far before and
        /// after the frame to build the blur.
        /// </summary>
        private readonly double shutterHalfSeconds;
        private readonly bool dimLighting;
        private readonly bool flicker;
        private readonly bool manualBrightness;
        private readonly bool backroomsWallFlicker;
        private readonly bool floorSpots;
        private readonly HandheldCameraMotion handheld;
        private readonly int flickerSeed;
        private readonly BackroomsShadow[] mysteryShadows;
        /// <summary>
        /// Track values of the main pose from the latest Move, copied before any exposure or shadow
        /// pose is computed; CameraView writes only the pan, tilt, dolly, truck and pedestal slots.
        /// </summary>
        internal readonly double[] AppliedValues = new double[TrackCount];
        /// <summary>
        /// Scratch values that every CameraView call overwrites, including the calls for exposure
        /// and shadow poses.
        /// </summary>
        private readonly double[] viewValues = new double[TrackCount];
        /// <summary>
        /// One array per setting, indexed by the enum's numeric value, sorted by time and rebuilt
        /// by SetKeys.
        /// </summary>
        private GalleryCameraKey[][] tracks;
        /// <summary>
        /// Alternate routes keyed by exact camera distance and framing flag, so each combination is
        /// built only once.
        /// </summary>
        private readonly Dictionary<Tuple<double, bool>, GalleryRoute> variants =
            new Dictionary<Tuple<double, bool>, GalleryRoute>();
        internal GalleryCameraTimeline(GalleryLayout layout, GalleryRoute route, bool guided, bool loop,
            double speed, double beat, SlideshowGalleryAppearance appearance, double opening, double closing, int seed)
        {
            this.layout = layout;
            this.route = route;
            this.guided = guided;
            this.loop = loop;
            this.speed = speed;
            this.beat = beat;
            this.opening = opening;
            // With Fps at 30 and a shutter of 0.5, this is 0.5 / 60, about 0.0083 s on each side
            // of the frame time.
            shutterHalfSeconds = appearance.MotionBlurShutter / (2.0 * SlideshowVideo.Fps);
            darkness = appearance.AmbientLevel;
            dimLighting = appearance.DimLighting;
            if (layout.Backrooms != null && appearance.BackroomsHandheldCamera && appearance.HandheldSway > 0)
                handheld = new HandheldCameraMotion(route.Duration, appearance.HandheldSway, seed);
            manualBrightness = layout.Backrooms != null && appearance.BackroomsManualBrightness;
            flicker = (appearance.HasArtworkSpots || layout.Backrooms != null) && appearance.SpotFlicker;
            flickerSeed = seed;
            backroomsWallFlicker = layout.Backrooms != null && appearance.HasArtworkSpots
                && appearance.BackroomsWallSpotFlicker;
            floorSpots = layout.Backrooms != null && appearance.HasArtworkSpots
                && layout.Backrooms.Mounts.Any(mount => mount.HasWallSpot);
            stop = appearance.StopDuration;
            framing = appearance.AutomaticFraming;
            distance = appearance.Distance;
            pan = SlideshowGalleryAppearance.ClampCameraPan(appearance.CameraPanDegrees);
            tilt = SlideshowGalleryAppearance.ClampCameraTilt(appearance.CameraTiltDegrees);
            dolly = SlideshowGalleryAppearance.ClampCameraPercent(appearance.CameraDollyPercent);
            truck = SlideshowGalleryAppearance.ClampCameraPercent(appearance.CameraTruckPercent);
            pedestal = SlideshowGalleryAppearance.ClampCameraPercent(appearance.CameraPedestalPercent);
            // With an opening, route time before OpeningStart all maps to the same clip time, so
            // the clip starts at the first stop.
            firstStop = opening > 0 ? route.OpeningStart : 0;
            // Clip length is the route plus, when a closing runs, the closing and five more
            // seconds; SetKeys drops keys past this, so it has to be set before SetKeys runs.
            duration = ClipTime(route.Duration) + (closing > 0 ? closing + 5.0 : 0);
            // Shadows are planned across the clip, one more second when there is no closing, and
            // the route's clip span is passed as the window; the seed is XORed with the Backrooms
            // seed, so different rooms give different schedules.
            if (layout.Backrooms != null && appearance.BackroomsMysteryShadow)
                mysteryShadows = BackroomsShadow.Schedule(duration + (closing > 0 ? 0 : 1.0),
                    ClipTime(0), ClipTime(route.Duration), seed ^ (appearance.Backrooms?.Seed ?? 0));
            SetKeys(appearance.CameraKeys);
        }
        internal void SetKeys(GalleryCameraKey[] keys)
        {
            // For each track, keeps only non-null keys of that setting whose time lies in [0,
            // duration] and whose value is finite; when two keys share a time, the later one in
            // the input wins, then the keys are sorted by time. A null array gives eight empty
            // tracks.
            tracks = Enumerable.Range(0, TrackCount).Select(i => (keys ?? new GalleryCameraKey[0])
                .Where(k => k != null && k.Setting == (GalleryCameraSetting)i && k.Seconds >= 0
                    && k.Seconds <= duration && !double.IsNaN(k.Value) && !double.IsInfinity(k.Value))
                .GroupBy(k => k.Seconds).Select(g => g.Last()).OrderBy(k => k.Seconds).ToArray()).ToArray();
        }
        internal bool HasKeys(GalleryCameraSetting setting) { return tracks[(int)setting].Length > 0; }
        /// <summary>
        /// Clip time is the opening, plus three seconds of reveal minus any still to come, plus
        /// route time past the first stop. For example, opening 2, firstStop 4 and routeTime 10
        /// give 2 + 3 + 6 = 11; route times before 4 all give 5.
        /// </summary>
        internal double ClipTime(double routeTime, double revealRemaining = 0)
        {
            return opening + (opening > 0 ? 3.0 - revealRemaining : 0)
                + Math.Max(0.0, routeTime - firstStop);
        }
        internal double ValueAt(GalleryCameraSetting setting, double seconds)
        {
            // Framing is an on/off switch: the last key at or before the time decides, and before
            // the first key the appearance's automatic-framing flag does.
            if (setting == GalleryCameraSetting.Framing) return FramingValue(LastPoint(tracks[2], seconds));
            if (setting == GalleryCameraSetting.Darkness)
            {
                // Darkness eases between keys on the 0 to 9 scale and is rounded to a whole level,
                // with halves rounded away from zero.
                var interval = Interval(tracks[3], seconds, darkness, ClampDarkness);
                return Math.Round(Interpolate(interval.Item1, interval.Item2, interval.Item3), MidpointRounding.AwayFromZero);
            }
            Func<double, double> clamp; double initial;
            switch (setting)
            {
                case GalleryCameraSetting.Pan: clamp = SlideshowGalleryAppearance.ClampCameraPan; initial = pan; break;
                case GalleryCameraSetting.Tilt: clamp = SlideshowGalleryAppearance.ClampCameraTilt; initial = tilt; break;
                case GalleryCameraSetting.Dolly: clamp = SlideshowGalleryAppearance.ClampCameraPercent; initial = dolly; break;
                case GalleryCameraSetting.Truck: clamp = SlideshowGalleryAppearance.ClampCameraPercent; initial = truck; break;
                case GalleryCameraSetting.Pedestal: clamp = SlideshowGalleryAppearance.ClampCameraPercent; initial = pedestal; break;
                // Distance and any setting not listed above fall here and are clamped to
                // 0.65..4.5.
                default: clamp = ClampDistance; initial = distance; break;
            }
            var keyed = Interval(tracks[(int)setting], seconds, initial, clamp);
            return Interpolate(keyed.Item1, keyed.Item2, keyed.Item3);
        }
        /// <summary>
        /// Tells how much a keyed offset applies while framing is active: 0 with no keys, 1 before
        /// the first key or after a key that doesn't return to framing. After a returning key at 10
        /// s that is followed by a plain key at 12 s, time 10.3 gives 1 - Ease(0.5) = 0.5, time 11
        /// gives 0, and time 11.7 gives Ease(0.5) = 0.5 as control comes back.
        /// </summary>
        internal double KeyControl(GalleryCameraSetting setting, double seconds)
        {
            var keys = tracks[(int)setting];
            if (keys.Length == 0) return 0;
            int point = LastPoint(keys, seconds);
            if (point < 0 || !keys[point].ReturnsToFraming) return 1.0;
            double out_ = 1.0 - Ease((seconds - keys[point].Seconds) / FramingReturnSeconds);
            double in_ = point + 1 < keys.Length && !keys[point + 1].ReturnsToFraming
                ? Ease(1.0 - (keys[point + 1].Seconds - seconds) / FramingReturnSeconds) : 0;
            return Math.Max(out_, in_);
        }
        private double CameraValue(GalleryCameraSetting setting, double seconds, double framingWeight)
        {
            double value = ValueAt(setting, seconds);
            // At full framing weight with control 0, the keyed value drops to zero, so framing
            // overrides the manual offset; a weight of 0 leaves it unchanged.
            return framingWeight <= 0 ? value : value * (1.0 - framingWeight * (1.0 - KeyControl(setting, seconds)));
        }
        private static double ClampDarkness(double value) { return Math.Max(0.0, Math.Min(9.0, value)); }
        private static double ClampDistance(double value) { return Math.Max(0.65, Math.Min(4.5, value)); }
        /// <summary>
        /// A key value of 0 turns framing off and any other value turns it on.
        /// </summary>
        private double FramingValue(int index) { return index < 0 ? (framing ? 1 : 0) : tracks[2][index].Value == 0 ? 0 : 1; }
        /// <summary>
        /// Renders one frame and returns the artwork index of the main pose. AppliedValues must be
        /// copied right after the first CameraView, because the exposure and shadow calls below
        /// overwrite viewValues.
        /// </summary>
        internal int Move(SlideshowGallery gallery, double routeTime, double clipTime, bool fromOpening,
            bool previewFraming = false, bool applyMotionBlur = true)
        {
            double angle;
            GalleryCameraOffset framingOffset;
            GalleryPose pose = CameraView(routeTime, clipTime, fromOpening, previewFraming, out angle, out framingOffset);
            Array.Copy(viewValues, AppliedValues, TrackCount);
            if (dimLighting || layout.Backrooms != null)
                gallery.SetTimelineDarkness((int)(manualBrightness ? darkness : ValueAt(GalleryCameraSetting.Darkness, clipTime)));
            if (layout.Backrooms != null)
            {
                // In Backrooms, outages are recomputed each frame, and -1 means no light is out.
                gallery.SetFloorLighting(FloorLightingAt(routeTime));
                gallery.SetCeilingOutage(FlickeringSpot(clipTime));
                gallery.SetSpotOutage(FlickeringBackroomsWallSpot(clipTime));
            }
            else if (flicker) gallery.SetSpotOutage(FlickeringSpot(clipTime));
            HandheldOffset sway = handheld == null ? default(HandheldOffset) : handheld.At(routeTime);
            // ReliefAt fills the gallery's ReliefAmounts array, so it runs before gallery.Move
            // reads it.
            route.ReliefAt(routeTime, gallery.ReliefAmounts);
            gallery.Move(pose, guided, angle, sway, framingOffset);
            // Blur is skipped once the route has ended, leaving the closing frames sharp; the two
            // exposures bracket the frame by half the shutter each way.
            if (applyMotionBlur && shutterHalfSeconds > 0 && routeTime < route.Duration)
            {
                var exposureStart = ExposurePose(gallery, routeTime, clipTime, -shutterHalfSeconds,
                    fromOpening, previewFraming);
                var exposureEnd = ExposurePose(gallery, routeTime, clipTime, shutterHalfSeconds,
                    fromOpening, previewFraming);
                gallery.SetMotionBlur(exposureStart, exposureEnd, distance);
            }
            else gallery.ClearMotionBlur();
            if (layout.Backrooms != null)
            {
                // At most one shadow is shown: the first pass whose start-to-end span contains the
                // current route time.
                var shadow = mysteryShadows == null ? null
                    : Array.Find(mysteryShadows, pass => routeTime >= pass.Start && routeTime < pass.Start + pass.Duration);
                if (shadow == null) gallery.ClearMysteryShadow();
                else
                {
                    // Steps clip time back by the route time elapsed since the pass began, so the
                    // shadow is placed by the camera view at the pass's start.
                    double passClip = clipTime - (routeTime - shadow.Start);
                    double lateral;
                    GalleryCameraOffset drift;
                    GalleryPose shadowPose = CameraView(shadow.Start, passClip, fromOpening, previewFraming,
                        out lateral, out drift);
                    gallery.ShowMysteryShadow(shadow, shadowPose, lateral, routeTime);
                }
            }
            return pose.Index;
        }
        private GalleryCameraFrame ExposurePose(SlideshowGallery gallery, double routeTime, double clipTime, double offset,
            bool fromOpening, bool previewFraming)
        {
            // Exposure time is clamped to the route's span and clip time moves by the same clamped
            // amount, so at either end both stay in step.
            double exposureTime = Math.Max(0, Math.Min(route.Duration, routeTime + offset));
            double angle;
            GalleryCameraOffset framingOffset;
            GalleryPose pose = CameraView(exposureTime, clipTime + exposureTime - routeTime, fromOpening,
                previewFraming, out angle, out framingOffset);
            HandheldOffset sway = handheld == null ? default(HandheldOffset) : handheld.At(exposureTime);
            return gallery.CameraFrame(pose, angle, sway, framingOffset);
        }

        internal GalleryPose CameraView(double routeTime, double clipTime, bool fromOpening, bool previewFraming,
            out double panAngle, out GalleryCameraOffset offset)
        {
            double framingWeight;
            GalleryPose pose = FramedView(routeTime, clipTime, fromOpening, previewFraming, out framingWeight);
            // In Backrooms, keyed offsets fade out as the route focuses on a staircase.
            double viewNeutral = layout.Backrooms == null ? 1.0 : 1.0 - route.StairFocus(routeTime);
            panAngle = CameraValue(GalleryCameraSetting.Pan, clipTime, framingWeight) * viewNeutral;
            double tilt = CameraValue(GalleryCameraSetting.Tilt, clipTime, framingWeight) * viewNeutral;
            double dolly = CameraValue(GalleryCameraSetting.Dolly, clipTime, framingWeight) * viewNeutral;
            double truck = CameraValue(GalleryCameraSetting.Truck, clipTime, framingWeight) * viewNeutral;
            double pedestal = CameraValue(GalleryCameraSetting.Pedestal, clipTime, framingWeight) * viewNeutral;
            viewValues[0] = panAngle; viewValues[4] = tilt; viewValues[5] = dolly;
            viewValues[6] = truck; viewValues[7] = pedestal;
            // Pan turns into the returned angle and not into an offset, so only the other four
            // values decide whether an offset is needed.
            if (tilt == 0 && dolly == 0 && truck == 0 && pedestal == 0) offset = default(GalleryCameraOffset);
            else
            {
                double gap = ValueAt(GalleryCameraSetting.Distance, clipTime);
                // Tangent of half the field of view, which is given in degrees. With gap 2 and a
                // 90-degree view, halfWidth is 1, so truck 50 shifts by 1.0, pedestal 50 by 0.5625
                // (the 9/16 height of a 16:9 frame) and dolly 50 by 1.0.
                double halfWidth = Math.Tan(pose.FieldOfView(layout.Circular) * Math.PI / 360.0);
                offset = new GalleryCameraOffset(tilt, dolly / 100.0 * gap,
                    truck / 100.0 * gap * halfWidth, pedestal / 100.0 * gap * halfWidth * 9.0 / 16.0);
            }
            return pose;
        }

        /// <summary>
        /// Only for Backrooms layouts that have artworks: turns the sampled pose toward the artwork
        /// being left or approached and returns that blend weight, which CameraView also uses to
        /// fade out keyed offsets.
        /// </summary>
        private GalleryPose FramedView(double routeTime, double clipTime, bool fromOpening, bool previewFraming,
            out double weight)
        {
            weight = 0;
            GalleryPose sampled = Sample(routeTime, clipTime, fromOpening, previewFraming);
            if (layout.Backrooms == null) return sampled;
            double passAtStairs = route.StairFocus(routeTime);
            if (layout.Count == 0) return sampled;
            // Framing is available only as far as the framing track allows and fades out near
            // stairs.
            double availability = FramingAt(clipTime, previewFraming) * (1.0 - passAtStairs);
            if (availability <= 0) return sampled;
            int visit = route.NextVisit(routeTime);
            int stopped = route.ArtworkAtVisit(visit - 1);
            int approaching = route.ArtworkAtVisit(visit);
            // Onset is when the camera leaves the artwork of the previous visit, its arrival time
            // plus its hold, or 0 when there is none.
            double onset = stopped < 0 ? 0 : route.AtArtwork(stopped) + route.HoldAt(stopped);
            if (stopped >= 0)
            {
                double window = approaching < 0 ? route.Duration : route.AtArtwork(approaching);
                // After leaving, the weight eases from 1 to 0 over at most 0.65 s, or over half
                // the time to the next arrival if that is shorter.
                double closing = Math.Min(.65, (window - onset) / 2.0);
                if (routeTime <= onset) weight = 1;
                else if (closing > 0) weight = Ease(1.0 - (routeTime - onset) / closing);
            }
            // Once the previous artwork has released, the approach to the next one eases in over
            // at most 1.35 s before arrival, and the target switches to it.
            if (weight == 0 && approaching >= 0)
            {
                double arrival = route.AtArtwork(approaching);
                double lead = Math.Min(1.35, (arrival - onset) / 2.0);
                if (lead > 0)
                {
                    stopped = approaching;
                    weight = Ease(1.0 - (arrival - routeTime) / lead);
                }
            }
            // Artworks where the route doesn't stop are never framed.
            if (weight <= 0 || !route.AllowsStop(stopped)) { weight = 0; return sampled; }
            var mount = layout.Backrooms.Mounts[stopped];
            double clear = mount.Room.Clearance(new System.Windows.Point(sampled.X, sampled.Z));
            // Weight is scaled by room clearance, full from 0.30, and by level alignment, full up
            // to a 0.20 elevation difference and zero from 0.48; a difference of 0.34 gives
            // Ease(0.5) = 0.5.
            double levelAlign = .48 - Math.Abs(sampled.Elevation - mount.Room.Elevation);
            weight *= availability * Ease(clear / .30) * Ease(levelAlign / .28);
            if (weight <= 0) { weight = 0; return sampled; }
            // When framing is keyed or automatic, the route variant already faces the artwork, so
            // only the weight is kept for CameraView.
            if (tracks[2].Length > 0 || framing) return sampled;
            // Heading toward the mount in degrees, with the mount's Position.Y used as the
            // floor-plane Z.
            double face = Math.Atan2(mount.Position.X - sampled.X, mount.Position.Y - sampled.Z)
                * 180.0 / Math.PI;
            double pitch = mount.OnFloor || mount.OnSupport || mount.Partner != null
                ? mount.PitchFrom(sampled.Position) : sampled.Pitch;
            var arrived = new GalleryPose(sampled.X, sampled.Z, face, sampled.Index, sampled.Elevation, pitch)
                { SideView = sampled.SideView, Lift = sampled.Lift };
            // The sampled pose is the reference, so its index and focus fields carry through
            // unchanged.
            return BlendPose(sampled, arrived, weight, sampled);
        }

        /// <summary>
        /// Works out which Backrooms floor is lit and how far its lights are on. Stair passes are
        /// walked in list order, and the loop stops at the first pass whose fade window hasn't
        /// begun; before any pass, the starting room is fully lit.
        /// </summary>
        internal FloorLighting FloorLightingAt(double routeTime)
        {
            var landings = layout.Backrooms;
            var start = landings.Rooms[landings.StartingRoomIndex];
            var lighting = new FloorLighting { Level = start.Level, Spots = 1, Lamps = 1, Ambient = 1, Origin = start.Center };
            double spotsDuration = floorSpots ? FloorSpotsOn : 0;
            double phaseDuration = FloorBlack + spotsDuration + FloorLampsOn;
            foreach (var pass in route.StairPasses)
            {
                if (routeTime < pass.Leave - FloorLeaveLead) break;
                if (routeTime < pass.LightStart)
                {
                    // The old floor goes dark by running the switch-on phase backwards: remaining
                    // falls from 1 to 0 over the fade, and that share of the phase length is fed
                    // to FloorPhase.
                    double fade = Math.Min(FloorLeaveLead + Math.Max(.5, (pass.Arrive - pass.Leave) * .3),
                        Math.Max(.3, pass.LightStart - FloorBlack - pass.Leave + FloorLeaveLead));
                    double remaining = 1 - Math.Max(0, Math.Min(1, (routeTime - pass.Leave + FloorLeaveLead) / fade));
                    return FloorPhase(pass.FromLevel, pass.Threshold, remaining * phaseDuration, spotsDuration);
                }
                double elapsed = routeTime - pass.LightStart;
                if (elapsed < phaseDuration) return FloorPhase(pass.ToLevel, pass.Landing, elapsed, spotsDuration);
                // Once a pass has fully lit its floor, that floor becomes the default while later
                // passes are checked.
                lighting.Level = pass.ToLevel;
                lighting.Origin = pass.Landing;
            }
            return lighting;
        }
        private static FloorLighting FloorPhase(int level, System.Windows.Point origin, double elapsed, double spotsDuration)
        {
            // Without floor spots, spots stay at 1 and the phase runs dark, then lamps. For
            // example, elapsed 1.2 with no spots gives lamps (1.2 - 0.25) / 1.9 = 0.5 and ambient
            // 0.2 + 0.8 × 0.5 = 0.6; full spots with no lamps give 0.2 + 0.8 × 0.14 = 0.312.
            double spots = spotsDuration <= 0 ? 1 : Math.Max(0, Math.Min(1, (elapsed - FloorBlack) / spotsDuration));
            double lamps = Math.Max(0, Math.Min(1, (elapsed - FloorBlack - spotsDuration) / FloorLampsOn));
            double ambient = spotsDuration <= 0 ? 0 : SpotAmbient * spots;
            return new FloorLighting { Level = level, Origin = origin, Spots = spots, Lamps = lamps,
                Ambient = FloorShade + 0.8 * (ambient + (1 - ambient) * lamps) };
        }

        /// <summary>
        /// Returns the light to cut during a flicker pulse, or -1. The same seeded Random is
        /// returned on each frame of a pulse, so every flash within a cycle picks the same light.
        /// </summary>
        internal int FlickeringSpot(double seconds)
        {
            if (!flicker || layout.Count == 0) return -1;
            double cut;
            var random = FlickerPulse(seconds, flickerSeed, out cut);
            if (random == null) return -1;
            var pose = PoseAtFlicker(cut);
            if (layout.Backrooms != null)
            {
                var room = layout.Backrooms.NearestRoom(pose);
                // Backrooms ceiling lamps are numbered five per room, and the lamp is drawn from
                // the room's lamp count.
                return room.Index * 5 + random.Next(BackroomsScene.LampCount(room.Index));
            }
            // Outside Backrooms, the flicker hits the current artwork's spot or a neighbour,
            // clamped to valid indices.
            return Math.Max(0, Math.Min(layout.Count - 1, pose.Index + random.Next(-1, 2)));
        }
        internal int FlickeringBackroomsWallSpot(double seconds)
        {
            if (!backroomsWallFlicker) return -1;
            double cut;
            // XORing the seed makes wall flickers follow a schedule separate from the ceiling
            // flickers.
            var random = FlickerPulse(seconds, flickerSeed ^ 0x3497C, out cut);
            if (random == null) return -1;
            var room = layout.Backrooms.NearestRoom(PoseAtFlicker(cut));
            var walls = (from wall in room.Walls from mount in wall where mount.HasWallSpot select mount).ToArray();
            return walls.Length == 0 ? -1 : walls[random.Next(walls.Length)].Index;
        }
        private GalleryPose PoseAtFlicker(double cut)
        {
            // Reverses ClipTime with no reveal remaining, so the pulse's clip time gives the route
            // position; it never maps earlier than the first stop or later than the route's end.
            double pausable = firstStop + Math.Max(0, cut - opening - (opening > 0 ? 3.0 : 0));
            return route.At(Math.Min(route.Duration, pausable));
        }
        /// <summary>
        /// Splits time into 9 s cycles, each with one pulse starting between 1.4 and 7.4 s into the
        /// cycle, seeded by the cycle number. The pulse is five 1/30 s outages, each followed by a
        /// 1/30 s gap: a cut at 20.0 is out during [20, 20.033), [20.067, 20.1) and so on up to
        /// [20.267, 20.3). The result is null outside these slots.
        /// </summary>
        private static Random FlickerPulse(double seconds, int seed, out double cut)
        {
            const double cadence = 9, dip = 1.0 / 30, first = 1.4, spacing = 6;
            int cycle = (int)(seconds / cadence);
            var random = new Random(seed * 397 ^ cycle);
            cut = cycle * cadence + first + random.NextDouble() * spacing;
            for (int frame = 0; frame < 10; frame += 2)
                if (seconds < cut + frame * dip) break;
                else if (seconds < cut + (frame + 1) * dip) return random;
            return null;
        }

        /// <summary>
        /// The main route's pose is used as-is unless distance or framing is keyed; otherwise poses
        /// at the two distances around the time are blended, and the main pose supplies the index
        /// and focus.
        /// </summary>
        internal GalleryPose Sample(double routeTime, double clipTime, bool fromOpening, bool previewFraming = false)
        {
            GalleryPose pose = At(route, routeTime, fromOpening);
            if (tracks[1].Length == 0 && tracks[2].Length == 0) return pose;
            var distances = Interval(tracks[1], clipTime, distance, ClampDistance);
            double framingBlend = FramingAt(clipTime, previewFraming);
            var first = AtDistance(distances.Item1, framingBlend, routeTime, fromOpening);
            // When the blend amount is 0, the second distance isn't sampled.
            var second = distances.Item3 == 0 ? first : AtDistance(distances.Item2, framingBlend, routeTime, fromOpening);
            return BlendPose(first, second, distances.Item3, pose);
        }
        /// <summary>
        /// Partial framing blends the unframed and framed routes at the same distance.
        /// </summary>
        private GalleryPose AtDistance(double gap, double framingBlend, double time, bool fromOpening)
        {
            if (framingBlend <= 0) return Variant(gap, false, time, fromOpening);
            if (framingBlend >= 1) return Variant(gap, true, time, fromOpening);
            var normal = Variant(gap, false, time, fromOpening);
            return BlendPose(normal, Variant(gap, true, time, fromOpening), framingBlend, normal);
        }
        private GalleryPose Variant(double gap, bool useFraming, double time, bool fromOpening)
        {
            // The main route's own settings need no variant.
            if (gap == distance && useFraming == framing) return At(route, time, fromOpening);
            var key = Tuple.Create(gap, useFraming);
            GalleryRoute variant;
            if (!variants.TryGetValue(key, out variant))
            {
                variant = new GalleryRoute(layout, guided, loop, speed, gap, beat, useFraming, stop,
                    route.FolderStopPercent);
                variants.Add(key, variant);
            }
            // Backrooms variants map time through MapTime; elsewhere time is scaled between the
            // same pair of artwork visits. If the main route visits artworks at 10 and 20 s and
            // the variant at 12 and 26 s, time 15 gives amount 0.5 and variant time 19.
            if (layout.Backrooms != null) return At(variant, variant.MapTime(route, time), fromOpening);
            int visit = route.NextVisit(time);
            double before = visit == 0 ? 0 : route.AtArtwork(visit - 1);
            double after = visit == layout.Count ? route.Duration : route.AtArtwork(visit);
            double variantBefore = visit == 0 ? 0 : variant.AtArtwork(visit - 1);
            double variantAfter = visit == layout.Count ? variant.Duration : variant.AtArtwork(visit);
            double amount = after <= before ? 0 : Math.Max(0, Math.Min(1, (time - before) / (after - before)));
            return At(variant, Interpolate(variantBefore, variantAfter, amount), fromOpening);
        }
        private GalleryPose At(GalleryRoute itinerary, double time, bool fromOpening)
        {
            return fromOpening ? itinerary.AtOpening(layout, time) : itinerary.At(time);
        }
        /// <summary>
        /// Gives the framing share at a time: it eases from the previous key's on/off state to the
        /// current one over 0.6 s, or over the gap to the next key if shorter. For example, a
        /// switch at 5 s with the next key at 5.4 s gives half 0.4, and Ease(0.5) = 0.5 at 5.2 s.
        /// </summary>
        private double FramingAt(double time, bool previewPoint)
        {
            var keys = tracks[2];
            int index = LastPoint(keys, time);
            double value = FramingValue(index);
            if (index < 0) return value;
            double half = index + 1 == keys.Length
                ? FramingReturnSeconds : Math.Min(FramingReturnSeconds, keys[index + 1].Seconds - keys[index].Seconds);
            double disabled = FramingValue(index - 1);
            // Hold keys and keys at 0 switch at once, and a preview taken exactly on a key shows
            // the key's own state.
            if (keys[index].Interpolation == GalleryKeyInterpolation.Hold || keys[index].Seconds == 0
                || previewPoint && Math.Abs(time - keys[index].Seconds) < 1e-4) return value;
            return Interpolate(disabled, value, Ease((time - keys[index].Seconds) / half));
        }
        /// <summary>
        /// Returns the start value, end value and shaped blend amount. Before the first key, the
        /// value moves from the clamped initial value at time 0 to the first key with the default
        /// ease; after the last key, it holds.
        /// </summary>
        private static Tuple<double, double, double> Interval(GalleryCameraKey[] keys, double time,
            double initial, Func<double, double> clamp)
        {
            int previous = LastPoint(keys, time);
            double first = previous < 0 ? clamp(initial) : clamp(keys[previous].Value);
            if (previous + 1 == keys.Length) return Tuple.Create(first, first, 0.0);
            var next = keys[previous + 1];
            double second = clamp(next.Value);
            double previousTime = previous < 0 ? 0 : keys[previous].Seconds;
            // The outgoing key's interpolation shapes the whole segment up to the next key.
            var outgoing = previous < 0 ? GalleryKeyInterpolation.EasyEase : keys[previous].Interpolation;
            double amount = Math.Max(0, Math.Min(1, (time - previousTime) / (next.Seconds - previousTime)));
            return Tuple.Create(first, second, SegmentAmount(outgoing, amount));
        }
        /// <summary>
        /// Every mode except Hold maps 0 to 0 and 1 to 1. At t = 0.5, EaseIn gives 0.625, EaseOut
        /// 0.375, and the default smoothstep 0.5.
        /// </summary>
        private static double SegmentAmount(GalleryKeyInterpolation mode, double t)
        {
            switch (mode) {
                case GalleryKeyInterpolation.Hold: return 0; case GalleryKeyInterpolation.Linear: return t;
                case GalleryKeyInterpolation.EaseIn: return t + t * t * (1.0 - t);
                case GalleryKeyInterpolation.EaseOut: return t * t * (2.0 - t); default: return Ease(t); }
        }
        /// <summary>
        /// Binary search for the last key whose time is at or before the given time, so a key
        /// exactly on the time counts; returns -1 when every key is later or the track is empty.
        /// </summary>
        private static int LastPoint(GalleryCameraKey[] keys, double time)
        {
            int low = 0, high = keys.Length;
            while (low < high) { int middle = (low + high) >> 1;
                if (keys[middle].Seconds <= time) low = middle + 1; else high = middle; }
            return low - 1;
        }

        private static GalleryPose BlendPose(GalleryPose a, GalleryPose b, double amount, GalleryPose reference)
        {
            // Wraps the heading change into [-180, 180) so blends take the short way round: from
            // 350 to 10 the difference is 20, not -340.
            double difference = ((b.Angle - a.Angle + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            return new GalleryPose(Interpolate(a.X, b.X, amount), Interpolate(a.Z, b.Z, amount),
                a.Angle + difference * amount, reference.Index, Interpolate(a.Elevation, b.Elevation, amount),
                Interpolate(a.Pitch, b.Pitch, amount)) { SideView = Interpolate(a.SideView, b.SideView, amount),
                    Lift = Interpolate(a.Lift, b.Lift, amount), FocusFrom = reference.FocusFrom,
                    FocusTo = reference.FocusTo, FocusBlend = reference.FocusBlend };
        }
        private static double Interpolate(double a, double b, double amount) { return a + (b - a) * amount; }
        /// <summary>
        /// Smoothstep on the value clamped to 0..1, with zero slope at both ends.
        /// </summary>
        private static double Ease(double value)
        {
            double clamped = Math.Max(0, Math.Min(1, value));
            return clamped * clamped * (3 - 2 * clamped);
        }

        /// <summary>
        /// Converts each route stop to clip time and skips stops that end up with no length, such
        /// as stops that lie wholly before the first stop.
        /// </summary>
        internal IEnumerable<GalleryArtworkStop> ArtworkStops()
        {
            foreach (var stop in route.ArtworkStops)
            {
                double start = ClipTime(stop.Start), end = ClipTime(stop.End);
                if (end > start) yield return new GalleryArtworkStop(start, end);
            }
        }
    }
}

/*
 * Builds a timed camera path through a gallery layout and answers pose queries along it. The
 * constructor chooses one of four shapes: a backrooms tour of linked rooms, a circular room, a
 * guided straight room, or an unguided straight room. Each pose goes through Add, which turns
 * distance, turn, tilt and lift into a duration and appends a contiguous Step; Stop, Visit and
 * HoldAtArtwork record when each artwork is reached and held. After the path is built, shared
 * velocities smooth the motion when no beat is set, and stair-pass light times are solved against
 * the final timeline. At, AtOpening, StairFocus, ReliefAt and MapTime then binary-search the steps
 * to interpolate a pose or an effect at any time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus {
    internal sealed class GalleryRoute {
        /// <summary>
        /// Translation rate used by Add: moving 4.8 units at speed factor 1 takes 2 seconds.
        /// </summary>
        internal const double UnitsPerSecond = 2.4;
        /// <summary>
        /// Degrees per second for yaw, or for tilt when that change is larger: a 90 degree turn
        /// takes 0.9 seconds before the speed factor is applied.
        /// </summary>
        private const double TurnSpeed = 100;
        /// <summary>
        /// Straight rooms place outbound wall stops this far before each artwork's depth; on the
        /// return side it caps how far past the depth the camera stands.
        /// </summary>
        private const double StraightLookAhead = 2.2;
        /// <summary>
        /// Lift change per second in Add, so a 0.9 rise takes 2 seconds; BackroomsStop also
        /// subtracts it from the tilt clearance.
        /// </summary>
        const double PedestalSpeed=.45;
        /// <summary>
        /// Seconds before a stop window where relief starts rising, and seconds after its end where
        /// relief reaches zero.
        /// </summary>
        const double ReliefRise = 2.0;
        /// <summary>
        /// Relief stays at full strength until this many seconds before a window ends, but never
        /// ends its peak before the window starts.
        /// </summary>
        const double ReliefFadeLead = .5;
        const double ReliefFadeTail = 2.0;
        internal const double ArrivalHold = 1.0;
        /// <summary>Where a tour entered from the cards starts: the first artwork (its opening stop).</summary>
        internal static readonly Func<GalleryRoute,double> FichesStart=route=>route.OpeningStart;
        /// <summary>The end of the tour.</summary>
        internal static readonly Func<GalleryRoute,double> TourEnd=route=>route.Duration;
        /// <summary>
        /// stops holds the time each artwork index is visited; holds sums the hold seconds actually
        /// spent at each index.
        /// </summary>
        readonly double[] stops, holds;
        /// <summary>
        /// selectedStops is null when every artwork may be stopped at; any wall that holds a mount
        /// flagged in reducedRates is never walked in reverse.
        /// </summary>
        readonly bool[] selectedStops, reducedRates;
        /// <summary>
        /// Present only for backrooms layouts: the order in which artworks were visited, and its
        /// inverse (ordinal per artwork). When both are null, ordinal and index coincide.
        /// </summary>
        readonly List<int> backroomsOrder;
        readonly int[] backroomsOrdinals;
        /// <summary>
        /// A case-insensitive copy of the folder percentages passed to the layout when stops are
        /// selected.
        /// </summary>
        internal readonly IDictionary<string, int> FolderStopPercent;
        /// <summary>
        /// speedFactor divides every travel time but is forced to 1 when beat is positive. With a
        /// beat, step ends fall on whole multiples of beat. manualStop is the hold used at plain
        /// stops when there is no beat. ceiling caps how high BackroomsStop raises the camera.
        /// </summary>
        readonly double speedFactor,beat,manualStop,ceiling;
        readonly bool frameBackrooms;
        /// <summary>
        /// Running beat count; step ends are computed as elapsedBeats*beat, so rounding does not
        /// build up over many steps.
        /// </summary>
        long elapsedBeats=0;
        /// <summary>
        /// When true, a moving pose keeps the index of the step it left. When false, the index
        /// switches halfway through the step.
        /// </summary>
        readonly bool indexChangesAtStop;
        /// <summary>
        /// Nonzero only for guided straight rooms. Add stores guidedSideOffset*sin(angle) as the
        /// pose's SideView, so turning shifts the effective x.
        /// </summary>
        readonly double guidedSideOffset;
        /// <summary>
        /// End pose of the last added step; every Add measures its travel from here and then
        /// replaces it.
        /// </summary>
        GalleryPose current;
        double currentStairFocus;
        /// <summary>
        /// Pinned last mount, walked to after the other walls of its room; cleared when it is also
        /// the first mount.
        /// </summary>
        BackroomsLayout.Mount finalMount;
        internal IEnumerable<GalleryArtworkStop> ArtworkStops => artworkStops;

        /// <summary>
        /// Fills amounts with a 0..1 relief value per artwork index. It ramps over ReliefRise
        /// seconds before each stop window, stays flat to the peak end, and falls to zero
        /// ReliefRise after the window ends, eased by 6r^5-15r^4+10r^3. Example: window 10..14 at
        /// time 9 gives fadeIn (9-8)/2=.5 and fadeOut (16-9)/(16-13.5)=2.8, so raw .5 and amount
        /// .5.
        /// </summary>
        internal void ReliefAt(double time, IDictionary<int,double> amounts){
            amounts.Clear();
            for(int stop=0;stop<artworkStops.Count;stop++){
                GalleryArtworkStop window=artworkStops[stop];
                // The bounds are strict, so no zero-valued entry is written at the window edges.
                if(time<=window.Start-ReliefRise||time>=window.End+ReliefRise)continue;
                // For a window shorter than ReliefFadeLead, the peak end is clamped to the start
                // so the fade-out denominator stays at least ReliefRise.
                double peakEnd=Math.Max(window.Start,window.End-ReliefFadeLead);
                double fadeIn=(time-(window.Start-ReliefRise))/ReliefRise;
                double fadeOut=(window.End+ReliefRise-time)/(window.End+ReliefRise-peakEnd);
                double raw=Math.Max(0,Math.Min(1,Math.Min(fadeIn,fadeOut)));
                double amount=raw*raw*raw*(10+raw*(6*raw-15));
                int index=artworkStopIndices[stop];
                double previous;
                // An artwork with several stop windows keeps the largest overlapping value.
                if(!amounts.TryGetValue(index,out previous)||amount>previous)amounts[index]=amount;
            }
        }
        /// <summary>
        /// End time of the last step; Add extends it, and step starts, visit times and hold windows
        /// are all read from it.
        /// </summary>
        internal double Duration { get; private set; }
        /// <summary>
        /// Time of the first artwork for room layouts; 0 for backrooms, where the tour starts at a
        /// stop.
        /// </summary>
        internal double OpeningStart { get; private set; }
        /// <summary>
        /// Steps are contiguous and ordered: each Start equals the previous End, which StepAt and
        /// MapTime rely on.
        /// </summary>
        readonly List<Step> steps=new List<Step>();
        /// <summary>
        /// Hold windows in time order, with the artwork index of each kept at the same position in
        /// artworkStopIndices.
        /// </summary>
        readonly List<GalleryArtworkStop> artworkStops=new List<GalleryArtworkStop>();
        readonly List<int> artworkStopIndices=new List<int>();
        readonly List<StairPass> stairPasses=new List<StairPass>();
        /// <summary>
        /// Builds the whole route up front. The order at the end matters: velocities are joined
        /// only once all steps exist, and stair light times use At, which reads those velocities.
        /// </summary>
        internal GalleryRoute(GalleryLayout layout,bool guided,bool loop,double speed,double viewingDistance,double beat=0,bool automaticFraming=false,double manualStop=0,IDictionary<string,int>folderStopPercent=null) {
            FolderStopPercent=folderStopPercent==null?null:new Dictionary<string,int>(folderStopPercent,StringComparer.OrdinalIgnoreCase);
            selectedStops=layout.SelectStops(FolderStopPercent,out reducedRates);
            // These arrays are allocated only for backrooms, so Visit records ordering there
            // alone.
            if(layout.Backrooms!=null){backroomsOrder=new List<int>(layout.Count);backroomsOrdinals=new int[layout.Count];}
            this.beat=beat;
            this.manualStop=manualStop;
            ceiling=layout.Height;
            frameBackrooms=layout.Backrooms!=null&&automaticFraming;
            // With a beat, timing follows beats, so the requested speed is ignored.
            speedFactor=beat>0?1:speed;
            // Backrooms and unguided straight rooms switch the displayed artwork only on arrival.
            // Guided or circular rooms switch it midway through each step.
            indexChangesAtStop=layout.Backrooms!=null||(!layout.Circular&&!guided);
            // For example, a guided straight room with viewing distance 2 gives an offset of .85.
            guidedSideOffset=layout.Backrooms==null&&guided&&!layout.Circular?2.85-viewingDistance:0;
            stops=new double[layout.Count];
            holds=new double[layout.Count];
            // Default start pose, 1.65 behind the origin and facing 0, used by the guided and
            // straight layouts.
            current=new GalleryPose(0,-1.65,0,0,0,-.02);
            if(layout.Backrooms!=null){
                var layout2=layout.Backrooms;
                // Viewing distance is clamped to .65..4.5 for rooms.
                double viewing=Math.Max(.65,Math.Min(4.5,viewingDistance));
                var room=layout2.Rooms[layout2.StartingRoomIndex];
                var first=PinnedMount(layout2,layout2.FirstPinned);
                // Uses the pinned first mount only if it hangs in the starting room. Otherwise it
                // takes the first mount in visit order over walls 0 to 3 of that room, or null
                // when the room is empty.
                var firstMounted=first!=null&&first.Room==room?first:
                    Enumerable.Range(0,4).SelectMany(wall=>WallVisit(layout2,room,wall)).FirstOrDefault();
                finalMount=PinnedMount(layout2,layout2.LastPinned);
                // A single pinned mount serving as both first and last is visited only once, at
                // the start.
                if(ReferenceEquals(finalMount,firstMounted))finalMount=null;
                // When the first mount is selectable, the tour begins already framed on it, and
                // its visit is recorded at time 0.
                if(firstMounted!=null && AllowsStop(firstMounted.Index)){
                    var view=BackroomsStop(firstMounted,viewing,out double firstPitch,out double firstLift);
                    current=new GalleryPose(view.X,view.Y,BackroomsYaw(view,firstMounted.Position),firstMounted.Index,
                        room.Elevation,firstPitch) {
                        Lift = firstLift
                    };
                    Stop(firstMounted.Index);
                }
                else {current=new GalleryPose(room.Center.X,room.Center.Y,
                    firstMounted==null?0:firstMounted.Wall*90,
                    firstMounted==null?0:firstMounted.Index,
                    room.Elevation,-.02);firstMounted=null;}
                // Saved so a looping tour can return to exactly where it began.
                var departure=current;
                TourBackrooms(layout2,room,-1,viewing,guided||automaticFraming,loop,firstMounted);
                // keepStop forces the closing step even if it has zero length. ClosestYaw makes
                // the final turn take the short way.
                if(loop){
                    Add(departure.X,departure.Z,ClosestYaw(departure.Angle),departure.Index,keepStop:true,
                        pitch:departure.Pitch,lift:departure.Lift);
                } else StepBackToRoomCentre(layout2);
            }
            else if(layout.Circular) {
                // Guided routes, and continuous routes with automatic framing, face the wall at 90
                // degrees; others look 18 degrees along the room. sweep is the arc-length shift
                // for that angle: at 90 degrees acos(0) equals the angle, so sweep is 0.
                double distance=viewingDistance,angle=guided||(beat==0 && automaticFraming)?90:18;
                double radians=angle*Math.PI/180,sweep=layout.Radius*(Math.Acos((1-distance/layout.Radius)*Math.Cos(radians))-radians);
                current=new GalleryPose(distance,-sweep,angle,0,0,-.02);
                for(int i=0;i<layout.Count;i++)
                    if(!guided && automaticFraming) VisitWithTurn(layout,i,viewingDistance);
                    else VisitArtwork(layout,new GalleryPose(distance,layout.Depth(i)-sweep,angle,i,0,-.02),viewingDistance,automaticFraming);
                // Closes the lap one full circumference past the start, still showing the last
                // artwork.
                Add(distance,layout.Circumference-sweep,angle,layout.Count-1,0);
            }
            else if(guided) {
                // With a beat, the guided tour opens with a .8 second hold in place.
                Add(0,-1.65,0,0,beat>0?.8:0);
                // Turns to face the left wall only when it has artworks.
                if(layout.LeftCount>0)Add(0,-1.65,90,0,0);
                for(int route=0;route<layout.LeftCount;route++)
                    VisitArtwork(layout,new GalleryPose(0,layout.Depth(route),90,route,0,-.02),viewingDistance,automaticFraming);
                double rearDepth=layout.Rear-viewingDistance;
                for(int route=layout.LeftCount;route<layout.RightStart;route++)
                    VisitArtwork(layout,new GalleryPose(layout.RearCenter(route),rearDepth,0,route,0,-.02),viewingDistance,automaticFraming);
                for(int route=layout.RightStart;route<layout.Count;route++)
                    VisitArtwork(layout,new GalleryPose(0,layout.Depth(route),-90,route,0,-.02),viewingDistance,automaticFraming);
                // Returns to the start, then makes three quarter turns to -360, ending on the
                // opening heading without unwinding the angle.
                Add(0,-1.65,-90,layout.Count-1);Add(0,-1.65,-180,layout.Count-1);Add(0,-1.65,-270,layout.Count-1);
                Add(0,-1.65,-360,layout.Count-1);
            }
            else {
                // The rear row is viewed from at least 1.65 units away.
                double viewing=Math.Max(1.65,viewingDistance),rearZ=layout.Rear-viewing;
                // The outbound walking line in x. Its mirror, -track, is the return line.
                double track=2.85-viewingDistance;
                current=new GalleryPose(track,current.Z,0,0,0,-.02);
                StraightStops(layout,track,rearZ,viewingDistance,automaticFraming,false);
                // Without framing, the camera stands midway between its current x and the artwork
                // centre and angles toward it. Example: current x 1, centre -1, viewing 2 gives x
                // 0 and angle atan2(-1,2), about -26.6 degrees.
                for(int i=layout.LeftCount;i<layout.RightStart;i++) {
                    if(automaticFraming)VisitWithTurn(layout,i,viewing);
                    else{double centre=layout.RearCenter(i),x=(current.X+centre)/2,
                            angle=Math.Atan2(centre-x,viewing)*180/Math.PI;Add(x,rearZ,angle,i,0);Stop(i);}
                }
                // The crossing to the return side happens only if there are right-wall artworks or
                // the tour loops.
                if(loop || layout.RightCount>0) {
                    double crossing=-track,z=rearZ;
                    // Moves the crossing toward the first right artwork's depth plus look-ahead
                    // and .12. It is kept between rearZ and Rear-.42.
                    if(layout.RightCount>0)z=Math.Max(z,Math.Min(
                        layout.Rear-.42,layout.Depth(layout.RightStart)+StraightLookAhead+.12));
                    // Turns to face back down the room over at least 6 seconds.
                    Add(crossing,z,-180,current.Index,0,false,6);
                    // The final stand-off z is at most 2.25, and then at most the z reached after
                    // the right wall.
                    double reversed=Math.Min(z-.1,2.25);
                    StraightStops(layout,crossing,z,viewingDistance,automaticFraming,true);
                    reversed=Math.Min(reversed,current.Z);
                    // Aims from a quarter of the crossing x toward the point (0,-3). After facing
                    // -180, a positive result is shifted by 360 so the turn continues the same
                    // way.
                    double fade=crossing/4,angle=Math.Atan2(-fade,-3-reversed)*180/Math.PI;
                    if(angle>0)angle-=360;
                    Add(fade,reversed,angle,current.Index,0);
                    // A looping route returns to the start line at heading -360 over at least 6
                    // seconds.
                    if(loop)Add(track,-1.65,-360,0,0,false,6);
                }
            }
            OpeningStart=layout.Backrooms==null?AtArtwork(0):0;
            // Shared velocities apply only to unquantized timing; beat mode eases each step on its
            // own.
            if(beat==0)PrepareContinuousMotion(loop);
            // Light times are solved after all steps exist, because At and the joined velocities
            // define the real elevation curve.
            foreach(var pass in stairPasses)pass.LightStart=LightStartTime(pass);
        }
        /// <summary>
        /// Finds the earliest time in a stair pass when the elevation is within tolerance of the
        /// destination floor, using 40 bisection steps between Leave and Arrive. This assumes
        /// elevation approaches the target monotonically. Example: a drop of 3 with a StepCount of
        /// 20 gives tolerance 3*5/20=.75.
        /// </summary>
        double LightStartTime(StairPass pass) {
            // Find the first moment of the stair pass where the elevation is within tolerance of the destination floor.
            double elevationDelta=pass.FromElevation-pass.ToElevation;
            double tolerance=Math.Abs(elevationDelta)*Math.Min(1,5/
                BackroomsScene.StepCount(elevationDelta));
            double left=pass.Leave,right=pass.Arrive;
            for(int i=0;i<40;i++){
                double middle=(left+right)/2;
                if(Math.Abs(At(middle).Elevation-pass.ToElevation)>tolerance)left=middle;
                else right=middle;
            }
            return right;
        }
        /// <summary>
        /// Returns the mount at a pinned index only if the index is in range and the mount may be
        /// stopped at; otherwise null.
        /// </summary>
        BackroomsLayout.Mount PinnedMount(BackroomsLayout layout,int index){
            var mount=index>=0&&index<layout.Mounts.Length?layout.Mounts[index]:null;
            return mount!=null&&AllowsStop(mount.Index)?mount:null;
        }
        /// <summary>
        /// Walks one room and then recurses through its exits depth-first. Selected mounts get
        /// framed stops. Unselected mounts are walked past and given interpolated visit times. With
        /// returnToRoom false, the tour ends in the last room it reaches.
        /// </summary>
        void TourBackrooms(BackroomsLayout layout,BackroomsLayout.Room room,int previous,double viewingDistance,
            bool faceArt,bool returnToRoom,BackroomsLayout.Mount first=null) {
            for(int wall=0;wall<room.Walls.Length;wall++) {
                if(room.Walls[wall].Count==0)continue;
                var order=WallVisit(layout,room,wall).ToArray();
                var reverse=ReverseWall(layout,room,wall) ? -1 : 1;
                // Tracks the position along the wall of the last point walked to, for timing the
                // mounts passed on the way.
                double offset=order[0].Offset;
                double radius=room.WallRadius(wall)-viewingDistance-.065;
                // If the wall run starts with an unselected mount, the camera first walks .14
                // before it, against the travel direction, so the mount is passed rather than
                // skipped.
                if(!AllowsStop(order[0].Index)){offset-=reverse*.14;WalkBesideWall(room,wall,offset,radius);}
                var unframed=new List<BackroomsLayout.Mount>();
                foreach(var mount in order) {
                    // The pinned first and final items are visited separately.
                    if(ReferenceEquals(mount,first)||ReferenceEquals(mount,finalMount))continue;
                    if(!AllowsStop(mount.Index)) {
                        unframed.Add(mount);continue;
                    }
                    // Time before the approach step, so the unselected mounts passed are timed
                    // within this walk.
                    double beforeApproach=Duration;
                    var view=BackroomsStop(mount,viewingDistance,out double stillPitch,out double stillLift);
                    // Without faceArt the heading is turned 28 degrees off the art; ClosestYaw
                    // keeps the turn under 180 degrees.
                    Add(view.X,view.Y,ClosestYaw(BackroomsYaw(view,mount.Position)+(faceArt?0:28)),mount.Index,
                        keepStop:true,pitch:stillPitch,lift:stillLift);
                    MarkPassingArt(unframed,offset,mount.Offset,beforeApproach);
                    offset=mount.Offset;
                    Stop(mount.Index);
                }
                // Unselected mounts after the last stop are timed over a walk .14 past the end of
                // the wall.
                if(unframed.Count>0){
                    double addedStop=order[order.Length-1].Offset+reverse*.14;
                    double beforeUnframedStop=Duration;
                    WalkBesideWall(room,wall,addedStop,radius);
                    MarkPassingArt(unframed,offset,addedStop,beforeUnframedStop);
                }
            }
            if(finalMount!=null && ReferenceEquals(finalMount.Room,room)) {
                var view=BackroomsStop(finalMount,viewingDistance,out double stillPitch,
                    out double stillLift);
                Add(view.X,view.Y,ClosestYaw(BackroomsYaw(view,finalMount.Position)+(faceArt?0:28)),
                    finalMount.Index,keepStop:true,pitch:stillPitch,lift:stillLift);
                Stop(finalMount.Index);
            }
            // Exits are children, then the parent, then stair links. Negative indices (such as a
            // root's parent) and the room just left are dropped.
            int[] exits=room.Children.Concat(new[] { room.Parent })
                .Concat(room.StairLinks).Where(index=>index>=0&&index!=previous).ToArray();
            for(int e=0;e<exits.Length;e++) {
                var next=layout.Rooms[exits[e]];
                // The camera returns after every exit except the last, unless the caller requires
                // a return.
                bool returnAfter=returnToRoom || e+1<exits.Length;
                TravelBetweenRooms(layout,room,next);
                TourBackrooms(layout,next,room.Index,viewingDistance,faceArt,returnAfter);
                if(returnAfter)TravelBetweenRooms(layout,next,room);
            }
        }
        /// <summary>
        /// At the end of an open backrooms tour, backs away to the centre of the last mount's room
        /// while still facing that mount. It does nothing when the index is invalid or the centre
        /// is within .5.
        /// </summary>
        void StepBackToRoomCentre(BackroomsLayout layout){
            if(current.Index<0||current.Index>=layout.Mounts.Length||layout.Mounts[current.Index]==null)return;
            var mount=layout.Mounts[current.Index];
            var room=mount.Room;
            var target=room.Center;
            if((target-new Point(current.X,current.Z)).Length<.5)return;
            // The yaw is unwrapped to within 180 degrees of the current angle, so the retreat does
            // not spin.
            double yaw=BackroomsYaw(target,mount.Position);
            while(yaw-current.Angle>180)yaw-=360;
            while(yaw-current.Angle<-180)yaw+=360;
            // At least 3.5 seconds of travel plus a 1.5 second hold, at the room's elevation.
            Add(target.X,target.Y,yaw,current.Index,1.5,true,3.5,room.Elevation);
        }
        /// <summary>
        /// Decides whether a wall is walked from high to low offset. Walls with fewer than two
        /// mounts, or with any reduced-rate mount, are never reversed. Otherwise the choice is a
        /// pseudo-random draw seeded from the layout seed, room and wall, so rebuilding the route
        /// gives the same order.
        /// </summary>
        bool ReverseWall(BackroomsLayout layout,BackroomsLayout.Room room,int wall) {
            var wallMounts=room.Walls[wall];
            if(wallMounts.Count<2|| (reducedRates!=null && wallMounts.Any(m=>reducedRates[m.Index])))return false;
            // Seeded random direction per wall run.
            var random=new Random(layout.Seed*397 ^ (room.Index*17+wall)*7919);
            return random.Next(2)==1;
        }
        /// <summary>
        /// WallVisit, ReverseWall and TourBackrooms must agree on direction; all three derive it
        /// from the same seeded draw.
        /// </summary>
        IEnumerable<BackroomsLayout.Mount> WallVisit(BackroomsLayout layout,BackroomsLayout.Room room,int wall){
            var wallMounts=room.Walls[wall];
            return ReverseWall(layout,room,wall)?wallMounts.OrderByDescending(m=>m.Offset):wallMounts;
        }
        /// <summary>
        /// Steps to a point at the given offset and radius along a wall, facing the wall direction
        /// and keeping the current artwork index.
        /// </summary>
        void WalkBesideWall(BackroomsLayout.Room room,int wall,double offset,double radius) {
            var point=room.AlongWall(wall,offset,radius);
            Add(point.X,point.Y,ClosestYaw(wall*90),current.Index,0,true);
        }
        /// <summary>
        /// Assigns each passed mount a visit time within the step that began at begin. The time is
        /// proportional to where its offset lies between start and end, then scaled by .985 plus
        /// .015*(i+1)/(n+1). Example: two mounts at .5 and 1.5 on a 0 to 2 walk get fractions
        /// .25125 and .74875.
        /// </summary>
        void MarkPassingArt(List<BackroomsLayout.Mount> passed,double start,double end,double begin) {
            for(int i=0;i<passed.Count;i++) {
                var mount=passed[i];
                // Attribute the skipped span by distance walked; if it has no measurable length,
                // preserve its order after the breakpoint before the following stop.
                double along=Math.Abs(end-start)<1e-8?0:(mount.Offset-start)/(end-start);
                along=0.985*Math.Max(0,Math.Min(1,along))+
                    0.015*(i+1)/(passed.Count+1);
                Visit(mount.Index,begin+(Duration-begin)*along);
            }
            // Cleared so the caller's list can collect the next run.
            passed.Clear();
        }
        /// <summary>
        /// Rooms on different levels are joined by the stairway of the lower level. Rooms on the
        /// same level are crossed through their shared wall, from .35 inside one room to .35 inside
        /// the other, at one fixed heading.
        /// </summary>
        void TravelBetweenRooms(BackroomsLayout layout,BackroomsLayout.Room from,BackroomsLayout.Room to) {
            if(from.Level!=to.Level) {TraverseStairs(layout.Stairs[Math.Min(from.Level,to.Level)],to.Level>from.Level);return;}
            int wall=Array.IndexOf(from.Neighbors,to.Index),opposite=(wall+2)%4;
            var start=from.AlongWall(wall,0,from.WallRadius(wall)-.35);
            var end=to.AlongWall(opposite,0,to.WallRadius(opposite)-.35);
            double yaw=ClosestYaw(BackroomsYaw(start,end));
            Add(start.X,start.Y,yaw,current.Index,0,true);
            Add(end.X,end.Y,yaw,current.Index,0,true);
        }
        /// <summary>
        /// Walks a stairway up or down and records the flight as a StairPass. Pitch values are
        /// slopes (Add applies Atan), so the -2.6 limit is a steep downward view.
        /// </summary>
        void TraverseStairs(BackroomsLayout.Stairway stair,bool ascending) {
            var threshold=ascending?stair.Bottom:stair.Top;
            var landing=ascending?stair.Top:stair.Bottom;
            var upperRoom=ascending?stair.Upper:stair.Lower;
            double yaw=ClosestYaw(BackroomsYaw(threshold,landing));
            var forward=landing-threshold;double length=forward.Length;
            // A zero-length flight adds nothing, which avoids dividing by zero below.
            if(length<=.0001)return;
            forward/=length;
            double pitch=-.02,endPitch=-.02,stairFocus=0;
            if(!ascending) {
                // Small back-off and greater declination make the flight read as deep grand stairs.
                var support=threshold-.9*forward;
                Add(support.X,support.Y,yaw,current.Index,0,true);
                // Descending looks down by more than the flight's slope. Example: a rise of 3 over
                // a length of 6 gives a pitch of -1.124, then an end pitch of -2.6.
                pitch=-.624-(stair.Upper.Elevation - stair.Lower.Elevation) / length;
                endPitch=Math.Min(pitch,-2.6);
                stairFocus=1;
            }
            // Arrival at the threshold; the elevation change happens only on the next step.
            Add(threshold.X,threshold.Y,yaw,current.Index,0,true,0,pitch:pitch,stairFocus:stairFocus);
            var departureRoom=ascending?stair.Lower:stair.Upper;
            var pass=new StairPass{
                Leave=Duration,FromLevel=departureRoom.Level,ToLevel=upperRoom.Level,
                FromElevation=departureRoom.Elevation,ToElevation=upperRoom.Elevation,
                Threshold=threshold,Landing=landing};
            // At least 4 seconds up or down the flight, moving to the destination floor's
            // elevation; Leave and Arrive bracket exactly this step.
            Add(landing.X,landing.Y,yaw,current.Index,0,true,4,upperRoom.Elevation,endPitch,stairFocus);
            pass.Arrive=Duration;
            // LightStart is filled after all timing extensions, against the final floor timeline.
            stairPasses.Add(pass);
            // Steps a little past the landing, with default pitch and zero stair focus, then holds
            // 1 second so the focus eases out.
            landing+=(ascending?.35:.9)*forward;
            Add(landing.X,landing.Y,yaw,current.Index,0,true);
            Add(landing.X,landing.Y,yaw,current.Index,1,true);
        }
        internal IList<StairPass> StairPasses => stairPasses;
        /// <summary>
        /// Chooses where to stand for a backrooms mount and returns the pitch and the lift above
        /// the 1.56 eye height. Floor mounts, or any mount when framing is off, use the plain view.
        /// Otherwise the distance is set so the art plus its margins fills a 16:9 frame with 12% to
        /// spare.
        /// </summary>
        Point BackroomsStop(BackroomsLayout.Mount mount,double distance,out double pitch,out double lift){
            lift=0;
            if(!frameBackrooms||mount.OnFloor){
                var point=BackroomsView(mount,distance);
                pitch=BackroomsPitch(mount,point);
                return point;
            }
            double artTop,artBottom,artWidth,frameAbove;
            if(mount.OnSupport) {
                // Art on a support is measured from the support height, with .25 added below for
                // the support itself.
                double supportTop=BackroomsLayout.Mount.SupportHeight(mount.Support);
                artTop=supportTop+mount.FrameHeight;artBottom=supportTop-.17-.08;
                artWidth=Math.Max(mount.Width,.42);frameAbove=.4;
            } else {
                artTop=mount.CenterHeight+mount.FrameHeight/2;
                artBottom=mount.CenterHeight-mount.FrameHeight/2-.08-.062;
                artWidth=mount.Width;frameAbove=.036;
            }
            var center=(artTop+artBottom)/2;
            // floorDistance holds half the horizontal field of view in radians; halfHeight assumes
            // a 16:9 frame.
            double floorDistance=new GalleryPose(0,0,mount.Wall*90,mount.Index,0,-.02).FieldOfView(false)*Math.PI/360,
                halfWidth=Math.Tan(floorDistance),halfHeight=halfWidth/(16d/9);
            double minimumDistance=Math.Max(.65,
                1.12*Math.Max((artTop-artBottom)/2/halfHeight,artWidth/2/halfWidth));
            // The stand-off is capped so the camera stays inside the room: twice the wall radius
            // less .065, minus PedestalSpeed.
            double tiltClearance=2*(mount.Room.WallRadius(mount.Wall)-.065)-PedestalSpeed;
            double distanceFromArt=Math.Max(.65,Math.Min(tiltClearance,minimumDistance+frameAbove));
            // The camera rises to the art centre but stays between .75 and .2 below the ceiling.
            double camera=Math.Max(.75,Math.Min(ceiling-.2,center));
            lift=camera-1.56;
            // The slope to the art centre, measured over at least .3 units.
            pitch=(center-camera)/Math.Max(.3,distanceFromArt-frameAbove);
            return mount.ViewFrom(distanceFromArt+.065);
        }
        static Point BackroomsView(BackroomsLayout.Mount mount,double distance) {
            // Floor and support pieces are viewed from at least 1.05 away; .065 is added to every
            // viewing distance.
            double view=mount.OnFloor || mount.OnSupport?Math.Max(1.05,distance):distance;
            return mount.ViewFrom(view+.065);
        }
        static double BackroomsPitch(BackroomsLayout.Mount mount,Point view) {
            // Only floor, support or partnered pieces get a computed pitch from eye height 1.56
            // above the room floor; wall art uses a near-level -.02.
            return mount.OnFloor || mount.OnSupport || mount.Partner != null
                ? mount.PitchFrom(new Point3D(view.X,mount.Room.Elevation+1.56,view.Y)):-.02;
        }
        /// <summary>
        /// Heading in degrees, where 0 points along +Y and 90 along +X; from (0,0) to (1,0) gives
        /// 90.
        /// </summary>
        static double BackroomsYaw(Point from,Point to) => Math.Atan2(to.X-from.X,to.Y-from.Y)*180/Math.PI;
        /// <summary>
        /// Re-expresses yaw within 180 degrees of the current angle so interpolation takes the
        /// short way. Example: current 350 and yaw 10 gives 370.
        /// </summary>
        double ClosestYaw(double yaw)=>current.Angle+Math.IEEERemainder(yaw-current.Angle,360);
        /// <summary>
        /// Stops along one side wall of a straight room. Outbound walks indices 0..LeftCount at
        /// heading 0, standing 2.2 short of each depth. The return walks RightStart..Count at
        /// heading -180, with a forward offset capped by the rear.
        /// </summary>
        void StraightStops(GalleryLayout layout,double trackX,double rearZ,double viewingDistance,
            bool automaticFraming,bool returning) {
            int begin=returning?layout.RightStart:0,end=returning?layout.Count:layout.LeftCount;
            if(begin==end)return;
            double far=returning?Math.Max(0,Math.Min(StraightLookAhead,rearZ-layout.Depth(begin)-.12)):-StraightLookAhead,
                facing=returning?-180:0;
            for(int i=begin;i<end;i++)
                if(automaticFraming)VisitWithTurn(layout,i,viewingDistance);
                else{Add(trackX,layout.Depth(i)+far,facing,i,0);Stop(i);}
        }
        /// <summary>
        /// Without automatic framing, moves to the reference pose and stops. With it, the camera
        /// frames the artwork from an approach distance, then moves in to a close distance.
        /// Example: viewing 2 with a detail distance of 1.5 gives approach 2.88 and close 1.5.
        /// </summary>
        void VisitArtwork(GalleryLayout layout,GalleryPose reference,double viewingDistance,bool automaticFraming) {
            int index=reference.Index;
            if(!automaticFraming) { Add(reference.X,reference.Z,reference.Angle,index,0);Stop(index); return; }

            // The approach tightens to roughly 46 percent of the browsing distance before returning for the next stop.
            double detail=DetailDistance(layout,reference);
            double approach=Math.Max(viewingDistance,Math.Min(4.5,1.92*detail));
            double close=Math.Min(approach,Math.Max(detail,.46*approach));
            // When approach and close differ by less than .02, no separate detail move or timed
            // hold is made.
            bool continuousApproach=approach-close>=.02;
            var home=FramingPose(layout,reference,viewingDistance,approach);
            var detailPose=continuousApproach
                ? FramingPose(layout,reference,viewingDistance,close):home;
            // For continuous motion, arrival and departure slide along the wall on either side of
            // home so the camera glides past instead of stopping dead.
            if(beat==0) {
                double offset=ContinuousOffset(layout,index,Math.Min(.55,.32*viewingDistance));
                AddFramingVisit(AlongWall(layout,home,-offset),detailPose,AlongWall(layout,home,offset),
                    true);
                return;
            }
            AddFramingVisit(home,detailPose,home,continuousApproach);
        }

        /// <summary>
        /// Framing with a turn toward the wall. The stand-off comes from the artwork's detail
        /// distance, clamped to viewing distance..4.5. Side-wall poses in straight rooms are placed
        /// at 2.85 minus that distance from the centre line.
        /// </summary>
        void VisitWithTurn(GalleryLayout layout,int index,double viewingDistance) {
            bool rearWall=layout.OnRear(index);
            double turn=layout.Circular||layout.OnLeft(index)?90:-90;
            var natural=new GalleryPose(rearWall?layout.RearCenter(index):layout.Circular?viewingDistance:0,
                layout.Depth(index)-(rearWall?viewingDistance:0),
                rearWall?0:turn,index,0,-.02);
            double distance=Math.Min(4.5,Math.Max(viewingDistance,DetailDistance(layout,natural)));
            var home=FramingPose(layout,natural,viewingDistance,distance);
            if(!layout.Circular && !rearWall)
                home=new GalleryPose(Math.Sign(turn)*(2.85-distance),home.Z,turn,index,0,-.02);
            double offset=Math.Min(1.1,.6*viewingDistance);
            if(beat==0)offset=ContinuousOffset(layout,index,offset);
            else if(rearWall)offset=Math.Min(offset,2.75-home.X);
            GalleryPose left=AlongWall(layout,home,-offset),right=beat==0?AlongWall(layout,home,offset):left;
            AddFramingVisit(left,home,right);
        }
        /// <summary>
        /// Limits a sideways glide so neighbouring artworks on the same wall run keep apart. It
        /// uses 42% of the gap to each neighbour, 80% of the distance to the circle's ends, and
        /// 2.75 minus the rear position. Example: neighbours at depths 3 and 5 around 4 limit it to
        /// .42.
        /// </summary>
        static double ContinuousOffset(GalleryLayout layout,int index,double offset) {
            bool rear=layout.OnRear(index);
            int start=layout.Circular || layout.OnLeft(index)?0:rear?layout.LeftCount:layout.RightStart;
            int end=layout.Circular?layout.Count-1:layout.OnLeft(index)?layout.LeftCount-1:rear?layout.RightStart-1:layout.Count-1;
            var depth=rear?(Func<int,double>)layout.RearCenter:layout.Depth;
            double position=depth(index);
            // On a circle, the glide also stops short of the start and end of the circumference.
            if(layout.Circular)offset=Math.Min(offset,.8*Math.Min(position,layout.Circumference-position));
            if(index>start)offset=Math.Min(offset,.42*Math.Abs(position-depth(index-1)));
            if(index<end)offset=Math.Min(offset,.42*Math.Abs(position-depth(index+1)));
            return rear?Math.Min(offset,2.75-Math.Abs(position)):offset;
        }
        /// <summary>
        /// Returns a pose shifted along the artwork's wall by offset, re-aimed at the same artwork.
        /// Circular rooms convert the offset to an angle offset/Radius. Rear walls shift x. Side
        /// walls shift z and turn by atan2(offset, distance to the wall).
        /// </summary>
        GalleryPose AlongWall(GalleryLayout layout,GalleryPose face,double offset) {
            int index=face.Index; double rearCenter,radius,angle;
            if(layout.Circular) {
                rearCenter=offset/layout.Radius;
                radius=layout.CircularArtworkRadius(index);
                angle=Math.Atan2(radius*Math.Cos(rearCenter)-(layout.Radius-face.X),-radius*Math.Sin(rearCenter))*180/Math.PI;
                return new GalleryPose(face.X,face.Z+offset,angle,index,0,-.02);
            }
            if(layout.OnRear(index)) {angle=Math.Atan2(offset,layout.Rear-face.Z)*180/Math.PI;return new GalleryPose(face.X-offset,face.Z,angle,index,0,-.02);}
            double sign=Math.Sign(face.Angle),chord=2.85-sign*face.X-guidedSideOffset;
            angle=face.Angle+Math.Atan2(offset,chord)*180/Math.PI;
            // strafe cancels the SideView that Add will add: x+strafe+guidedSideOffset*sin(angle)
            // equals face.X plus guidedSideOffset times the sign, whatever the new angle.
            double strafe=guidedSideOffset*(sign-Math.Sin(angle/180*Math.PI));
            return new GalleryPose(face.X+strafe,face.Z+sign*offset,angle,index,0,-.02);
        }
        /// <summary>
        /// Distance at which the framed artwork fills the view. Width is fitted to 78% of the half
        /// field of view, and height with margins and a 1.6 factor to 92%. floorRisk grows when
        /// Height minus .12 minus half the artwork height drops below 1.54. Circular rooms add the
        /// gap between the room radius and the artwork radius.
        /// </summary>
        static double DetailDistance(GalleryLayout layout,GalleryPose reference) {
            var size=layout.ArtworkSizeAt(reference.Index);
            double width=size.Width/2+layout.FrameWidth,height=size.Height/2+layout.FrameWidth;
            double halfDistance=Math.Tan(reference.FieldOfView(layout.Circular)*Math.PI/360);
            double floorRisk=Math.Max(0,1.54-(layout.Height-.12-size.Height/2));
            double distance=.0355+Math.Max(width/(.78*halfDistance),
                (height+floorRisk+.105)*1.6/(.92*halfDistance));
            if(layout.Circular)distance+=layout.Radius-layout.CircularArtworkRadius(reference.Index);
            return distance;
        }
        /// <summary>
        /// Arrival records the visit (held only with a beat). The camera then moves to the detail
        /// pose, holds for beat or manualStop only if there was a detail move, and departs.
        /// </summary>
        void AddFramingVisit(GalleryPose arrival,GalleryPose detail,GalleryPose departure,
            bool hasDetailMove=true) {
            int index=arrival.Index;
            Add(arrival.X,arrival.Z,arrival.Angle,index,0,true);
            Stop(index,true);
            Add(detail.X,detail.Z,detail.Angle,index,0,true);
            HoldAtArtwork(index,hasDetailMove?beat>0?beat:manualStop:0);
            Add(departure.X,departure.Z,departure.Angle,index,0,true);
        }
        /// <summary>
        /// Moves the reference pose toward the wall by viewingDistance minus distance; a larger
        /// distance steps back instead. Circular rooms use the distance directly as x.
        /// </summary>
        static GalleryPose FramingPose(GalleryLayout layout,GalleryPose reference,double viewingDistance,double distance) {
            double forwardDistance=viewingDistance-distance;
            if(layout.Circular)return new GalleryPose(distance,reference.Z,reference.Angle,reference.Index,0,-.02);
            if(layout.OnRear(reference.Index))
                return new GalleryPose(reference.X,reference.Z+forwardDistance,reference.Angle,reference.Index,0,-.02);
            return new GalleryPose(reference.X+Math.Sign(reference.Angle)*forwardDistance,reference.Z,
                reference.Angle,reference.Index,0,-.02);
        }
        /// <summary>
        /// Records the visit at the current time, then holds. With a beat the hold is one beat;
        /// framed arrivals get none, and plain stops get manualStop.
        /// </summary>
        void Stop(int index,bool framing=false) {
            Visit(index,Duration);
            double hold=beat>0?beat:framing?0:manualStop;
            HoldAtArtwork(index,hold);
        }
        /// <summary>
        /// Unselected artworks get no hold, but a zero-length step is still added. The hold window
        /// and holds total use the time actually added, which with a beat is rounded up to whole
        /// beats.
        /// </summary>
        void HoldAtArtwork(int index,double seconds) {
            if(!AllowsStop(index))seconds=0;
            double before=Duration;
            Add(current.X,current.Z,current.Angle,index,seconds,true,
                pitch:current.Pitch,lift:current.Lift);
            holds[index]+=Duration-before;
            if(Duration>before){
                artworkStops.Add(new GalleryArtworkStop(before,Duration));
                artworkStopIndices.Add(index);
            }
        }
        /// <summary>
        /// Appends one step from the current pose to the given pose. Travel time is the largest of
        /// translation, turn or tilt, lift, and minimumDuration, divided by speedFactor, with hold
        /// added on top. Example: moving 2.4 units straight takes 1 second, which becomes 2 beats
        /// at beat .5.
        /// </summary>
        void Add(double x,double z,double angle,int index,double hold=0,bool keepStop=false,
            double minimumDuration=0,double? elevation=null,double pitch=-.02,double stairFocus=0,
            double lift=0) {
            // Side movement includes the change in SideView, so a turn in a guided room counts the
            // offset shift as distance.
            double sideView=guidedSideOffset*Math.Sin(angle*Math.PI/180),side=x+sideView-(current.X+current.SideView);
            double z1=z-current.Z;
            double target=elevation ?? current.Elevation,verticalDistance=target-current.Elevation;
            double liftDistance=Math.Abs(lift-current.Lift);
            double translation=Math.Sqrt(side*side+z1*z1+verticalDistance*verticalDistance)/UnitsPerSecond;
            // Pitch is a slope, so the tilt is measured in degrees between the two Atan angles.
            double tilt=Math.Abs(Math.Atan(pitch)-Math.Atan(current.Pitch))*180/Math.PI;
            double turn=Math.Max(Math.Abs(angle-current.Angle),tilt)/TurnSpeed;
            double travel=Math.Max(Math.Max(minimumDuration,liftDistance/PedestalSpeed),Math.Max(translation,turn))/speedFactor;
            double end=Duration+travel+hold;
            if(beat>0) {
                // Travel and hold are each rounded up to whole beats, and the end time is then
                // re-derived from the running count.
                elapsedBeats+=BeatsFor(travel)+BeatsFor(hold);
                end=elapsedBeats*beat;
            }
            // Zero-length steps are dropped unless keepStop asks to keep them.
            if(end<=Duration && !keepStop) return;
            var pose=new GalleryPose(x,z,angle,index,target,pitch){ SideView=sideView, Lift=lift};
            steps.Add(new Step{Start=Duration,End=end,From=current,To=pose,
                Holding=hold>0&&travel==0,StartStairFocus=currentStairFocus,EndStairFocus=stairFocus});
            Duration=end;current=pose;currentStairFocus=stairFocus;
        }
        /// <summary>
        /// Any positive time takes at least one beat. The 1e-9 stops exact multiples from rounding
        /// up: with beat .5, 1.0 second is 2 beats and 1.01 seconds is 3.
        /// </summary>
        long BeatsFor(double seconds) =>seconds<=0?0:Math.Max(1,(long)Math.Ceiling(seconds/beat-1e-9));
        internal bool AllowsStop(int index) =>selectedStops==null||selectedStops[index];
        /// <summary>
        /// Overwrites the artwork's visit time. In backrooms it also appends the artwork to the
        /// visit order.
        /// </summary>
        void Visit(int index,double seconds) {
            stops[index]=seconds;
            if(backroomsOrder==null)return;
            backroomsOrdinals[index]=backroomsOrder.Count;
            backroomsOrder.Add(index);
        }
        /// <summary>
        /// Returns -1 for an ordinal outside the artwork range.
        /// </summary>
        internal int ArtworkAtVisit(int ordinal)=>ordinal<0||ordinal>=stops.Length?-1:
            backroomsOrder==null?ordinal:backroomsOrder[ordinal];
        internal int VisitNumber(int artwork)=>artwork<0||artwork>=stops.Length?-1:
            backroomsOrdinals==null?artwork:backroomsOrdinals[artwork];
        /// <summary>
        /// Binary search for the first visit ordinal whose time is after the given time; it assumes
        /// visit times rise with ordinal. Example: visits at 0, 5 and 9 with time 5 return 2.
        /// </summary>
        internal int NextVisit(double time){
            int left=0,right=stops.Length;
            while(left<right){int middle=(left+right)/2;
                if(AtArtwork(ArtworkAtVisit(middle))<=time)left=middle+1;else right=middle;}
            return left;
        }
        internal double HoldAt(int index)=>holds[index];
        /// <summary>
        /// Out-of-range indices read as time 0.
        /// </summary>
        internal double AtArtwork(int index)=>index>=0&&index<stops.Length?stops[index]:0;
        /// <summary>
        /// Stair focus at a time. Explicit stair values on a step are eased with smoothstep. Other
        /// steps that change elevation get a bump rising over the first 23% and falling over the
        /// last 23%. Example: raw .1 gives separation .435 and focus about .40.
        /// </summary>
        internal double StairFocus(double time) {
            if(steps.Count==0 || time>=Duration)return 0;
            var step=steps[StepAt(time)];
            double length=step.End-step.Start;
            if(length<=0)return 0;
            double raw=Math.Max(0,Math.Min(1,(time-step.Start)/length));
            if(step.StartStairFocus>0 || step.EndStairFocus>0) {
                // Interpolate handoff intensities with a smooth ease.
                double ease=raw*raw*(3-2*raw);
                return step.StartStairFocus+(step.EndStairFocus-step.StartStairFocus)*ease;
            }
            if(step.From.Elevation==step.To.Elevation) return 0;
            double separation=Math.Max(0,Math.Min(1,Math.Min(raw,1-raw)/.23));
            return separation*separation*(3-2*separation);
        }
        /// <summary>
        /// Maps a time on a previous route to this one by step index and fraction within the step.
        /// This assumes both routes have the same step sequence. Past the end of this route's
        /// steps, it returns Duration.
        /// </summary>
        internal double MapTime(GalleryRoute previous,double time) {
            int index=previous.StepAt(time); if(index>=steps.Count)return Duration;
            var before=previous.steps[index];var after=steps[index];
            double alpha=before.End==before.Start?0:Math.Max(0,Math.Min(1,(time-before.Start)/(before.End-before.Start)));
            return after.Start+(after.End-after.Start)*alpha;
        }
        /// <summary>
        /// Returns the first step whose End is after time, clamped to the last step. Example: ends
        /// 1, 3 and 6 with time 3 give index 2.
        /// </summary>
        int StepAt(double time){
            int left=0,right=steps.Count-1;
            while(left<right){int middle=(left+right)/2;if(steps[middle].End<=time)left=middle+1;else right=middle;}
            return left;
        }
        /// <summary>
        /// Computes shared velocities at the joins between consecutive non-empty steps. Zero-length
        /// steps are skipped, so a join links the moving steps around them.
        /// </summary>
        void PrepareContinuousMotion(bool loop) {
            if(loop){
                // For a looping tour, treat the history as cyclic and join the final step to the first one.
                Step first=null,last=null;
                foreach(var step in steps){
                    if(step.End<=step.Start)continue;
                    if(first==null)first=step;
                    if(last!=null)JoinMotion(last,step);
                    last=step;
                }
                if(last!=null && !ReferenceEquals(last,first))JoinMotion(last,first);
            } else {
                // An open route has no viewpoint after the final pose to define its outgoing velocity.
                // Match only interior path bends and ease with zero velocity at every endpoint.
                Step previous=null;
                foreach(var step in steps){
                    if(step.End<=step.Start)continue;
                    if(previous!=null)JoinMotion(previous,step);
                    previous=step;
                }
            }
        }
        /// <summary>
        /// Heading is treated as a third coordinate, so yaw is smoothed by the same Hermite curve
        /// as position; x includes SideView.
        /// </summary>
        static Vector3D MotionCoordinates(GalleryPose pose)=>new Vector3D(pose.X+pose.SideView,pose.Z,pose.Angle);
        static void JoinMotion(Step before,Step after){
            // Do not use a shared velocity across a vertical stair endpoint.
            if(before.Holding || after.Holding || before.From.Elevation!=before.To.Elevation ||
                after.From.Elevation!=after.To.Elevation)return;
            // Velocities are per second, which is why ContinuousMotion scales them by step length.
            var incoming=(MotionCoordinates(before.To)-MotionCoordinates(before.From))/(before.End-before.Start);
            var outgoing=(MotionCoordinates(after.To)-MotionCoordinates(after.From))/(after.End-after.Start);
            before.EndVelocity=after.StartVelocity=new Vector3D(SharedVelocity(incoming.X,outgoing.X),
                SharedVelocity(incoming.Y,outgoing.Y),SharedVelocity(incoming.Z,outgoing.Z));
        }
        /// <summary>
        /// Takes 2ab/(a+b) when both rates share a sign: incoming 1 and outgoing 3 give 1.5, and -1
        /// and -3 give -1.5.
        /// </summary>
        static double SharedVelocity(double incoming,double outgoing){
            // Retain the camera's direction of travel; opposite rates give zero velocity.
            if(incoming*outgoing<=1e-12)return 0;
            return 2*incoming*outgoing/(incoming+outgoing);
        }
        /// <summary>
        /// Evaluates the Hermite basis: (1-ease) and ease weight the endpoints, h10 and h11 weight
        /// the tangents. With zero velocities this reduces to plain smoothstep.
        /// </summary>
        static Vector3D ContinuousMotion(Step step,double t){
            // Cubic Hermite in the step's normalized time: each segment enters with the shared rate it exits,
            // while x/z/angle still arrive exactly at their authored stop.
            double length=step.End-step.Start,squared=t*t,cubed=squared*t;
            double ease=3*squared-2*cubed;
            double h10=cubed-2*squared+t,h11=cubed-squared;
            return (1-ease)*MotionCoordinates(step.From)+ease*MotionCoordinates(step.To)+
                length*h10*step.StartVelocity+length*h11*step.EndVelocity;
        }
        /// <summary>
        /// Only unguided straight rooms whose first artwork is on a side wall get this blend. The
        /// yaw starts aimed at the point 2.85 to the side at the first artwork's depth, and eases
        /// back to the path's own yaw as smooth falls from 1 to 0.
        /// </summary>
        internal GalleryPose AtOpening(GalleryLayout layout,double time) {
            // During the first second after arriving at the starting artwork, blend the yaw toward the next wall.
            var pose=At(time);
            double centre=AtArtwork(0),age=time-centre;
            if(layout.Backrooms!=null || !indexChangesAtStop || layout.OnRear(0) || age<0 || age>=1)return pose;
            var arrival=At(centre);
            double towardNext=layout.OnLeft(0)?2.85:-2.85;
            double forward=Math.Atan2(towardNext-arrival.X-arrival.SideView,layout.Depth(0)-arrival.Z)*180/Math.PI;
            double smooth=1-age*age*(3-2*age);
            return new GalleryPose(pose.X,pose.Z,pose.Angle+(forward-arrival.Angle)*smooth,pose.Index,0,-.02){
                SideView=pose.SideView,FocusFrom=pose.FocusFrom,FocusTo=pose.FocusTo,
                FocusBlend=pose.FocusBlend,Lift=pose.Lift
            };
        }
        /// <summary>
        /// Pose at a time, found by binary search over the steps. Past the end, it returns the
        /// final pose. In backrooms, the index is the most recently visited artwork rather than the
        /// step's own index.
        /// </summary>
        internal GalleryPose At(double time) {
            int backroomsIndex=backroomsOrder==null||backroomsOrder.Count==0?-1:
                ArtworkAtVisit(Math.Max(0,NextVisit(time)-1));
            if(time>=Duration || steps.Count==0) {
                if(backroomsIndex>=0)return new GalleryPose(current.X,current.Z,current.Angle,
                    backroomsIndex,current.Elevation,current.Pitch){Lift=current.Lift};
                return current;
            }
            var step=steps[StepAt(time)];
            // Only the lower bound is clamped, because StepAt returns a step whose End is after
            // time.
            double alpha=Math.Max(0,(time-step.Start)/(step.End-step.Start));
            double ease=alpha*alpha*alpha*(10+alpha*(-15+6*alpha));
            int index=backroomsIndex>=0?backroomsIndex:indexChangesAtStop||alpha<.5?step.From.Index:step.To.Index;
            // Continuous mode uses the Hermite path for x, z and heading, and smoothstep for
            // elevation, pitch and lift. X already contains SideView, so SideView is left at zero.
            if(beat==0) {
                var motion=ContinuousMotion(step,alpha);
                double curve=alpha*alpha*(3-2*alpha);
                return new GalleryPose(motion.X,motion.Y,motion.Z,index,
                    step.From.Elevation+(step.To.Elevation-step.From.Elevation)*curve,
                    step.From.Pitch+(step.To.Pitch-step.From.Pitch)*curve) {
                        FocusFrom=step.From.Index,FocusTo=step.To.Index,FocusBlend=ease,
                        Lift=step.From.Lift+(step.To.Lift-step.From.Lift)*curve
                };
            }
            // Beat mode eases every field with 6a^5-15a^4+10a^3, so each step starts and ends at
            // rest.
            double angle=step.From.Angle+(step.To.Angle-step.From.Angle)*ease;
            return new GalleryPose(step.From.X+(step.To.X-step.From.X)*ease,step.From.Z+(step.To.Z-step.From.Z)*ease,angle,index,
                step.From.Elevation+(step.To.Elevation-step.From.Elevation)*ease,
                step.From.Pitch+(step.To.Pitch-step.From.Pitch)*ease) {
                    FocusFrom=step.From.Index,FocusTo=step.To.Index,FocusBlend=ease,
                    SideView=step.From.SideView+(step.To.SideView-step.From.SideView)*ease,
                    Lift=step.From.Lift+(step.To.Lift-step.From.Lift)*ease
            };
        }
        /// <summary>
        /// StartVelocity and EndVelocity stay zero unless JoinMotion sets them, which leaves the
        /// step at rest at that end.
        /// </summary>
        sealed class Step {
            internal double Start,End,StartStairFocus,EndStairFocus;internal bool Holding;
            internal GalleryPose From,To;internal Vector3D StartVelocity,EndVelocity;
        }
        /// <summary>
        /// Leave and Arrive bracket the flight step. LightStart is set once the route is complete
        /// and falls between them.
        /// </summary>
        internal sealed class StairPass {
            internal double Leave,Arrive,LightStart;
            internal double FromElevation,ToElevation;
            internal int FromLevel,ToLevel;
            internal Point Threshold,Landing;
        }
    }
}

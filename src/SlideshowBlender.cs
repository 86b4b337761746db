/*
 * Turns a WPF 3D gallery scene into files that Blender renders into a video, then runs Blender on
 * them. Render gives the gallery this instance so room and panel geometry can be fed in through
 * AddGeometry, AddNormalMap and AddSpotAim. It then steps the camera timeline frame by frame,
 * writing one JSON line per frame. Finally it writes scene.json from the collected materials,
 * meshes and spot aims, extracts the embedded Python script, and runs Blender either locally
 * through Run or through the shared path. Textures go as PNGs into a per-instance temporary
 * workspace, which Dispose removes; static helpers find Blender, read its version and tag
 * materials with roles.
 */
namespace ExplorateurPlus {
using System.Linq;

internal sealed class SlideshowBlender : System.IDisposable {
    private const string ResourceName = "BackroomsEevee.py";
    private readonly string root;
    private readonly string workspace;
    /// <summary>
    /// The file the Blender script is expected to produce; Run treats a missing or zero-length file
    /// here as a failed render even when Blender exits with 0.
    /// </summary>
    internal string Backdrop => System.IO.Path.Combine(this.workspace,"backdrop.mkv");
    /// <summary>
    /// One entry per video frame, filled by Render with the artwork index that timeline.Move
    /// returned for that frame.
    /// </summary>
    internal int[] ArtworkIndices { get; private set; }
    /// <summary>
    /// The length limit is raised to int.MaxValue so large mesh and frame payloads are not rejected
    /// by the serializer's default limit.
    /// </summary>
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue};
    /// <summary>
    /// Keyed by material instance, not by value, so each distinct Material object is exported once
    /// and its id is an index into materials.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Windows.Media.Media3D.Material,int> materialIds=new System.Collections.Generic.Dictionary<System.Windows.Media.Media3D.Material,int>();
    private readonly System.Collections.Generic.List<object> materials=new System.Collections.Generic.List<object>();
    private readonly System.Collections.Generic.List<object> meshes=new System.Collections.Generic.List<object>();
    private readonly System.Collections.Generic.List<object> spotAims=new System.Collections.Generic.List<object>();
    /// <summary>
    /// A normal map is only picked up if it is registered before SaveMaterial first sees that
    /// material, because later calls return the cached id.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Windows.Media.Media3D.Material,System.Windows.Media.Imaging.BitmapSource> normalMaps=new System.Collections.Generic.Dictionary<System.Windows.Media.Media3D.Material,System.Windows.Media.Imaging.BitmapSource>();
    /// <summary>
    /// Matches both frame-counter forms Blender prints; group 1 holds the frame number.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FrameNumber=new System.Text.RegularExpressions.Regex(@"(?:Video append frame |Fra:\s*)(\d+)",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Attaches role strings to materials without keeping them alive; it is static, so tags are
    /// shared by all instances, and every access is locked.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Media3D.Material,string> roles=new System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Media3D.Material,string>();
    /// <summary>
    /// Caches version strings per executable path, ignoring case; failed lookups are cached as null
    /// too.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string,string> versions=new System.Collections.Generic.Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Share of the progress range given to local rendering, e.g. frame 150 of 300 reports 0.95*0.5
    /// = 0.475.
    /// </summary>
    internal double RenderShare=0.95;
    internal SlideshowBlender() {
        this.root=TemporaryStorage.VideoRoot;
        // Each instance gets its own workspace under the video root; every file Blender reads or
        // writes lives there.
        this.workspace=TemporaryStorage.CreateWorkspace(this.root);
    }
    private static string T(string fr,string en)=>BackupUi.T(fr,en);
    internal static string FindExecutable(string preferred) {
        // An explicit path is accepted only if its file name is blender.exe and the file exists;
        // otherwise null is returned with no fallback search.
        if(!string.IsNullOrWhiteSpace(preferred))return string.Equals(System.IO.Path.GetFileName(preferred),"blender.exe",System.StringComparison.OrdinalIgnoreCase)&&System.IO.File.Exists(preferred)?preferred:null;
        // Looks under Program Files first, then the local application data folder; IO and access
        // errors just skip that root.
        foreach(var candidate in new[]{System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)}) {
            if(string.IsNullOrWhiteSpace(candidate))continue;
            try {
                var foundation=System.IO.Path.Combine(candidate,"Blender Foundation");
                if(!System.IO.Directory.Exists(foundation))continue;
                // Folders are sorted by parsed version, highest first, so "Blender 4.2" is tried
                // before "Blender 3.6"; the first one holding blender.exe wins.
                var executable=System.IO.Directory.GetDirectories(foundation,"Blender *").OrderByDescending(folder=>InstalledVersion(System.IO.Path.GetFileName(folder))).Select(folder=>System.IO.Path.Combine(folder,"blender.exe")).FirstOrDefault(System.IO.File.Exists);
                if(executable!=null)return executable;
            }
            catch(System.IO.IOException) {}
            catch(System.UnauthorizedAccessException) {}
        }
        return null;
    }
    /// <summary>
    /// Parses the text after "Blender "; a name like "Blender 4.2 LTS" fails to parse and gets
    /// version 0.0, so it sorts last.
    /// </summary>
    private static System.Version InstalledVersion(string name)=>System.Version.TryParse(name.Substring("Blender ".Length),out var version)?version:new System.Version();
    internal async System.Threading.Tasks.Task Render(string executable,SlideshowGallery gallery,SlideshowVideoSettings settings,GalleryCameraTimeline timeline,GalleryRoute route,int width,int height,int decodeLimit,double fps,int frameCount,double opening,double pictureTime,double firstFade,System.Action<double,string> progress,System.Threading.CancellationToken token,bool shareWithNetwork=false) {
        progress(0,T("Préparation de la scène Blender…","Preparing the Blender scene…"));
        // All exports happen before the frame loop, and scene.json is built after it from
        // materials, meshes and spotAims.
        gallery.ExportBlenderRoom(this,token);
        for(var panel=0;panel<settings.Paths.Length;panel++) {
            var path=settings.Paths[panel];
            // Decoding runs on the thread pool; panels are processed one at a time in Paths order,
            // with the array index as the panel number.
            var image=await System.Threading.Tasks.Task.Run(()=>SlideshowVideo.Decode(path,decodeLimit),token);
            gallery.ExportBlenderPanel(this,panel,image,token);
        }
        this.ArtworkIndices=new int[frameCount];
        // Starting distance along the route: OpeningStart when there is an opening, else 0.
        var accumulated=opening>0?route.OpeningStart:0d;
        using(var frames=new System.IO.StreamWriter(System.IO.Path.Combine(this.workspace,"frames.jsonl"),false,new System.Text.UTF8Encoding(false))) {
            for(var frame=0;frame<frameCount;frame++) {
                token.ThrowIfCancellationRequested();
                // Worked example with fps 30, opening 2, pictureTime 10, firstFade 1: frame 90
                // gives target 3, elapsed 1, distance = accumulated; frame 120 gives elapsed 2,
                // distance = accumulated+1; from target 12 on, distance is fixed at
                // route.Duration. During the opening, elapsed is negative and the Max keeps
                // distance at accumulated.
                var target=frame/fps;
                var elapsed=target-opening;
                var distance=elapsed>=pictureTime?route.Duration:accumulated+System.Math.Max(0,elapsed-firstFade);
                // The time passed to Move is clamped to opening+pictureTime, so the camera stops
                // advancing in time after that point.
                this.ArtworkIndices[frame]=timeline.Move(gallery,distance,System.Math.Min(target,opening+pictureTime),opening>0,false,false);
                // Serializes the gallery state after Move, one JSON object per line in
                // frames.jsonl, in frame order.
                frames.WriteLine(this.json.Serialize(gallery.BlenderFrame(this)));
                // The loop runs on the caller's context; every 30 frames it yields at Background
                // priority so pending dispatcher work can run.
                if(frame%30==0)await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        // Property names become JSON keys read by the Python script, so renaming any of them
        // changes the file the script sees. focusStrength is 0 when depth of field is off, and
        // advancedSpots needs both spot flags.
        var scene=new{width=width,height=height,fps=fps,frameCount=frameCount,materials=this.materials,meshes=this.meshes,dim=settings.GalleryAppearance.DimLighting,advancedSpots=settings.GalleryAppearance.HasArtworkSpots&&settings.GalleryAppearance.AdvancedSpots,spotAims=this.spotAims,motionBlur=settings.GalleryAppearance.MotionBlurShutter,quality=settings.BlenderQuality,focusStrength=settings.GalleryAppearance.DepthOfField?settings.GalleryAppearance.FocusIntensity:0};
        System.IO.File.WriteAllText(System.IO.Path.Combine(this.workspace,"scene.json"),this.json.Serialize(scene),new System.Text.UTF8Encoding(false));
        var script=WriteScript(this.workspace);
        var engine=EngineName(settings.BlenderQuality);
        // The shared path is taken only when requested and BlenderShareWanted also agrees;
        // otherwise Blender runs locally.
        if(shareWithNetwork&&SlideshowVideo.BlenderShareWanted(settings,frameCount))
            await SlideshowVideo.RenderBlenderSharedAsync(this,executable,script,settings,frameCount,engine,progress,token);
        else {
            progress(0,string.Format(T("Rendu {0}…","Rendering with {0}…"),engine));
            // System.Progress posts callbacks to the context captured here. Math.Min keeps the
            // fraction and shown frame at or below frameCount.
            var report=new System.Progress<int>(frame=>progress(this.RenderShare*System.Math.Min(1,(double)frame/frameCount),string.Format(T("Rendu {0} · image {1} sur {2}","{0} rendering · frame {1} of {2}"),engine,System.Math.Min(frame,frameCount),frameCount)));
            // Run blocks until Blender exits, so it is moved to the thread pool.
            await System.Threading.Tasks.Task.Run(()=>this.Run(executable,script,report,token),token);
        }
    }
    internal string Workspace { get { return this.workspace; } }
    internal string RemoteSummary { get; set; }
    internal static string WriteScript(string folder) {
        var script=System.IO.Path.Combine(folder,ResourceName);
        // Copies the embedded resource to the folder under its resource name, overwriting any
        // existing file.
        using(var source=typeof(SlideshowBlender).Assembly.GetManifestResourceStream(ResourceName))using(var destination=System.IO.File.Create(script))source.CopyTo(destination);
        return script;
    }
    internal static string VersionOf(string executable) {
        if(string.IsNullOrEmpty(executable)||!System.IO.File.Exists(executable))return null;
        // A cached entry, even a null one, is returned without starting Blender again.
        lock(versions)if(versions.TryGetValue(executable,out var cached))return cached;
        string version=null;
        try {
            using(var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable,"--version --factory-startup"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})) {
                var output=process.StandardOutput.ReadToEndAsync();
                // Standard error is drained too, so a full error pipe cannot stall the child while
                // it is waited on for up to 30 seconds.
                process.StandardError.ReadToEndAsync();
                if(process.WaitForExit(30000)) {
                    // Multiline makes ^ match any line, e.g. a line "Blender 4.1.1" yields
                    // "4.1.1".
                    var match=System.Text.RegularExpressions.Regex.Match(output.Result,@"^Blender\s+(\d+\.\d+(?:\.\d+)?)",System.Text.RegularExpressions.RegexOptions.Multiline|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    if(match.Success)version=match.Groups[1].Value;
                }
                else {try{process.Kill();}catch(System.Exception){}}
            }
        }
        catch(System.Exception) {}
        // Falls back to the file's ProductVersion when the process failed, timed out, or printed
        // no matching line.
        if(version==null) {
            try {version=System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).ProductVersion;}
            catch(System.Exception) {}
        }
        lock(versions)versions[executable]=version;
        return version;
    }
    /// <summary>
    /// Uses the same Blender flags as Run, but the caller chooses the working folder, extra
    /// environment variables and a callback that receives each non-null line from both streams. The
    /// caller owns the returned process and must wait on and dispose it.
    /// </summary>
    internal static System.Diagnostics.Process StartProcess(string executable,string folder,string script,System.Collections.Generic.IDictionary<string,string> environment,System.Action<string> line) {
        // Runs headless with factory settings and auto-run scripts disabled; a Python error makes
        // Blender exit with code 1.
        var startInfo=new System.Diagnostics.ProcessStartInfo(executable,"--background --factory-startup --disable-autoexec --python-exit-code 1 --python "+VideoCompatibility.Quote(script)){WorkingDirectory=folder,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        if(environment!=null)foreach(var item in environment)startInfo.EnvironmentVariables[item.Key]=item.Value;
        var process=new System.Diagnostics.Process{StartInfo=startInfo};
        process.OutputDataReceived+=(s,e)=>{if(e.Data!=null)line(e.Data);};
        process.ErrorDataReceived+=(s,e)=>{if(e.Data!=null)line(e.Data);};
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
    private void Run(string executable,string script,System.IProgress<int> progress,System.Threading.CancellationToken token) {
        var log=new System.Collections.Generic.Queue<string>();
        // Keeps only the last 14 non-blank lines, each cut to 440 characters, for the error
        // message; it is locked because the output and error handlers can run at the same time.
        System.Action<string> remember=line=>{if(string.IsNullOrWhiteSpace(line))return;lock(log){if(log.Count==14)log.Dequeue();log.Enqueue(line.Length>440?line.Substring(0,440):line);}};
        var start=new System.Diagnostics.ProcessStartInfo(executable,"--background --factory-startup --disable-autoexec --python-exit-code 1 --python "+VideoCompatibility.Quote(script)){WorkingDirectory=this.workspace,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        token.ThrowIfCancellationRequested();
        using(var process=System.Diagnostics.Process.Start(start)) {
            var frame=0;
            process.OutputDataReceived+=(s,e)=>{
                if(e.Data==null)return;
                var match=FrameNumber.Match(e.Data);
                // Progress is reported only when the frame rises and is 1 or a multiple of 15,
                // e.g. 1, 15, 30. Matched frame lines are never added to the log.
                if(match.Success&&int.TryParse(match.Groups[1].Value,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var current)) {if(current>frame&&(current==1||current%15==0)){frame=current;progress.Report(current);}}
                else remember(e.Data);
            };
            process.ErrorDataReceived+=(s,e)=>remember(e.Data);
            // On cancellation the process is killed, and errors from one that already exited are
            // ignored; disposing the registration after the wait stops a late kill.
            using(token.Register(()=>{try{if(!process.HasExited)process.Kill();}catch(System.InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}})) {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                // A cancelled render surfaces as cancellation rather than as the Blender failure
                // below.
                token.ThrowIfCancellationRequested();
                // Success needs exit code 0 and a non-empty backdrop file; otherwise the
                // remembered log tail is appended to the message.
                if(process.ExitCode!=0||!System.IO.File.Exists(this.Backdrop)||new System.IO.FileInfo(this.Backdrop).Length==0) {
                    string text;
                    lock(log)text=string.Join(System.Environment.NewLine,log);
                    throw new System.IO.IOException(T("Blender n’a pas terminé le rendu. ","Blender did not finish rendering. ")+text);
                }
            }
        }
    }
    /// <summary>
    /// Walks the model tree recursively. Append puts the node's own transform before its parent's,
    /// so matrix maps local points to world space. Nodes without material, non-MeshGeometry3D
    /// geometry, or fewer than 3 positions are skipped.
    /// </summary>
    internal void AddGeometry(System.Windows.Media.Media3D.Model3D node,System.Windows.Media.Media3D.Matrix3D parent,System.Func<System.Windows.Media.Media3D.GeometryModel3D,int> lightOf) {
        var matrix=node.Transform.Value;
        matrix.Append(parent);
        if(node is System.Windows.Media.Media3D.Model3DGroup group) {foreach(var child in group.Children)this.AddGeometry(child,matrix,lightOf);return;}
        if(!(node is System.Windows.Media.Media3D.GeometryModel3D model)||model.Material==null)return;
        if(!(model.Geometry is System.Windows.Media.Media3D.MeshGeometry3D mesh)||mesh.Positions.Count<3)return;
        var material=this.SaveMaterial(model.Material);
        var vertices=mesh.Positions.Select(p=>Coords(matrix.Transform(p))).ToArray();
        // V is flipped because WPF texture coordinates start at the top-left, while Blender UVs
        // start at the bottom-left.
        var texture=mesh.TextureCoordinates.Select(p=>new[]{p.X,1-p.Y}).ToArray();
        // A mesh with no indices is read as consecutive vertex triples.
        var triangles=mesh.TriangleIndices.Count==0?System.Linq.Enumerable.Range(0,vertices.Length).ToArray():mesh.TriangleIndices.ToArray();
        // The caller's lightOf decides which light index is stored with this mesh.
        var light=lightOf(model);
        this.meshes.Add(new{material=material,vertices=vertices,uv=texture,triangles=triangles,light=light});
    }
    internal void AddNormalMap(System.Windows.Media.Media3D.Material material,System.Windows.Media.Imaging.BitmapSource normal) {
        // Registering again for the same material replaces the earlier map.
        if(material!=null&&normal!=null)this.normalMaps[material]=normal;
    }
    internal void AddSpotAim(int light,System.Windows.Media.Media3D.Point3D lamp,System.Windows.Media.Media3D.Point3D target,double radius) {
        this.spotAims.Add(new{light=light,lamp=Coords(lamp),target=Coords(target),radius=radius});
    }
    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so the old tag is removed first and
    /// retagging replaces the role. The material is returned so calls can be chained.
    /// </summary>
    internal static System.Windows.Media.Media3D.Material Tag(System.Windows.Media.Media3D.Material material,string role) {
        if(material!=null&&role!=null) {
            lock(roles) {
                roles.Remove(material);
                roles.Add(material,role);
            }
        }
        return material;
    }
    internal static string RoleOf(System.Windows.Media.Media3D.Material material) {
        string role;
        lock(roles)return material!=null&&roles.TryGetValue(material,out role)?role:null;
    }
    /// <summary>
    /// Quality 1 maps to realistic Eevee, 0 or below to plain Eevee, and 2 or more to Cycles.
    /// </summary>
    internal static string EngineName(int quality)=>quality==1?T("Blender Eevee réaliste","Blender Eevee realistic"):quality<2?"Blender Eevee":"Blender Cycles";
    internal static bool IsEmissive(System.Windows.Media.Media3D.Material material) {
        var group=material as System.Windows.Media.Media3D.MaterialGroup;
        // Only direct children of a group are checked; nested groups are not searched.
        return material is System.Windows.Media.Media3D.EmissiveMaterial||group!=null&&group.Children.Any(item=>item is System.Windows.Media.Media3D.EmissiveMaterial);
    }
    private int SaveMaterial(System.Windows.Media.Media3D.Material material) {
        if(this.materialIds.TryGetValue(material,out var existing))return existing;
        // The id is the count before adding, so ids are consecutive indices into materials.
        var id=this.materials.Count;
        var group=material as System.Windows.Media.Media3D.MaterialGroup;
        // For a group, only the first emissive and first diffuse child are used, and an emissive
        // brush wins over a diffuse one.
        var emissive=group==null?material as System.Windows.Media.Media3D.EmissiveMaterial:group.Children.OfType<System.Windows.Media.Media3D.EmissiveMaterial>().FirstOrDefault();
        var diffuse=group==null?material as System.Windows.Media.Media3D.DiffuseMaterial:group.Children.OfType<System.Windows.Media.Media3D.DiffuseMaterial>().FirstOrDefault();
        var brush=emissive!=null?emissive.Brush:diffuse==null?null:diffuse.Brush;
        var image=brush as System.Windows.Media.ImageBrush;
        var bitmap=image==null?null:image.ImageSource as System.Windows.Media.Imaging.BitmapSource;
        if(bitmap!=null) {
            var fileName="texture-"+id+".png";
            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using(var stream=System.IO.File.Create(System.IO.Path.Combine(this.workspace,fileName)))encoder.Save(stream);
            string normalName=null;
            System.Windows.Media.Imaging.BitmapSource normal;
            if(this.normalMaps.TryGetValue(material,out normal)) {
                normalName="normal-"+id+".png";
                var normalEncoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
                normalEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(normal));
                using(var stream=System.IO.File.Create(System.IO.Path.Combine(this.workspace,normalName)))normalEncoder.Save(stream);
            }
            // alpha is true only for Pbgra32 or Bgra32 bitmaps; normal stays null when no map was
            // registered.
            this.materials.Add(new{image=fileName,emit=emissive!=null,alpha=bitmap.Format==System.Windows.Media.PixelFormats.Pbgra32||bitmap.Format==System.Windows.Media.PixelFormats.Bgra32,opacity=brush.Opacity,normal=normalName,role=RoleOf(material)});
        }
        else {
            var solid=brush as System.Windows.Media.SolidColorBrush;
            // Non-solid, non-image brushes fall back to gray. ScR, ScG and ScB are linear scRGB
            // components, and opacity is fixed at 1.
            var color=solid==null?System.Windows.Media.Colors.Gray:solid.Color;
            this.materials.Add(new{color=new float[]{color.ScR,color.ScG,color.ScB},emit=emissive!=null,alpha=false,opacity=1d,role=RoleOf(material)});
        }
        this.materialIds.Add(material,id);
        return id;
    }
    /// <summary>
    /// Returns the material id and converted vertices without adding them to meshes; the geometry
    /// must be a MeshGeometry3D.
    /// </summary>
    internal object Shadow(System.Windows.Media.Media3D.GeometryModel3D geometry) {
        var mesh=(System.Windows.Media.Media3D.MeshGeometry3D)geometry.Geometry;
        return new{material=this.SaveMaterial(geometry.Material),vertices=mesh.Positions.Select(Coords).ToArray()};
    }
    /// <summary>
    /// Converts WPF Y-up to Blender Z-up by rotating about X: (x,y,z) becomes (x,-z,y), e.g.
    /// (1,2,3) becomes (1,-3,2).
    /// </summary>
    internal static double[] Coords(System.Windows.Media.Media3D.Point3D point)=>new[]{point.X,-point.Z,point.Y};
    internal static double[] Coords(System.Windows.Media.Media3D.Vector3D vector)=>new[]{vector.X,-vector.Z,vector.Y};
    /// <summary>
    /// IO and access errors while removing the workspace are swallowed, so Dispose does not throw
    /// for them.
    /// </summary>
    public void Dispose() { try { TemporaryStorage.RemoveWorkspace(this.root,this.workspace);} catch(System.IO.IOException){} catch(System.UnauthorizedAccessException){} }
}
}

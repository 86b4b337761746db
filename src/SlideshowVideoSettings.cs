/*
 * Holds the options for rendering a slideshow to video as public fields that the caller sets, with
 * no validation or behaviour of its own. The Func fields supply gallery labels, dimension titles
 * and physical sizes for each path, and the Action fields receive text messages and agent core
 * arrays.
 */
using System; using System.Collections.Generic; using System.Windows;
namespace ExplorateurPlus { internal sealed class SlideshowVideoSettings {
public string[] Paths; public double Interval; public double Fade; public string MotionTransition; public int MotionSeed; public int ShadowDensity;
public bool Gallery; public double GallerySpeed; public double GalleryBpm; public bool GalleryGuided; public bool GalleryLoop; public Func<string,Tuple<string,string>> GalleryLabels; public Func<string,string> GalleryDimensionsTitle; public Func<string,Size?> GalleryPhysicalSize; public SlideshowGalleryAppearance GalleryAppearance; public SlideshowCommentOptions GalleryFileTitle, GalleryComment;
public string PlaqueRoot; public IDictionary<string,int> FolderStopPercent; public SlideshowTitle Title, Ending;
public string MusicKey, MusicFolder, SubstituteTrack, Output; public string[] MusicTracks; public double MusicVolume; public int RecordingSeconds;
public int ResolutionHeight, RenderScalePercent, RenderCores, RemoteCores; public string RemoteHost; public bool RemoteEnabled, PreferBrowserEngine; public Action<string> Describe; public Action<string> Machines; public Action<SlideshowVideo.AgentCore[]> ShowCores;
public string BlenderExecutable; public int BlenderQuality; public double StoppedAtSeconds;
/// <summary>
/// FrameRate is the only field with an initializer; every other field starts at its type default
/// (null, zero or false).
/// </summary>
public int FrameRate = 3000;
} }

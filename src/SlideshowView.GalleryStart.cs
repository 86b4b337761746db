/*
 * Switches the slideshow between its flat photo display and a 3D gallery tour.
 * ApplyGallerySettings copies a saved appearance into the gallery controls, then starts the tour
 * or returns to the flat display. StartGalleryCore clears the flat-display state, prepares the
 * gallery when needed, and places the camera on the route at a time chosen by its callback.
 * PrepareGallery reads artwork and decodes surface textures off the UI thread, then builds the
 * layout and route, and can preload the opening photo. Starting a new preparation cancels the
 * previous one, which is tracked in galleryPreparation.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace ExplorateurPlus
{
public sealed partial class SlideshowView : Grid,IDisposable
{
internal async void ApplyGallerySettings(bool enabled,double speed,bool guided,double pause,SlideshowGalleryAppearance appearance,double bpm)
{
// A null appearance falls back to a default one, so every read below has a value.
appearance=appearance??new SlideshowGalleryAppearance();
// The flag stays set while the controls are assigned, and the finally block clears it even if an
// assignment throws.
applyingGallery=true;
try
{
LoadFolderStops(appearance);
gallerySpeed.Value=ClampGallerySpeed(speed);
galleryPause=ClampGalleryPause(pause);
// StopDuration maps to half-unit list steps. For example, 1.5 gives index 3, and 1.25 gives 2.5,
// which rounds away from zero to 3.
galleryManualStop.SelectedIndex=(int)Math.Round(appearance.StopDuration*2,MidpointRounding.AwayFromZero);
GalleryBpm=bpm;
galleryGuided.IsChecked=guided;
// A null Backrooms setting keeps the current one instead of clearing it.
currentBackrooms=appearance.Backrooms??currentBackrooms;
standardGalleryImageScale=appearance.ImageScale;
galleryMode.SelectedIndex=GalleryModeIndex(enabled,appearance);
SyncGalleryImageScale();
galleryGap.Value=appearance.Gap;
SetGalleryDistance(appearance.Distance);
SetCameraPan(appearance.CameraPanDegrees);
SetCameraValue(GalleryCameraSetting.Tilt,appearance.CameraTiltDegrees);
SetCameraValue(GalleryCameraSetting.Dolly,appearance.CameraDollyPercent);
SetCameraValue(GalleryCameraSetting.Truck,appearance.CameraTruckPercent);
SetCameraValue(GalleryCameraSetting.Pedestal,appearance.CameraPedestalPercent);
SetCameraKeys(appearance.CameraKeys);
galleryAutoFraming.IsChecked=appearance.AutomaticFraming;
LoadGalleryMaterials(appearance);
galleryCeilingHeight.Value=appearance.Height;
galleryFloorLine.Value=appearance.FloorLine;
galleryFrameWidth.Value=appearance.FrameWidth*100;
galleryTimecode.IsChecked=appearance.ShowTimecode;
galleryLighting.IsChecked=appearance.WarmLighting;
galleryDimLighting.IsChecked=appearance.DimLighting;
galleryArtworkSpots.IsChecked=appearance.HasArtworkSpots;
galleryAdvancedSpots.IsChecked=appearance.AdvancedSpots;
gallerySpotFlicker.IsChecked=appearance.SpotFlicker;
backroomsWallSpotFlicker.IsChecked=appearance.BackroomsWallSpotFlicker;
galleryDimAmbient.Value=appearance.AmbientLevel;
// The follow checkbox is the inverse of the stored manual-brightness flag.
followBackroomsBrightness.IsChecked=!appearance.BackroomsManualBrightness;backroomsMysteryShadow.IsChecked=appearance.BackroomsMysteryShadow;backroomsCamcorder.IsChecked=appearance.BackroomsCamcorder;backroomsHandheldCamera.IsChecked=appearance.BackroomsHandheldCamera;backroomsHandheldSway.Value=appearance.HandheldSway;
galleryHdTextures.IsChecked=appearance.HighDefinitionTextures;
galleryFocus.IsChecked=appearance.DepthOfField;
galleryRelief.IsChecked=appearance.Relief;
galleryReliefDepth.Value=appearance.ReliefDepth;
galleryFocusStrength.Value=appearance.FocusIntensity;
galleryMotionBlur.Value=appearance.MotionBlurShutter*100;
ShowSelectedMaterial();
}
finally{applyingGallery=false;}
// This runs after the flag is cleared. The tour starts at route time 0 with reset only when no
// first run, filter or open card is in progress. Disabling leaves the gallery if it is active or
// still preparing.
if(enabled&&!firstRun&&!filtering&&activeCard==null)await StartGalleryCore(route=>0,true,false);
else if(!enabled&&(galleryActive||galleryPreparation!=null))await DisplayGalleryFrom();
}
async Task DisplayGalleryFrom()
{
// The flat display resumes at the current position, and a negative position is clamped to 0.
if(disposed||firstRun||filtering||activeCard!=null||paths.Length==0)return;
var at=Math.Max(0,position);
LeaveGallery();await DisplayAsync(at,false,1,false,true);
}
async Task StartGalleryCore(Func<GalleryRoute,double> time,bool reset=false,bool fromOpening=false)
{
// The && operators bind first, so this returns while an inactive gallery is still preparing and no
// reset was asked for.
if(paths.Length==0||disposed||!galleryActive && !reset && galleryPreparation!=null)return;
if(firstRun||filtering)return;
ClearCard();FinishFade();ClearComment();timer.Stop();phase.Stop();version++;ResetDecode();
previous.Source=current.Source=null;
currentMotion=previousMotion=null;
// The opening preparation can be reused only if it completed with true and its layout still
// matches the selected circular mode (index 2) and the Backrooms setting.
bool warm=fromOpening&&openingGallery!=null&&openingGallery.Status==TaskStatus.RanToCompletion&&openingGallery.Result&&galleryLayout.Circular==(galleryMode.SelectedIndex==2)&&(galleryLayout.Backrooms!=null)==BackroomsEnabled;
openingGallery=null;
// A cold start or a reset rebuilds the gallery, and a false result stops the start here.
if((!galleryActive||reset)&&!warm){moving=true;if(!await PrepareGallery(false))return;}
galleryActive=true;
galleryStartedFromOpening=fromOpening;
// A start from the opening shows the gallery fully transparent with a fade count of 3. Otherwise
// it appears at once.
galleryFadeRemaining=fromOpening?3:0;
gallery.Opacity=fromOpening?0:1;
gallery.Visibility=Visibility.Visible;
moving=false;
ended=false;
MoveGallery(time(galleryRoute),false);
status.Text=playing?BackupUi.T("Parcours de la galerie en cours.","Touring the gallery."):L10n.T("Diaporama en pause.");
phase.Restart();
if(!playing)phase.Stop();
UpdateControls();
ScheduleTick();
}
async Task<bool> PrepareGallery(bool preloadOpeningPhoto)
{
Func<GalleryArtwork[]> read=null;
var job=new CancellationTokenSource();
if(galleryPreparation!=null)galleryPreparation.Cancel();
// kept is true only when photo keeping was requested for the same path array instance. The request
// is cleared either way.
galleryPreparation=job;var sequence=paths;bool kept=galleryKeepsPhotos&&preparedPaths==sequence;galleryKeepsPhotos=false;
int textureBudget=GallerySurfaceDecodeLimit;
try
{
// Artwork is reread only when the path array reference has changed.
if(preparedPaths!=sequence)
{
if(!preloadOpeningPhoto)status.Text=BackupUi.T("Préparation de la galerie…","Preparing the gallery…");
// Results are stored only after a final cancellation check, so a superseded job leaves galleryArt
// untouched.
GalleryArtwork[] art=await Task.Run(read??(read=()=>GalleryArtwork.Read(sequence,ReadGalleryLabels,job.Token,GalleryDimensionsTitle,GalleryPhysicalSize,ReadGalleryComment)),job.Token);job.Token.ThrowIfCancellationRequested();galleryArt=art;preparedPaths=sequence;
}
var materials=surfaceMaterials;
// With Backrooms enabled, only the first material is decoded.
for(int i=0;i<(BackroomsEnabled?1:materials.Length);i++)
{
var material=materials[i];
var path=material.Image;
if(material.Texture==null && !string.IsNullOrEmpty(path))
{
// The first material decodes at a limit of 1024, and the others use GallerySurfaceDecodeLimit.
int limit=i>0?textureBudget:1024;
// The texture is kept only if the material still points at the same image after the decode.
var texture=await Task.Run(()=>SlideshowVideo.Decode(path,limit),job.Token);job.Token.ThrowIfCancellationRequested();if(material.Image==path)material.Texture=texture;
}
}
// After the awaits, preparation aborts if the view was disposed, the paths were replaced or the
// gallery was disabled.
if(disposed||paths!=sequence||!GalleryEnabled)return false;
if(galleryLoad!=null){galleryLoad.Cancel();galleryLoad=null;}
var options=CaptureGalleryAppearance();
galleryLayout=new GalleryLayout(galleryArt,options);
gallery.Reset(galleryLayout,galleryArt,kept);
gallery.StyleSurfaces(options,MaterialFor(MaterialSurface.Wall).Texture,MaterialFor(MaterialSurface.Ceiling).Texture,MaterialFor(MaterialSurface.Floor).Texture);
var frame=MaterialFor(MaterialSurface.Frame);
gallery.StyleFrames(frame.Color,frame.Texture,frame.Scale,frame.TilingKey);
gallery.StylePlaques(GalleryPlaqueOptions(true),GalleryPlaqueOptions(false));
gallery.SetShadow(EffectiveShadowDensity);
galleryRoute=CreateGalleryRoute();
RefreshCameraTimeline();
// Without a preload and outside Backrooms, preparation ends here. Otherwise the camera moves to
// the opening time and the photo under it is loaded.
if(!preloadOpeningPhoto && !options.UseBackrooms)return true;
double openingTime=galleryRoute.OpeningStart;
cameraTimeline.Move(gallery,openingTime,cameraTimeline.ClipTime(openingTime,3),true,false,true);
int opening=galleryRoute.At(openingTime).Index;
var photo=await galleryLoader(sequence[opening],job.Token);
job.Token.ThrowIfCancellationRequested();
await gallery.PrepareObjectAsync(opening,photo);
job.Token.ThrowIfCancellationRequested();
if(disposed||paths!=sequence||!GalleryEnabled)return false;
gallery.SetPhoto(opening,photo);
return true;
}
catch(OperationCanceledException){return false;}
catch(Exception){if(!preloadOpeningPhoto)throw;return false;}
finally{if(ReferenceEquals(galleryPreparation,job))galleryPreparation=null;job.Dispose();}
}
}
}

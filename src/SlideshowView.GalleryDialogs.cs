/*
 * Runs the slideshow's gallery dialogs: the backrooms model chooser, the surface texture chooser
 * and the camera timeline editor. Each handler keeps a reference to the current paths array as its
 * sequence before awaiting. After the await, it drops the result if the view was disposed or paths
 * now points to a different array. Accepted changes are applied to shared fields, and the gallery
 * is then rebuilt through StartGalleryCore. That call takes a function that picks the start time
 * on the new route.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        async void ChooseBackrooms(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Window window = System.Windows.Window.GetWindow(this);
            if (window == null || paths.Length == 0) return;
            Pause();
            string[] sequence = paths;
            // Cached artworks are reused only when preparedPaths is the same array instance as
            // paths; otherwise they are read on a worker thread, and ConfigureAwait(true) resumes
            // on the UI thread.
            GalleryArtwork[] picturesInGallery = preparedPaths == sequence
                ? galleryArt
                : await Task.Run(() => ReadGalleryArtworks(sequence)).ConfigureAwait(true);
            // The read can outlast a change of photos or a disposal, so the result is dropped
            // unless the same sequence is still shown with backrooms enabled.
            if (disposed || paths != sequence || !BackroomsEnabled) return;
            SlideshowGalleryAppearance settings = CaptureGalleryAppearance();
            BackroomsModel selected = BackroomsDialog.Choose(window, currentBackrooms,
                BackroomsLibrary,
                (model, scale) => BackroomsFramesAtHeight(picturesInGallery, settings, model, scale),
                model => GalleryLayout.BackroomsSupports(picturesInGallery, model),
                settings.Gap, settings.Height, settings.FloorLine, sequence,
                out BackroomsModel[] library, out double height);
            if (selected == null) return;
            // A tolerance of 0.001 keeps a returned height that equals the current one from
            // counting as an edit.
            if (Math.Abs(height - settings.Height) > 0.001)
            {
                galleryCeilingHeight.Value = height;
                ceilingHeightRefresh.Stop();
            }
            currentBackrooms = selected;
            SyncGalleryImageScale();
            // The library is compared by reference, so the change callback fires only when the
            // dialog hands back a different array.
            if (!object.ReferenceEquals(BackroomsLibrary, library))
            {
                BackroomsLibrary = library;
                if (backroomsLibraryChanged != null) backroomsLibraryChanged(library);
            }
            // The rebuilt gallery starts at time zero, whatever the earlier position was.
            await StartGalleryCore(route => 0, true, false).ConfigureAwait(true);
        }

        async void ChooseSurfaceMaterial(object sender, System.Windows.RoutedEventArgs e)
        {
            var surface = SelectedMaterial;
            var material = MaterialFor(surface);
            // Every surface except Frame asks for the chooser variant selected by true.
            var pair = await ChooseGalleryTexture(surface != MaterialSurface.Frame).ConfigureAwait(true);
            // If another material object was put on this surface during the dialog, the chosen
            // texture is discarded instead of being written to a stale object.
            if (pair == null || !object.ReferenceEquals(material, MaterialFor(surface))) return;
            material.Image = pair.Item1;
            material.Texture = pair.Item2;
            ShowSelectedMaterial();
            RefreshMaterial(surface);
        }

        async void UnloadSurfaceMaterials(object sender, System.Windows.RoutedEventArgs e)
        {
            if (applyingGallery) return;
            // Index 0 is skipped, so the first surface material keeps its texture.
            for (int index = 1; index < surfaceMaterials.Length; ++index) surfaceMaterials[index].Texture = null;
            // A running gallery restarts at its mapped current time; a gallery still being
            // prepared is rebuilt from zero.
            if (galleryActive) RestartGalleryKeepingTime(false);
            else if (galleryPreparation != null) await StartGalleryCore(route => 0, true, false).ConfigureAwait(true);
        }

        async Task EditCameraTimeline(GalleryCameraSetting setting)
        {
            // The editingCameraTimeline flag blocks a second editor while one is open.
            if (editingCameraTimeline || !GalleryEnabled || paths.Length == 0) return;
            editingCameraTimeline = true;
            Pause();
            string[] sequence = paths;
            try
            {
                if (openingGallery != null)
                    await openingGallery.ConfigureAwait(true);
                if (disposed || paths != sequence || !GalleryEnabled) return;
                if (galleryRoute == null && !await PrepareGallery(false).ConfigureAwait(true))
                    return;
                if (disposed || paths != sequence || !GalleryEnabled) return;
                GalleryRoute itinerary = galleryRoute;
                double opening = OpeningCard == null ? 0 : OpeningCard.Duration;
                double closingDuration = ClosingCard == null ? 0 : ClosingCard.Duration;
                // The route is offset by the opening card plus 3 seconds, less the route's
                // OpeningStart. Example: opening 4, OpeningStart 1 gives start 6; Duration 60
                // gives span 66; a closing card of 2 adds 7, for a total of 73.
                double start = opening > 0 ? opening + 3
                    - itinerary.OpeningStart : 0;
                double span = start + itinerary.Duration;
                double closing = closingDuration > 0 ? closingDuration + 5 : 0;
                double total = span + closing;
                if (total <= 0) return;
                // Playhead: total once ended. Route time less the remaining fade, floored at 0,
                // when no card shows. After the route when the final card shows. Otherwise the
                // opening card's elapsed time.
                double playhead = ended ? total : activeCard == null
                    ? Math.Max(0, start + galleryTime - galleryFadeRemaining) : finalCard
                    ? start + itinerary.Duration + CardElapsed : CardElapsed;
                System.Nullable<double> lastPreview = null;
                bool confirmed = false;
                try
                {
                    GalleryCameraKey[] keys = GalleryCameraTimelineDialog.Edit(
                        System.Windows.Window.GetWindow(this), setting, cameraKeys, total,
                        playhead, (page, value) =>
                            page.SamplePathTime(itinerary, value, opening, start, span),
                        edited => PreviewCameraKeys(edited), seconds =>
                        {
                            // Records the last previewed time so the finally block can settle the
                            // view there.
                            lastPreview = seconds;
                            SeekCameraTimeline(seconds, opening, start, start + itinerary.Duration, true);
                        }, cameraTimeline.ArtworkStops(), gallery.SetPreviewResolution,
                        CameraTimelineViewState, out GalleryTimelineViewState view);
                    if (view != null)
                    {
                        CameraTimelineViewState = view;
                        if (cameraTimelineViewStateChanged != null) cameraTimelineViewStateChanged(view);
                    }
                    if (keys == null) return;
                    SetCameraKeys(keys);
                    confirmed = true;
                }
                finally
                {
                    // Previews moved the timeline, so the stored keys are reapplied (new ones if
                    // confirmed) and the view seeks back to the last previewed time.
                    if (lastPreview.HasValue)
                    {
                        cameraTimeline.SetKeys(cameraKeys);
                        SeekCameraTimeline(lastPreview.Value, opening,
                            start, start + itinerary.Duration, confirmed);
                    }
                }
            }
            finally
            {
                // Runs on every exit, early returns included, to restore full preview resolution
                // and release the edit flag.
                gallery.SetPreviewResolution(1);
                editingCameraTimeline = false;
                if (cameraTimeline != null) cameraTimeline.SetKeys(cameraKeys);
                UpdateCameraLocks();
            }
        }

        async void RestartGalleryKeepingTime(bool keepPhotos)
        {
            if (applyingGallery || !galleryActive) return;
            GalleryRoute oldRoute = galleryRoute;
            double seconds = galleryTime;
            galleryKeepsPhotos = keepPhotos;
            // MapTime converts the old route's time into the equivalent time on the rebuilt route.
            await StartGalleryCore(route => route.MapTime(oldRoute, seconds), true, false).ConfigureAwait(true);
        }
    }
}

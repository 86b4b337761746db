/*
 * Navigates the slideshow sequence, rebuilds it when exclusions change, and keeps the gallery
 * panel in step with the settings. GoToEnd and Step move by plain index, or through the gallery
 * route's visit order when the gallery is on. RebuildSequence cancels any pending rebuild, stops
 * playback and clears the display. It then filters sourcePaths on a background task against the
 * excluded title and comment terms, and resumes at the image that was showing. The remaining
 * methods refresh gallery controls, restart the gallery after a layout change, and compute
 * backrooms frames at a trial ceiling height.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    public sealed partial class SlideshowView : Grid, IDisposable
    {
        // Saute à la dernière image ; en galerie, la visite va jusqu'au bout.
        internal async void GoToEnd()
        {
            // Ignored while a transition or rebuild is running (moving), or when no image is left.
            if (disposed || moving || paths.Length == 0) return;
            // Pausing first keeps the timer from moving on once the end has been reached.
            if (playing) TogglePause();
            if (GalleryEnabled)
            {
                // 1D seeks to the very end of the gallery timeline. Playback completes only if the
                // gallery is still active after the await.
                await SeekGallery(1D);
                if (galleryActive) CompletePlayback();
                return;
            }
            await DisplayAsync(paths.Length - 1, false, -1, false, false);
            // State may have changed during the await, for example by disposal, another move or a
            // restart of playback, so ended is set only if the last image really landed and
            // nothing else took over.
            if (disposed || ended || moving || playing || position < 0) return;
            ended = true;
            status.Text = L10n.T("Diaporama terminé.");
            UpdateControls();
        }

        // Avance ou recule d'une image, dans l'ordre de visite quand la galerie est active.
        private async void Step(int direction)
        {
            if (disposed || moving) return;
            // In the gallery, the step is taken in visit order: the current artwork's visit number
            // plus direction is mapped back to an artwork index. Without a route, direction is
            // added to the index.
            int target = GalleryEnabled && galleryRoute != null
                ? galleryRoute.ArtworkAtVisit(galleryRoute.VisitNumber(position) + direction)
                : position + direction;
            // Targets past either end are ignored, so stepping never wraps around.
            if (target < 0 || target >= paths.Length) return;
            if (GalleryEnabled) await StartGalleryAtArtwork(target);
            else await DisplayAsync(target, true, direction, false, false);
        }

        // Les exclusions ont changé : la séquence est refaite après un court délai.
        private async void RefreshExclusions()
        {
            // No rebuild while metadata options are being applied or during the first run.
            if (applyingMetadataOptions || firstRun) return;
            await RebuildSequence(false, true);
        }

        // Refait la liste des images en retirant les titres et commentaires exclus.
        private async Task RebuildSequence(bool opening, bool debounce = false)
        {
            if (disposed) return;
            // A newer rebuild cancels the older one, whose token then stops its filter or debounce
            // delay.
            filterRead?.Cancel();
            CancellationTokenSource job = new CancellationTokenSource();
            filterRead = job;
            timer.Stop();
            phase.Stop();
            LeaveGallery();
            ClearComment();
            ClearCard();
            FinishFade();
            // Captured before the display is cleared so the same image can be resumed after
            // filtering.
            string shown = CurrentPath;
            version++;
            ResetDecode();
            previous.Source = current.Source = null;
            // moving stays true for the whole rebuild, which blocks GoToEnd and Step.
            moving = filtering = true;
            UpdateControls();
            try
            {
                try
                {
                    // Rapid exclusion edits each restart the 250 ms wait, and only the last one
                    // goes on to filter.
                    if (debounce) await Task.Delay(250, job.Token);
                    string[] titles = fileTitleLabel.ExcludedTerms;
                    string[] comments = commentLabel.ExcludedTerms;
                    string[] allowed = sourcePaths;
                    status.Text = BackupUi.T("Vérification des exclusions…", "Checking exclusions…");
                    allowed = await Task.Run(() => sourcePaths.Where(path =>
                    {
                        job.Token.ThrowIfCancellationRequested();
                        // A path is kept only if its title matches no excluded title, its comment
                        // is not reported unavailable by NotAvailable, and the comment matches no
                        // excluded comment. Empty term lists skip the matching step.
                        if (titles.Length == 0 || !SlideshowMetadataLabel.Matches(fileTitleLabel.Read(path), titles))
                        {
                            if (!SlideshowGallery.NotAvailable(commentLabel.Read(path)))
                                return comments.Length == 0 || !SlideshowMetadataLabel.Matches(commentLabel.Read(path), comments);
                        }
                        return false;
                    }).ToArray(), job.Token);
                    // PlaceFirstAndLast reorders the kept paths using their comments.
                    allowed = await Task.Run(() => SlideshowGallery.PlaceFirstAndLast(allowed, commentLabel.Read), job.Token);
                    // A cancelled or disposed rebuild returns here without replacing paths.
                    if (disposed || job.IsCancellationRequested) return;
                    paths = allowed;
                    // -1 marks that no image is shown yet.
                    position = -1;
                    ended = false;
                    moving = filtering = false;
                    UpdateControls();
                    if (paths.Length == 0)
                    {
                        playing = false;
                        NotifyPlaying();
                        caption.Text = "";
                        status.Text = BackupUi.T("Aucune image après les exclusions.", "No images remain after exclusions.");
                        return;
                    }
                    if (opening)
                        await PlayOpening();
                    else if (GalleryEnabled)
                    {
                        // Resumes at the previously shown image if it survived filtering.
                        // Otherwise the gallery restarts at 0D, and the classic view falls back to
                        // index 0 through Math.Max.
                        int index = Array.IndexOf(paths, shown);
                        if (index < 0) await StartGallery(0D);
                        else await StartGalleryAtArtwork(index);
                    }
                    else
                        await DisplayAsync(Math.Max(0, Array.IndexOf(paths, shown)), false, 1, false, true);
                }
                catch (OperationCanceledException) { }
            }
            finally
            {
                // Cleared only if no newer rebuild has replaced this job.
                if (filterRead == job) filterRead = null;
                job.Dispose();
            }
        }

        // Met à jour le panneau de la galerie : rythme, pause, caméra, éclairage et options des coulisses.
        private void RefreshGalleryControls(TextBlock rate, string label, TextBlock pauseCaption, string pauseLabel, Expander galleryRhythm, Panel classic)
        {
            double beat = GalleryBeat(GalleryBpm);
            // A beat of zero means the speed is set by hand rather than taken from the BPM.
            bool manual = beat == 0D;
            string speed = !manual
                ? BackupUi.T("Auto (BPM)", "Auto (BPM)")
                : GallerySpeed.ToString(GallerySpeed < 1D ? "0.00" : "0.##") + "×";
            rate.Text = label + " · " + speed;
            pauseCaption.Text = manual ? pauseLabel : pauseLabel + " · " + beat.ToString("0.##", CultureInfo.CurrentCulture) + " s";
            galleryManualStop.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            galleryGuided.IsEnabled = GalleryEnabled;
            galleryAutoFraming.IsEnabled = GalleryEnabled;
            // The speed and manual stop can only be edited in manual mode.
            gallerySpeed.IsEnabled = galleryManualStop.IsEnabled = GalleryEnabled && manual;
            galleryDistance.IsEnabled = galleryDistanceBox.IsEnabled = galleryPanBox.IsEnabled = galleryTiltBox.IsEnabled = galleryDollyBox.IsEnabled = galleryTruckBox.IsEnabled = galleryPedestalBox.IsEnabled = GalleryEnabled;
            UpdateMetadataTypography();
            galleryPresentation.Visibility = galleryLighting.Visibility = gallerySpotFlicker.Visibility = galleryDimLighting.Visibility = galleryArtworkSpots.Visibility = galleryAdvancedSpots.Visibility = galleryTimecode.Visibility = galleryGuided.Visibility = galleryRhythm.Visibility = galleryOpticsControls.Visibility = ((UIElement)galleryDimAmbient.Parent).Visibility = GalleryEnabled ? Visibility.Visible : Visibility.Collapsed;
            backroomsButton.Visibility = BackroomsEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Changing Maximum can pull the slider's value down. The flag is raised around the
            // change so handlers can tell it came from here.
            updatingRoomSpacing = true;
            try
            {
                galleryGap.Maximum = BackroomsEnabled ? 1D : 3D;
            }
            finally
            {
                updatingRoomSpacing = false;
            }
            UpdateGalleryLightingAvailability();
            UpdateBackroomsBrightnessControl();
            gallerySpotFlicker.Content = BackroomsEnabled
                ? BackupUi.T("Scintillement des plafonniers", "Ceiling light flicker")
                : BackupUi.T("Scintillement des spots", "Wall spotlight flicker");
            backroomsWallSpotFlicker.Visibility = BackroomsEnabled ? Visibility.Visible : Visibility.Collapsed;
            backroomsMysteryShadow.Visibility = backroomsCamcorder.Visibility = ((UIElement)backroomsHandheldCamera.Parent).Visibility = BackroomsEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (BackroomsEnabled)
                galleryLighting.Visibility = Visibility.Collapsed;
            UpdateGalleryMaterialChoices();
            classic.Visibility = GalleryEnabled ? Visibility.Collapsed : Visibility.Visible;
            ShowSelectedMaterial();
            RefreshTimelineReadout();
        }

        // Un changement de disposition relance la galerie depuis le début, ou bascule de mode.
        private async void ChangeGalleryLayout(Action update)
        {
            update();
            SyncGalleryImageScale();
            // No restart while gallery settings are being applied or while a card is showing.
            if (applyingGallery || activeCard != null) return;
            // The route => 0D selector restarts the gallery from the beginning of the new layout.
            if (GalleryEnabled) await StartGalleryCore(route => 0D, true, false);
            else await DisplayGalleryFrom();
        }

        // Lit les œuvres de la séquence avec leurs titres, dimensions et commentaires.
        private GalleryArtwork[] ReadGalleryArtworks(string[] sequence)
        {
            // Reads with no cancellation, so the whole sequence is always processed.
            return GalleryArtwork.Read(sequence, ReadGalleryLabels, CancellationToken.None, GalleryDimensionsTitle, GalleryPhysicalSize, ReadGalleryComment);
        }

        // Cadres des coulisses calculés pour une hauteur de plafond donnée, sans toucher au réglage.
        private static Size[] BackroomsFramesAtHeight(GalleryArtwork[] picturesInGallery, SlideshowGalleryAppearance settings, BackroomsModel model, double height)
        {
            // The caller's settings object is changed only for the duration of the call.
            double ceiling = settings.CeilingHeight;
            settings.CeilingHeight = height;
            try
            {
                return GalleryLayout.BackroomsFrames(picturesInGallery, settings, model);
            }
            finally
            {
                // Restored in finally so the original height comes back even if BackroomsFrames
                // throws.
                settings.CeilingHeight = ceiling;
            }
        }
    }
}

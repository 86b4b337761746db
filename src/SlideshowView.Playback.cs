/*
 * Runs slideshow playback: it builds option controls, loads each slide as a frozen bitmap (a video
 * frame, the first image of a .cbz archive, a vector preview or a decoded photo), keeps one image
 * prefetched ahead, shows opening and closing title cards, and crossfades between images while
 * applying per-image motion. A dispatcher timer drives Tick, which advances cards, the gallery
 * route, fades and intervals, then schedules the next tick. Shared state includes position, the
 * prefetched task and its index, the decoding token source, the moving flag that blocks reentrant
 * navigation, and version. StartFromBeginning and Dispose bump version, so any image load still
 * awaited from before is discarded when it completes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;

namespace ExplorateurPlus {
public sealed partial class SlideshowView : Grid, IDisposable {
 /// <summary>
 /// Builds a duration picker whose items run from first to last, each divided by scale. For
 /// example, TimeChoice(5, 30) offers 0.5 to 3.0 seconds in 0.1-second steps, and SelectedValue is
 /// the Seconds double.
 /// </summary>
 private static ComboBox TimeChoice(int first, int last, double scale = 10) => new ComboBox {
  ItemsSource = Enumerable.Range(first, last - first + 1).Select(n => new TimeOption { Seconds = n / scale }).ToArray(),
  DisplayMemberPath = "Label", SelectedValuePath = "Seconds", Width = 90, Margin = new Thickness(5, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center
 };
 private static void AddBox(Panel row, string label, TextBox box) {
  var stack = new StackPanel { Orientation = Orientation.Horizontal }; stack.Children.Add(new TextBlock { Text = L10n.T(label), VerticalAlignment = VerticalAlignment.Center }); stack.Children.Add(box); row.Children.Add(stack);
 }
 /// <summary>
 /// The BPM label doubles as a drag handle. The locals below are captured by the handlers, so each
 /// label keeps its own drag state.
 /// </summary>
 private void AddBpm(Panel row) {
  var stack = new StackPanel { Orientation = Orientation.Horizontal };
  var label = new TextBlock { Text = L10n.T("BPM"), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeWE,
   Padding = new Thickness(4, 2, 0, 2), Background = Brushes.Transparent, TextDecorations = TextDecorations.Underline };
  HelpTips.Tip(label, "Faites glisser BPM vers la droite pour accélérer ou vers la gauche pour ralentir. Maintenez Maj pour un réglage par dixièmes.", "Drag BPM right to speed up or left to slow down. Hold Shift to adjust in tenths.", 420);
  double startX = 0, startBpm = 60; bool dragging = false;
  // Pressing the label switches DurationMode to index 1 when BpmMode is false. It captures the
  // mouse so that moves outside the label still adjust the value.
  label.MouseLeftButtonDown += (_, e) => { if (!BpmMode) DurationMode.SelectedIndex = 1; dragging = true; startX = e.GetPosition(this).X; startBpm = Bpm; label.CaptureMouse(); e.Handled = true; };
  // A coarse drag changes BPM by 1 for every 2 pixels: 30 px right from 60 gives 75. With Shift
  // held, each 2 pixels adds 0.1: Round(30 / 2) * 0.1 = 1.5, giving 61.5.
  label.MouseMove += (_, e) => { if (!dragging) return; double delta = e.GetPosition(this).X - startX; bool fine = (Keyboard.Modifiers & ModifierKeys.Shift) != 0; Bpm = fine ? startBpm + Math.Round(delta / 2) * 0.1 : Math.Round(startBpm + delta / 2); };
  MouseButtonEventHandler stop = (_, e) => { if (!dragging) return; dragging = false; label.ReleaseMouseCapture(); };
  // Losing capture also ends the drag, for example when another element takes the mouse, so later
  // moves no longer change BPM.
  label.MouseLeftButtonUp += stop; label.LostMouseCapture += (_, e) => dragging = false;
  stack.Children.Add(label); stack.Children.Add(BpmBox); row.Children.Add(stack);
 }
 private void UpdateIntervalChoice() {
  // In BPM mode the list holds a single entry equal to Beat, so the disabled picker shows the beat
  // length. Otherwise the manual list and its saved selection come back.
  if (BpmMode) { var item = new TimeOption { Seconds = Beat }; IntervalChoice.ItemsSource = new[] { item }; IntervalChoice.SelectedItem = item; return; }
  IntervalChoice.ItemsSource = manualIntervals; IntervalChoice.SelectedValue = manualInterval;
 }
 private void UpdateDurationMode() {
  IntervalChoice.IsEnabled = !BpmMode; BpmBox.IsEnabled = BpmMode; UpdateIntervalChoice();
  // The notice appears only for BPM mode combined with a Ken Burns or mixed transition. Otherwise
  // null is passed.
  ShowMessage(BpmMode && (Transition == TransitionKenBurns || Transition == TransitionMixed) ? L10n.T("Mode BPM : l’effet Ken Burns est désactivé, les images s’enchaînent en fondu.") : null);
 }
 internal bool ShadowEnabled => shadowBox.IsChecked == true;
 internal int ShadowDensity => (int)shadowDensity.Value;
 internal int EffectiveShadowDensity => ShadowEnabled ? ShadowDensity : 0;
 internal bool ShadowHasFocus => shadowBox.IsKeyboardFocusWithin || shadowDensity.IsKeyboardFocusWithin;
 /// <summary>
 /// A null density falls back to 65. The density is assigned before the checkbox state.
 /// </summary>
 internal void SetShadow(bool enabled, int? density) { shadowDensity.Value = density ?? 65; shadowBox.IsChecked = enabled; }
 /// <summary>
 /// Rebuilds motion for the shown image and drops the outgoing image's motion when the transition
 /// no longer uses motion. It then reapplies the transforms and reschedules the timer.
 /// </summary>
 private void RefreshKenBurns() {
  currentMotion = current.Source == null ? null : NewMotion();
  if (MotionTransition != TransitionKenBurns && MotionTransition != TransitionMixed) previousMotion = null;
  ApplyMotion(); ScheduleTick();
 }
 private static void AddChoice(Panel row, string label, string english, ComboBox choice) {
  string text = BackupUi.T(label, english);
  var stack = new StackPanel { Orientation = Orientation.Horizontal };
  stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
  // The combobox receives the same text as its automation name, so assistive tools announce it by
  // its label.
  stack.Children.Add(choice); row.Children.Add(stack); System.Windows.Automation.AutomationProperties.SetName(choice, text);
 }
 private Task<BitmapSource> ReadAsync(string path, CancellationToken token) => ReadPhotoAsync(path, token, 4096);
 /// <summary>
 /// Reads the whole file into memory, then tries a video frame for .mp4 and .mov files. For .cbz
 /// files it swaps the bytes for the first image entry, and finally decodes the bytes into a frozen
 /// BitmapImage.
 /// </summary>
 private async Task<BitmapSource> ReadPhotoAsync(string path, CancellationToken token, int maxPixels) {
  using var timing = ExplorateurPlus.PerformanceTrace.Line("slideshowphoto", path);
  byte[] bytes;
  // FileShare.ReadWrite allows reading files that another process still has open for writing.
  using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.Asynchronous))
  using (var memory = new MemoryStream((int)Math.Min(input.Length, 128L << 20))) {
   await input.CopyToAsync(memory, 65536, token).ConfigureAwait(false);
   bytes = memory.ToArray();
  }
  if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)) {
   var storageFile = await StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
   var frame = await VideoThumbnailHelper.LoadFrameAsync(storageFile).ConfigureAwait(false);
   if (frame != null) return frame;
  }
  if (path.EndsWith(".cbz", StringComparison.OrdinalIgnoreCase)) {
   // Keeps only non-empty entries whose names pass IsImage, sorted case-insensitively by full
   // path, so the first page in name order becomes the slide.
   var entries = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read).Entries.Where(entry => entry.Length > 0 && SlideshowCatalog.IsImage(entry.FullName)).OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase).ToArray();
   // An archive without images throws. DisplayAsync and BeginAsync catch this and leave the slide
   // unchanged.
   if (entries.Length == 0) throw new InvalidDataException();
   using var entryStream = entries[0].Open(); await Task.Yield(); using var entryMemory = new MemoryStream((int)entries[0].Length); await entryStream.CopyToAsync(entryMemory, 65536, token).ConfigureAwait(false); bytes = entryMemory.ToArray();
  }
  // Checking the token before decoding avoids decoding an image whose load was already cancelled
  // by ResetDecode.
  token.ThrowIfCancellationRequested();
  return await App.Create(() => {
   var image = new BitmapImage();
   using (var memory = new MemoryStream(bytes)) {
    // OnLoad makes EndInit read the whole stream, so the memory stream can be disposed right
    // after. Freeze makes the bitmap usable from other threads.
    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = memory; image.EndInit();
   }
   image.Freeze(); return image;
  });
 }
 /// <summary>
 /// Cancels every load tied to the old token and starts a new source. Clearing prefetched and
 /// prefetchIndex stops DisplayAsync from reusing a cancelled task.
 /// </summary>
 private void ResetDecode() { decoding.Cancel(); decoding.Dispose(); decoding = new CancellationTokenSource(); prefetched = null; prefetchIndex = -1; }
 /// <summary>
 /// Starts loading only the next path, without awaiting it. DisplayAsync picks the task up when
 /// that index is shown. Nothing is prefetched after the last image.
 /// </summary>
 private void Prefetch() {
  ResetDecode(); if (position + 1 >= paths.Length || disposed) return;
  prefetchIndex = position + 1; prefetched = Load(paths[prefetchIndex], decoding.Token);
 }
 /// <summary>
 /// Chooses the loader by file type: a video frame first, then a vector preview through
 /// SlideshowSvg, otherwise ReadAsync. The vector branch does not receive the token.
 /// </summary>
 private async Task<BitmapSource> Load(string path, CancellationToken token) {
  using var timing = ExplorateurPlus.PerformanceTrace.Line("slideshowfull", path);
  if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)) {
   var storageFile = await StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
   var frame = await VideoThumbnailHelper.LoadFrameAsync(storageFile).ConfigureAwait(false);
   if (frame != null) return frame;
  }
  return SlideshowCatalog.IsVector(path) ? (BitmapSource)await SlideshowSvg.LoadPreview(path).ConfigureAwait(false)
   : await ReadAsync(path, token);
 }
 public async Task BeginAsync() {
  // The first run begins: from now on a change of options rebuilds the sequence or restarts the tour.
  firstRun = false;
  if (disposed || paths.Length == 0) return;
  // The first image is registered as the prefetch for index 0 and then awaited, the same path
  // DisplayAsync uses.
  moving = true; UpdateControls(); ClearCard(); ResetDecode(); position = 0; prefetchIndex = 0; prefetched = Load(paths[0], decoding.Token);
  previous.Source = null; current.Source = null; caption.Text = ""; FinishFade();
  using var timing = ExplorateurPlus.PerformanceTrace.Line("slideshow", "first");
  // If version changes while the load is awaited, the check below drops the result.
  int started = version;
  phase.Restart(); var source = ExplorateurPlus.PerformanceTrace.Line("slideshow", "source");
  // A cancellation returns without refreshing the controls. Any other failure leaves the screen
  // blank but re-enables the controls.
  try { current.Source = await prefetched; }
  catch (OperationCanceledException) { moving = false; return; }
  catch (Exception) { moving = false; UpdateControls(); return; }
  finally { source.Dispose(); }
  if (disposed || started != version) { moving = false; return; }
  var effect = ExplorateurPlus.PerformanceTrace.Line("slideshow", "effects"); currentMotion = NewMotion(); ApplyMotion();
  await CaptionAsync(paths[position]); effect.Dispose();
  moving = false;
  // While paused, phase is stopped so the display interval does not run down.
  if (!playing) phase.Stop();
  timer.Start();
  UpdateControls();
 }
 private async Task PlayOpening() {
  BeginCard(OpeningCard, false);
  // The wait uses the decoding token, so ResetDecode or Dispose ends it early, and no Tick
  // follows.
  try { await Task.Delay(TimeSpan.FromSeconds(OpeningCard.Duration), decoding.Token); }
  catch (OperationCanceledException) { return; }
  if (!disposed && playing) Tick();
 }
 private void BeginCard(SlideshowTitle card, bool isFinal) {
  galleryEnding = isFinal && galleryActive;
  if (galleryEnding) {
   bool opens = OpeningCard != null && OpeningCard.Duration > 0;
   // In a gallery ending, the picture lasts the route duration plus (3 − OpeningStart) when an
   // opening card plays. For example, 40 s with OpeningStart 1 gives 42 s.
   closingGalleryPictureSeconds = galleryRoute.Duration + (opens ? 3 - galleryRoute.OpeningStart : 0);
  } else LeaveGallery();
  ClearComment(); FinishFade(); current.Source = null; previous.Source = null;
  activeCard = card; cardSeekOffset = 0; finalCard = isFinal;
  caption.Text = isFinal ? BackupUi.T("Fin", "Ending") : BackupUi.T("Titre", "Title"); phase.Restart();
  if (!playing) phase.Stop();
  RenderActiveCard(0);
  // While an opening card shows, the first image or the gallery is prepared in the background, and
  // Tick holds the card until it is ready.
  if (!isFinal) {
   if (GalleryEnabled) openingGallery = PrepareGallery(true);
   else { ResetDecode(); prefetchIndex = 0; prefetched = Load(paths[0], decoding.Token); }
  }
  UpdateControls(); ScheduleTick();
 }
 /// <summary>
 /// A gallery ending adds 5 s to the card, for example 4 s becomes 9 s. RenderActiveCard leaves the
 /// gallery once 5 s have passed.
 /// </summary>
 private double ActiveCardDuration => activeCard.Duration + (galleryEnding ? 5 : 0);
 private void RenderActiveCard(double seconds) {
  if (!galleryEnding) { cardView.Render(activeCard, seconds); return; }
  if (galleryActive && seconds >= 5) LeaveGallery();
  cardView.RenderGalleryEnding(activeCard, seconds);
 }
 private void ClearCard() { activeCard = null; cardSeekOffset = 0; galleryEnding = false; cardView.Render(null, 0); }

 private async void Seek() {
  if (moving || disposed || paths.Length == 0) return;
  // In the gallery the progress value is turned into a fraction: with 10 paths, 2.5 gives 0.25.
  // Otherwise the image at position is shown again, or the show begins when no image has been
  // shown yet.
  if (galleryActive) await SeekGallery(progress.Value / paths.Length);
  else if (position == -1) await BeginAsync(); else await DisplayAsync(position, false, 1, fallbackBackward: true);
 }

 private async Task DisplayAsync(int index, bool transition, int direction, bool fromBlack = false, bool fallbackBackward = false) {
  if (moving) return;
  if (activeCard != null) { ClearCard(); FinishFade(); }
  // Setting moving before the await makes Tick, Seek and Move ignore input until the image
  // arrives. start captures version for the staleness check.
  position=index; moving=true; int start=version; FinishFade(); UpdateControls();
  BitmapSource source;
  // The prefetched task is reused only when it was started for this exact index.
  try { source = await (index == prefetchIndex && prefetched != null ? prefetched : Load(paths[index], decoding.Token)); }
  catch (OperationCanceledException) { moving = false; return; }
  catch (Exception) { moving = false; UpdateControls(); return; }
  if (disposed || start != version) { moving = false; return; } Prefetch(); // one image ahead
  // A crossfade needs a requested transition, a positive fade time, and an outgoing image or
  // fromBlack. The previous layer keeps the current transform so the fade starts where the motion
  // was.
  if (transition && transitionSeconds > 0 && (current.Source != null || fromBlack)) {
   previous.Source=current.Source; previous.RenderTransform=current.RenderTransform; previousMotion=currentMotion;
   current.Source=source; currentMotion=NewMotion(); fading=true; currentLayer.Opacity=0;
  } else {
   current.Source=source; currentMotion=NewMotion(); previous.Source=null;
  }
  ApplyMotion(); phase.Restart();
  // moving is cleared before the caption is awaited, so the controls work again while the caption
  // loads.
  var commentTask=CaptionAsync(paths[index]); moving=false; UpdateControls();
  await commentTask;
  if (!playing) phase.Stop(); else ScheduleTick();
 }
 private void FinishFade() {
  if (!fading) return; currentLayer.Opacity = 1; previous.Source = null; fading = false; previousMotion = null;
  previous.RenderTransform = null;
 }
 /// <summary>
 /// Motion spans the interval plus two fades, so it covers both the fade-in and the fade-out: a 5 s
 /// interval with 1 s fades gives 7 s. Its clock runs only while playing.
 /// </summary>
 private Motion NewMotion() { var m = CreateMotion(MotionSeed, position, MotionTransition, EffectiveInterval + 2 * EffectiveFade); if (m != null && playing) m.Clock.Start(); return m; }
 private static void Apply(Image image, Motion m) {
  var frame = image.Parent as FrameworkElement;
  // Without a FrameworkElement parent there is no frame size, so the transform is cleared.
  image.RenderTransform = m == null || frame == null ? null : SlideshowPhotoStyle.PhotoMotion(image, m, m.Clock.Elapsed.TotalSeconds, frame.ActualWidth, frame.ActualHeight);
 }
 private void ApplyMotion() { Apply(current, currentMotion); Apply(previous, fading ? previousMotion : null); }
 private void ScheduleTick() {
  // && binds tighter than ||, so the last condition returns only when no image and no card are
  // shown.
  if (disposed || moving || !playing || draggingProgress || position < 0 && activeCard == null) return;
  // Cards and the gallery animate continuously and tick every 20 ms.
  if (activeCard != null || galleryActive) { timer.Interval = TimeSpan.FromMilliseconds(20); timer.Start(); return; }
  double left = (fading ? transitionSeconds : EffectiveInterval) - phase.Elapsed.TotalSeconds;
  // Waits until the phase ends, but at most one frame: 16 ms while fading or moving, 33 ms
  // otherwise, with a 1 ms floor. With a 5 s interval and 4.99 s elapsed, it waits 0.01 s.
  timer.Interval = TimeSpan.FromSeconds(Math.Max(.001,Math.Min(fading||currentMotion!=null?.016:.033,left))); timer.Start();
 }
 private void Tick() {
  if (!playing || moving || disposed || draggingProgress) return;
  if (activeCard != null) {
   double elapsed = CardElapsed;
   // An opening card waits for the first image, or for the gallery when it is enabled. Meanwhile
   // it stops 0.18 s before its end instead of finishing.
   bool waiting = !finalCard && (GalleryEnabled ? openingGallery != null && !openingGallery.IsCompleted : (prefetchIndex == 0 && prefetched != null && !prefetched.IsCompleted));
   if (waiting || elapsed < ActiveCardDuration) {
    double shown = waiting ? Math.Min(elapsed, activeCard.Duration - .18) : elapsed;
    RenderActiveCard(shown); RefreshTimelineReadout(); return;
   }
   if (finalCard) { if (galleryEnding) LeaveGallery(); ClearCard(); CompletePlayback(); return; }
   if (GalleryEnabled) { StartGalleryCore(route => route.OpeningStart, false, true); return; }
   DisplayAsync(0, true, 1, true);
   return;
  }
  if (galleryActive) { TickGallery(); return; }
  if (currentMotion!=null||previousMotion!=null) ApplyMotion();
  // Opacity follows the elapsed share of the fade. At the end phase restarts, so the display
  // interval counts from the end of the fade.
  if (fading) { double progress=Math.Min(1,phase.Elapsed.TotalSeconds/transitionSeconds); currentLayer.Opacity=progress; if(progress>=1){FinishFade();phase.Restart();}}
  else if (phase.Elapsed.TotalSeconds >= EffectiveInterval) {
   if (position + 1 >= paths.Length && Loop && paths.Length > 1) { DisplayAsync(0, true, 1); return; } // Loop: end fades back to the start.
   // At the last image a closing card with content plays. Otherwise playback completes, and
   // earlier images step forward.
   if (position + 1 >= paths.Length) { if (ClosingCard != null && ClosingCard.HasContent) { BeginCard(ClosingCard, true); return; } CompletePlayback(); } else Move(1);
  }
  UpdateProgress(); ScheduleTick();
 }
 private void CompletePlayback() {
  // Setting ended makes the next TogglePause restart from the beginning.
  timer.Stop(); phase.Stop(); if (currentMotion != null) currentMotion.Clock.Stop();
  playing = false; ended = true; NotifyPlaying();
  status.Text = L10n.T("Diaporama terminé."); UpdateControls();
 }
 private void UpdateProgress() {
  // updatingProgress stays raised while Value is assigned here.
  if (moving || draggingProgress) return; updatingProgress = true; progress.Maximum = paths.Length;
  if (ended || activeCard != null && finalCard) progress.Value = paths.Length;
  else if (position < 0 || activeCard != null) progress.Value = 0;
  else if (galleryActive) progress.Value = paths.Length * GalleryFraction;
  else { double elapsed = phase.Elapsed.TotalSeconds + (fading ? 0 : progressFadeSeconds); progress.Value = position + Math.Min(1, elapsed / (EffectiveInterval + progressFadeSeconds)); }
  updatingProgress = false;
  RefreshTimelineReadout();
 }
 internal async void StartFromBeginning() {
  if (moving) return;
  // Bumping version makes any load still awaited discard its result. ResetDecode also cancels it.
  version++; timer.Stop(); if (playing) phase.Stop(); ResetDecode();
  ClearCard(); caption.Text = ""; previous.Source = null; current.Source = null; FinishFade(); position = -1;
  LeaveGallery(); ClearComment();
  ended = false; playing = true; NotifyPlaying();
  if (OpeningCard != null && OpeningCard.HasContent) { await PlayOpening(); return; }
  if (GalleryEnabled) await StartGalleryCore(route => 0, true);
  else await DisplayAsync(0, true, 1);
 }
 /// <summary>
 /// Resolves navigation in order: from a card to the first image, within the gallery, into the
 /// gallery before any image, then by target index. Going back before the start shows the opening
 /// card over image 0. Going past the end plays the closing card or, with Loop, wraps around. Other
 /// out-of-range targets are ignored.
 /// </summary>
 public async void Move(int direction) { if (activeCard != null) { await DisplayAsync(0, true, Math.Max(1, direction)); return; } if (galleryActive) { await MoveGallery(direction); return; } if (position < 0 && GalleryEnabled && (openingGallery == null || openingGallery.IsCompleted)) { await MoveGalleryTo(direction >= 0 ? GalleryRoute.FichesStart : GalleryRoute.TourEnd, direction); return; } if (position < 0 || galleryActive) await DisplayAsync(0, true, direction, true); else { int target=position+direction; if(OpeningCard!=null && OpeningCard.HasContent && direction<0 && target<0) { await DisplayAsync(0,false,direction,fallbackBackward:true); BeginCard(OpeningCard,false); } else if(ClosingCard!=null && ClosingCard.HasContent && direction>0 && target>=paths.Length) { BeginCard(ClosingCard,true); } else if(Loop && target >= paths.Length) await DisplayAsync(0, true, 1); else if (Loop && target < 0) await DisplayAsync(paths.Length - 1, ShouldAnimateTransition(direction, target, false, position == 0 && paths.Length > 1), direction, false, direction < 0 && position == 0); else if (target < 0 || target >= paths.Length) return; else await DisplayAsync(target, ShouldAnimateTransition(direction, target, false, position == 0 && paths.Length > 1), direction, false, direction < 0 && position == 0); } }
 public void TogglePause() {
  if (disposed) return; if (ended) { StartFromBeginning(); return; }
  // Motion clocks are paused together with phase, so the image motion and the interval freeze at
  // the same point.
  playing = !playing; foreach (var m in new[] { currentMotion,previousMotion }) if (m != null) { if (playing) m.Clock.Start(); else m.Clock.Stop(); }
  if (playing) { phase.Start(); ScheduleTick(); } else { phase.Stop(); timer.Stop(); }
  status.Text = L10n.T(playing ? "Diaporama en cours · Échap pour quitter." : "Diaporama en pause.");
  UpdateControls(); NotifyPlaying();
 }
 private void UpdateControls() {
  // The brush reference is compared so the play button is rebuilt only when the playing state
  // changes.
  if (!ReferenceEquals(play.Background, playing ? pauseBrush : playBrush)) UpdatePlayButton();
  // In the gallery, the enabled state of the back and next buttons follows the route's visit
  // number instead of the raw position.
  int visited=GalleryEnabled&&galleryRoute!=null?galleryRoute.VisitNumber(position):position;
  back.IsEnabled = !moving && visited > 0; next.IsEnabled = !moving && visited + 1 < paths.Length;
  start.IsEnabled = end.IsEnabled = !moving && paths.Length != 0; progress.IsEnabled = !filtering && paths.Length != 0; UpdateProgress();
 }
 private void UpdatePlayButton() {
  play.Content = BackupUi.T(playing ? "⏸ Pause" : "▶ Lire", playing ? "⏸ Pause" : "▶ Play");
  play.Background = playing ? pauseBrush : playBrush; play.Foreground = Brushes.White;
  HelpTips.Tip(play, playing ? "Met le diaporama et la musique en pause · Espace" : "Lance ou reprend la lecture. À la fin du parcours, repart du début · Espace. Clic droit : lire l’animation dans le mini lecteur 280p", playing ? "Pauses the slideshow and music · Space" : "Starts or resumes playback. At the end, starts again from the beginning · Space. Right-click: play the animation in the 280p mini player", 420);
 }
 public void Dispose() {
  // A repeated call returns at once. Bumping version makes any pending load drop its result.
  if (disposed) return; disposed = true; ++version; timer.Stop(); menuIdle.Stop(); phase.Stop();
  LeaveGallery(); ClearComment();
  if (filterRead != null) filterRead.Cancel(); decoding.Cancel(); decoding.Dispose(); prefetched = null; current.Source = null; previous.Source = null;
 }
 internal bool MetadataSingleLine => singleMetadataLine.IsChecked == true;
 internal System.Windows.Controls.Panel CommentControls { get; private set; }
 internal SlideshowCommentOptions CommentOptions => commentLabel.Capture();
 internal SlideshowCommentOptions FileTitleOptions => fileTitleLabel.Capture();
 internal SlideshowCommentOptions GalleryPlaqueOptions(bool title) {
  var options = title ? FileTitleOptions : CommentOptions;
  // When directoryPlaqueRoot is set, the returned options are marked enabled whatever the captured
  // setting.
  if (directoryPlaqueRoot != null) options.Enabled = true; return options;
 }

}
}

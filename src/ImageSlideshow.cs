/*
 * Runs one resizable slideshow window for a set of image files. It ties a SlideshowView to the
 * saved preferences, a music player, the opening and closing card editors, saved profiles and MP4
 * export. Show builds everything as closures over shared locals (music tracks and index, title and
 * ending cards, video folder, resolution), so the capture, apply, export and close handlers all
 * see the same live values. Changes go back to the LocalStore; failures are either reported
 * through the status callback or ignored. Export builds a job from the view, confirms it, asks for
 * a folder, then RecordWithProgress records it in a progress window with cancel and a finish-time
 * estimate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ExplorateurPlus
{
/// <summary>
/// Tracks at most one slideshow window at a time. IsOpen and View describe that window until its
/// Closed handler clears them.
/// </summary>
public sealed class ImageSlideshow : IDisposable
{
    readonly System.Windows.Window owner;
    readonly LocalStore store;
    readonly System.Action<string> status;
    /// <summary>
    /// restoreState and restoreResize hold the window state and resize mode saved when
    /// ToggleFullScreen enters full screen. They are read back when it leaves, so only the latest
    /// entry is remembered.
    /// </summary>
    System.Windows.Window window; WindowState restoreState; ResizeMode restoreResize;
    public SlideshowView View { get; private set; }
    public bool IsOpen { get { return window != null; } }
    public ImageSlideshow(System.Windows.Window parent, LocalStore personal, System.Action<string> report){ owner=parent; store=personal; status=report; }
    /// <summary>
    /// Opens the editor for the closing card when ending is true, otherwise the opening card. It is
    /// seeded with that card's saved editor placement. The placement reported back is saved even
    /// when the editor returns no card.
    /// </summary>
    SlideshowTitle EditCard(System.Windows.Window owner, SlideshowTitle card, bool ending, bool help)
    {
        var preferences = store.Read();
        SavedWindowBounds placement = ending ? preferences.SlideshowClosingCardWindow : preferences.SlideshowOpeningCardWindow;
        SavedWindowBounds lastPlacement;
        var result = SlideshowCardEditor.Edit(owner, card, ending, help, placement, out lastPlacement);
        // A null placement leaves the preferences untouched. A save failure is only shown through
        // status and is never thrown.
        if (lastPlacement != null)
        {
            try { store.UpdateSession(p => { if (ending) p.SlideshowClosingCardWindow = lastPlacement; else p.SlideshowOpeningCardWindow = lastPlacement; }); }
            catch (Exception ex) { status(L10n.T("Réglages du diaporama non enregistrés : ") + ex.Message); }
        }
        return result;
    }
    public void Show(string[] files) { Show(files, null); }
    /// <summary>
    /// launchFolder always reaches the view, but it becomes the plaque root only when showPlaques
    /// is true; otherwise plaqueRoot is null.
    /// </summary>
    internal void Show(string[] files, string launchFolder, bool showPlaques = false)
    {
        var plaqueRoot = showPlaques ? launchFolder : null;
        // Any open slideshow is closed first, keeping one window. A null or empty file list
        // therefore just closes the current slideshow.
        Close(); if (files == null || files.Length == 0) return;
        var settings = store.Read();
        // Defaults are a width of at most 1000 and a height of at most 760, both capped by the
        // work area. Saved bounds restored below replace them.
        var dialog = Ui.Dialog(owner, L10n.T("Diaporama intégré"), Math.Min(1000, SystemParameters.WorkArea.Width));
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.Height = Math.Min(760, SystemParameters.WorkArea.Height);
        dialog.ResizeMode = ResizeMode.CanResize;
        dialog.MinWidth = 640;
        dialog.MinHeight = 360;
        dialog.Icon = AppAssets.Icon;
        SavedWindowBounds.Restore(dialog, settings.SlideshowWindow);
        var musicFolder = settings.SlideshowMusicFolder;
        var musicTracks = SlideshowMusic.PersonalTracks(settings.SlideshowMusicTracks, settings.SlideshowMusicTrack);
        var videoResolution = SlideshowVideo.NormalizeResolution(settings.SlideshowMp4ResolutionHeight);
        // A missing stored audio choice falls back to fresh default options, so mp4Audio is never
        // null afterwards.
        var mp4Audio = settings.SlideshowMp4Audio == null ? null : settings.SlideshowMp4Audio.Copy();
        if (mp4Audio == null) mp4Audio = new SlideshowMp4AudioOptions();
        var videoFolder = settings.SlideshowVideoFolder;
        // Set while a profile is being applied, so the music selection handler ignores the
        // selection changes that apply makes itself.
        bool loadingProfile = false;
        var personalComments = ItemComments.AllPersonal(settings);
        // Builds a case-insensitive lookup from item path to its personal "System.Title" values,
        // skipping null items, empty paths and null values. A missing path yields an empty
        // sequence, so the title callback below falls back to the file's native title.
        var personalTitles = settings.Items.Where(item => item != null && !string.IsNullOrEmpty(item.Path)).SelectMany(item => item.Values.Where(value => value != null && value.Key == "System.Title").Select(value => new { item.Path, value.Value })).ToLookup(item => item.Path, item => item.Value, StringComparer.OrdinalIgnoreCase);
        var physicalSizes = SlideshowArtworkDimensions.Read(settings);
        // The callbacks prefer personal comments and titles over native file properties. The size
        // callback returns null for paths with no recorded size, and gallery pause defaults to 2
        // when unset.
        var view = new SlideshowView(files, settings.SlideshowIntervalSeconds, settings.SlideshowFadeSeconds,
            () => dialog.Close(), null, settings.SlideshowTransitionMode, settings.SlideshowBpmMode,
            settings.SlideshowBpm, settings.SlideshowLoop, settings.SlideshowComments,
            path => personalComments.TryGetValue(path, out var value) ? value : NativeProperties.Single(path, "System.Comment"),
            settings.SlideshowFileTitle,
            path => personalTitles[path].FirstOrDefault() ?? NativeProperties.Single(path, "System.Title"),
            settings.SlideshowMetadataSingleLine, settings.SlideshowShadow, settings.SlideshowShadowDensity,
            settings.SlideshowMenuLocked, settings.SlideshowGallery, settings.SlideshowGallerySpeed,
            settings.SlideshowGalleryGuided, settings.SlideshowGalleryPause ?? 2, settings.SlideshowGalleryAppearance,
            settings.SlideshowGalleryBpm, settings.SlideshowAutoplay, plaqueRoot, launchFolder,
            path => physicalSizes.TryGetValue(path, out var size) ? (Size?)size : null);
        view.BackroomsLibrary = settings.SlideshowBackroomsLibrary;
        // Library and camera timeline changes are stored as soon as they happen. A failed save
        // only posts a status message.
        view.BackroomsLibraryChanged += models => { try { store.UpdateSession(p => p.SlideshowBackroomsLibrary = models); } catch (Exception ex) { status(L10n.T("Réglages du diaporama non enregistrés : ") + ex.Message); } };
        view.CameraTimelineViewState = settings.SlideshowCameraTimelineView;
        view.CameraTimelineViewStateChanged += placement => { try { store.UpdateSession(p => p.SlideshowCameraTimelineView = placement); } catch (Exception ex) { status(L10n.T("Réglages du diaporama non enregistrés : ") + ex.Message); } };
        // The fields are set before the window is shown, so IsOpen is true from here on.
        window = dialog; View = view; dialog.Content = view;
        // Focus the media surface on launch.
        System.Windows.Input.FocusManager.SetFocusedElement(dialog, view);
        // Volume is stored as a percent while the player takes a fraction, so 80 becomes 0.8.
        var music = new SlideshowMusic { Volume = settings.SlideshowMusicVolumePercent / 100d };
        var musicLabels = new System.Collections.ObjectModel.ObservableCollection<string>(SlideshowMusic.Labels);
        var musicChoice = new ComboBox { ItemsSource = musicLabels, Width = 190, Margin = new Thickness(5,0,12,4), VerticalAlignment = VerticalAlignment.Center };
        // An unknown or null key gives IndexOf -1, which Max clamps to 0, selecting the first
        // entry.
        int musicIndex = Math.Max(0, Array.IndexOf(SlideshowMusic.Keys, settings.SlideshowMusic ?? ""));
        musicChoice.SelectedIndex = musicIndex;
        // musicSource reads musicIndex rather than the combo box. While a selection is being
        // refused, it therefore still returns the previous key.
        Func<string> musicSource = () => SlideshowMusic.Keys[musicIndex];
        // Each startMusic call increments this counter, so only the latest request may show its
        // result message.
        int musicRequest = 0;
        HelpTips.Tip(musicChoice, "Choisissez une musique intégrée, le dossier défini dans Préférences → Général ou un morceau MP3/WAV. La musique joue en boucle.",
            "Choose built-in music, the folder set in Preferences → General, or an MP3/WAV file. Music plays on repeat.");
        // Slider moves apply to the player at once. Range 0–100 maps to 0–1.
        var volume = new Slider{Minimum=0,Maximum=100,Value=settings.SlideshowMusicVolumePercent,Width=110,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(5,0,12,4),SmallChange=5,LargeChange=10}; HelpTips.Tip(volume,"Règle le volume lorsqu’une source musicale est sélectionnée.","Adjusts playback volume when a music source is selected."); SliderFocus.SetDefault(volume, 50); AutomationProperties.SetName(volume,L10n.T("Volume de la musique")); volume.ValueChanged += (s,e)=>music.Volume=volume.Value/100d;
        AutomationProperties.SetName(musicChoice, L10n.T("Musique"));
        var picker = new StackPanel{Orientation=Orientation.Horizontal};
        picker.Children.Add(new TextBlock{Text=L10n.T("Musique"),VerticalAlignment=VerticalAlignment.Center});
        picker.Children.Add(musicChoice); picker.Children.Add(new TextBlock{Text="🔊",VerticalAlignment=VerticalAlignment.Center}); picker.Children.Add(volume); view.MediaControls.Children.Add(picker);
        var trackButton = new Button{Width=150,Margin=new Thickness(0,0,8,4)}; AutomationProperties.SetName(trackButton, BackupUi.T("Choisir un morceau","Choose a track"));
        // showTrack refreshes the track UI. It relabels the single-track entry for one or several
        // tracks; replacing the selected item can move the selection, so it is restored under
        // restoringMusicSelection. It disables volume when the source key is empty and shows the
        // track button only for the single-track source. The button reads "Choose a track…" with
        // no tracks, the file name with one, and "3 tracks…" with three.
        bool restoringMusicSelection=false; Action showTrack = () => { const string singleTrackKey = "singleTrack"; var label = SlideshowMusic.PersonalLabel(musicTracks.Length>1); int singleTrackIndex=Array.IndexOf(SlideshowMusic.Keys, "singleTrack"); if(musicLabels[singleTrackIndex]!=label){restoringMusicSelection=true; try{musicLabels[singleTrackIndex]=label; musicChoice.SelectedIndex=musicIndex;}finally{restoringMusicSelection=false;}} volume.IsEnabled=musicSource()!=""; trackButton.Visibility=musicSource()==singleTrackKey?Visibility.Visible:Visibility.Collapsed; string text=musicTracks.Length==0?BackupUi.T("Choisir un morceau…","Choose a track…"):musicTracks.Length==1?System.IO.Path.GetFileName(musicTracks[0]):string.Format(BackupUi.T("{0} morceaux…","{0} tracks…"),musicTracks.Length); trackButton.Content = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Text = text }; HelpTips.Tip(trackButton,"Choisit des morceaux MP3 ou WAV dans l’ordre de lecture.","Chooses MP3 or WAV tracks in playback order.");};
        // A null result from the track dialog means the user cancelled. The method then returns
        // false and leaves musicTracks unchanged.
        Func<bool> chooseTrack = () => { var chosen = SlideshowTrackDialog.Choose(dialog, musicTracks); if(chosen==null)return false; musicTracks=chosen; return true; };
        view.MediaControls.Children.Add(trackButton);
        showTrack();
        // The help flag sent to the editor is dialog.Tag, set by the tooltip toggle, or the saved
        // setting before the toggle was used. A null editor result keeps the card; otherwise the
        // view and camera timeline are updated.
        SlideshowTitle title = SlideshowTitle.From(settings), ending = settings.SlideshowClosingCard ?? new SlideshowTitle(); view.OpeningCard = title; view.ClosingCard = ending; var edit = Ui.Button(BackupUi.T("Titre d’ouverture…","Opening title…"), () =>{var result=EditCard(dialog,title,false,dialog.Tag as bool? ?? settings.SlideshowTooltips); if(result!=null){title=result; view.OpeningCard=title; view.RefreshCameraTimeline();}}); HelpTips.Tip(edit,"Règle le texte, le logo et l’animation du carton affiché au début.","Sets the text, logo and animation of the opening card."); edit.Margin=new Thickness(0,0,8,4);
        var endEdit=HelpTips.Tip(Ui.Button(BackupUi.T("Écran de fin…","Closing card…"),()=>{var result=EditCard(dialog,ending,true,dialog.Tag as bool? ?? settings.SlideshowTooltips); if(result!=null){ending=result; view.ClosingCard=ending; view.RefreshCameraTimeline();}}),"Règle le texte, le logo et l’animation du carton de fin.","Sets the text, logo and animation of the closing card."); endEdit.Margin=edit.Margin; SlideshowView.SetActionColor(edit,22,111,70); SlideshowView.SetActionColor(endEdit,162,74,16);
        // makeJob reads the view and the captured locals at call time. Card edits, track choices
        // and volume changes made after opening are therefore included in every preview and
        // export.
        Func<SlideshowVideoSettings> makeJob = () => new SlideshowVideoSettings{Paths=view.Paths,Interval=view.EffectiveInterval,Fade=view.EffectiveFade,MotionTransition=view.MotionTransition,MotionSeed=view.MotionSeed,Title=title,Ending=ending,ShadowDensity=view.EffectiveShadowDensity,Gallery=view.GalleryEnabled,GallerySpeed=view.GallerySpeed,GalleryGuided=view.GalleryGuided,GalleryBpm=view.GalleryBpm,GalleryLoop=view.Loop,GalleryLabels=view.ReadGalleryLabels,GalleryDimensionsTitle=view.GalleryDimensionsTitle,GalleryPhysicalSize=view.GalleryPhysicalSize,GalleryAppearance=view.CaptureGalleryAppearance(),FolderStopPercent=view.FolderStopPercent,GalleryFileTitle=view.GalleryPlaqueOptions(true),GalleryComment=view.GalleryPlaqueOptions(false),PlaqueRoot=plaqueRoot,MusicKey=musicSource(),MusicFolder=musicFolder,MusicTracks=musicTracks,MusicVolume=volume.Value/100d};
        // A quick preview does nothing while filtering or with no paths. It pauses playback and
        // fixes low-cost options: height 280, no recording limit, no remote, browser engine and no
        // Blender. Only the core count comes from the freshly read settings.
        view.QuickPreviewRequested += () =>
        {
            if (view.IsFiltering || view.Paths.Length == 0) return;
            view.Pause();
            var job = makeJob();
            var settingsNow = store.Read();
            job.ResolutionHeight = 280;
            job.FrameRate = 2500;
            job.RenderScalePercent = 100;
            job.RenderCores = settingsNow.SlideshowMp4RenderCores;
            job.RemoteEnabled = false;
            job.PreferBrowserEngine = true;
            job.BlenderExecutable = null;
            job.RecordingSeconds = 0;
            SlideshowQuickPreview.Show(dialog, job, status);
        };
        // The export itself runs in the async Click handler added below, so it can await the
        // recording.
        var videoButton = Ui.Button(BackupUi.T("Exporter en MP4…","Export as MP4…"), () => { });
        HelpTips.Tip(videoButton,"Crée une vidéo MP4 avec les réglages du diaporama. Le dossier de destination est mémorisé.","Creates an MP4 video using the slideshow settings. The destination folder is remembered.");
        videoButton.Margin = new Thickness(0,0,8,4);
        videoButton.Click += async (s,e) =>
        {
            // Ignored while filtering or with no paths. Playback is paused before the dialog
            // opens.
            if(view.IsFiltering || view.Paths.Length==0) return; view.Pause();
            var job = makeJob();
            job.ResolutionHeight = videoResolution;
            // A profile changed while the gallery is open must be respected
            // without rewriting the rest of the slideshow preferences.
            var currentSettings = store.Read();
            // A positive stored height replaces the session resolution and becomes the new
            // videoResolution. Zero or less keeps the session value.
            if (currentSettings.SlideshowMp4ResolutionHeight > 0)
                job.ResolutionHeight = videoResolution = SlideshowVideo.NormalizeResolution(currentSettings.SlideshowMp4ResolutionHeight);
            job.RenderCores = currentSettings.SlideshowMp4RenderCores;
            job.RemoteEnabled = currentSettings.SlideshowMp4RemoteEnabled;
            job.RemoteHost = currentSettings.SlideshowMp4RemoteHost;
            job.RemoteCores = currentSettings.SlideshowMp4RemoteCores;
            // A negative stored recording length is clamped to 0.
            job.RecordingSeconds = Math.Max(0, currentSettings.SlideshowMp4RecordingSeconds);
            job.RenderScalePercent = currentSettings.SlideshowMp4RenderScalePercent;
            job.FrameRate = SlideshowVideo.NormalizeFrameRate(currentSettings.SlideshowMp4FrameRate);
            job.PreferBrowserEngine = currentSettings.SlideshowMp4UseBrowserEngine;
            job.BlenderQuality = currentSettings.SlideshowBlenderQuality;
            bool mp4BlenderOffered = false;
            // A Blender executable is looked up only for gallery jobs using the backrooms
            // appearance with Blender enabled. mp4BlenderOffered then records whether a path was
            // set before the dialog.
            if (job.Gallery && job.GalleryAppearance.UseBackrooms && currentSettings.SlideshowUseBlender)
            {
                job.BlenderExecutable = SlideshowBlender.FindExecutable(currentSettings.SlideshowBlenderPath);
            }
            mp4BlenderOffered = !string.IsNullOrEmpty(job.BlenderExecutable);
            // Cancelling the confirmation returns before anything is saved.
            if (!SlideshowMp4Dialog.Confirm(dialog, job, mp4Audio)) return;
            // Remember the valid combination even if encoding is later
            // cancelled: the next dialog should reopen exactly as configured.
            videoResolution = job.ResolutionHeight;
            // The confirmed values are copied into locals, so the store update below captures them
            // as they stand now.
            int mp4Cores = job.RenderCores, mp4Seconds = job.RecordingSeconds;
            int mp4Height = job.ResolutionHeight, mp4FrameRate = job.FrameRate, mp4Scale = job.RenderScalePercent;
            int mp4BlenderQuality = job.BlenderQuality;
            bool mp4Remote = job.RemoteEnabled; string mp4RemoteHost = job.RemoteHost; int mp4RemoteCores = job.RemoteCores;
            bool mp4Gallery = job.Gallery;
            // When Blender was offered, the browser engine is recorded as chosen whenever the
            // dialog left no Blender executable. Otherwise the previous setting is kept unchanged.
            bool mp4BrowserEngine = mp4BlenderOffered ? string.IsNullOrEmpty(job.BlenderExecutable) : currentSettings.SlideshowMp4UseBrowserEngine;
            var mp4AudioChoice = mp4Audio.Copy();
            // Render cores, scale and remote settings are saved only for gallery jobs. Blender
            // quality is saved only when Blender was offered and kept. Save failures are swallowed
            // so the export still goes ahead.
            try { store.Update(p => {p.SlideshowMp4RecordingSeconds=mp4Seconds;p.SlideshowMp4ResolutionHeight=mp4Height;p.SlideshowMp4FrameRate=mp4FrameRate;p.SlideshowMp4Audio=mp4AudioChoice;p.SlideshowMp4UseBrowserEngine=mp4BrowserEngine; if(mp4BlenderOffered && !mp4BrowserEngine)p.SlideshowBlenderQuality=mp4BlenderQuality; if(mp4Gallery){p.SlideshowMp4RenderCores=mp4Cores;p.SlideshowMp4RenderScalePercent=mp4Scale;p.SlideshowMp4RemoteEnabled=mp4Remote;p.SlideshowMp4RemoteHost=mp4RemoteHost;p.SlideshowMp4RemoteCores=mp4RemoteCores;}}); } catch (Exception) { }
            // The folder picker starts at the last export folder, else My Videos. A null result
            // means cancelled and stops the export.
            var folder = BackupUi.Folder(dialog, videoFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)); if(folder==null)return;
            // The chosen folder is remembered for later exports and for captured profiles. The
            // output file name is derived from the folder and the paths.
            videoFolder=folder; job.Output=SlideshowVideo.FileName(folder,job.Paths);
            ((System.Windows.UIElement)s).IsEnabled=false; try{await RecordWithProgress(dialog,job);}finally{((System.Windows.UIElement)s).IsEnabled=true;}
        };
        // Tooltips stay visible on disabled menu controls, for example the export button while a
        // recording runs.
        view.MediaControls.Children.Add(edit);view.MediaControls.Children.Add(endEdit);view.MediaControls.Children.Add(videoButton);foreach(var control in SlideshowView.SlideshowMenuControls(view.MediaControls)){ToolTipService.SetShowOnDisabled(control,true);}
        // The help toggle's Click handler stores its state in dialog.Tag, which the card editors
        // read as their help flag.
        var help = UiSettings.TooltipToggle(dialog, settings.SlideshowTooltips, null);
        view.MenuActions.Children.Insert(0, help);
        help.Click += (s, e) => dialog.Tag = help.IsChecked == true;
        // Before starting, the player's paused state is synced to the view, so music stays paused
        // while the slideshow is paused. After the await, a failure is shown only if no newer
        // request began. Example: requests 1 and 2 start quickly; if 1 ends last, 1 ≠ 2 and its
        // message is dropped.
        Func<System.Threading.Tasks.Task> startMusic = async () => { musicRequest++; int code=musicRequest; music.SetPaused(!view.IsPlaying); var failure = await music.StartAsync(musicSource(),musicFolder,musicTracks); if(code==musicRequest) view.ShowMessage(failure); };
        music.PlaybackFailed += view.ShowMessage;
        // If the user cancels the chooser, nothing happens. Otherwise the track UI is refreshed
        // and music restarts with the new tracks.
        trackButton.Click += async (s,e)=>{ if(!chooseTrack()) return; showTrack(); await startMusic(); };
        // Collects the current view and session state into a profile, used by the profile controls
        // and on close. MusicTrack is the first track, or null when there are none.
        Func<SlideshowProfile> capture = () =>
        {
            var profile = new SlideshowProfile();
            profile.Interval = view.IntervalSeconds; profile.Fade = view.FadeSeconds; profile.Transition = view.Transition;
            profile.BpmMode = view.BpmMode; profile.Bpm = view.Bpm; profile.Loop = view.Loop; profile.Music = musicSource(); profile.MusicVolume = (int)Math.Round(volume.Value);
            profile.MusicFolder = musicFolder; profile.MusicTrack = musicTracks.FirstOrDefault(); profile.MusicTracks = musicTracks;
            profile.VideoFolder = videoFolder;
            profile.Mp4Audio = mp4Audio.Copy();
            profile.Mp4ResolutionHeight = videoResolution;
            profile.ShowTooltips = help.IsChecked == true; profile.Opening = title; profile.Ending = ending;
            profile.Comments = view.CommentOptions; profile.FileTitle = view.FileTitleOptions; profile.MetadataSingleLine = view.MetadataSingleLine; profile.Shadow = view.ShadowEnabled; profile.ShadowDensity = view.ShadowDensity; profile.MenuLocked = view.MenuLocked; profile.Gallery = view.GalleryEnabled;
            profile.GallerySpeed = view.GallerySpeed; profile.GalleryGuided = view.GalleryGuided; profile.GalleryPause = view.GalleryPause; profile.GalleryBpm=view.GalleryBpm; profile.GalleryAppearance=view.CaptureGalleryAppearance();
            profile.Window = SavedWindowBounds.Capture(dialog);
            return profile;
        };
        // Applies a profile under loadingProfile, so each music change does not restart playback.
        // Music is started once at the end, after the flag is cleared. Null cards and comment
        // options become defaults, and gallery pause defaults to 2.
        Func<SlideshowProfile,System.Threading.Tasks.Task> apply = async profile =>
        {
            loadingProfile = true;
            try
            {
            view.IntervalSeconds = profile.Interval; view.FadeSeconds = profile.Fade; view.ChooseTransition(profile.Transition);
            ((Selector)view.DurationMode).SelectedIndex = profile.BpmMode ? 1 : 0; view.Bpm = profile.Bpm;
            ((ToggleButton)view.LoopBox).IsChecked = profile.Loop;
            view.SetShadow(profile.Shadow, profile.ShadowDensity);
            view.MenuLocked = profile.MenuLocked;
            musicFolder = profile.MusicFolder; videoFolder = profile.VideoFolder;
            musicTracks = SlideshowMusic.PersonalTracks(profile.MusicTracks, profile.MusicTrack);
            mp4Audio = profile.Mp4Audio == null ? new SlideshowMp4AudioOptions() : profile.Mp4Audio.Copy();
            // An unknown or missing music key falls back to the first entry.
            musicIndex = Math.Max(0, Array.IndexOf(SlideshowMusic.Keys, profile.Music)); musicChoice.SelectedIndex=musicIndex;
            showTrack();
            // The toggle, dialog.Tag and tooltip scope are set together, so tooltips and card
            // editors follow the profile.
            volume.Value=profile.MusicVolume; help.IsChecked=profile.ShowTooltips; dialog.Tag=(object)profile.ShowTooltips; UiSettings.SetTooltipScope(dialog, profile.ShowTooltips); view.OpeningCard=title=profile.Opening??new SlideshowTitle();view.ClosingCard=ending=profile.Ending??new SlideshowTitle();view.ApplyMetadataOptions(profile.Comments ?? new SlideshowCommentOptions(), profile.FileTitle ?? new SlideshowCommentOptions(), profile.MetadataSingleLine);
            view.ApplyGallerySettings(profile.Gallery,profile.GallerySpeed,profile.GalleryGuided,profile.GalleryPause ?? 2,profile.GalleryAppearance,profile.GalleryBpm);
            // Bounds are restored only outside full screen. The state is first forced to Normal so
            // the restored size applies.
            if (dialog.WindowStyle!=WindowStyle.None) { dialog.WindowState=WindowState.Normal; SavedWindowBounds.Restore(dialog,profile.Window); }
            }
            finally { loadingProfile = false; }
            await startMusic();
        };
        // The profile controls receive capture and apply. All MenuActions children, including the
        // help toggle inserted at index 0, move into them, and the controls then replace
        // MenuActions.
        var profiles = new SlideshowProfileControls(dialog, store, capture, apply, view.ShowMessage);
        while(view.MenuActions.Children.Count>0)
        {
            // Each element is removed from MenuActions before being added to profiles, because a
            // WPF element can only have one parent panel.
            var control=view.MenuActions.Children[0]; view.MenuActions.Children.RemoveAt(0); profiles.Children.Add(control);
        }
        view.ProfileControls.Children.Remove(view.MenuActions);
        view.ProfileControls.Children.Add(profiles);
        foreach(var control in SlideshowView.SlideshowMenuControls(view.ProfileControls)){ToolTipService.SetShowOnDisabled(control,true);}
        // Ignored during apply, during a programmatic restore, or with no selection.
        musicChoice.SelectionChanged += async (s,e)=>{
            if(loadingProfile)return;
            if(restoringMusicSelection || musicChoice.SelectedIndex<0)return;
            int profileSelection=musicChoice.SelectedIndex;
            // If single track is picked with no locally available track and the chooser is
            // cancelled, the selection reverts to musicIndex. The restoring flag makes this
            // handler ignore that revert.
            if(SlideshowMusic.Keys[profileSelection]=="singleTrack" && !musicTracks.Any(SlideshowMusic.IsLocalTrackAvailable) && !chooseTrack())
            {
                restoringMusicSelection=true;
                try { musicChoice.SelectedIndex=musicIndex; }
                finally { restoringMusicSelection=false; }
                return;
            }
            // musicIndex changes only after the checks pass, so a refused choice never reaches
            // musicSource.
            musicIndex=profileSelection;
            showTrack();
            await startMusic();
        };
        // Pausing the slideshow pauses the music. The remaining time drives the music's closing
        // fade gain.
        view.PlayingChanged += isPlaying => music.SetPaused(!isPlaying);
        view.RemainingChanged += remaining => music.EndGain = SlideshowMusic.EndFadeGain(remaining);
        // The slideshow is started without awaiting, so it begins alongside the music; it is
        // awaited afterwards.
        dialog.Loaded += async (s,e)=>{ var begin = view.BeginAsync(); await startMusic(); await begin; };
        // Order matters here: menu shortcuts first, then gallery distance, Escape, F11, and
        // finally navigation keys. contextMenuTyping is true while focus is in any listed menu
        // input, and Home, End, Space and the arrow keys then keep their normal control behaviour.
        dialog.PreviewKeyDown += (s, e) =>
        {
            bool contextMenuTyping=view.GalleryHasFocus || view.ShadowHasFocus
                || musicChoice.IsKeyboardFocusWithin || volume.IsKeyboardFocusWithin || trackButton.IsKeyboardFocusWithin || profiles.IsKeyboardFocusWithin || view.progress.IsKeyboardFocusWithin || view.CommentControls.IsKeyboardFocusWithin || help.IsKeyboardFocusWithin || view.BpmBox.IsKeyboardFocusWithin || view.LoopBox.IsKeyboardFocusWithin || view.DurationMode.IsKeyboardFocusWithin || view.IntervalChoice.IsKeyboardFocusWithin || view.FadeChoice.IsKeyboardFocusWithin || view.TransitionChoice.IsKeyboardFocusWithin;
            if (Keyboard.Modifiers == ModifierKeys.None && view.HandleMenuShortcut(e.Key)) { e.Handled = true; return; }
            // Up/Down still adjust gallery distance inside the menus when the distance input
            // itself has focus. They are consumed only when AdjustGalleryDistance reports a
            // change.
            if (Keyboard.Modifiers == ModifierKeys.None && (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down) && (!contextMenuTyping || view.GalleryDistanceInputHasFocus) && view.AdjustGalleryDistance(e.Key == System.Windows.Input.Key.Up)) { e.Handled = true; return; }
            // In full screen (no border), Escape only leaves full screen; a second Escape closes
            // the window.
            if (e.Key == System.Windows.Input.Key.Escape && dialog.WindowStyle == WindowStyle.None) { ToggleFullScreen(dialog); e.Handled=true; return; }
            if (e.Key == System.Windows.Input.Key.Escape) { dialog.Close(); e.Handled=true; return; }
            if (e.Key == System.Windows.Input.Key.F11) { ToggleFullScreen(dialog); e.Handled=true; return; }
            if (!contextMenuTyping && e.Key == System.Windows.Input.Key.Home) { view.StartFromBeginning(); e.Handled=true; return; }
            if (!contextMenuTyping && e.Key == System.Windows.Input.Key.End) { view.GoToEnd(); e.Handled=true; return; }
            // Space remains the normal play/pause shortcut when keyboard focus
            // is not on another button. Buttons have their own native Space
            // activation, so both mechanisms are not triggered together.
            if (!contextMenuTyping && !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Button) && e.Key == System.Windows.Input.Key.Space) { view.TogglePause(); e.Handled=true; return; }
            // Left moves by -1 and Right by +1.
            if (!contextMenuTyping && (e.Key==System.Windows.Input.Key.Left || e.Key==System.Windows.Input.Key.Right)) { view.Move(e.Key==System.Windows.Input.Key.Left?-1:1); e.Handled=true; }
        };
        // Bounds are captured in Closing, while the window still has its size. The Closed handler
        // prefers them over those taken by capture.
        SavedWindowBounds lastBounds = null;
        dialog.Closing += (s, e) => lastBounds = SavedWindowBounds.Capture(dialog);
        dialog.Closed += (s,e)=>
        {
            // The profile is captured before the view and music are disposed, because capture
            // reads the view.
            var profile = capture(); profile.Window = lastBounds ?? profile.Window;
            view.Dispose(); music.Dispose();
            // Fields are cleared only if they still point at this dialog, so a newer slideshow
            // window is not forgotten.
            if(window==dialog){window=null;View=null;}
            // Keep the complete last state for the next start.
            try { store.UpdateSession(profile.SaveAsCurrent); }
            catch (Exception ex) { status(L10n.T("Réglages du diaporama non enregistrés : ") + ex.Message); }
        };
        // Shown modelessly; Show returns immediately.
        dialog.Show();
    }
    /// <summary>
    /// Does nothing when no slideshow window is open.
    /// </summary>
    public void Close(){ if(window!=null) window.Close(); }

    /// <summary>
    /// Opens a modeless progress dialog and routes the job's Describe, Machines and ShowCores
    /// callbacks to its text and core tiles. It awaits RecordAsync with a cancel token, then turns
    /// the dialog into a result view. The outcome is full success, a stopped recording with the
    /// part kept, a cancellation, or an error message.
    /// </summary>
    async System.Threading.Tasks.Task RecordWithProgress(System.Windows.Window parent, SlideshowVideoSettings job)
    {
        var dialog = Ui.Dialog(parent, L10n.T("Enregistrement du diaporama en vidéo"), 520);
        dialog.ResizeMode = ResizeMode.CanResize; dialog.MinWidth = 520; dialog.MinHeight = 240;
        var root=new DockPanel{Margin=new Thickness(18),LastChildFill=true};
        var label=Ui.Text(L10n.T("Préparation…"),13,"#192C43");var bar=new ProgressBar{Height=16,Minimum=0,Maximum=1,Margin=new Thickness(0,0,0,14)};
        var endEstimate=Ui.Text(BackupUi.T("Fin estimée · calcul en cours…","Estimated finish · calculating…"),13,"#192C43");
        var output=Ui.Text(job.Output,12,"#64748B");
        var details=Ui.Text(BackupUi.T("Paramètres · préparation…","Settings · preparing…"),12,"#64748B"); details.Margin=new Thickness(0,2,0,6); job.Describe=t=>details.Text=BackupUi.T("Paramètres · ","Settings · ")+t;
        var elapsedText=Ui.Text(BackupUi.T("Durée du traitement · 0:00:00","Processing time · 0:00:00"),12,"#64748B");
        var machines=Ui.Text("",12,"#64748B"); machines.TextWrapping=TextWrapping.Wrap; machines.Margin=new Thickness(0,0,0,6); machines.Visibility=Visibility.Collapsed;
        job.Machines=text=>{machines.Text=text;machines.Visibility=string.IsNullOrEmpty(text)?Visibility.Collapsed:Visibility.Visible;};
        // Falls back to hidden tiles if the setting cannot be read.
        bool coresShown=false; try{coresShown=store.Read().SlideshowMp4ShowCores;}catch(Exception){}
        var coresBox=new CheckBox{Content=BackupUi.T("Afficher les cœurs au travail","Show the working cores"),IsChecked=coresShown,Margin=new Thickness(0,0,0,8),ToolTip=BackupUi.T("Une vignette par cœur de ce PC : aperçu de l’image en cours, barre et numéro du tronçon. Moteur Browser++ seulement.","One tile per core of this PC: preview of the picture in progress, bar and segment number. Browser++ engine only.")};
        var coreTiles=new SlideshowVideo.CoreTiles();
        var coresView=new ScrollViewer{Content=coreTiles,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,0,0,8)};
        // lastCores holds the latest core report. coresShown2 says whether the tiles panel is
        // currently shown, so the window is resized only when that changes.
        SlideshowVideo.AgentCore[] lastCores=null; bool coresShown2=false;
        // Tiles show only when the box is ticked and a core report exists. Showing in Normal state
        // sizes the window to the saved size when its width is at least 520, else 880×760, capped
        // by the work area with a minimum height of 240. Hiding returns to width 520 with the
        // height fitted to content.
        Action applyCores=()=>
        {
            bool show=coresBox.IsChecked==true && lastCores!=null;
            coresView.Visibility=show?Visibility.Visible:Visibility.Collapsed;
            if(show!=coresShown2 && dialog.WindowState==WindowState.Normal)
            {
                if(show)
                {
                    double width=880, height=760;
                    try{var saved=store.Read(); if(saved.SlideshowMp4ProgressWidth>=520){width=saved.SlideshowMp4ProgressWidth;height=saved.SlideshowMp4ProgressHeight;}}catch(Exception){}
                    dialog.SizeToContent=SizeToContent.Manual; dialog.Width=Math.Min(width,SystemParameters.WorkArea.Width); dialog.Height=Math.Max(240,Math.Min(height,SystemParameters.WorkArea.Height));
                }
                else { dialog.Width=520; dialog.SizeToContent=SizeToContent.Height; }
            }
            coresShown2=show; coreTiles.Update(show?lastCores:null);
        };
        // The size is saved only while tiles are shown, the window is Normal and sized manually.
        // The compact size therefore never overwrites the tiles size.
        dialog.SizeChanged+=(s,e)=>
        {
            if(!coresShown2 || dialog.WindowState!=WindowState.Normal || dialog.SizeToContent!=SizeToContent.Manual)return;
            double width=dialog.ActualWidth,height=dialog.ActualHeight;
            try{store.Update(p=>{p.SlideshowMp4ProgressWidth=width;p.SlideshowMp4ProgressHeight=height;});}catch(Exception){}
        };
        // The choice is applied and persisted; a save failure is ignored.
        coresBox.Click+=(s,e)=>{applyCores(); bool show=coresBox.IsChecked==true; try{store.Update(p=>p.SlideshowMp4ShowCores=show);}catch(Exception){}};
        // The cores option is offered only for gallery jobs.
        coresBox.Visibility = job.Gallery ? Visibility.Visible : Visibility.Collapsed;
        coresView.Visibility=Visibility.Collapsed;
        // The first core report calls applyCores to show and resize the panel; later reports only
        // refresh the tiles. Reports arriving while unticked are still kept, so ticking later
        // shows them at once.
        job.ShowCores=cores=>{bool firstInfo=lastCores==null; lastCores=cores; if(coresBox.IsChecked==true){ if(firstInfo)applyCores(); else coreTiles.Update(cores); }};
        var cancelSource=new System.Threading.CancellationTokenSource();
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        // Cancel requests the stop, disables itself and tells the user the part already recorded
        // is kept.
        Button cancel=null; cancel=Ui.Button("Annuler",()=>{cancelSource.Cancel();cancel.IsEnabled=false;label.Text=BackupUi.T("Arrêt : la partie déjà enregistrée est conservée…","Stopping: the part already recorded is kept…");});cancel.ToolTip=BackupUi.T("Arrête l’enregistrement et garde la vidéo déjà fabriquée, lisible.","Stops recording and keeps the video made so far, playable.");buttons.Children.Add(cancel);
        var top=new StackPanel();top.Children.Add(label);top.Children.Add(bar);top.Children.Add(endEstimate);top.Children.Add(details);top.Children.Add(elapsedText);top.Children.Add(machines);top.Children.Add(coresBox);
        var bottom=new StackPanel();bottom.Children.Add(output);bottom.Children.Add(buttons);DockPanel.SetDock(top,Dock.Top);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(top);root.Children.Add(bottom);root.Children.Add(coresView);root.Background=System.Windows.Media.Brushes.Transparent;
        root.ContextMenu=SlideshowVideo.CopyMenu(null,()=>SlideshowVideo.VisibleTexts(root));dialog.Content=root;
        // Closing the dialog before recording ends cancels it. finished is set on every outcome,
        // so closing the result view afterwards cancels nothing.
        bool finished=false;dialog.Closing+=(s,e)=>{if(!finished)cancelSource.Cancel();};dialog.Show();var clock=Stopwatch.StartNew();
        // The visible clock keeps moving every second.
        Action showElapsed=()=>elapsedText.Text=BackupUi.T("Durée du traitement · ","Processing time · ")+TimeSpan.FromSeconds(Math.Floor(clock.Elapsed.TotalSeconds)).ToString("h\\:mm\\:ss",CultureInfo.InvariantCulture);
        // The timer refreshes the elapsed text every second and stops when the dialog closes.
        var elapsedTimer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};elapsedTimer.Tick+=(s,e)=>showElapsed();elapsedTimer.Start();dialog.Closed+=(s,e)=>elapsedTimer.Stop();
        // Baseline for the estimate: the first positive progress value and the time it arrived.
        double firstProgress=0, firstProgressTime=0;
        // Updates the bar and label. Reaching 1 hides the estimate, and a value of 0 or less gives
        // none.
        Action<double,string> progress=(value,text)=>{bar.Value=value;label.Text=text;
            if(value>=1){endEstimate.Visibility=Visibility.Collapsed;return;}
            if(value<=0)return;
            double seconds=clock.Elapsed.TotalSeconds;
            // The first positive value becomes the baseline, so start-up time before any progress
            // does not skew the rate.
            if(firstProgress==0){firstProgress=value;firstProgressTime=seconds;}
            var now=DateTime.Now;var end=EstimateRecordingEnd(now,seconds-firstProgressTime,firstProgress,value);
            // Shows only the time when the estimate falls today, otherwise the date and time.
            if(end!=null)endEstimate.Text=BackupUi.T("Fin estimée · ","Estimated finish · ")+end.Value.ToString(end.Value.Date==now.Date?"T":"g",CultureInfo.CurrentCulture);};
        try
        {
            // A positive StoppedAtSeconds means the recording was stopped and a partial video
            // kept. The bar is filled only on full completion.
            var file=await SlideshowVideo.RecordAsync(job,progress,cancelSource.Token);finished=true;elapsedTimer.Stop();showElapsed();endEstimate.Visibility=Visibility.Collapsed;bool stopped=job.StoppedAtSeconds>0;
            if(!stopped)bar.Value=1;label.Text=stopped?BackupUi.T("Enregistrement arrêté. Partie conservée : ","Recording stopped. Part kept: ")+SlideshowVideo.DurationText(job.StoppedAtSeconds):L10n.T("Vidéo enregistrée en ")+SlideshowVideo.DurationText(clock.Elapsed.TotalSeconds);
            // If the user already closed the dialog, the result is reported only through status.
            if(!dialog.IsVisible){status((stopped?BackupUi.T("Vidéo arrêtée, partie conservée : ","Video stopped, part kept: "):L10n.T("Diaporama enregistré en vidéo : "))+file);return;}
            buttons.Children.Clear();
            // explorer.exe with /select opens the folder with the file selected. A launch failure
            // is ignored and the dialog closes either way.
            var show=Ui.Button(L10n.T("Afficher dans le dossier"),()=>{try{Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+file+"\""){UseShellExecute=true});}catch(Exception){}dialog.Close();});show.Margin=new Thickness(0,0,8,0);buttons.Children.Add(show);buttons.Children.Add(Ui.Button(L10n.T("Fermer"),new System.Action(()=>dialog.Close())));
            status((stopped?BackupUi.T("Vidéo arrêtée, partie conservée : ","Video stopped, part kept: "):L10n.T("Diaporama enregistré en vidéo : "))+file);
        }
        catch(OperationCanceledException){finished=true;if(dialog.IsVisible)dialog.Close();status(L10n.T("Enregistrement de la vidéo annulé."));}
        catch(Exception ex)
        {
            // Any other failure keeps the dialog open, showing the error message and a single
            // Close button.
            finished=true;endEstimate.Visibility=Visibility.Collapsed;label.Text=L10n.T("La vidéo n’a pas pu être enregistrée : ")+ex.Message;
            buttons.Children.Clear();buttons.Children.Add(Ui.Button(L10n.T("Fermer"),new System.Action(()=>dialog.Close())));
        }
    }
    // Predicts the finish time from the progress rate measured since the
    // first progress report, once enough time and progress have passed.
    private static DateTime? EstimateRecordingEnd(DateTime now,double elapsed,double firstProgress,double progress)
    {
        // Example: first report 0.10, now 0.30 after 20 s. Measured progress is 0.20, so remaining
        // = 20 × 0.70 / 0.20 = 70 s.
        double measuredProgress=progress-firstProgress;
        // No estimate is given before 2 s have passed, with under 1% measured progress, or once
        // finished.
        if(elapsed<2 || measuredProgress<0.01 || progress>=1)return null;
        // Guard very fast completions/progress updates against overflowing
        // DateTime.MaxValue after enough fractional seconds.
        double remainingSeconds=elapsed*(1-progress)/measuredProgress;
        // (DateTime.MaxValue − now) in seconds is the most AddSeconds can add; one second is kept
        // in reserve.
        if(remainingSeconds>(DateTime.MaxValue-now).TotalSeconds-1)return null;
        return now.AddSeconds(remainingSeconds);
    }
    /// <summary>
    /// Disposing closes the window, whose Closed handler saves the session and disposes the view
    /// and music.
    /// </summary>
    public void Dispose()=>Close();
    /// <summary>
    /// Entering full screen saves the state and resize mode, goes to Normal, removes the border and
    /// resize, then maximizes. Leaving restores the border and the saved resize mode and state.
    /// </summary>
    void ToggleFullScreen(System.Windows.Window dialog){if(dialog.WindowStyle!=WindowStyle.None){restoreState=dialog.WindowState;restoreResize=dialog.ResizeMode;dialog.WindowState=WindowState.Normal;dialog.WindowStyle=WindowStyle.None;dialog.ResizeMode=ResizeMode.NoResize;dialog.WindowState=WindowState.Maximized;}else{dialog.WindowState=WindowState.Normal;dialog.WindowStyle=WindowStyle.SingleBorderWindow;dialog.ResizeMode=restoreResize;dialog.WindowState=restoreState;}}
}
}

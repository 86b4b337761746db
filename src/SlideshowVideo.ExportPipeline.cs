/*
 * Renders a photo slideshow or a walk through a 3D gallery to an MP4. It draws frames with WPF and
 * encodes them with an ffmpeg process, optionally after a Blender render pass or split into chunks
 * rendered in parallel. ExportAsync first loads photos, or gallery artworks and textures, and
 * derives the timing: title, pictures, ending, recording length and frame count. It then builds
 * one ffmpeg command line whose inputs, maps and filters depend on the music source and the render
 * path. With a chunk plan, ffmpeg only concatenates finished segment files; otherwise a 1920 ×
 * 1080 visual tree is rendered frame by frame and streamed as raw BGRA bytes to ffmpeg's standard
 * input. A stop after some output keeps the encoded part and records the stop time in
 * settings.StoppedAtSeconds, while an error kills ffmpeg and deletes the partial output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        /// <summary>
        /// Returns the output path once ffmpeg has written it. parallelMode 0 renders in this
        /// process only; any positive value allows chunked rendering; 2 selects RenderParallelAsync
        /// (separate processes) and is also passed to Blender. Progress is reported as a fraction
        /// from 0 to 1 plus a localized text.
        /// </summary>
        internal static async Task<string> ExportAsync(SlideshowVideoSettings settings, Action<double, string> progress, CancellationToken token, int parallelMode)
        {
            bool worker = parallelMode > 0;
            settings.StoppedAtSeconds = 0; // 0 = l’exportation est allée jusqu’au bout ; sinon, elle a été arrêtée
            // Sets the frame rate first, because Fps, FpsArg and the frame-rate code used below
            // all depend on it.
            SetFrameRate(settings.FrameRate);
            ExportState state = new() { settings = settings, token = token };
            // ffmpeg is needed for every path, so a missing executable stops the export before any
            // image is read.
            string ffmpeg = state.ffmpeg = ThumbnailService.FindFFmpeg() ?? throw new InvalidOperationException(T("ffmpeg est introuvable. Installez-le depuis la compression vidéo de Browser++, puis recommencez.", "ffmpeg was not found. Install it from Browser++ video compression, then try again."));
            if (settings.Machines is { } show_machines)
            {
                long cores = 0;
                int cpu_mhz = 0, contexts = 0;
                RemoteRenderSession remote_detail = null;
                // The machine summary is gathered on a pool thread so the caller's thread stays
                // free while it is collected.
                string summary = await Task.Run(() => MachineInfo.Summary);
                show_machines(MachinesText(cores, cpu_mhz, contexts, remote_detail, summary));
            }
            // The output height is normalized first, and the width is derived from it so both
            // describe the same aspect.
            int height = state.height = NormalizeResolution(settings.ResolutionHeight), width = state.width = VideoWidth(height);
            // Only gallery exports may render at a reduced size. The render width follows from the
            // render height the same way, and any difference from the output size is later fixed
            // by an ffmpeg scale filter.
            int render_height = settings.Gallery ? RenderHeight(height, settings.RenderScalePercent) : height, render_width = VideoWidth(render_height);
            bool downscale = render_height != height;
            // The decode limits bound bitmap sizes. Photos get at least 2600 pixels. Gallery
            // artworks scale with the render width relative to CompositionWidth, with a floor of
            // 1024.
            state.photoDecodeLimit = Math.Max(2600, width);
            state.galleryDecodeLimit = Math.Max(1024, render_width * 1024 / CompositionWidth);
            // Four bytes per pixel, because frames are copied out as 32-bit premultiplied BGRA.
            int render_stride = render_width * 4;
            progress(0, T("Lecture des images…", "Reading images…"));
            List<BitmapSource> artworks = new();
            List<int> source_indices = new();
            int path_index = 0;
            // Photos are decoded ahead of time only in slideshow mode; gallery panels are loaded
            // lazily during rendering. Unreadable files yield null and are skipped, so
            // source_indices maps each kept bitmap back to its position in settings.Paths.
            while (!settings.Gallery && path_index < settings.Paths.Length)
            {
                var load = new PhotoLoad() { state = state, path = settings.Paths[path_index] };
                state.token.ThrowIfCancellationRequested();
                if ((await Task.Run(load.Load, state.token)) is { } image)
                {
                    artworks.Add(image);
                    source_indices.Add(path_index);
                }
                ++path_index;
            }
            // In gallery mode every path counts, because unreadable panels are not filtered out
            // here.
            int photo_count = settings.Gallery ? settings.Paths.Length : artworks.Count;
            if (photo_count == 0) throw new InvalidOperationException(T("Aucune image lisible.", "No readable image."));

            state.interval = settings.Interval;
            state.fade = settings.Fade;
            double title = settings.Title is { } startPlate0 ? startPlate0.Duration : 0;
            double ending = settings.Ending is { } endPlate0 ? endPlate0.Duration : 0;
            // A title card adds a 3-second opening fade before the first picture or the gallery
            // appears.
            double opening = title > 0 ? 3 : 0;
            state.appearance = settings.GalleryAppearance ?? new SlideshowGalleryAppearance();
            GalleryCameraTimeline camera = null;
            GalleryArtwork[] artworks_3d = null;
            GalleryLayout gallery = null;
            BitmapSource gallery_wall = null, gallery_frame = null, gallery_ceiling = null, gallery_floor = null;
            GalleryRoute route = null;
            if (settings.Gallery)
            {
                // Artwork metadata and the optional wall, frame, ceiling and floor textures are
                // loaded off the UI thread. Wall, ceiling and floor textures are skipped when the
                // Backrooms style is used.
                GalleryArtwork[] prepared = await Task.Run(() => state.LoadArtworks(), state.token);
                artworks_3d = prepared;
                gallery = new GalleryLayout(artworks_3d, state.appearance);
                if (!state.appearance.UseBackrooms && !string.IsNullOrEmpty(state.appearance.WallImage))
                {
                    gallery_wall = await Task.Run(() => state.LoadWallImage(), state.token);
                }

                if (!string.IsNullOrEmpty(state.appearance.FrameImage))
                {
                    gallery_frame = await Task.Run(() => state.LoadFrameImage(), state.token);
                }

                if (!state.appearance.UseBackrooms && !string.IsNullOrEmpty(state.appearance.CeilingImage))
                {
                    gallery_ceiling = await Task.Run(() => state.LoadCeilingImage(), state.token);
                }

                if (!state.appearance.UseBackrooms && !string.IsNullOrEmpty(state.appearance.FloorImage))
                {
                    gallery_floor = await Task.Run(() => state.LoadFloorImage(), state.token);
                }

                route = CreateGalleryRoute(state.settings, gallery, state.appearance);
                // The camera timeline needs the route, tempo, loop and guide options plus the
                // title and ending durations to schedule its moves.
                camera = new GalleryCameraTimeline(gallery, route, settings.GalleryGuided, settings.GalleryLoop, SlideshowView.ClampGallerySpeed(settings.GallerySpeed), SlideshowView.GalleryBeat(settings.GalleryBpm), state.appearance, title, ending, settings.MotionSeed);
            }
            // Picture time is the span between the title and the ending. The recording length may
            // be shorter than the total playback when RecordingSeconds asks for an excerpt.
            double picture_time = PictureTime(state.settings, photo_count, route);
            double total = PlaybackSeconds(picture_time, title, ending, settings.Gallery);
            double recording = RecordingDuration(total, settings.RecordingSeconds);
            // The frame count rounds up so the last partial frame is still drawn. For example,
            // 10.01 s at 30 fps gives ceil(300.3) = 301 frames.
            int frames = (int)Math.Ceiling(recording * Fps);
            // excerpt stays null for a full recording and switches the progress text to excerpt
            // wording otherwise.
            string excerpt = recording < total ? DurationText(recording) : null;
            // With a title, the gallery camera starts from the route's opening point instead of
            // its start.
            double gallery_start = route != null && opening > 0 ? route.OpeningStart : 0;
            double picture_first_fade = opening > 0 ? 3 : 0;
            // ends[i] holds the picture time at which photo i starts. With a title, interval 5 and
            // fade 1, the values are 0, 8, 14, 20: the second photo waits for the 3-second opening
            // plus one interval, and each later photo adds an interval and a fade.
            double[] ends = new double[photo_count];
            for (int i = 0; i < photo_count; ++i)
            {
                ends[i] = i == 0 ? 0 : picture_first_fade + i * state.interval + (i - 1) * state.fade;
            }
            // Motions are looked up by source path index, so each kept bitmap keeps the motion
            // chosen for its original file.
            SlideshowView.Motion[] motions = (from i in source_indices
                                              select state.MotionFor(i)).ToArray();

            string xf_path = null, chunk_dir = null;
            bool keep_xf_files = false;
            SlideshowBlender blender = null;
            SlideshowPlaylistAudio playlist_audio = null;
            // errors collects ffmpeg's standard error lines for the exception message;
            // state.process is reset so the catch block only touches a process started by this
            // call.
            state.errors = new StringBuilder();
            state.process = null;
            try
            {
                // The gallery control is fully styled before any rendering, because both the
                // Blender pass and the frame loop draw this same instance.
                SlideshowGallery blender_gallery = null;
                if (settings.Gallery)
                {
                    blender_gallery = new SlideshowGallery();
                    blender_gallery.Reset(gallery, artworks_3d, false);
                    blender_gallery.StyleSurfaces(state.appearance, gallery_wall, gallery_ceiling, gallery_floor);
                    blender_gallery.StyleFrames(state.appearance.FrameColor, gallery_frame, state.appearance.FrameTextureScale, state.appearance.FrameTextureTiling);
                    blender_gallery.StylePlaques(settings.GalleryFileTitle, settings.GalleryComment);
                    blender_gallery.SetShadow(settings.ShadowDensity);
                }
                // Blender is used only for a Backrooms gallery with a configured executable. After
                // it renders, the gallery switches to the Blender backdrop, and progress resumes
                // from blender.RenderShare for the compositing stage.
                if (gallery?.Backrooms != null && !string.IsNullOrEmpty(settings.BlenderExecutable))
                {
                    blender = new SlideshowBlender();
                    await blender.Render(state.settings.BlenderExecutable, blender_gallery, state.settings, camera, route, render_width, render_height, state.galleryDecodeLimit, Fps, frames, title, picture_time, picture_first_fade, progress, state.token, parallelMode == 2);
                    blender_gallery.UseBlenderBackdrop();
                    progress(blender.RenderShare, T("Composition du MP4…", "Compositing the MP4…"));
                }
                // Tronçons parallèles : galerie interne seulement, sans composition Blender.
                ChunkPlan chunk_plan = null;
                string chunk_from = null;
                string chunk_downgrade = null;
                // Chunking is limited to the internal gallery renderer without a Blender pass, and
                // only when parallelMode allows workers.
                if (worker && blender_gallery != null && blender == null)
                {
                    bool fixed_cores = settings.RenderCores > 0;
                    var slots = new EncoderSlots() { state = state };
                    int cores_limit = fixed_cores ? Math.Min(MaxRenderCores, settings.RenderCores) : MaxWorkers();
                    // One worker per chunk at most. For example, 1000 frames with ChunkFrames at
                    // 250 gives (1000 + 249) / 250 = 4 chunks, so at most 4 workers whatever the
                    // core limit.
                    slots.workers = Math.Min(cores_limit, (frames + ChunkFrames - 1) / ChunkFrames);
                    int requested_workers = slots.workers;
                    int memory_limit_width = Math.Max(state.width, render_width), memory_limit_height = Math.Max(state.height, render_height);
                    // The worker count is also capped by the memory each worker needs at the
                    // larger of output and render size.
                    int memory_workers = MemoryWorkers(memory_limit_width, memory_limit_height);
                    slots.workers = Math.Min(slots.workers, memory_workers);
                    if (fixed_cores && slots.workers < requested_workers)
                    {
                        // Deux raisons distinctes peuvent abaisser le nombre demandé. Les énoncer au lieu d’un « processeur saturé » unique.
                        chunk_downgrade = FewerCoresReason(requested_workers, memory_workers, int.MaxValue, slots.workers, CoreMemoryGb(memory_limit_width, memory_limit_height));
                    }
                    // A remote low-latency run may use a chunk plan even with a single worker, but
                    // only when there is more than one chunk.
                    bool low_latency = parallelMode == 2 && RemoteWanted(state.settings) && frames > ChunkFrames;
                    if (slots.workers > 1 || low_latency && slots.workers == 1)
                    {
                        progress(0, T("Préparation du rendu sur plusieurs cœurs…", "Preparing multi-core rendering…"));
                        int free_encoders = await Task.Run(slots.FreeEncoders, state.token);
                        // With fixed cores or a single worker, there must be a free NVENC encoder
                        // for every worker. Otherwise two free encoders are enough, and the worker
                        // count is then lowered to the number of free encoders.
                        bool any_nvenc = fixed_cores || slots.workers == 1 ? free_encoders >= slots.workers : free_encoders >= 2;
                        if (any_nvenc)
                        {
                            slots.workers = Math.Min(slots.workers, free_encoders);
                        }
                        else if (fixed_cores && slots.workers > 1)
                        {
                            // With fixed cores and too few NVIDIA encoders, the workers fall back
                            // to libx264 at 2 threads each, and this note explains the choice in
                            // the description.
                            chunk_from = string.Format(CultureInfo.CurrentCulture, T("{0} encodeurs NVIDIA libres pour {1} cœurs", "{0} free NVIDIA encoders for {1} cores"), free_encoders, slots.workers);
                        }
                        // If neither NVENC nor libx264 is usable, no chunk plan is made and the
                        // export falls through to single-process rendering.
                        string encoder = any_nvenc ? NvidiaEncoder : HasEncoder(ffmpeg, "libx264") ? "-c:v libx264 -preset medium -crf 20 -threads 2" : null;
                        if (encoder != null)
                        {
                            // Chunks are scaled to the output size inside the workers, so the
                            // final pass can stream-copy them. The chunk folder sits next to the
                            // output file under a unique GUID name.
                            chunk_plan = new ChunkPlan(frames, slots.workers, encoder + (downscale ? $" -vf scale={state.width}:{state.height}:flags=bicubic,setsar=1" : ""), Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settings.Output)), ChunkFolderPrefix + Guid.NewGuid().ToString("N")));
                            chunk_dir = chunk_plan.Folder;
                        }
                    }
                }
                // Input 0 is always the video: either the concat list of finished chunks or raw
                // frames on standard input. Audio inputs are appended next, so their indexes
                // depend on the order of the branches below.
                var arguments = new StringBuilder("-hide_banner -loglevel error -y ");
                if (chunk_plan != null) arguments.Append("-f concat -safe 0 -i ").Append(Quote(chunk_plan.ListFile)).Append(' ');
                else arguments.Append($"-f rawvideo -pix_fmt bgra -s {render_width}x{render_height} -r {FpsArg} -i - ");
                bool audio = false;
                if (!string.IsNullOrEmpty(settings.SubstituteTrack))
                {
                    if (!File.Exists(settings.SubstituteTrack)) throw new InvalidOperationException(SlideshowMusic.TrackUnavailable(settings.SubstituteTrack));
                    // The substitute track loops forever and is cut by -shortest and -t; a missing
                    // file aborts the export before any rendering.
                    arguments.Append("-stream_loop -1 -protocol_whitelist file,pipe -i ").Append(Quote(settings.SubstituteTrack)).Append(' ');
                    audio = true;
                }
                else if (settings.MusicKey == "singleTrack")
                {
                    {
                        // Écarter d’abord les morceaux locaux dont le fichier a disparu.
                        var playlist_job = new PlaylistBuild() { state = state };
                        // Only personal tracks whose local file still exists are kept. An empty
                        // result aborts, naming the first configured track.
                        playlist_job.tracks = SlideshowMusic.PersonalTracks(settings.MusicTracks, null).Where(SlideshowMusic.IsLocalTrackAvailable).ToArray();
                        if (playlist_job.tracks.Length == 0) throw new InvalidOperationException(SlideshowMusic.TrackUnavailable(settings.MusicTracks?.FirstOrDefault()));
                        if (playlist_job.tracks.Length > 1)
                        {
                            progress(0, T("Préparation du fondu entre les morceaux…", "Preparing track crossfades…"));
                            playlist_audio = await Task.Run(playlist_job.Create, state.token);
                            // Several tracks are crossfaded: the prepared loop file and the first
                            // track become two audio inputs, inputs 1 and 2.
                            arguments.Append("-stream_loop -1 -i ").Append(Quote(playlist_audio.LoopFile)).Append(" -i ").Append(Quote(playlist_audio.FirstTrack)).Append(' ');
                        }
                        else
                            arguments.Append("-stream_loop -1 -i ").Append(Quote(playlist_job.tracks[0])).Append(' ');
                        audio = true;
                    }
                }
                else if (settings.MusicKey == "folder")
                {
                    // A music folder is read off the UI thread; an empty folder simply exports
                    // without sound.
                    List<string> tracks = await Task.Run(state.ReadFolderTracks);
                    if (tracks.Count > 0)
                    {
                        var pick = new FolderShuffle() { state = state, shuffle = new Random() };
                        // The extension shared by the most tracks becomes the common format that
                        // the shuffle filter keeps. Mixing formats in one concat list can fail.
                        pick.common = tracks.GroupBy(x => Path.GetExtension(x).ToLowerInvariant()).OrderByDescending(g => g.Count()).First().Key;
                        // At most 200 tracks, kept by the shuffle filter and put in its random
                        // order.
                        tracks = tracks.Where(pick.Keeps).OrderBy(pick.Order).Take(200).ToList();
                        string audio_list = Path.Combine(Path.GetTempPath(), "bravinix-diaporama-" + Guid.NewGuid().ToString("N") + ".txt");
                        xf_path = audio_list;
                        // Each entry is written in ffmpeg concat syntax. Backslashes become
                        // slashes, and a single quote is closed, escaped and reopened as '\''. The
                        // encoding has no byte-order mark, so the first line stays valid.
                        File.WriteAllLines(audio_list, tracks.Select(t => "file '" + t.Replace("\\", "/").Replace("'", "'\\''") + "'"), new UTF8Encoding(false));
                        arguments.Append("-f concat -safe 0 -i ").Append(Quote(audio_list)).Append(' ');
                        audio = true;
                    }
                }
                else if (!string.IsNullOrEmpty(settings.MusicKey))
                {
                    // Any other music key names built-in music, which is resolved to a file and
                    // looped.
                    string music = await Task.Run(state.ResolveMusic);
                    arguments.Append($"-stream_loop -1 -i {Quote(music)} ");
                    audio = true;
                }
                // NVENC is probed only when this process encodes; chunked output is stream-copied,
                // so no encoder runs in the final pass.
                bool nvenc = chunk_plan != null ? false : await Task.Run(state.ProbeNvenc, state.token);
                state.token.ThrowIfCancellationRequested();
                // Encoder fallback order: NVIDIA, then libx264 at CRF 20, then Windows Media
                // Foundation at 12 Mbit/s.
                string encodeur_video = nvenc ? NvidiaEncoder : HasEncoder(state.ffmpeg, "libx264") ? "-c:v libx264 -preset medium -crf 20" : "-c:v h264_mf -b:v 12M";
                string description = null;
                if (settings.Describe != null)
                {
                    string used = chunk_plan != null ? chunk_plan.Encoder : encodeur_video;
                    // The label is read from the encoder string actually used: the chunk encoder
                    // in chunked mode, otherwise the single-process one.
                    string enc_label = used.StartsWith(NvidiaEncoder, StringComparison.Ordinal) ? "NVIDIA (NVENC)" : used.Contains("libx264") ? T("processeur (libx264)", "processor (libx264)") : "Windows (h264_mf)";
                    string resolution = $"{width} × {height} · {FrameRateText(FrameRateCode)}" + T(" i/s", " fps");
                    if (downscale) resolution += string.Format(T(" (calcul en {0} × {1})", " (rendered at {0} × {1})"), render_width, render_height);
                    // The renderer part names the Blender engine (plus any remote summary), the
                    // number of chunk workers with a reason if fewer cores were granted, or a
                    // single core.
                    resolution += " · " + (blender != null ? SlideshowBlender.EngineName(state.settings.BlenderQuality) + (blender.RemoteSummary is { } sent ? " " + sent : "") : chunk_plan != null ? string.Format(parallelMode == 2 ? T("Browser++ sur {0} cœurs (processus séparés)", "Browser++ on {0} cores (separate processes)") : T("Browser++ sur {0} cœurs", "Browser++ on {0} cores"), chunk_plan.Workers) + (chunk_downgrade != null ? " (" + chunk_downgrade + ")" : "") : T("Browser++ sur 1 cœur", "Browser++ on 1 core"));
                    description = resolution + " · " + T("encodage ", "encoding ") + enc_label + (chunk_from != null && chunk_plan != null ? " (" + chunk_from + ")" : "");
                    settings.Describe(description);
                }
                List<string> filters = new();
                string scale = $"scale={width}:{height}:flags=bicubic,setsar=1";
                if (blender != null)
                {
                    // Audio inputs come before the backdrop, so its index is 1 without sound, 2
                    // with one audio input, and 3 with the two playlist inputs.
                    int audio_index = !audio ? 1 : playlist_audio == null ? 2 : 3;
                    arguments.Append("-i ").Append(Quote(blender.Backdrop)).Append(" -map [picture] ");
                    // Both streams are retimed so that each frame's timestamp is its frame number.
                    // The transparent WPF layer and the Blender backdrop then pair up frame by
                    // frame.
                    string back = "settb=" + fpsDenominator + "/" + fpsNumerator + ",setpts=N";
                    // tpad clones the last backdrop frame once, so the backdrop never ends before
                    // the overlay does.
                    filters.Add("[" + audio_index + ":v]" + back + ",tpad=stop_mode=clone:stop=1[backdrop]");
                    filters.Add("[0:v]" + back + "[controls]");
                    // The WPF layer is premultiplied, which matches alpha=premultiplied.
                    // Downscaling happens after compositing, on the combined picture.
                    filters.Add("[backdrop][controls]overlay=format=auto:alpha=premultiplied" + (downscale ? "," + scale : "") + "[picture]");
                    // -frames:v caps the output at the computed frame count even though the
                    // backdrop is one frame longer.
                    arguments.Append("-frames:v ").Append(frames).Append(' ');
                }
                else if (chunk_plan != null) arguments.Append("-map 0:v ");
                else
                {
                    arguments.Append("-map 0:v ");
                    if (downscale) arguments.Append("-vf ").Append(scale).Append(' ');
                }
                if (audio)
                {
                    // Invariant culture keeps a decimal point in the volume; French formatting
                    // would write a comma, which ffmpeg rejects.
                    string volume = settings.MusicVolume.ToString("0.###", CultureInfo.InvariantCulture);
                    // EndFadeFilter may return null, in which case only the volume filter is
                    // applied.
                    string tail = SlideshowMusic.EndFadeFilter(recording);
                    string audio_filter = "volume=" + volume + (tail != null ? "," + tail : "");
                    if (playlist_audio != null)
                    {
                        // The playlist graph mixes its two inputs itself and labels the result
                        // [sound], which is mapped instead of input 1.
                        filters.Add(playlist_audio.AudioGraph(audio_filter));
                        arguments.Append("-map [sound] ");
                    }
                    else arguments.Append("-map 1:a:0 -af ").Append(Quote(audio_filter)).Append(' ');
                    // -shortest ends the looped audio together with the video.
                    arguments.Append("-c:a aac -b:a 192k -shortest ");
                }
                // Sans aucun filtre, pas de séparateur -filter_complex.
                if (filters.Count > 0) arguments.Append("-filter_complex ").Append(Quote(string.Join(";", filters))).Append(' ');
                // Chunked output is stream-copied because the segments are already encoded at
                // output size. -faststart moves the index to the front after encoding, and -t cuts
                // to the recording length.
                arguments.Append((chunk_plan != null ? "-c:v copy" : $"{encodeur_video} -pix_fmt yuv420p -r {FpsArg}") + " -t " + recording.ToString("0.###", CultureInfo.InvariantCulture) + " -movflags +faststart " + Quote(settings.Output));

                if (chunk_plan != null)
                {
                    // The context passes every prepared resource to the chunk renderers, so they
                    // do not reload textures or artworks.
                    var rendering = new ChunkContext
                    {
                        Settings = settings, Appearance = state.appearance, Artworks = artworks_3d,
                        Ffmpeg = state.ffmpeg, WallTexture = gallery_wall, FrameTexture = gallery_frame,
                        CeilingTexture = gallery_ceiling, FloorTexture = gallery_floor,
                        RenderWidth = render_width, RenderHeight = render_height, Height = state.height,
                        GalleryDecodeLimit = state.galleryDecodeLimit, Frames = frames, Opening = title, Ending = ending,
                        PictureTime = picture_time, FirstFade = picture_first_fade, Total = total, Summary = description,
                    };
                    // Sur un arrêt, la partie déjà encodée devient le résultat.
                    int done = parallelMode == 2 ? await RenderParallelAsync(chunk_plan, rendering, excerpt, progress, state.token)
                        : await RenderChunksParallel(chunk_plan, rendering, photo_count, excerpt, progress, state.token);
                    // done counts finished chunks. A stop records the covered time, capped at the
                    // recording. For example, 3 chunks of 250 frames at 25 fps gives 30 s.
                    if (done < chunk_plan.Chunks) settings.StoppedAtSeconds = Math.Min(recording, done * (double)ChunkFrames / Fps);
                    // Every finished segment must still exist and be non-empty before it is
                    // listed; otherwise concatenation would fail with an unclear error.
                    for (int j = 0; j < done; ++j) if (new FileInfo(chunk_plan.ChunkFile(j)) is not { Exists: true, Length: > 0 })
                            throw new IOException(string.Format(CultureInfo.CurrentCulture, T("Le tronçon {0} a disparu du dossier caché des tronçons (fichier effacé ?) : la vidéo ne peut pas être assemblée.", "Segment {0} vanished from the hidden segment folder (file deleted?): the video cannot be assembled."), j + 1));
                    // Only the finished segments are listed, so a stopped run assembles the part
                    // already encoded.
                    chunk_plan.WriteList(done);
                    progress(done < chunk_plan.Chunks ? (double)done / chunk_plan.Chunks : 1, done < chunk_plan.Chunks ? T("Arrêt : assemblage de la partie déjà enregistrée…", "Stopping: assembling the part already recorded…") : T("Assemblage de la vidéo…", "Assembling the video…"));
                    // The assembly pass reads files only, so standard input is not redirected.
                    state.process = Process.Start(new ProcessStartInfo(state.ffmpeg, arguments.ToString()) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true });
                    state.process.ErrorDataReceived += (_, e) => state.errors.Append(e.Data);
                    state.process.BeginErrorReadLine();
                    await Task.Run(() => state.process.WaitForExit());
                    // A nonzero exit code or a missing output file both count as failure; the
                    // message carries ffmpeg's collected error lines.
                    if (state.process.ExitCode != 0 || !File.Exists(state.settings.Output)) throw new IOException(T("ffmpeg n’a pas pu assembler la vidéo : ", "ffmpeg could not assemble the video: ") + state.errors.ToString().Trim());
                    return settings.Output;
                }
                // Here ffmpeg reads raw frames from standard input, so input is redirected and
                // written through its base stream.
                state.process = Process.Start(new ProcessStartInfo(state.ffmpeg, arguments.ToString()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true });
                state.process.ErrorDataReceived += (_, e) => state.errors.Append(e.Data);
                state.process.BeginErrorReadLine();
                Stream stream = state.process.StandardInput.BaseStream;

                // Layout is done at a fixed 1920 × 1080 and scaled to the render size by the
                // bitmap's DPI. The background is transparent for Blender so the backdrop shows
                // through.
                Grid root = new() { Width = 1920, Height = 1080, Background = blender != null ? Brushes.Transparent : Brushes.Black, ClipToBounds = true };
                Image previous = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Image current = new() { Stretch = previous.Stretch, RenderTransformOrigin = new Point(0.5, 0.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var cardView = new SlideshowCardView();
                var foot = new Border { Background = Brushes.Black, Opacity = 0 };
                var current_slot = new Grid();
                var previous_slot = new Grid();
                // The two photo slots allow crossfades: previous shows the outgoing photo under
                // the incoming one.
                SlideshowPhotoStyle.Attach(previous_slot, previous);
                SlideshowPhotoStyle.Attach(current_slot, current);
                SlideshowPhotoStyle.Apply(previous_slot, previous, settings.ShadowDensity);
                SlideshowPhotoStyle.Apply(current_slot, current, settings.ShadowDensity);
                root.Children.Add(previous_slot);
                root.Children.Add(current_slot);
                Border plain_background = null;
                if (blender != null)
                {
                    // With Blender, this black underlay covers the backdrop until the gallery
                    // fades in.
                    plain_background = new Border { Background = Brushes.Black };
                    root.Children.Add(plain_background);
                }
                // Children are added in drawing order: photos, underlay, gallery or directory
                // plaque, title and ending cards, the fade-out cover, then the camcorder overlay
                // on top.
                if (blender_gallery != null) root.Children.Add(blender_gallery);
                SlideshowDirectoryPlaque directory_plaque = null;
                if (blender_gallery == null && settings.PlaqueRoot != null)
                {
                    directory_plaque = new SlideshowDirectoryPlaque(settings.PlaqueRoot);
                    root.Children.Add(directory_plaque);
                }
                root.Children.Add(cardView);
                // Surimpression de fin ajoutée après la 3D : elle reste au-devant de la galerie.
                root.Children.Add(foot);
                CamcorderOverlay camcorder = null;
                if (gallery != null && gallery.Backrooms != null && state.appearance.BackroomsCamcorder)
                {
                    // The camcorder label shows "4K" for 2160 lines and "<height>p" otherwise,
                    // followed by the frame rate.
                    string quality = $"{(state.height == 2160 ? "4K" : state.height + "p")} {FrameRateText(FrameRateCode)} fps";
                    camcorder = new CamcorderOverlay(quality);
                    root.Children.Add(camcorder);
                }
                // One explicit layout pass sizes the tree, since it is never shown in a window.
                root.Measure(new Size(1920, 1080));
                root.Arrange(new Rect(0, 0, 1920, 1080));
                root.UpdateLayout();
                // The DPI scales the 1920 × 1080 layout to the render size. For example, a render
                // width of 3840 gives 192 dpi, so everything is drawn twice as large.
                var target_frame = new RenderTargetBitmap(render_width, render_height, 96 * render_width / 1920.0, 96 * render_height / 1080.0, PixelFormats.Pbgra32);
                byte[] frame_bytes = new byte[render_stride * render_height];
                Task writing = Task.FromResult(0);
                // Two buffers alternate. The write of frame n−1 proceeds while frame n renders,
                // and the copy waits for that write before reusing memory.
                byte[][] pool = { frame_bytes, new byte[frame_bytes.Length] }; int prepared = 0;
                for (int n = 0; n < frames; ++n)
                {
                    // Once at least one frame has been sent, cancellation ends the loop so ffmpeg
                    // can finalize an excerpt. With nothing sent, the next line throws instead.
                    if (state.token.IsCancellationRequested && prepared > 0) break;
                    state.token.ThrowIfCancellationRequested();
                    // If ffmpeg has died, writing more frames would fail, so its error text is
                    // reported instead.
                    if (state.process.HasExited) throw new IOException(T("ffmpeg s’est arrêté : ", "ffmpeg stopped: ") + state.errors.ToString().Trim());
                    double time = n / Fps;
                    int index = 0;
                    // gallery_time is measured from the end of the title card and is negative
                    // while the title shows.
                    double gallery_time = time - title;
                    bool title_visible = time < title;
                    bool ending_visible = ending > 0 && gallery_time >= picture_time;
                    double ending_time = gallery_time - picture_time;
                    // In gallery mode the ending card has its own rendering over the gallery;
                    // otherwise one card shows the title, the ending or nothing.
                    if (ending_visible && blender_gallery != null) cardView.RenderGalleryEnding(settings.Ending, ending_time);
                    else cardView.Render(title_visible ? settings.Title : ending_visible ? settings.Ending : null, title_visible ? time : ending_time);
                    // Pictures are hidden during the title. In gallery mode the gallery stays
                    // visible for the first 5 seconds of the ending card.
                    bool gallery_visible = !title_visible && (!ending_visible || blender_gallery != null && ending_time < 5);
                    current_slot.Visibility = gallery_visible && blender_gallery == null ? Visibility.Visible : Visibility.Hidden;
                    previous_slot.Visibility = Visibility.Hidden;
                    if (blender_gallery != null)
                    {
                        blender_gallery.Visibility = gallery_visible ? Visibility.Visible : Visibility.Hidden;
                        if (gallery_visible)
                        {
                            // During the ending, the camera stays at the route's end; otherwise it
                            // advances from gallery_start once the first fade is over.
                            double effective = ending_visible ? route.Duration : gallery_start + Math.Max(0, gallery_time - picture_first_fade);
                            // With Blender, the artwork index for each frame comes from the
                            // Blender pass; otherwise the camera moves the gallery and returns the
                            // index.
                            index = blender != null ? blender.ArtworkIndices[n] : camera.Move(blender_gallery, effective, Math.Min(time, title + picture_time), title > 0, false, true);
                            // The gallery fades in over the opening. For example, with a 3-second
                            // fade and gallery_time at 1.5, opacity is 0.5.
                            blender_gallery.Opacity = picture_first_fade > 0 ? Math.Min(1, gallery_time / picture_first_fade) : 1;
                            blender_gallery.SetTimecode(state.appearance.ShowTimecode, Math.Min(effective, route.Duration));
                            if (blender == null)
                            {
                                int panel;
                                // Panel photos load lazily as the camera needs them. NextPanel
                                // returns a negative value once no panel is pending.
                                while ((panel = blender_gallery.NextPanel()) >= 0)
                                {
                                    var panel_load = new PanelLoad() { state = state, path = settings.Paths[panel] };
                                    BitmapSource photo = await Task.Run(panel_load.Load);
                                    await blender_gallery.PrepareObjectAsync(panel, photo);
                                    blender_gallery.SetPhoto(panel, photo);
                                }
                            }
                        }
                    }
                    else if (gallery_visible)
                    {
                        while (index + 1 < photo_count && gallery_time >= ends[index + 1]) ++index;
                        double local = gallery_time - ends[index];
                        // The first photo fades in over the opening time, later photos over the
                        // crossfade time; a zero fade means no fading at all.
                        double fade_time = index == 0 ? picture_first_fade : state.fade;
                        bool fading = fade_time > 0 && local < fade_time;
                        SetImage(current, artworks[index], motions[index], local);
                        current_slot.Opacity = fading ? local / fade_time : 1;
                        if (fading && index > 0)
                        {
                            // The outgoing photo keeps moving on its own clock under the incoming
                            // one while the fade runs.
                            SetImage(previous, artworks[index - 1], motions[index - 1], gallery_time - ends[index - 1]);
                            previous_slot.Visibility = Visibility.Visible;
                        }
                    }
                    if (directory_plaque != null) directory_plaque.ShowArtwork(gallery_visible ? settings.Paths[source_indices[index]] : null);
                    // The black underlay fades out as the gallery fades in, and covers the
                    // backdrop fully whenever the gallery is hidden.
                    if (plain_background != null) plain_background.Opacity = gallery_visible ? 1 - blender_gallery.Opacity : 1;
                    // Without an ending card, the whole picture fades to black over the last
                    // second. For example, with total 60 and time 59.5, the cover's opacity is
                    // 0.5.
                    foot.Opacity = ending == 0 ? Math.Max(0, Math.Min(1, (time - (total - 1.0)) / 1.0)) : 0;
                    // The camcorder receives the time and the fraction n / (frames − 1) of the
                    // recording, or 0 for a single frame.
                    if (camcorder != null) camcorder.Update(time, frames > 1 ? (double)n / (frames - 1) : 0);
                    root.UpdateLayout();
                    // Clearing matters because the bitmap is reused and transparent areas would
                    // otherwise keep the previous frame.
                    target_frame.Clear();
                    target_frame.Render(root);
                    byte[] bytes = pool[n % 2];
                    await writing;
                    target_frame.CopyPixels(bytes, render_stride, 0);
                    writing = stream.WriteAsync(bytes, 0, bytes.Length);
                    prepared = n + 1;
                    // Every 15th frame, progress is reported and the dispatcher yields so the UI
                    // can repaint and accept a stop request.
                    if (n % 15 == 0 && !state.token.IsCancellationRequested)
                    {
                        double ratio = (double)n / frames;
                        string image_progress = excerpt == null ? string.Format(CultureInfo.CurrentCulture, T("Image {0} sur {1} · {2:0} %", "Picture {0} of {1} · {2:0}%"), index + 1, photo_count, 100 * ratio) : ExcerptProgress(time, excerpt, ratio);
                        if (blender != null) image_progress = T("Composition du MP4 · ", "Compositing MP4 · ") + image_progress;
                        // With Blender, compositing fills the rest of the bar. For example, with a
                        // RenderShare of 0.8 and a ratio of 0.5, progress is 0.9.
                        progress(blender != null ? blender.RenderShare + (1 - blender.RenderShare) * ratio : ratio, image_progress);
                        await Dispatcher.Yield(DispatcherPriority.Background);
                    }
                }
                // The last write must finish before standard input closes, or ffmpeg would receive
                // a truncated frame.
                await writing;
                stream.Close(); // Si l’annulation termine la boucle, ffmpeg finalise l’extrait déjà reçu.
                bool stopped = prepared < frames;
                // prepared counts the frames handed to ffmpeg, so the stop time is prepared / Fps.
                if (stopped) settings.StoppedAtSeconds = prepared / Fps;
                progress(stopped ? (double)prepared / frames : 1, stopped ? T("Arrêt : finalisation de la partie déjà enregistrée…", "Stopping: finishing the part already recorded…") : T("Finalisation de la vidéo…", "Finishing the video…"));
                await Task.Run(() => state.process.WaitForExit());
                if (state.process.ExitCode != 0 || !File.Exists(state.settings.Output)) throw new IOException(T("ffmpeg n’a pas pu créer la vidéo : ", "ffmpeg could not create the video: ") + state.errors.ToString().Trim());
                return settings.Output;
            }
            catch (Exception ex)
            {
                // On any error, ffmpeg is killed, then given up to 3 seconds to exit before the
                // partial output is deleted. Each cleanup step swallows its own failure so the
                // original exception is rethrown.
                try { if (state.process != null && !state.process.HasExited) state.process.Kill(); } catch (Exception) { }
                try { if (state.process != null && state.process.WaitForExit(3000) && File.Exists(state.settings.Output)) File.Delete(state.settings.Output); } catch (Exception) { }
                // For a failure other than cancellation, the chunk folder is kept when it holds
                // the signature file and at least one .fini file; finally then skips deleting it.
                try { if (ex is not OperationCanceledException && chunk_dir != null && File.Exists(Path.Combine(chunk_dir, SignatureFileName)) && Directory.EnumerateFiles(chunk_dir, "*.fini").Any()) keep_xf_files = true; } catch (Exception) { }
                throw;
            }
            finally
            {
                // The process, Blender renderer and playlist audio are released on every path. The
                // temporary audio list and the chunk folder are removed unless they are kept.
                state.process?.Dispose();
                blender?.Dispose(); playlist_audio?.Dispose();
                if (xf_path != null) { try { File.Delete(xf_path); } catch (Exception) { } }
                if (chunk_dir != null && !keep_xf_files) { try { Directory.Delete(chunk_dir, true); } catch (Exception) { } }
            }
        }
    }
}

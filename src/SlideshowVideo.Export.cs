using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>What the MP4 export needs around <see cref="SlideshowVideo.ExportAsync"/>: its entry point, its
    /// loaders, the encoders, the chunk job and the gallery renderer of the chunks.</summary>
    internal static partial class SlideshowVideo
    {
        /// <summary>The NVIDIA encoder's arguments; a chunk encoder that starts so uses NVENC.</summary>
        internal const string NvidiaEncoder = "-c:v h264_nvenc -preset p5 -rc vbr -cq 21 -b:v 0";
        /// <summary>The only encoder arguments an agent accepts from another PC: NVENC or libx264 with plain options.</summary>
        private static readonly Regex AllowedEncoder = new Regex(@"^-c:v (?:h264_nvenc|libx264)(?: -[a-z][a-z0-9_:]* [A-Za-z0-9_.:=,]+)*$",
            RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, bool> encoders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> localCopies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Records the slideshow as an MP4: on several cores in worker processes first, then in threads of
        /// this process, then in one piece, as long as a way leaves no usable chunk. Returns the output file.</summary>
        internal static async Task<string> RecordAsync(SlideshowVideoSettings settings, Action<double, string> progress, CancellationToken token)
        {
            int[] modes = settings.Gallery ? new[] { 2, 1, 0 } : new[] { 0 };
            for (int i = 0; ; i++)
            {
                try { return await ExportAsync(settings, progress, token, modes[i]); }
                catch (ParallelRenderFailure failure) when (i + 1 < modes.Length && !token.IsCancellationRequested)
                {
                    progress(0, T("Rendu sur plusieurs cœurs impossible, nouvel essai : ", "Multi-core rendering failed, trying again: ") + failure.Message);
                }
            }
        }

        /// <summary>Playback length of the slideshow that the export would record, without rendering it.</summary>
        internal static async Task<double> EstimateDurationAsync(SlideshowVideoSettings job, CancellationToken token)
        {
            double title = job.Title != null ? job.Title.Duration : 0;
            double ending = job.Ending != null ? job.Ending.Duration : 0;
            GalleryRoute route = null;
            if (job.Gallery)
            {
                SlideshowGalleryAppearance appearance = job.GalleryAppearance ?? new SlideshowGalleryAppearance();
                GalleryArtwork[] artworks = await Task.Run(() => GalleryArtwork.Read(job.Paths, job.GalleryLabels, token,
                    job.GalleryDimensionsTitle, job.GalleryPhysicalSize), token);
                token.ThrowIfCancellationRequested();
                route = CreateGalleryRoute(job, new GalleryLayout(artworks, appearance), appearance);
            }
            return PlaybackSeconds(PictureTime(job, job.Paths.Length, route), title, ending, job.Gallery);
        }

        /// <summary>The route of the exported gallery, built like the live one from the appearance's camera settings.</summary>
        private static GalleryRoute CreateGalleryRoute(SlideshowVideoSettings settings, GalleryLayout layout, SlideshowGalleryAppearance appearance)
        {
            return new GalleryRoute(layout, settings.GalleryGuided, settings.GalleryLoop, SlideshowView.ClampGallerySpeed(settings.GallerySpeed),
                appearance.Distance, SlideshowView.GalleryBeat(settings.GalleryBpm), appearance.AutomaticFraming,
                appearance.StopDuration, settings.FolderStopPercent);
        }

        /// <summary>
        /// Time from the end of the title to the ending: the whole route in the gallery, from its opening point when a
        /// title fades in over 3 s; for pictures, the first shown during the fade and one interval, each other one
        /// during a crossfade and one interval.
        /// </summary>
        private static double PictureTime(SlideshowVideoSettings settings, int count, GalleryRoute route)
        {
            double firstFade = settings.Title != null && settings.Title.Duration > 0 ? 3 : 0;
            if (route != null) return route.Duration + (firstFade > 0 ? firstFade - route.OpeningStart : 0);
            if (count <= 0) return 0;
            return firstFade + count * settings.Interval + (count - 1) * settings.Fade;
        }

        /// <summary>A new file in folder named after the pictures' folder and the time.</summary>
        internal static string FileName(string folder, string[] paths)
        {
            string source = paths != null && paths.Length > 0 ? Path.GetFileName(Path.GetDirectoryName(paths[0]) ?? "") : "";
            string stem = T("Diaporama", "Slideshow") + (string.IsNullOrEmpty(source) ? "" : " " + source) + " " +
                DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            foreach (char bad in Path.GetInvalidFileNameChars()) stem = stem.Replace(bad, '_');
            string path = Path.Combine(folder, stem + ".mp4");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, stem + " (" + n + ").mp4");
            return path;
        }

        /// <summary>A context menu that copies text: the selection when there is one, and all the text.</summary>
        internal static ContextMenu CopyMenu(Func<string> selection, Func<string> all)
        {
            ContextMenu menu = new ContextMenu();
            if (selection != null)
            {
                MenuItem copy = new MenuItem { Header = T("Copier", "Copy") };
                copy.Click += (s, e) => SetClipboard(selection());
                menu.Items.Add(copy);
            }
            MenuItem everything = new MenuItem { Header = T("Copier tout le texte", "Copy all the text") };
            everything.Click += (s, e) => SetClipboard(all());
            menu.Items.Add(everything);
            return menu;
        }

        private static void SetClipboard(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException) { }
        }

        /// <summary>The texts shown under root, one a line, in the order of the tree.</summary>
        internal static string VisibleTexts(DependencyObject root)
        {
            List<string> lines = new List<string>();
            Collect(root, lines);
            return string.Join(Environment.NewLine, lines);
        }

        private static void Collect(DependencyObject node, List<string> lines)
        {
            UIElement element = node as UIElement;
            if (element != null && element.Visibility != Visibility.Visible) return;
            TextBlock block = node as TextBlock;
            if (block != null && !string.IsNullOrWhiteSpace(block.Text)) lines.Add(block.Text);
            ContentControl content = node as ContentControl;
            if (content != null && content.Content is string && !string.IsNullOrWhiteSpace((string)content.Content)) lines.Add((string)content.Content);
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                DependencyObject next = child as DependencyObject;
                if (next != null) Collect(next, lines);
            }
        }

        /// <summary>Whether the export asks another PC for help.</summary>
        private static bool RemoteWanted(SlideshowVideoSettings settings)
        {
            return settings.RemoteEnabled && !string.IsNullOrWhiteSpace(settings.RemoteHost);
        }

        /// <summary>The machines that render: this PC, then the network PC with its share of the frames.</summary>
        private static string MachinesText(long localFrames, int remoteFrames, int totalFrames, RemoteRenderSession session, string summary)
        {
            string local = T("Ce PC", "This PC") + " · " + (summary ?? MachineInfo.Summary);
            if (session == null) return local;
            double total = Math.Max(1, totalFrames);
            local += string.Format(CultureInfo.CurrentCulture, " · {0:0} %", 100 * Math.Min(1, localFrames / total));
            string remote = session.Machine + (session.Hardware != null ? " · " + session.Hardware : "") +
                string.Format(CultureInfo.CurrentCulture, " · {0:0} %", 100 * Math.Min(1, remoteFrames / total));
            return local + Environment.NewLine + remote;
        }

        /// <summary>Reads a picture with its orientation, its longer side at most limit pixels; null if it cannot be
        /// read. On a render agent, the local copy of the sender's file is read.</summary>
        internal static BitmapSource Decode(string path, int limit)
        {
            if (string.IsNullOrEmpty(path)) return null;
            bool vector = SlideshowCatalog.IsVector(path);
            string local;
            lock (localCopies) if (localCopies.TryGetValue(path, out local)) path = local;
            try
            {
                // A drawing is rasterised as the slideshow shows it, at the limit asked for.
                if (vector) return SlideshowSvg.Draw(path, limit > 0 ? limit : SlideshowSvg.LongestSide);
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    BitmapFrame frame = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                    int angle = ImageViewer.OrientationAngle(frame);
                    double scale = limit > 0 ? Math.Min(1, limit / (double)Math.Max(frame.PixelWidth, frame.PixelHeight)) : 1;
                    file.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    image.DecodePixelWidth = Math.Max(1, (int)Math.Round(frame.PixelWidth * scale));
                    image.DecodePixelHeight = Math.Max(1, (int)Math.Round(frame.PixelHeight * scale));
                    image.StreamSource = file;
                    image.EndInit();
                    image.Freeze();
                    if (angle % 360 == 0) return image;
                    TransformedBitmap turned = new TransformedBitmap(image, new RotateTransform(angle));
                    turned.Freeze();
                    return turned;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Makes Decode read each sender's file from its local copy at the same index.</summary>
        private static void UseLocalCopies(string[] from, string[] to)
        {
            if (from == null || to == null) return;
            lock (localCopies)
                for (int i = 0; i < Math.Min(from.Length, to.Length); i++)
                    localCopies[from[i]] = to[i];
        }

        internal static string Quote(string path)
        {
            return VideoCompatibility.Quote(path);
        }

        /// <summary>Whether ffmpeg has an encoder; asked once per ffmpeg and encoder.</summary>
        private static bool HasEncoder(string ffmpeg, string name)
        {
            string key = ffmpeg + "|" + name;
            lock (encoders) { bool known; if (encoders.TryGetValue(key, out known)) return known; }
            bool found = false;
            try
            {
                string list = VideoCompatibility.Run(ffmpeg, "-hide_banner -encoders", CancellationToken.None, 30);
                found = Regex.IsMatch(list, @"^\s*V\S*\s+" + Regex.Escape(name) + @"\s", RegexOptions.Multiline);
            }
            catch (Exception) { }
            lock (encoders) encoders[key] = found;
            return found;
        }

        /// <summary>How many NVENC encodes of that size the graphics card runs at once, up to wanted: as many
        /// short test encodes are started together and those that succeed are counted.</summary>
        private static int NvidiaSessions(string ffmpeg, int width, int height, int wanted)
        {
            if (wanted <= 0 || !HasEncoder(ffmpeg, "h264_nvenc")) return 0;
            string arguments = "-hide_banner -loglevel error -f lavfi -i color=black:s=" + width + "x" + height +
                ":r=30:d=1 " + NvidiaEncoder + " -f null -";
            List<Process> tests = new List<Process>();
            try
            {
                for (int i = 0; i < wanted; i++)
                    tests.Add(Process.Start(new ProcessStartInfo(ffmpeg, arguments) { UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardError = true }));
                int succeeded = 0;
                foreach (Process test in tests)
                {
                    test.StandardError.ReadToEnd();
                    if (!test.WaitForExit(30000)) { try { test.Kill(); } catch (Exception) { } continue; }
                    if (test.ExitCode == 0) ++succeeded;
                }
                return succeeded;
            }
            catch (Exception) { return 0; }
            finally { foreach (Process test in tests) test.Dispose(); }
        }

        /// <summary>Writes the job of the chunk workers and the signature of the export in the chunk folder, and
        /// returns the signature: a fingerprint of what the video depends on, pictures' sizes and dates included.</summary>
        private static string WriteJob(string jobFile, ChunkPlan plan, ChunkContext context)
        {
            SlideshowVideoSettings s = context.Settings;
            SlideshowChunkJob job = new SlideshowChunkJob
            {
                Paths = s.Paths, Artworks = context.Artworks.Select(SlideshowChunkJob.ArtworkRecord.From).ToArray(),
                Title = s.Title, EndingCard = s.Ending, FileTitle = s.GalleryFileTitle, Comment = s.GalleryComment,
                Appearance = context.Appearance, Guided = s.GalleryGuided, Loop = s.GalleryLoop, Speed = s.GallerySpeed,
                Bpm = s.GalleryBpm, MotionSeed = s.MotionSeed, ShadowDensity = s.ShadowDensity,
                StopFolders = s.FolderStopPercent != null ? s.FolderStopPercent.Keys.ToArray() : null,
                StopPercents = s.FolderStopPercent != null ? s.FolderStopPercent.Values.ToArray() : null,
                Encoder = plan.Encoder, Frames = plan.Frames, FrameRate = FrameRateCode,
                RenderWidth = context.RenderWidth, RenderHeight = context.RenderHeight, Height = context.Height,
                GalleryDecodeLimit = context.GalleryDecodeLimit, Opening = context.Opening, EndingSeconds = context.Ending,
                PictureTime = context.PictureTime, FirstFade = context.FirstFade, Total = context.Total
            };
            XmlSerializer serializer = new XmlSerializer(typeof(SlideshowChunkJob));
            StringBuilder signature = new StringBuilder();
            using (StringWriter text = new StringWriter(signature)) serializer.Serialize(text, job);
            foreach (string path in s.Paths)
            {
                FileInfo info = new FileInfo(path);
                signature.Append('|').Append(info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : "-");
            }
            string print;
            using (SHA256 sha = SHA256.Create())
                print = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(signature.ToString())).Select(b => b.ToString("x2")));

            job.Ffmpeg = context.Ffmpeg;
            job.Workers = plan.Workers;
            job.ParentId = Process.GetCurrentProcess().Id;
            job.Storage = TemporaryStorage.Options;
            using (FileStream stream = File.Create(jobFile)) serializer.Serialize(stream, job);
            File.WriteAllText(Path.Combine(plan.Folder, SignatureFileName), print);
            return print;
        }

        /// <summary>The files a chunk job reads, to be copied to a render agent: the pictures, the room's textures
        /// and the cards' images; ffmpeg stays out.</summary>
        internal static List<string> ReferencedFiles(string jobFile, string ffmpeg)
        {
            SlideshowChunkJob job;
            using (FileStream stream = File.OpenRead(jobFile))
                job = (SlideshowChunkJob)new XmlSerializer(typeof(SlideshowChunkJob)).Deserialize(stream);
            List<string> files = new List<string>(job.Paths ?? new string[0]);
            if (job.Appearance != null)
                files.AddRange(new[] { job.Appearance.WallImage, job.Appearance.FrameImage, job.Appearance.CeilingImage, job.Appearance.FloorImage });
            foreach (SlideshowTitle card in new[] { job.Title, job.EndingCard })
                if (card != null) files.AddRange(new[] { card.LogoPath, card.DecorationPath });
            return files.Where(f => !string.IsNullOrEmpty(f) && File.Exists(f) && !string.Equals(f, ffmpeg, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Moves a picture of the slideshow as its motion says at that time of its display.</summary>
        private static void SetImage(Image image, BitmapSource source, SlideshowView.Motion motion, double seconds)
        {
            if (!ReferenceEquals(image.Source, source)) image.Source = source;
            image.RenderTransform = motion == null ? null : SlideshowPhotoStyle.PhotoMotion(image, motion, seconds, 1920, 1080);
        }

        /// <summary>Everything a renderer of gallery chunks needs, in this process or in a worker.</summary>
        internal sealed class ChunkContext
        {
            internal SlideshowVideoSettings Settings;
            internal SlideshowGalleryAppearance Appearance;
            internal GalleryArtwork[] Artworks;
            internal string Ffmpeg, Summary;
            internal BitmapSource WallTexture, FrameTexture, CeilingTexture, FloorTexture;
            internal int RenderWidth, RenderHeight, Height, GalleryDecodeLimit, Frames;
            internal double Opening, Ending, PictureTime, FirstFade, Total;

            internal BitmapSource DecodePhoto(string path) { return Decode(path, GalleryDecodeLimit); }
        }

        /// <summary>What the export shares with its loaders.</summary>
        private sealed class ExportState
        {
            internal SlideshowVideoSettings settings;
            internal CancellationToken token;
            internal string ffmpeg;
            internal int height, width, photoDecodeLimit, galleryDecodeLimit;
            internal double interval, fade;
            internal SlideshowGalleryAppearance appearance;
            internal StringBuilder errors;
            internal Process process;

            internal GalleryArtwork[] LoadArtworks()
            {
                return GalleryArtwork.Read(settings.Paths, settings.GalleryLabels, token, settings.GalleryDimensionsTitle, settings.GalleryPhysicalSize);
            }
            internal BitmapSource LoadWallImage() { return Decode(appearance.WallImage, appearance.SurfaceDecodeLimit); }
            internal BitmapSource LoadFrameImage() { return Decode(appearance.FrameImage, 1024); }
            internal BitmapSource LoadCeilingImage() { return Decode(appearance.CeilingImage, appearance.SurfaceDecodeLimit); }
            internal BitmapSource LoadFloorImage() { return Decode(appearance.FloorImage, appearance.SurfaceDecodeLimit); }
            /// <summary>The motion of picture index, as the live slideshow draws it.</summary>
            internal SlideshowView.Motion MotionFor(int index)
            {
                return SlideshowView.CreateMotion(settings.MotionSeed, index, settings.MotionTransition, interval + 2 * fade);
            }
            internal List<string> ReadFolderTracks() { return SlideshowMusic.FolderTracks(settings.MusicFolder); }
            internal string ResolveMusic() { return MusicSynth.Prepare(settings.MusicKey); }
            /// <summary>Whether one NVENC encode at the video's size works here.</summary>
            internal bool ProbeNvenc() { return NvidiaSessions(ffmpeg, width, height, 1) > 0; }
        }

        private sealed class PhotoLoad
        {
            internal ExportState state;
            internal string path;
            internal BitmapSource Load() { return Decode(path, state.photoDecodeLimit); }
        }

        private sealed class PanelLoad
        {
            internal ExportState state;
            internal string path;
            internal BitmapSource Load() { return Decode(path, state.galleryDecodeLimit); }
        }

        private sealed class PlaylistBuild
        {
            internal ExportState state;
            internal string[] tracks;
            internal SlideshowPlaylistAudio Create() { return SlideshowPlaylistAudio.Prepare(state.ffmpeg, tracks, state.token); }
        }

        /// <summary>The music of a folder, shuffled; only the most common format, as the concat demuxer needs one.</summary>
        private sealed class FolderShuffle
        {
            internal ExportState state;
            internal Random shuffle;
            internal string common;
            internal bool Keeps(string track) { return string.Equals(Path.GetExtension(track), common, StringComparison.OrdinalIgnoreCase); }
            internal int Order(string track) { return shuffle.Next(); }
        }

        /// <summary>The chunk workers of an export and the NVENC encoders free for them.</summary>
        private sealed class EncoderSlots
        {
            internal ExportState state;
            internal int workers;
            internal int FreeEncoders() { return NvidiaSessions(state.ffmpeg, state.width, state.height, workers); }
        }

        private sealed partial class GalleryChunkRenderer
        {
            /// <summary>Frames posed before a chunk's first frame, so that the camera's history matches a render
            /// from the start.</summary>
            private const int WarmUpFrames = 30;
            private readonly ChunkContext c;
            private readonly GalleryRoute route;
            private readonly GalleryCameraTimeline camera;
            private readonly SlideshowGallery gallery;
            private readonly SlideshowCardView title;
            private readonly Border black;
            private readonly CamcorderOverlay camcorder;
            private readonly Grid scene;
            private readonly RenderTargetBitmap target;
            private readonly byte[][] buffers;
            private readonly Stopwatch previewClock = Stopwatch.StartNew();
            /// <summary>Where a small picture of the frame being rendered is saved now and then; none if null.</summary>
            internal string PreviewFile { get; set; }

            internal GalleryChunkRenderer(ChunkContext context)
            {
                c = context;
                SlideshowVideoSettings settings = c.Settings;
                GalleryLayout layout = new GalleryLayout(c.Artworks, c.Appearance);
                route = CreateGalleryRoute(settings, layout, c.Appearance);
                camera = new GalleryCameraTimeline(layout, route, settings.GalleryGuided, settings.GalleryLoop,
                    SlideshowView.ClampGallerySpeed(settings.GallerySpeed), SlideshowView.GalleryBeat(settings.GalleryBpm),
                    c.Appearance, c.Opening, c.Ending, settings.MotionSeed);
                gallery = new SlideshowGallery();
                gallery.Reset(layout, c.Artworks, false);
                gallery.StyleSurfaces(c.Appearance, c.WallTexture, c.CeilingTexture, c.FloorTexture);
                gallery.StyleFrames(c.Appearance.FrameColor, c.FrameTexture, c.Appearance.FrameTextureScale, c.Appearance.FrameTextureTiling);
                gallery.StylePlaques(settings.GalleryFileTitle, settings.GalleryComment);
                gallery.SetShadow(settings.ShadowDensity);
                title = new SlideshowCardView();
                black = new Border { Background = Brushes.Black, Opacity = 0 };
                scene = new Grid { Width = 1920, Height = 1080, Background = Brushes.Black, ClipToBounds = true };
                scene.Children.Add(gallery);
                scene.Children.Add(title);
                scene.Children.Add(black);
                if (layout.Backrooms != null && c.Appearance.BackroomsCamcorder)
                {
                    camcorder = new CamcorderOverlay((c.Height == 2160 ? "4K" : c.Height + "p") + " " + FrameRateText(FrameRateCode) + " fps");
                    scene.Children.Add(camcorder);
                }
                scene.Measure(new Size(1920, 1080));
                scene.Arrange(new Rect(0, 0, 1920, 1080));
                scene.UpdateLayout();
                target = new RenderTargetBitmap(c.RenderWidth, c.RenderHeight, 96 * c.RenderWidth / 1920.0, 96 * c.RenderHeight / 1080.0, PixelFormats.Pbgra32);
                buffers = new[] { new byte[c.RenderWidth * 4 * c.RenderHeight], new byte[c.RenderWidth * 4 * c.RenderHeight] };
            }

            /// <summary>Places the camera for a frame as the one-piece export does; returns the artwork in view, and
            /// whether the room is shown at all (not during the title, nor after the ending's first 5 s).</summary>
            private int Pose(int frame, out bool stillShown)
            {
                double time = frame / Fps;
                double galleryTime = time - c.Opening;
                bool titleShown = time < c.Opening;
                bool ending = c.Ending > 0 && galleryTime >= c.PictureTime;
                stillShown = !titleShown && (!ending || galleryTime - c.PictureTime < 5);
                if (!stillShown) return -1;
                double start = c.FirstFade > 0 ? route.OpeningStart : 0;
                double effective = ending ? route.Duration : start + Math.Max(0, galleryTime - c.FirstFade);
                int index = camera.Move(gallery, effective, Math.Min(time, c.Opening + c.PictureTime), c.Opening > 0, false, true);
                gallery.Opacity = c.FirstFade > 0 ? Math.Min(1, galleryTime / c.FirstFade) : 1;
                gallery.SetTimecode(c.Appearance.ShowTimecode, Math.Min(effective, route.Duration));
                return index;
            }

            /// <summary>Saves the frame just rendered, 320 pixels wide, for the core tiles.</summary>
            private void SavePreview()
            {
                try
                {
                    double scale = 320.0 / c.RenderWidth;
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 80 };
                    encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(target, new ScaleTransform(scale, scale))));
                    string temporary = PreviewFile + ".tmp";
                    using (FileStream stream = File.Create(temporary)) encoder.Save(stream);
                    if (File.Exists(PreviewFile)) File.Delete(PreviewFile);
                    File.Move(temporary, PreviewFile);
                }
                catch (Exception) { }
            }

            /// <summary>Whether a BGRA frame is black, judged on about a thousand pixels spread over it.</summary>
            private static bool IsBlackFrame(byte[] pixels)
            {
                int count = pixels.Length / 4;
                int step = Math.Max(1, count / 1000);
                for (int i = 0; i < count; i += step)
                {
                    int at = i * 4;
                    if (pixels[at] > 8 || pixels[at + 1] > 8 || pixels[at + 2] > 8) return false;
                }
                return true;
            }
        }
    }
}

/*
 * Renders gallery video chunks in parallel, either across worker processes that share a folder or
 * across STA threads inside one process. RenderParallelJob rebuilds the settings and a
 * ChunkContext from a job, claims chunks through NextChunk, writes a done file for each finished
 * chunk and reports progress on a timer. RenderChunksParallel starts one STA thread per worker
 * through RunOnStaThread. Each thread runs RenderChunksOnThread, which takes chunk numbers from a
 * shared counter on the ChunkPlan. The first real error cancels the other threads, and the caller
 * receives plan.Contiguous().
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        // Subprocess worker: claims chunks in the shared folder and renders them one after another.
        public static async Task RenderParallelJob(SlideshowChunkJob job, string folder, int index)
        {
            UseLocalCopies(job.MapFrom, job.MapTo);
            // A missing appearance falls back to a default instance, so the texture checks below
            // never dereference null.
            SlideshowGalleryAppearance appearance = job.Appearance ?? new SlideshowGalleryAppearance();
            SlideshowVideoSettings settings = new SlideshowVideoSettings { Paths = job.Paths, Title = job.Title,
                Ending = job.EndingCard,
                GalleryFileTitle = job.FileTitle, GalleryComment = job.Comment,
                GalleryAppearance = appearance, GalleryGuided = job.Guided,
                GalleryLoop = job.Loop,
                GallerySpeed = job.Speed, GalleryBpm = job.Bpm, MotionSeed = job.MotionSeed,
                ShadowDensity = job.ShadowDensity, Gallery = true };
            if (job.StopFolders != null && job.StopPercents != null)
            {
                var stops = new System.Collections.Generic.Dictionary<string, int>(
                    StringComparer.OrdinalIgnoreCase);
                // Pairs beyond the shorter array are ignored, and a folder repeated with different
                // case keeps the last percent, because the dictionary compares keys
                // case-insensitively.
                for (int i = 0; i < Math.Min(job.StopFolders.Length, job.StopPercents.Length); i++)
                    stops[job.StopFolders[i]] = job.StopPercents[i];
                settings.FolderStopPercent = stops;
            }
            ChunkContext context = new ChunkContext
            {
                Settings = settings, Appearance = appearance,
                Artworks = job.Artworks.Select((SlideshowChunkJob.ArtworkRecord a) => a.ToArtwork()).ToArray(),
                Ffmpeg = job.Ffmpeg, RenderWidth = job.RenderWidth, RenderHeight = job.RenderHeight,
                Height = job.Height, GalleryDecodeLimit = job.GalleryDecodeLimit,
                Frames = job.Frames, Opening = job.Opening, Ending = job.EndingSeconds,
                PictureTime = job.PictureTime, FirstFade = job.FirstFade, Total = job.Total
            };
            // Wall, ceiling and floor textures load only when the Backrooms look is off. The frame
            // texture loads whenever it is set, with a fixed limit of 1024 instead of
            // SurfaceDecodeLimit.
            if (!appearance.UseBackrooms && !string.IsNullOrEmpty(appearance.WallImage))
                context.WallTexture = Decode(appearance.WallImage, appearance.SurfaceDecodeLimit);
            if (!string.IsNullOrEmpty(appearance.FrameImage))
                context.FrameTexture = Decode(appearance.FrameImage, 1024);
            if (!appearance.UseBackrooms && !string.IsNullOrEmpty(appearance.CeilingImage))
                context.CeilingTexture = Decode(appearance.CeilingImage, appearance.SurfaceDecodeLimit);
            if (!appearance.UseBackrooms && !string.IsNullOrEmpty(appearance.FloorImage))
                context.FloorTexture = Decode(appearance.FloorImage, appearance.SurfaceDecodeLimit);
            ChunkPlan plan = new ChunkPlan(job.Frames, job.Workers, job.Encoder, folder);
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                // current and chunkStart are written by the render loop and read by the timer
                // callback on a pool thread, hence the Volatile access. A value of -1 means no
                // chunk has been claimed yet.
                int current = -1;
                int chunkStart = 0;
                // Writes the state file as "chunk;framesDone;tag". Before cancellation, it first
                // passes the frame count at which the current chunk began to the watchdog and
                // records any decision, then reads the tag back. Any failure is swallowed, so that
                // tick is simply skipped.
                Action tick = () => { try
                {
                    int c = Volatile.Read(ref current);
                    int fd = Volatile.Read(ref chunkStart);
                    string progressTag;
                    if (!stop.IsCancellationRequested)
                    {
                        string decision = ProgressFile.WatchdogDecision(folder, fd);
                        if (decision != null) ProgressFile.Write(folder, index, c, decision);
                        progressTag = ProgressFile.Read(folder, index).Tag;
                    }
                    else progressTag = ProgressFile.Read(folder, index).Tag;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(c).Append(';').Append(Volatile.Read(ref plan.FramesDone)).Append(';');
                    sb.Append(progressTag);
                    File.WriteAllText(StateFile(folder, index), sb.ToString());
                } catch (Exception) { } };
                object gate = new object();
                // The timer fires every 700 ms. The gate keeps two ticks from writing the state
                // file at once.
                Timer progressTimer = new Timer(_ => { lock (gate) tick(); }, null, 700, 700);
                try
                {
                    GalleryChunkRenderer renderer = new GalleryChunkRenderer(context);
                    renderer.PreviewFile = Path.Combine(folder, "apercu-" + index + ".jpg");
                    int cursor = 0;
                    while (!stop.IsCancellationRequested)
                    {
                        // -1 ends the loop because nothing is left to claim. -2 means nothing can
                        // be claimed yet, so the loop retries after 400 ms. cursor is passed by
                        // reference, so the next search continues from where this one stopped.
                        int chunk = NextChunk(job.ClaimMode, folder, plan.Chunks, ref cursor, index.ToString(CultureInfo.InvariantCulture));
                        if (chunk == -1) break;
                        if (chunk == -2)
                        {
                            await Task.Delay(400);
                            continue;
                        }
                        // chunkStart is set before current, so a tick that sees the new chunk also
                        // sees the frame count it started from.
                        Volatile.Write(ref chunkStart, Volatile.Read(ref plan.FramesDone));
                        Volatile.Write(ref current, chunk);
                        // The done file is written only when RenderChunk reports success.
                        if (await renderer.RenderChunk(plan, chunk, stop.Token))
                            File.WriteAllText(DoneFile(folder, chunk), "");
                    }
                }
                finally
                {
                    progressTimer.Dispose();
                    // Disposing the timer does not wait for a callback that is already running.
                    // Taking the empty lock waits for a tick inside the gate to finish, so it
                    // cannot overwrite the final state written next.
                    lock (gate) { }
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        int c = Volatile.Read(ref current);
                        // The final state always ends with the tag 0.
                        sb.Append(c).Append(';').Append(Volatile.Read(ref plan.FramesDone)).Append(";0");
                        File.WriteAllText(StateFile(folder, index), sb.ToString());
                    } catch (Exception) { }
                }
            }
        }
        private static async Task<int> RenderChunksParallel(ChunkPlan plan, ChunkContext context, int artworkCount, string excerptDuration, Action<double, string> progress, CancellationToken token)
        {
            // A linked source lets a failing worker cancel its siblings without cancelling the
            // caller's token.
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task[] workers = Enumerable.Range(0, plan.Workers).Select(i => RunOnStaThread(() => RenderChunksOnThread(plan, context, stop))).ToArray();
                Task whole = Task.WhenAll(workers);
                // Progress is polled about once a second until every worker finishes, and the
                // reported fraction is capped at 0.999.
                while (!whole.IsCompleted)
                {
                    await Task.WhenAny(whole, Task.Delay(1000));
                    if (!stop.IsCancellationRequested)
                    {
                        int done = Volatile.Read(ref plan.FramesDone);
                        double fraction = (double)done / (double)plan.Frames;
                        // Shows the artwork of the chunk right after the finished prefix, clamped
                        // to the last chunk. For example, with 10 chunks all finished,
                        // Contiguous() gives 10 and index 9 is used.
                        int artworkClaim = Math.Min(plan.Chunks - 1, plan.Contiguous());
                        string label = excerptDuration == null
                            ? string.Format(CultureInfo.CurrentCulture, T("Image {0} sur {1} · {2:0} %", "Picture {0} of {1} · {2:0}%"),
                                Volatile.Read(ref plan.Artwork[artworkClaim]) + 1, artworkCount, 100.0 * fraction)
                            : ExcerptProgress(Math.Min(done, plan.Frames) / (double)Fps, excerptDuration, fraction);
                        progress(Math.Min(0.999, fraction), label + string.Format(CultureInfo.CurrentCulture, T(" · rendu sur {0} cœurs", " · rendering on {0} cores"), plan.Workers));
                    }
                }
                // RenderChunksOnThread records its failures in plan.Error instead of throwing, so
                // errors are checked there.
                try { await whole; } catch (Exception) { }
                int contiguous = plan.Contiguous();
                // If the caller did not cancel, an error with no finished prefix becomes
                // ParallelRenderFailure, and an error with some finished chunks becomes
                // IOException. Caller cancellation throws only when nothing contiguous finished;
                // otherwise the partial count is returned.
                if (plan.Error != null && !token.IsCancellationRequested)
                {
                    if (contiguous == 0) throw new ParallelRenderFailure(plan.Error);
                    throw new IOException(plan.Error.Message, plan.Error);
                }
                if (token.IsCancellationRequested && contiguous == 0)
                    throw new OperationCanceledException(token);
                return contiguous;
            }
        }
        // Runs the work on its own STA thread with a dispatcher loop that shuts down once the work is over.
        private static Task RunOnStaThread(Func<Task> work)
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            Thread thread = new Thread(() =>
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
                // The work is posted to the dispatcher, so its awaits resume on this STA thread
                // through the DispatcherSynchronizationContext installed above.
                dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await work();
                        completion.TrySetResult(true);
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                    finally
                    {
                        // Shutdown is requested at Background priority, after work already queued.
                        // This lets Dispatcher.Run return and the thread exit.
                        dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    }
                }));
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
        private static async Task RenderChunksOnThread(ChunkPlan plan, ChunkContext c, CancellationTokenSource stop)
        {
            try
            {
                GalleryChunkRenderer renderer = new GalleryChunkRenderer(c);
                while (!stop.IsCancellationRequested)
                {
                    // Interlocked.Increment gives each thread a distinct chunk number. The counter
                    // may run past Chunks, and each thread stops at the first number at or beyond
                    // it.
                    int chunk = Interlocked.Increment(ref plan.Next) - 1;
                    if (chunk >= plan.Chunks) break;
                    if (await renderer.RenderChunk(plan, chunk, stop.Token))
                        Volatile.Write(ref plan.Done[chunk], true);
                }
            }
            catch (Exception exception)
            {
                // Cancellation is not recorded as an error, and only the first error is kept. The
                // cancel then stops the sibling threads, and a source that has already been
                // disposed is ignored.
                if (!(exception is OperationCanceledException))
                    Interlocked.CompareExchange(ref plan.Error, exception, null);
                try { stop.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
    }
}

/*
 * Renders a slideshow's chunks in parallel by launching one child process of the same executable
 * per worker, all reading one job file, then polling the plan folder once a second until they
 * finish. The processes coordinate only through files in that folder: per-chunk done markers and
 * claims, per-worker state, error and preview files, and a single stop file. Each pass refreshes
 * which chunks are done, restarts workers that exited while chunks remain, adds each worker's
 * state file into a frame total, and reports progress to the callbacks in context.Settings. When
 * remote rendering is wanted, a RemoteRenderSession works on the same plan and job file, and its
 * frames are added to the total. The finally block stops and disposes the workers and the session
 * on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// Rendu de diaporamas sur plusieurs cœurs.
    ///
    /// Chaque tronçon est rendu par un processus du même exécutable, en parallèle, dans son propre fichier vidéo.
    /// </summary>
    internal static partial class SlideshowVideo
    {
        /// <summary>
        /// Rendu réparti sur plusieurs processus du même exécutable. Retourne le nombre de tronçons rendus.
        /// </summary>
        internal static async Task<int> RenderParallelAsync(ChunkPlan plan, ChunkContext context, string excerptDuration, Action<double, string> progress, CancellationToken token)
        {
            string jobFile = Path.Combine(plan.Folder, "travail.xml");
            string jobText = WriteJob(jobFile, plan, context);
            // resumedFrames is a fixed base added to every pass's total, so frames from chunks
            // kept from an unfinished export still count toward the fraction.
            long resumedFrames = ResumeChunks(plan, jobText);
            int resumed = plan.Done.Count(d => d);
            // The note is shown only when something was resumed and both the describe callback and
            // a summary exist; the updated summary is reused as the prefix for remote descriptions
            // below.
            if (resumed > 0 && context.Settings.Describe != null && context.Summary != null)
            {
                context.Summary = context.Summary + " · " + string.Format(CultureInfo.CurrentCulture, T("{0} tronçons repris de l’export inachevé", "{0} segments resumed from the unfinished export"), resumed);
                context.Settings.Describe(context.Summary);
            }
            string exe = WorkerExecutable;
            List<Process> workers = new List<Process>();
            bool remote = RemoteWanted(context.Settings);
            RemoteRenderSession session = null;
            string lastDescription = null;
            Func<int, Process> startWorker = i =>
            {
                // Each worker gets the job file and its own index as arguments; the index selects
                // its state, error and preview files in the plan folder.
                ProcessStartInfo info = new ProcessStartInfo(exe, "--rendu-mp4 " + Quote(jobFile) + " " + i);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.WorkingDirectory = Path.GetDirectoryName(exe);
                Process worker = Process.Start(info);
                // Setting the priority can throw, for instance if the process has already exited,
                // so the failure is ignored and the worker keeps its default priority.
                try
                {
                    worker.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch (Exception)
                {
                }
                return worker;
            };
            // Per-worker bookkeeping, indexed by worker: frames kept from earlier runs of a
            // restarted worker, its restart count, the last total read from its state file, the
            // frames into its current chunk, when its total last changed, the last total seen (-1
            // for none yet), and whether it is no longer watched.
            long[] finishedFrames = new long[plan.Workers];
            int[] restarts = new int[plan.Workers];
            long[] reportedFrames = new long[plan.Workers];
            int[] chunkFrames = new int[plan.Workers];
            DateTime[] lastChange = new DateTime[plan.Workers];
            long[] lastSeen = new long[plan.Workers];
            bool[] gaveUp = new bool[plan.Workers];
            int totalRestarts = 0;
            try
            {
                for (int i = 0; i < plan.Workers; i++)
                {
                    workers.Add(startWorker(i));
                    lastChange[i] = DateTime.UtcNow;
                    lastSeen[i] = -1L;
                }
                if (remote)
                {
                    session = RemoteRenderSession.Start(context.Settings.RemoteHost, context.Settings.RemoteCores, plan, jobFile, () => File.Exists(StopFile(plan.Folder)));
                }
                bool stopping = false;
                bool abandoned = false;
                while (true)
                {
                    // This is sampled before any restart in this pass, so the exit test below uses
                    // the state at the top of the pass, except that a restart marks it running.
                    bool running = workers.Any(w => !w.HasExited);
                    // The stop file is written once, on the first pass after cancellation;
                    // stopping then also suppresses restarts, stall kills and progress reports.
                    if (token.IsCancellationRequested && !stopping)
                    {
                        stopping = true;
                        try
                        {
                            File.WriteAllText(StopFile(plan.Folder), "");
                        }
                        catch (Exception)
                        {
                        }
                    }
                    for (int c = 0; c < plan.Chunks; c++)
                    {
                        // A done marker alone is not enough: if the chunk file is missing or
                        // empty, both the marker and the claim are deleted and the chunk is
                        // treated as not done.
                        bool done = File.Exists(DoneFile(plan.Folder, c));
                        if (done)
                        {
                            FileInfo file = new FileInfo(plan.ChunkFile(c));
                            if (!file.Exists || file.Length == 0L)
                            {
                                try
                                {
                                    File.Delete(DoneFile(plan.Folder, c));
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    File.Delete(ClaimFile(plan.Folder, c));
                                }
                                catch (Exception)
                                {
                                }
                                done = false;
                            }
                        }
                        // plan.Done is rebuilt from the files on every pass, so it reflects
                        // markers written by workers since the last pass.
                        plan.Done[c] = done;
                    }
                    for (int w = 0; w < workers.Count && !stopping && !abandoned; w++)
                    {
                        Process worker = workers[w];
                        if (!gaveUp[w] && worker.HasExited)
                        {
                            int exitCode;
                            try
                            {
                                // Reading ExitCode can throw; -1 then makes the exit count as a
                                // failure.
                                exitCode = worker.ExitCode;
                            }
                            catch (Exception)
                            {
                                exitCode = -1;
                            }
                            bool failed = exitCode != 0 || File.Exists(ErrorFile(plan.Folder, w));
                            int released = ReleaseClaims(plan.Folder, w);
                            // A worker that exited with code 0, wrote no error file and released
                            // no claims is treated as finished and never checked again.
                            if (!failed && released == 0)
                            {
                                gaveUp[w] = true;
                            }
                            else if (plan.Contiguous() < plan.Chunks)
                            {
                                // Each worker may be restarted at most three times, and all
                                // workers together at most WorkerRestartsTotal times; beyond that
                                // the worker is given up.
                                if (restarts[w] >= 3 || totalRestarts >= WorkerRestartsTotal)
                                {
                                    gaveUp[w] = true;
                                    // Only in remote mode does giving up end local work: if every
                                    // worker still watched has already exited, or none is left,
                                    // the run is abandoned and the stop file is written, which
                                    // blocks any further restarts in this loop.
                                    if (remote && workers.Where((p, j) => !gaveUp[j]).All(p => p.HasExited))
                                    {
                                        abandoned = true;
                                        try
                                        {
                                            File.WriteAllText(StopFile(plan.Folder), "");
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    // Only frames from chunks the previous run finished are kept;
                                    // frames into the unfinished chunk are dropped because that
                                    // chunk is rendered again. For example, a last reported total
                                    // of 500 with 120 frames into the current chunk adds 380.
                                    finishedFrames[w] += Math.Max(0L, reportedFrames[w] - chunkFrames[w]);
                                    reportedFrames[w] = 0L;
                                    chunkFrames[w] = 0;
                                    lastSeen[w] = -1L;
                                    // The old error and state files are removed so the new run's
                                    // failure test and frame count do not pick up the previous
                                    // run's values.
                                    try
                                    {
                                        File.Delete(ErrorFile(plan.Folder, w));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    try
                                    {
                                        File.Delete(StateFile(plan.Folder, w));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    restarts[w]++;
                                    totalRestarts++;
                                    worker.Dispose();
                                    workers[w] = startWorker(w);
                                    lastChange[w] = DateTime.UtcNow;
                                    // Marking the loop as running keeps it from exiting in this
                                    // pass, since the new process was not seen by the check at the
                                    // top.
                                    running = true;
                                }
                            }
                        }
                    }
                    // The total starts from resumed frames plus frames kept from restarts; each
                    // worker's current total from its state file is added below.
                    long frames = resumedFrames + finishedFrames.Sum();
                    AgentCore[] cores = new AgentCore[plan.Workers];
                    for (int w = 0; w < plan.Workers; w++)
                    {
                        string[] parts;
                        try
                        {
                            // A missing or unreadable state file skips the worker for this pass;
                            // its core entry is filled with an idle placeholder later if cores are
                            // shown.
                            parts = File.ReadAllText(StateFile(plan.Folder, w)).Split(';');
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // The state file holds semicolon-separated fields: the current chunk, the
                        // worker's frame total, a third integer that must parse but is not used
                        // here, and optionally the frames done inside the current chunk.
                        if (parts.Length >= 3 && int.TryParse(parts[0], out int chunk) && int.TryParse(parts[1], out int workerFrames) && int.TryParse(parts[2], out _))
                        {
                            frames += workerFrames;
                            reportedFrames[w] = workerFrames;
                            cores[w] = new AgentCore { Chunk = -1, Preview = Path.Combine(plan.Folder, "apercu-" + w + ".jpg") };
                            if (chunk >= 0 && chunk < plan.Chunks && !plan.Done[chunk] && parts.Length > 3 && int.TryParse(parts[3], out int inChunk))
                            {
                                // The last chunk is cut short by the plan's frame count: with 1100
                                // frames and 250-frame chunks, chunk 4 spans min(1100, 1250) -
                                // 1000 = 100 frames.
                                int chunkLength = Math.Min(plan.Frames, (chunk + 1) * ChunkFrames) - chunk * ChunkFrames;
                                cores[w].Chunk = chunk;
                                cores[w].Fraction = chunkLength > 0 ? Math.Min(1d, (double)inChunk / chunkLength) : 0d;
                                chunkFrames[w] = inChunk;
                                // A worker whose total has not changed for longer than
                                // WorkerStallLimit is killed; a later pass then sees it exited and
                                // applies the usual restart rules.
                                if (workerFrames != lastSeen[w])
                                {
                                    lastSeen[w] = workerFrames;
                                    lastChange[w] = DateTime.UtcNow;
                                }
                                else if (!stopping && DateTime.UtcNow - lastChange[w] > WorkerStallLimit && w < workers.Count && !workers[w].HasExited)
                                {
                                    try
                                    {
                                        workers[w].Kill();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            else
                            {
                                // With no chunk in progress the worker is not checked for stalls,
                                // so its change time is refreshed and its in-chunk frames are
                                // cleared, letting a restart keep its whole total.
                                chunkFrames[w] = 0;
                                lastSeen[w] = workerFrames;
                                lastChange[w] = DateTime.UtcNow;
                            }
                        }
                    }
                    if (session != null)
                    {
                        // localFrames is taken before remote frames are added so the machines text
                        // can show local and remote shares separately.
                        long localFrames = frames;
                        frames += session.Frames;
                        session.Overall = Math.Min(1d, (double)frames / plan.Frames);
                        if (context.Settings.Machines != null)
                        {
                            context.Settings.Machines(MachinesText(localFrames, session.Frames, plan.Frames, session, null));
                        }
                    }
                    if (session != null && context.Settings.Describe != null && context.Summary != null)
                    {
                        string description = session.Describe();
                        // The description callback is called only when the session's text changes,
                        // not on every pass.
                        if (description != lastDescription)
                        {
                            lastDescription = description;
                            context.Settings.Describe(context.Summary + " · " + description);
                        }
                    }
                    if (context.Settings.ShowCores != null)
                    {
                        // Workers without a parsed state file get an idle entry, so the callback
                        // receives one entry per worker.
                        for (int w = 0; w < cores.Length; w++)
                        {
                            if (cores[w] == null)
                            {
                                cores[w] = new AgentCore { Chunk = -1, Preview = Path.Combine(plan.Folder, "apercu-" + w + ".jpg") };
                            }
                        }
                        context.Settings.ShowCores(cores);
                    }
                    // The loop ends only when no local worker was running at the top of the pass
                    // and the remote session has nothing outstanding.
                    if (!running && (session == null || !session.HasOutstanding))
                    {
                        break;
                    }
                    if (!stopping)
                    {
                        double fraction = Math.Min(1d, (double)frames / plan.Frames);
                        string text;
                        if (excerptDuration != null)
                        {
                            // In excerpt mode the text shows rendered time: frames capped at the
                            // plan's total and divided by Fps give seconds.
                            text = ExcerptProgress(Math.Min(frames, (long)plan.Frames) / (double)Fps, excerptDuration, fraction);
                        }
                        else
                        {
                            text = string.Format(CultureInfo.CurrentCulture, T("Tronçons terminés {0} sur {1} · {2:0} %", "Segments finished {0} of {1} · {2:0}%"), plan.Done.Count(d => d), plan.Chunks, 100d * fraction);
                        }
                        string suffix = string.Format(CultureInfo.CurrentCulture, T(" · rendu sur {0} cœurs", " · rendering on {0} cores"), plan.Workers);
                        if (totalRestarts > 0)
                        {
                            suffix += string.Format(CultureInfo.CurrentCulture, T(" ({0} relancés)", " ({0} restarted)"), totalRestarts);
                        }
                        if (session != null)
                        {
                            suffix += session.ProgressText();
                        }
                        // Progress is capped at 0.999, so this loop never reports full completion
                        // itself.
                        progress(Math.Min(0.999, fraction), text + suffix);
                    }
                    // The delay does not take the token; cancellation is noticed at the top of the
                    // next pass, within about a second.
                    await Task.Delay(1000);
                }
                int finished = plan.Contiguous();
                // Finishing short of all chunks without cancellation is a failure; the message
                // uses the first non-empty error file, if any, and mentions the kept chunks only
                // when some are done.
                if (!token.IsCancellationRequested && finished < plan.Chunks)
                {
                    string error = Enumerable.Range(0, plan.Workers)
                        .Select(i => ErrorFile(plan.Folder, i))
                        .Where(File.Exists)
                        .Select(f =>
                        {
                            try
                            {
                                return File.ReadAllText(f);
                            }
                            catch (Exception)
                            {
                                return null;
                            }
                        })
                        .FirstOrDefault(t => !string.IsNullOrEmpty(t));
                    string kept = string.Format(CultureInfo.CurrentCulture, T(" Les {0} tronçons finis sont gardés : relancez le même export pour reprendre.", " The {0} finished segments are kept: start the same export again to resume."), plan.Done.Count(d => d));
                    string message = error ?? T("Un processus de rendu s’est arrêté avant la fin.", "A rendering process stopped before the end.");
                    IOException failure = new IOException(message + (plan.Done.Any(d => d) ? kept : ""));
                    // With nothing finished the failure is wrapped in ParallelRenderFailure;
                    // otherwise the IOException with the same message is thrown directly.
                    if (finished == 0)
                    {
                        throw new ParallelRenderFailure(failure);
                    }
                    throw failure;
                }
                // Cancellation with some chunks finished returns their count instead of throwing;
                // only cancellation with none finished raises OperationCanceledException.
                if (token.IsCancellationRequested && finished == 0)
                {
                    throw new OperationCanceledException(token);
                }
                return finished;
            }
            finally
            {
                foreach (Process worker in workers)
                {
                    try
                    {
                        // A worker still running is asked to stop through the stop file and given
                        // five seconds before it is killed; errors are ignored so each worker and
                        // the session are still disposed.
                        if (!worker.HasExited)
                        {
                            File.WriteAllText(StopFile(plan.Folder), "");
                            if (!worker.WaitForExit(5000))
                            {
                                worker.Kill();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    worker.Dispose();
                }
                if (session != null)
                {
                    session.Dispose();
                }
            }
        }
    }
}

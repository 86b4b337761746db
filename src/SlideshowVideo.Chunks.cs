using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace ExplorateurPlus
{
    /// <summary>
    /// The rules shared by the parent, its chunk workers and the render agents: frame rate and size of the video,
    /// the chunk plan, the files of the chunk folder (claims, done markers, states, errors, stop) and the
    /// discovery messages of the agents.
    /// </summary>
    internal static partial class SlideshowVideo
    {
        private static string T(string fr, string en) { return BackupUi.T(fr, en); }

        #region Frame rate and size

        /// <summary>Frame rates offered, in hundredths of a frame per second: 2997 is 30000/1001.</summary>
        internal static readonly int[] FrameRateCodes = { 2400, 2500, 2997, 3000, 5000, 5994, 6000 };
        internal static readonly int[] ResolutionHeights = { 720, 1080, 1440, 2160 };
        /// <summary>Height of the 280p mini player; kept by NormalizeResolution although the export dialog does not offer it.</summary>
        private const int PreviewHeight = 280;
        /// <summary>Width of the layout in DIPs: every frame is laid out at 1920 × 1080.</summary>
        private const int CompositionWidth = 1920;

        private static int fpsNumerator = 30, fpsDenominator = 1;
        internal static int FrameRateCode { get; private set; } = 3000;
        internal static double Fps { get { return fpsNumerator / (double)fpsDenominator; } }
        /// <summary>The rate as ffmpeg takes it: "30" or "30000/1001".</summary>
        internal static string FpsArg
        {
            get
            {
                return fpsDenominator == 1 ? fpsNumerator.ToString(CultureInfo.InvariantCulture)
                    : fpsNumerator.ToString(CultureInfo.InvariantCulture) + "/" + fpsDenominator.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A code that is not offered becomes 30 fps.</summary>
        internal static int NormalizeFrameRate(int code)
        {
            return Array.IndexOf(FrameRateCodes, code) >= 0 ? code : 3000;
        }

        /// <summary>Sets the rate of this process's renders. Whole rates are exact; 2997 and 5994 are the NTSC rates
        /// 30000/1001 and 60000/1001.</summary>
        internal static void SetFrameRate(int code)
        {
            code = NormalizeFrameRate(code);
            if (code % 100 == 0) { fpsNumerator = code / 100; fpsDenominator = 1; }
            else { fpsNumerator = (int)Math.Round(code / 100.0) * 1000; fpsDenominator = 1001; }
            FrameRateCode = code;
        }

        /// <summary>2997 gives "29,97" in French, 3000 gives "30".</summary>
        internal static string FrameRateText(int code)
        {
            return (code / 100.0).ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>A height that is not offered becomes 1080; the mini player's 280 stays.</summary>
        internal static int NormalizeResolution(int height)
        {
            return Array.IndexOf(ResolutionHeights, height) >= 0 || height == PreviewHeight ? height : 1080;
        }

        /// <summary>16:9 width, even as yuv420p needs: 1080 gives 1920, 280 gives 498.</summary>
        internal static int VideoWidth(int height)
        {
            return (int)Math.Round(height * 16 / 9.0 / 2, MidpointRounding.AwayFromZero) * 2;
        }

        /// <summary>Height rendered for a scale in percent, even; 100 (or no scale) keeps the height.</summary>
        internal static int RenderHeight(int height, int percent)
        {
            if (percent <= 0 || percent >= 100) return height;
            return Math.Max(2, (int)Math.Round(height * percent / 200.0, MidpointRounding.AwayFromZero) * 2);
        }

        /// <summary>"1:02:03" from an hour on, else "2:03".</summary>
        internal static string DurationText(double seconds)
        {
            long total = (long)Math.Round(Math.Max(0, seconds), MidpointRounding.AwayFromZero);
            long hours = total / 3600, minutes = total / 60 % 60, rest = total % 60;
            return hours > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, rest)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, rest);
        }

        /// <summary>The part of the playback that is recorded: all of it for a limit of 0, else the first seconds.</summary>
        internal static double RecordingDuration(double total, int limitSeconds)
        {
            return limitSeconds > 0 ? Math.Min(total, limitSeconds) : total;
        }

        /// <summary>Title, pictures, then the ending; in the gallery the room stays 5 s under the ending card.</summary>
        internal static double PlaybackSeconds(double pictureTime, double title, double ending, bool gallery)
        {
            return title + pictureTime + (ending > 0 ? ending + (gallery ? 5 : 0) : 0);
        }

        internal static string ExcerptProgress(double seconds, string excerptDuration, double fraction)
        {
            return string.Format(CultureInfo.CurrentCulture, T("Extrait {0} sur {1} · {2:0} %", "Excerpt {0} of {1} · {2:0}%"),
                DurationText(seconds), excerptDuration, 100 * fraction);
        }

        #endregion

        #region Cores and memory

        /// <summary>Highest core count offered: the logical processors of this PC.</summary>
        internal static int MaxRenderCores { get { return Math.Max(1, Environment.ProcessorCount); } }

        /// <summary>The automatic core count: up to 8.</summary>
        internal static int MaxWorkers()
        {
            return Math.Min(8, MaxRenderCores);
        }

        /// <summary>Cores an agent lends: its setting, at most its processors, or the automatic count for 0.</summary>
        internal static int AgentSlots(int setting)
        {
            return setting > 0 ? Math.Min(setting, MaxRenderCores) : MaxWorkers();
        }

        /// <summary>Memory one worker takes at that size: about half a gigabyte, plus the frames it keeps.</summary>
        internal static double CoreMemoryGb(int width, int height)
        {
            return 0.5 + width * (double)height * 4 * 40 / (1024.0 * 1024 * 1024);
        }

        /// <summary>Workers that fit in this PC's memory, leaving 2 GB to the rest; at least one.</summary>
        internal static int MemoryWorkers(int width, int height)
        {
            double total = PhysicalMemoryGb();
            return Math.Max(1, (int)((total - 2) / CoreMemoryGb(width, height)));
        }

        internal static string FewerCoresReason(int requested, int memorySlots, int sessionSlots, int granted, double gbPerCore)
        {
            if (memorySlots < requested && memorySlots <= sessionSlots)
                return string.Format(CultureInfo.CurrentCulture, T("{0} demandés : mémoire pour {1} ({2:0.#} Go par cœur)",
                    "{0} requested: memory for {1} ({2:0.#} GB per core)"), requested, granted, gbPerCore);
            if (sessionSlots < requested)
                return string.Format(CultureInfo.CurrentCulture, T("{0} demandés : {1} sessions NVIDIA", "{0} requested: {1} NVIDIA sessions"),
                    requested, sessionSlots);
            return string.Format(CultureInfo.CurrentCulture, T("{0} demandés, {1} accordés", "{0} requested, {1} granted"), requested, granted);
        }

        /// <summary>Installed memory in GB; 8 when Windows cannot tell.</summary>
        private static double PhysicalMemoryGb()
        {
            SystemTelemetry.MemoryState memory = SystemTelemetry.ReadMemory();
            return memory != null ? memory.Total / (1024.0 * 1024 * 1024) : 8;
        }

        #endregion

        #region The chunk plan and its files

        /// <summary>Frames of one chunk: 10 seconds of video.</summary>
        internal static int ChunkFrames { get { return (int)Math.Ceiling(10 * Fps); } }
        /// <summary>Name of the hidden chunk folder beside the output, followed by a unique id.</summary>
        internal const string ChunkFolderPrefix = ".troncons-mp4-";
        internal const string SignatureFileName = "signature.txt";
        /// <summary>Written by an agent once its session is over, so that its offered-chunk workers end.</summary>
        internal const string EndFileName = "fin";
        /// <summary>Restarts of crashed workers allowed for one export, all workers together.</summary>
        internal const int WorkerRestartsTotal = 12;
        /// <summary>A worker whose frame count does not move for this long is killed.</summary>
        internal static readonly TimeSpan WorkerStallLimit = TimeSpan.FromMinutes(3);

        private static string ChunkName(string folder, int chunk, string extension)
        {
            return Path.Combine(folder, "troncon-" + chunk.ToString("D5", CultureInfo.InvariantCulture) + extension);
        }

        /// <summary>The encoded segment of a chunk.</summary>
        internal static string AgentChunkFile(string folder, int chunk) { return ChunkName(folder, chunk, ".mp4"); }
        /// <summary>Created by whoever renders the chunk; holds the worker's number, or nothing for another PC.</summary>
        internal static string ClaimFile(string folder, int chunk) { return ChunkName(folder, chunk, ".pris"); }
        /// <summary>Written once the chunk's segment is complete.</summary>
        internal static string DoneFile(string folder, int chunk) { return ChunkName(folder, chunk, ".fini"); }
        /// <summary>Written by an agent for each chunk that the other PC hands it.</summary>
        internal static string OfferFile(string folder, int chunk) { return ChunkName(folder, chunk, ".offert"); }
        /// <summary>"chunk;frames done;artwork;frames of the chunk done" of one worker.</summary>
        internal static string StateFile(string folder, int worker)
        {
            return Path.Combine(folder, "etat-" + worker.ToString(CultureInfo.InvariantCulture) + ".txt");
        }
        internal static string ErrorFile(string folder, int worker)
        {
            return Path.Combine(folder, "erreur-" + worker.ToString(CultureInfo.InvariantCulture) + ".txt");
        }
        /// <summary>Its presence asks every worker of the folder to stop.</summary>
        internal static string StopFile(string folder) { return Path.Combine(folder, "arret"); }

        /// <summary>Claims a chunk by creating its claim file; false if another worker has it.</summary>
        internal static bool TryClaim(string folder, int chunk, string owner)
        {
            try
            {
                using (FileStream claim = new FileStream(ClaimFile(folder, chunk), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] text = System.Text.Encoding.UTF8.GetBytes(owner ?? "");
                    claim.Write(text, 0, text.Length);
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>Deletes the claims a worker holds on unfinished chunks, so that they can be rendered again, and
        /// returns how many there were.</summary>
        internal static int ReleaseClaims(string folder, int worker)
        {
            string owner = worker.ToString(CultureInfo.InvariantCulture);
            int released = 0;
            string[] claims;
            try { claims = Directory.GetFiles(folder, "troncon-*.pris"); }
            catch (Exception) { return 0; }
            foreach (string claim in claims)
            {
                try
                {
                    if (File.ReadAllText(claim) != owner) continue;
                    string done = Path.ChangeExtension(claim, ".fini");
                    if (File.Exists(done)) continue;
                    File.Delete(claim);
                    ++released;
                }
                catch (Exception) { }
            }
            return released;
        }

        /// <summary>
        /// The next chunk for a worker, claimed: -1 when there is nothing left for it (all done, stop asked, or the
        /// agent's session over), -2 when it should wait and ask again. In claim mode 2 (a render agent) only the
        /// chunks that the other PC offered are taken; otherwise any chunk that is neither done nor claimed.
        /// </summary>
        internal static int NextChunk(int claimMode, string folder, int chunks, ref int cursor, string owner)
        {
            if (File.Exists(StopFile(folder))) return -1;
            bool pending = false;
            for (int i = 0; i < chunks; i++)
            {
                int chunk = (Math.Max(0, cursor) + i) % chunks;
                if (File.Exists(DoneFile(folder, chunk))) continue;
                if (claimMode == 2 && !File.Exists(OfferFile(folder, chunk))) continue;
                if (TryClaim(folder, chunk, owner))
                {
                    cursor = chunk + 1;
                    return chunk;
                }
                pending = true;
            }
            if (claimMode == 2) return File.Exists(Path.Combine(folder, EndFileName)) ? -1 : -2;
            // A chunk claimed by another worker may come back if that worker dies.
            return pending ? -2 : -1;
        }

        /// <summary>
        /// Takes over the finished chunks of an earlier, unfinished export of the same job: a chunk folder beside
        /// this one whose signature equals this job's. Its segments move into this plan's folder and the old folder
        /// goes. Returns the frames taken over.
        /// </summary>
        internal static long ResumeChunks(ChunkPlan plan, string signature)
        {
            long frames = 0;
            string parent = Path.GetDirectoryName(Path.GetFullPath(plan.Folder));
            string[] folders;
            try { folders = Directory.GetDirectories(parent, ChunkFolderPrefix + "*"); }
            catch (Exception) { return 0; }
            foreach (string old in folders)
            {
                if (string.Equals(Path.GetFullPath(old).TrimEnd(Path.DirectorySeparatorChar),
                        Path.GetFullPath(plan.Folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    string file = Path.Combine(old, SignatureFileName);
                    if (!File.Exists(file) || File.ReadAllText(file) != signature) continue;
                    for (int chunk = 0; chunk < plan.Chunks; chunk++)
                    {
                        string segment = AgentChunkFile(old, chunk);
                        if (plan.Done[chunk] || !File.Exists(DoneFile(old, chunk)) || !File.Exists(segment) ||
                            new FileInfo(segment).Length == 0)
                            continue;
                        string target = plan.ChunkFile(chunk);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(segment, target);
                        File.WriteAllText(DoneFile(plan.Folder, chunk), "");
                        plan.Done[chunk] = true;
                        frames += plan.Length(chunk);
                    }
                    Directory.Delete(old, true);
                }
                catch (Exception) { }
            }
            return frames;
        }

        /// <summary>
        /// The video cut in chunks of ChunkFrames frames, each encoded by ffmpeg into its own segment in Folder, and
        /// what the renderers share while they work.
        /// </summary>
        internal sealed class ChunkPlan
        {
            internal readonly int Frames, Workers, Chunks;
            internal readonly string Encoder, Folder;
            internal readonly bool[] Done;
            /// <summary>Per chunk, the artwork last shown.</summary>
            internal readonly int[] Artwork;
            internal int FramesDone;
            /// <summary>Next chunk for in-process renderers.</summary>
            internal int Next;
            internal Exception Error;
            private readonly int chunkFrames;

            internal ChunkPlan(int frames, int workers, string encoder, string folder)
            {
                Frames = frames;
                Workers = workers;
                Encoder = encoder;
                Folder = folder;
                chunkFrames = ChunkFrames;
                Chunks = Math.Max(1, (frames + chunkFrames - 1) / chunkFrames);
                Done = new bool[Chunks];
                Artwork = new int[Chunks];
                if (!Directory.Exists(folder))
                {
                    DirectoryInfo created = Directory.CreateDirectory(folder);
                    try { created.Attributes |= FileAttributes.Hidden; }
                    catch (Exception) { }
                }
                ProgressFile.Watch(this);
            }

            internal string ChunkFile(int chunk) { return AgentChunkFile(Folder, chunk); }
            /// <summary>The concat list that assembles the segments.</summary>
            internal string ListFile { get { return Path.Combine(Folder, "liste.txt"); } }

            /// <summary>Frames of a chunk; the last one may be shorter.</summary>
            internal int Length(int chunk)
            {
                return Math.Max(0, Math.Min(Frames, (chunk + 1) * chunkFrames) - chunk * chunkFrames);
            }

            /// <summary>Chunks finished from the first one on, without a gap.</summary>
            internal int Contiguous()
            {
                int count = 0;
                while (count < Chunks && System.Threading.Volatile.Read(ref Done[count])) ++count;
                return count;
            }

            /// <summary>Writes the concat list of the first count segments.</summary>
            internal void WriteList(int count)
            {
                File.WriteAllLines(ListFile, Enumerable.Range(0, count)
                    .Select(c => "file '" + ChunkFile(c).Replace("\\", "/").Replace("'", "'\\''") + "'"),
                    new System.Text.UTF8Encoding(false));
            }
        }

        /// <summary>
        /// What a worker publishes in the third and fourth fields of its state: the artwork shown and the frames of
        /// the current chunk done. The watchdog reads them from the plan that this process renders for the folder;
        /// the last value is kept in progres-N.txt, so a stopping worker still reports it.
        /// </summary>
        internal static class ProgressFile
        {
            private static readonly Dictionary<string, ChunkPlan> plans = new Dictionary<string, ChunkPlan>(StringComparer.OrdinalIgnoreCase);

            internal sealed class Entry
            {
                internal string Tag;
            }

            internal static void Watch(ChunkPlan plan)
            {
                lock (plans) plans[Key(plan.Folder)] = plan;
            }

            private static string Key(string folder)
            {
                try { return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar); }
                catch (Exception) { return folder; }
            }

            private static ChunkPlan PlanOf(string folder)
            {
                ChunkPlan plan;
                lock (plans) return plans.TryGetValue(Key(folder), out plan) ? plan : null;
            }

            private static string PathOf(string folder, int worker)
            {
                return Path.Combine(folder, "progres-" + worker.ToString(CultureInfo.InvariantCulture) + ".txt");
            }

            /// <summary>Frames of the current chunk done, counted from the plan's count at the chunk's start; null
            /// when this process renders nothing in that folder.</summary>
            internal static string WatchdogDecision(string folder, int chunkStart)
            {
                ChunkPlan plan = PlanOf(folder);
                if (plan == null) return null;
                return Math.Max(0, System.Threading.Volatile.Read(ref plan.FramesDone) - chunkStart).ToString(CultureInfo.InvariantCulture);
            }

            internal static void Write(string folder, int worker, int chunk, string decision)
            {
                ChunkPlan plan = PlanOf(folder);
                int artwork = plan != null && chunk >= 0 && chunk < plan.Chunks ? System.Threading.Volatile.Read(ref plan.Artwork[chunk]) : 0;
                File.WriteAllText(PathOf(folder, worker), artwork.ToString(CultureInfo.InvariantCulture) + ";" + decision);
            }

            /// <summary>The last tag written, or "0" before the first one.</summary>
            internal static Entry Read(string folder, int worker)
            {
                try { return new Entry { Tag = File.ReadAllText(PathOf(folder, worker)) }; }
                catch (Exception) { return new Entry { Tag = "0" }; }
            }
        }

        /// <summary>A parallel render that left no usable chunk: the export may start again in one piece.</summary>
        internal sealed class ParallelRenderFailure : Exception
        {
            internal ParallelRenderFailure(Exception inner) : base(inner.Message, inner) { }
        }

        #endregion

        #region Agents on the local network

        /// <summary>TCP port of a render agent.</summary>
        internal const int AgentPort = 47810;
        /// <summary>UDP port on which agents answer the discovery request.</summary>
        internal const int DiscoveryPort = 47811;
        internal const string DiscoveryRequest = "BROWSERPP-AGENT-RENDU?";
        /// <summary>First field of an agent's answer: then protocol|machine|version|processors|cores lent|Blender.</summary>
        internal const string DiscoveryReply = "BROWSERPP-AGENT-RENDU";

        /// <summary>Where an agent keeps its copies and job folders.</summary>
        internal static string AgentFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix", "Agent de rendu"); }
        }

        /// <summary>Loopback, private, link-local and unique-local addresses.</summary>
        internal static bool IsLocalNetwork(IPAddress address)
        {
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254;
        }

        /// <summary>On Windows a UDP socket fails its next receive after an ICMP "port unreachable"; this turns that off.</summary>
        internal static void IgnoreUdpResets(UdpClient client)
        {
            const int SioUdpConnReset = -1744830452;
            try { client.Client.IOControl(SioUdpConnReset, new byte[] { 0, 0, 0, 0 }, null); }
            catch (Exception) { }
        }

        /// <summary>The address of an agent typed as an IP address or a machine name; IPv4 first.</summary>
        internal static IPAddress ResolveAgent(string host)
        {
            IPAddress address;
            string name = (host ?? "").Trim();
            if (IPAddress.TryParse(name, out address)) return address;
            IPAddress[] found = Dns.GetHostAddresses(name);
            address = found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? found.FirstOrDefault();
            if (address == null) throw new IOException(string.Format(T("{0} est introuvable sur le réseau", "{0} was not found on the network"), name));
            return address;
        }

        #endregion
    }
}

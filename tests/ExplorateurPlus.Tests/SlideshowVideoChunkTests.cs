/*
 * Exercises the chunked video export in SlideshowVideo. A ChunkPlan splits a frame count into
 * chunks of ChunkFrames frames inside a chunk folder. Workers coordinate only through marker files
 * in that folder: done, claim, offer, stop and end files, used by TryClaim, NextChunk and
 * ReleaseClaims. NextChunk returns a chunk index, -2 for "wait" and -1 for "nothing left".
 * ResumeChunks adopts finished segments from an earlier folder whose signature matches, and
 * DiscoverAsync finds agents over UDP. SetFrameRate changes static state read by Fps, FpsArg and
 * ChunkFrames, so Dispose puts back 3000 after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExplorateurPlus;
using Xunit;

// The frame rate is process-wide, so every test that depends on it stays in this one class.
public class SlideshowVideoChunkTests : IDisposable
{
    /// <summary>
    /// Each test instance works in its own GUID-named root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "chunks-" + Guid.NewGuid().ToString("N"));

    public SlideshowVideoChunkTests() { Directory.CreateDirectory(root); }

    public void Dispose()
    {
        // Puts the frame rate back to its default, so a test that changed this process-wide value
        // cannot affect the next one.
        SlideshowVideo.SetFrameRate(3000);
        // A failure to delete is swallowed, so cleanup never turns a passing test into a failure.
        try { Directory.Delete(root, true); } catch (Exception) { }
    }

    /// <summary>
    /// Every chunk folder carries ChunkFolderPrefix. The resume test depends on earlier folders
    /// with this prefix sitting beside the new one under root.
    /// </summary>
    private string Folder(string name) { return Path.Combine(root, SlideshowVideo.ChunkFolderPrefix + name); }

    [Fact]
    public void ThePlanCutsTenSecondChunksAtTheFrameRateWithAShortLastOne()
    {
        // Code 2997 gives the rational rate 30000/1001, about 29.97 fps, and FpsArg keeps it as a
        // fraction rather than a rounded decimal.
        SlideshowVideo.SetFrameRate(2997);
        Assert.Equal(30000 / 1001.0, SlideshowVideo.Fps, 6);
        Assert.Equal("30000/1001", SlideshowVideo.FpsArg);
        // A plan for 1000 frames.
        var plan = new SlideshowVideo.ChunkPlan(1000, 2, "-c:v libx264", Folder("a"));
        // Ten seconds at 29.97 fps is 299.7 frames, and the chunk length comes out as 300.
        Assert.Equal(300, SlideshowVideo.ChunkFrames);
        // 1000 frames make chunks of 300, 300, 300 and 100, so four chunks, and Length(3) is the
        // short last one.
        Assert.Equal(4, plan.Chunks);
        Assert.Equal(100, plan.Length(3));
        plan.Done[0] = plan.Done[1] = plan.Done[3] = true;
        // Chunks 0 and 1 are done but 2 is not, so the unbroken run from the start is 2; the
        // finished chunk 3 does not count.
        Assert.Equal(2, plan.Contiguous());
        // The list file names the first two chunk files, one "file '...'" line each, in chunk
        // order.
        plan.WriteList(2);
        string[] list = File.ReadAllLines(plan.ListFile);
        Assert.Equal(2, list.Length);
        Assert.StartsWith("file '", list[1]);
        Assert.Contains(Path.GetFileName(plan.ChunkFile(1)), list[1]);

        // At 2500, FpsArg is a whole "25". Ten seconds is then 250 frames, and 1000 frames again
        // make 4 chunks.
        SlideshowVideo.SetFrameRate(2500);
        Assert.Equal("25", SlideshowVideo.FpsArg);
        Assert.Equal(4, new SlideshowVideo.ChunkPlan(1000, 1, "", Folder("b")).Chunks);
    }

    [Fact]
    public void UnofferedRatesAndHeightsFallBackWhileTheMiniPlayerKeepsItsSize()
    {
        // A rate that is not offered falls back to 3000, while 5994 is offered and kept;
        // SetFrameRate(0) ends at 3000 too.
        Assert.Equal(3000, SlideshowVideo.NormalizeFrameRate(1234));
        Assert.Equal(5994, SlideshowVideo.NormalizeFrameRate(5994));
        SlideshowVideo.SetFrameRate(0);
        Assert.Equal(3000, SlideshowVideo.FrameRateCode);
        // Unoffered heights such as 0 and 999 become 1080. 2160 is kept, and so is 280, the mini
        // player's height.
        Assert.Equal(1080, SlideshowVideo.NormalizeResolution(0));
        Assert.Equal(1080, SlideshowVideo.NormalizeResolution(999));
        Assert.Equal(2160, SlideshowVideo.NormalizeResolution(2160));
        Assert.Equal(280, SlideshowVideo.NormalizeResolution(280));
        // Width follows 16:9: 1080 gives 1920, and 280 gives 497.8, which comes out as 498.
        Assert.Equal(1920, SlideshowVideo.VideoWidth(1080));
        Assert.Equal(498, SlideshowVideo.VideoWidth(280));
        // RenderHeight scales by the percentage: 75 % of 1080 is 810, and 100 % leaves 1080.
        Assert.Equal(810, SlideshowVideo.RenderHeight(1080, 75));
        Assert.Equal(1080, SlideshowVideo.RenderHeight(1080, 100));
    }

    [Fact]
    public void WorkersClaimFreeChunksWaitOnOthersAndGiveBackOnlyTheirOwnUnfinishedClaims()
    {
        SlideshowVideo.SetFrameRate(3000);
        // 900 frames at 30 fps make exactly three chunks of 300.
        var plan = new SlideshowVideo.ChunkPlan(900, 2, "", Folder("c"));
        int cursor = 0, other = 0;
        // Chunk 0 is already marked done, so the first NextChunk skips it.
        File.WriteAllText(SlideshowVideo.DoneFile(plan.Folder, 0), "");
        // Worker "0" takes chunk 1, and worker "1", with its own cursor, takes chunk 2 because
        // chunk 1 is claimed.
        Assert.Equal(1, SlideshowVideo.NextChunk(0, plan.Folder, plan.Chunks, ref cursor, "0"));
        Assert.Equal(2, SlideshowVideo.NextChunk(0, plan.Folder, plan.Chunks, ref other, "1"));
        // Chunk 2 is already claimed by worker "1", so worker "0" cannot claim it.
        Assert.False(SlideshowVideo.TryClaim(plan.Folder, 2, "0"));
        // Chunks 1 and 2 are another worker's: wait, they may come back.
        Assert.Equal(-2, SlideshowVideo.NextChunk(0, plan.Folder, plan.Chunks, ref cursor, "0"));
        // Chunk 1 gets its done marker before the claims are released.
        File.WriteAllText(SlideshowVideo.DoneFile(plan.Folder, 1), "");
        // Worker 1's claim on the unfinished chunk 2 is given back (count 1), while worker 0's
        // claim on the finished chunk 1 is not (count 0).
        Assert.Equal(1, SlideshowVideo.ReleaseClaims(plan.Folder, 1));
        Assert.Equal(0, SlideshowVideo.ReleaseClaims(plan.Folder, 0));
        // Chunk 2 is free again and goes to worker "0".
        Assert.Equal(2, SlideshowVideo.NextChunk(0, plan.Folder, plan.Chunks, ref cursor, "0"));
        File.WriteAllText(SlideshowVideo.DoneFile(plan.Folder, 2), "");
        // With every chunk done, NextChunk returns -1 and the worker stops.
        Assert.Equal(-1, SlideshowVideo.NextChunk(0, plan.Folder, plan.Chunks, ref cursor, "0"));
    }

    [Fact]
    public void AnAgentsWorkersTakeOnlyOfferedChunksUntilTheEndOrAStop()
    {
        SlideshowVideo.SetFrameRate(3000);
        // Nothing has been offered yet, so the agent's worker is told to wait with -2.
        var plan = new SlideshowVideo.ChunkPlan(900, 1, "", Folder("d"));
        int cursor = 0;
        Assert.Equal(-2, SlideshowVideo.NextChunk(2, plan.Folder, plan.Chunks, ref cursor, "0"));
        File.WriteAllText(SlideshowVideo.OfferFile(plan.Folder, 2), "");
        // Once chunk 2 is offered it is handed out, and the next call waits again because nothing
        // else is offered.
        Assert.Equal(2, SlideshowVideo.NextChunk(2, plan.Folder, plan.Chunks, ref cursor, "0"));
        Assert.Equal(-2, SlideshowVideo.NextChunk(2, plan.Folder, plan.Chunks, ref cursor, "0"));
        // The end file turns the wait into -1.
        File.WriteAllText(Path.Combine(plan.Folder, SlideshowVideo.EndFileName), "");
        Assert.Equal(-1, SlideshowVideo.NextChunk(2, plan.Folder, plan.Chunks, ref cursor, "0"));
        File.Delete(Path.Combine(plan.Folder, SlideshowVideo.EndFileName));
        File.WriteAllText(SlideshowVideo.OfferFile(plan.Folder, 0), "");
        // The stop file wins: even with chunk 0 offered, the worker gets -1.
        File.WriteAllText(SlideshowVideo.StopFile(plan.Folder), "");
        Assert.Equal(-1, SlideshowVideo.NextChunk(2, plan.Folder, plan.Chunks, ref cursor, "0"));
    }

    [Fact]
    public void AnUnfinishedExportOfTheSameJobLendsItsFinishedSegments()
    {
        SlideshowVideo.SetFrameRate(3000);
        // 700 frames make chunks of 300, 300 and 100; both earlier folders hold all three segments
        // but mark only 0 and 2 as done.
        var old = new SlideshowVideo.ChunkPlan(700, 1, "", Folder("old"));
        var foreign = new SlideshowVideo.ChunkPlan(700, 1, "", Folder("foreign"));
        foreach (var earlier in new[] { old, foreign })
        {
            for (int c = 0; c < 3; c++) File.WriteAllText(earlier.ChunkFile(c), "segment " + c);
            File.WriteAllText(SlideshowVideo.DoneFile(earlier.Folder, 0), "");
            File.WriteAllText(SlideshowVideo.DoneFile(earlier.Folder, 2), "");
        }
        // Only the folder whose signature matches "same" is adopted; "other" belongs to a
        // different job.
        File.WriteAllText(Path.Combine(old.Folder, SlideshowVideo.SignatureFileName), "same");
        File.WriteAllText(Path.Combine(foreign.Folder, SlideshowVideo.SignatureFileName), "other");

        var plan = new SlideshowVideo.ChunkPlan(700, 2, "", Folder("new"));
        long frames = SlideshowVideo.ResumeChunks(plan, "same");

        // Chunk 1 has no done marker and stays to render; the last chunk holds 100 frames.
        Assert.Equal(300 + 100, frames);
        // The adopted folder's done flags, segment files and done markers move into the new plan,
        // that folder is removed, and the foreign one stays untouched.
        Assert.Equal(new[] { true, false, true }, plan.Done);
        Assert.Equal("segment 2", File.ReadAllText(plan.ChunkFile(2)));
        Assert.True(File.Exists(SlideshowVideo.DoneFile(plan.Folder, 0)));
        Assert.False(Directory.Exists(old.Folder));
        Assert.True(Directory.Exists(foreign.Folder));
    }

    [Fact]
    public async Task DiscoveryFindsAnAgentAnsweringOnLoopback()
    {
        // The test binds the discovery port on loopback itself and plays the agent, answering one
        // request.
        using (var agent = new UdpClient(new IPEndPoint(IPAddress.Loopback, SlideshowVideo.DiscoveryPort)))
        {
            Task answering = Task.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = agent.Receive(ref from);
                Assert.Equal(SlideshowVideo.DiscoveryRequest, Encoding.UTF8.GetString(request));
                // The reply is the DiscoveryReply tag followed by fields joined with "|". The
                // asserts below read the third field as Machine, the sixth as Slots and the
                // seventh as Blender.
                byte[] reply = Encoding.UTF8.GetBytes(string.Join("|", SlideshowVideo.DiscoveryReply, "1", "ATELIER", "9.9", "16", "6", "4.2"));
                agent.Send(reply, reply.Length, from);
            });
            // Waits up to 1500 for replies and returns every agent that answered.
            var found = await SlideshowVideo.DiscoverAsync(1500);
            await answering;
            var atelier = Assert.Single(found, a => a.Machine == "ATELIER");
            // Address comes from the sender of the reply, since the payload carries none.
            Assert.Equal("127.0.0.1", atelier.Address);
            Assert.Equal(6, atelier.Slots);
            Assert.Equal("4.2", atelier.Blender);
        }
    }
}

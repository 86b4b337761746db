using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ExplorateurPlus;
using Xunit;

public class SlideshowChunkWorkerTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "worker-" + Guid.NewGuid().ToString("N"));

    public SlideshowChunkWorkerTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    // A valid job goes on to the worker's STA dispatcher, which Mono's WindowsBase does not implement.
    [Fact]
    public void AWorkerWithoutItsNumberStopsAndOneWithoutAReadableJobSaysWhyInItsErrorFile()
    {
        string job = Path.Combine(folder, "travail.xml");
        Assert.Equal(2, SlideshowVideo.RunChunkWorker(new[] { "--rendu-mp4", job }));
        Assert.Equal(2, SlideshowVideo.RunChunkWorker(new[] { "--rendu-mp4", job, "un" }));
        Assert.False(File.Exists(SlideshowVideo.ErrorFile(folder, 0)));
        Assert.Equal(1, SlideshowVideo.RunChunkWorker(new[] { "--rendu-mp4", job, "3" }));
        Assert.Contains("travail.xml", File.ReadAllText(SlideshowVideo.ErrorFile(folder, 3)));
        File.WriteAllText(job, "<SlideshowChunkJob><Frames>beaucoup</Frames></SlideshowChunkJob>");
        Assert.Equal(1, SlideshowVideo.RunChunkWorker(new[] { "--rendu-mp4", job, "0" }));
        Assert.NotEqual("", File.ReadAllText(SlideshowVideo.ErrorFile(folder, 0)));
    }

    [Fact]
    public void AnAgentIsSentTheExistingPicturesAndTexturesOnceButNeverFfmpeg()
    {
        Func<string, string> file = name => { string path = Path.Combine(folder, name); File.WriteAllText(path, name); return path; };
        string picture = file("a.jpg"), wall = file("mur.png"), ffmpeg = file("ffmpeg.exe");
        string job = Path.Combine(folder, "travail.xml");
        using (FileStream stream = File.Create(job))
            new XmlSerializer(typeof(SlideshowChunkJob)).Serialize(stream, new SlideshowChunkJob
            {
                Paths = new[] { picture, Path.Combine(folder, "absente.jpg"), picture, ffmpeg },
                Appearance = new SlideshowGalleryAppearance { WallImage = wall, FloorImage = picture }, Ffmpeg = ffmpeg
            });
        Assert.Equal(new[] { picture, wall }, SlideshowVideo.ReferencedFiles(job, ffmpeg));
    }

    // SlideshowBlender writes these values in scene.json (with each material, mesh and spot aim) and frames.jsonl
    // (with the mystery shadow); the Blender script it writes beside them reads every one. SlideshowBlender itself
    // holds WPF materials, which Mono cannot load, so the script is read from the resource it copies.
    [Fact]
    public void TheBlenderScriptReadsEveryValueTheExportWrites()
    {
        string script;
        using (var reader = new StreamReader(typeof(SlideshowVideo).Assembly.GetManifestResourceStream("BackroomsEevee.py")))
            script = reader.ReadToEnd();
        foreach (string name in new[] { "width", "height", "fps", "frameCount", "materials", "meshes", "dim", "advancedSpots",
            "spotAims", "motionBlur", "quality", "focusStrength", "image", "color", "emit", "alpha", "opacity", "normal", "role",
            "material", "vertices", "uv", "triangles", "light", "lamp", "target", "radius", "position", "look", "up", "fov",
            "brightness", "ceiling", "spot", "focus", "shadow", "dark", "ambient" })
            Assert.Matches("[\\[(]\"" + name + "\"", script);
    }
}

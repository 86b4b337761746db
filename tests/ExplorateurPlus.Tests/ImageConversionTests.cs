/*
 * Tests ImageConversion, which runs an outside converter on a copy of a picture in a workspace
 * folder and places the result beside the source under a free name. The constructor writes a shell
 * script in the converter's place and makes it executable, so these tests need a Unix shell. The
 * script's arguments, environment, output bytes and exit code are files in its own folder, which
 * each test writes or reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

// ImageMagick is an outside program: a script takes its place, writes down what it was given and writes the
// bytes of "sortie" (or nothing) where it is asked to.
public class ImageConversionTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "conversion-" + Guid.NewGuid().ToString("N"));
    private readonly string tool, folder;

    public ImageConversionTests()
    {
        folder = Path.Combine(root, "Images");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(root, "magick"));
        tool = Path.Combine(root, "magick", "magick");
        // The script records its arguments one per line and three environment values, then copies
        // sortie to the last argument with everything up to its first colon removed. It always
        // writes a message to stderr and exits with the number in code, or 0 when that file is
        // absent.
        File.WriteAllText(tool, "#!/bin/sh\nd=$(dirname \"$0\")\nprintf '%s\\n' \"$@\" > \"$d/arguments\"\n" +
            "printf '%s\\n' \"$MAGICK_CONFIGURE_PATH\" \"$MAGICK_TEMPORARY_PATH\" \"$PWD\" > \"$d/environment\"\n" +
            "for a; do last=$a; done\n[ -f \"$d/sortie\" ] && cp \"$d/sortie\" \"${last#*:}\"\necho 'magick: bad image' >&2\nexit $(cat \"$d/code\" 2>/dev/null || echo 0)\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
    }

    public void Dispose() { Directory.Delete(root, true); }

    private string Picture(string name)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        return path;
    }

    private void Output(params byte[] bytes) { File.WriteAllBytes(Path.Combine(root, "magick", "sortie"), bytes); }

    private string[] Arguments() { return File.ReadAllLines(Path.Combine(root, "magick", "arguments")); }

    /// <summary>
    /// Single throws unless exactly one target has the extension.
    /// </summary>
    private static ImageConversion.Target Target(string extension) { return ImageConversion.Targets.Single(t => t.Extension == extension); }

    [Fact]
    public void APictureIsConvertedBesideItWithTheTargetsOptionsUnderAFreeName()
    {
        string source = Picture("photo.png");
        Output(9, 9);
        string first = ImageConversion.Convert(tool, source, Target(".jpg"), folder, CancellationToken.None);
        string second = ImageConversion.Convert(tool, source, Target(".jpg"), folder, CancellationToken.None);
        Assert.Equal(Path.Combine(folder, "photo.jpg"), first);
        // The second run finds photo.jpg taken and uses photo (2).jpg.
        Assert.Equal(Path.Combine(folder, "photo (2).jpg"), second);
        Assert.Equal(new byte[] { 9, 9 }, File.ReadAllBytes(first));
        string[] arguments = Arguments();
        // The first argument starts with a four-character format prefix such as PNG:; stripping it
        // leaves the workspace input path.
        string work = Path.GetDirectoryName(arguments[0].Substring(4));
        // [0] reads only the first frame, and transparency is flattened onto white before the JPEG
        // is written at quality 92.
        Assert.Equal(new[] { "PNG:" + Path.Combine(work, "input.png") + "[0]", "-auto-orient", "-background", "white", "-alpha", "remove",
            "-alpha", "off", "-quality", "92", "JPEG:" + Path.Combine(work, "output.jpg") }, arguments);
        // The configure path is the tool's folder; the temporary path and the working directory
        // are both the workspace.
        Assert.Equal(new[] { Path.Combine(root, "magick"), work, work }, File.ReadAllLines(Path.Combine(root, "magick", "environment")));
        // The workspace sat in the destination folder and is gone; the source is no longer being converted.
        Assert.Equal(folder, Path.GetDirectoryName(work));
        // In ordinal order photo (2).jpg comes first because a space sorts before a dot; no
        // workspace folder is left behind.
        Assert.Equal(new[] { "photo (2).jpg", "photo.jpg", "photo.png" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.False(ImageConversion.IsConverting(source));
    }

    [Fact]
    public void OnlyLocalPicturesInAnotherFormatCanBeConverted()
    {
        Func<string, FileItem> file = name => new FileItem { Name = name, FullPath = Path.Combine(folder, name) };
        Assert.True(ImageConversion.CanConvert(file("a.JFIF"), Target(".png")));
        // Converting to the same format is refused even when the extension differs, as with jpeg
        // to jpg, while ico to cur counts as a change.
        Assert.False(ImageConversion.CanConvert(file("a.jpeg"), Target(".jpg")));
        Assert.True(ImageConversion.CanConvert(file("a.ico"), Target(".cur")));
        Assert.False(ImageConversion.CanConvert(file("a.cur"), Target(".cur")));
        Assert.False(ImageConversion.Supports(file("a.txt")));
        Assert.False(ImageConversion.Supports(new FileItem { Name = "a.png", IsDirectory = true }));
        Assert.False(ImageConversion.Supports(new FileItem { Name = "a.png", IsNetworkShare = true }));
        // Convert itself throws when the source already has the target's format.
        Assert.Throws<ArgumentException>(() => ImageConversion.Convert(tool, Picture("b.tiff"), Target(".tif"), folder, CancellationToken.None));
    }

    [Fact]
    public void AnimationsAreKeptOnlyBetweenGifAndWebp()
    {
        Output(1);
        ImageConversion.Convert(tool, Picture("anim.gif"), Target(".webp"), folder, CancellationToken.None);
        // Between GIF and WebP every frame is kept: the input has no [0] and the options add
        // -coalesce and lossless WebP. WebP to PNG takes only frame 0 and adds nothing after
        // -auto-orient.
        Assert.Equal(new[] { "-auto-orient", "-coalesce", "-define", "webp:lossless=true" }, Arguments().Skip(1).Take(4));
        Assert.EndsWith("input.gif", Arguments()[0]);
        ImageConversion.Convert(tool, Picture("anim.webp"), Target(".png"), folder, CancellationToken.None);
        Assert.EndsWith("input.webp[0]", Arguments()[0]);
        Assert.Equal("-auto-orient", Arguments()[1]);
        Assert.StartsWith("PNG:", Arguments()[2]);
    }

    [Fact]
    public void ACursorIsAnIconWhoseHeaderIsTurnedIntoACursorsWithItsHotspotAtTheCorner()
    {
        // A one-image icon header and entry: type 1, count 1, 32×32, then planes 1 and bit count
        // 32.
        Output(0, 0, 1, 0, 1, 0, 32, 32, 0, 0, 1, 0, 32, 0, 7, 7);
        string cursor = ImageConversion.Convert(tool, Picture("pointer.png"), Target(".cur"), folder, CancellationToken.None);
        // The type word becomes 2, and the planes and bit-count words, which a cursor reads as
        // hotspot x and y, become 0; the bytes after them are kept.
        Assert.Equal(new byte[] { 0, 0, 2, 0, 1, 0, 32, 32, 0, 0, 0, 0, 0, 0, 7, 7 }, File.ReadAllBytes(cursor));
        Assert.Equal("ICO:", Arguments().Last().Substring(0, 4));
        Assert.Contains("32x32", Arguments());

        // An icon holding two images is refused with an IOException, and no cursor file is
        // written.
        Output(0, 0, 1, 0, 2, 0, 32, 32);
        Assert.Throws<IOException>(() => ImageConversion.Convert(tool, Picture("two.png"), Target(".cur"), folder, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "two.cur")));
    }

    [Fact]
    public void AToolThatFailsOrWritesNothingLeavesNoFileAndGivesItsMessage()
    {
        string source = Picture("photo.bmp");
        Output(5);
        // A nonzero exit code makes Convert throw with the tool's stderr text in the message.
        File.WriteAllText(Path.Combine(root, "magick", "code"), "1");
        var failed = Assert.Throws<IOException>(() => ImageConversion.Convert(tool, source, Target(".png"), folder, CancellationToken.None));
        Assert.Contains("magick: bad image", failed.Message);
        File.Delete(Path.Combine(root, "magick", "code"));
        // An empty output also fails; afterwards only the source remains in the folder.
        Output();
        Assert.Throws<IOException>(() => ImageConversion.Convert(tool, source, Target(".png"), folder, CancellationToken.None));
        Assert.Equal(new[] { "photo.bmp" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }
}

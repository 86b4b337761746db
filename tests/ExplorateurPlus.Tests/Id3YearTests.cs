/*
 * Exercises Id3Year.TryWrite, which writes a copy of an MP3 with the year changed in both the
 * ID3v2 tag and the trailing ID3v1 tag. The helpers build each file byte by byte in a per-instance
 * temporary folder. Frame and Text make frames, Mp3 wraps them in a tag with padding, audio and an
 * ID3v1 block, and Frames reads the written tag back as text for substring checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class Id3YearTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "id3-" + Guid.NewGuid().ToString("N"));
    public Id3YearTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    static byte[] Frame(string id, byte[] body, bool syncsafe)
    {
        byte[] frame = new byte[10 + body.Length];
        Encoding.ASCII.GetBytes(id).CopyTo(frame, 0);
        int size = body.Length;
        // Writes the size big-endian in four bytes, 7 bits each for a syncsafe v2.4 frame or 8
        // bits for v2.3; a 5-byte body gives 0,0,0,5 either way, and bytes 8 and 9 stay 0 as
        // flags.
        for (int i = 3; i >= 0; i--) { frame[4 + i] = (byte)(size & (syncsafe ? 127 : 255)); size >>= syncsafe ? 7 : 8; }
        body.CopyTo(frame, 10);
        return frame;
    }

    static byte[] Text(string value, byte encoding = 0)
    {
        // The first byte names the text encoding; 3 selects UTF-8, and any other value is written
        // as ASCII here.
        byte[] text = (encoding == 3 ? Encoding.UTF8 : Encoding.ASCII).GetBytes(value);
        return new[] { encoding }.Concat(text).ToArray();
    }

    // An MP3 with an ID3v2 tag of the given frames and padding, some audio and an ID3v1 tag.
    string Mp3(byte version, int padding, params byte[][] frames)
    {
        byte[] body = frames.SelectMany(f => f).Concat(new byte[padding]).ToArray();
        byte[] header = { (byte)'I', (byte)'D', (byte)'3', version, 0, 0, 0, 0, 0, 0 };
        int size = body.Length;
        // The tag size is always syncsafe and leaves out the 10-byte header.
        for (int i = 3; i >= 0; i--) { header[6 + i] = (byte)(size & 127); size >>= 7; }
        byte[] audio = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray();
        byte[] v1 = new byte[128];
        Encoding.ASCII.GetBytes("TAG").CopyTo(v1, 0);
        // The year sits at offset 93 of the 128-byte ID3v1 block, after TAG and the 30-byte title,
        // artist and album fields.
        Encoding.ASCII.GetBytes("1999").CopyTo(v1, 93);
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp3");
        File.WriteAllBytes(path, header.Concat(body).Concat(audio).Concat(v1).ToArray());
        return path;
    }

    static string Frames(byte[] file, out int tagSize)
    {
        tagSize = (file[6] << 21) | (file[7] << 14) | (file[8] << 7) | file[9];
        // Code page 28591 maps each byte to one character, so size bytes can be matched as \0 and
        // control characters.
        return Encoding.GetEncoding(28591).GetString(file, 10, tagSize);
    }

    [Fact]
    public void Version23YearIsReplacedAndTheRestKept()
    {
        string source = Mp3(3, 16, Frame("TIT2", Text("Song"), false), Frame("TYER", Text("1999"), false));
        string output = Path.Combine(folder, "out.mp3");
        Assert.True(Id3Year.TryWrite(source, output, "7", CancellationToken.None));
        byte[] original = File.ReadAllBytes(source), result = File.ReadAllBytes(output);
        int size;
        string frames = Frames(result, out size);
        Assert.Contains("TIT2", frames);
        // Year 7 is written as four digits; the size 5 is the encoding byte plus 0007.
        Assert.Contains("TYER\0\0\0\u0005\0\0\0" + "0007", frames);
        Assert.DoesNotContain("1999", frames);
        // At least 1024 bytes of padding, then the audio unchanged, then ID3v1 with the new year.
        Assert.True(size >= 1024 + 10 + 5 + 10 + 5);
        // The last 428 bytes are the 300 audio bytes followed by the 128-byte ID3v1 block.
        byte[] tail = original.Skip(original.Length - 428).ToArray();
        Assert.Equal(tail.Take(300), result.Skip(result.Length - 428).Take(300));
        Assert.Equal("0007", Encoding.ASCII.GetString(result, result.Length - 128 + 93, 4));
    }

    [Fact]
    public void Version24DateKeepsItsMonthAndDayAndEmptyYearRemovesTheFrame()
    {
        string source = Mp3(4, 0, Frame("TDRC", Text("2019-05-12", 3), true), Frame("TALB", Text("Album"), true));
        string changed = Path.Combine(folder, "changed.mp3"), removed = Path.Combine(folder, "removed.mp3");
        Assert.True(Id3Year.TryWrite(source, changed, "2021", CancellationToken.None));
        int size;
        // Only the year of the v2.4 date changes; the size 11 is the encoding byte plus ten
        // characters.
        Assert.Contains("TDRC\0\0\0\u000b\0\0\0" + "2021-05-12", Frames(File.ReadAllBytes(changed), out size));
        Assert.True(Id3Year.TryWrite(source, removed, "", CancellationToken.None));
        byte[] result = File.ReadAllBytes(removed);
        string frames = Frames(result, out size);
        Assert.DoesNotContain("TDRC", frames);
        Assert.Contains("TALB", frames);
        // An empty year also blanks the ID3v1 year to four spaces.
        Assert.Equal("    ", Encoding.ASCII.GetString(result, result.Length - 128 + 93, 4));
    }

    [Fact]
    public void UnsupportedTagsAreLeftAndBadInputRefused()
    {
        string output = Path.Combine(folder, "out.mp3");
        // No ID3v2 tag, an ID3v2.2 tag, and a year frame with flags: false and no output.
        string plain = Path.Combine(folder, "plain.mp3");
        File.WriteAllBytes(plain, new byte[200]);
        Assert.False(Id3Year.TryWrite(plain, output, "2000", CancellationToken.None));
        Assert.False(Id3Year.TryWrite(Mp3(2, 10), output, "2000", CancellationToken.None));
        // Byte 9 is the frame's second flag byte; setting its top bit makes TryWrite refuse the
        // file.
        byte[] flagged = Frame("TYER", Text("1999"), false); flagged[9] = 0x80;
        Assert.False(Id3Year.TryWrite(Mp3(3, 0, flagged), output, "2000", CancellationToken.None));
        Assert.False(File.Exists(output));
        string good = Mp3(3, 0, Frame("TYER", Text("1999"), false));
        // A year of more than four digits, or one that is not a number, throws rather than
        // returning false.
        Assert.Throws<FormatException>(() => Id3Year.TryWrite(good, output, "20000", CancellationToken.None));
        Assert.Throws<FormatException>(() => Id3Year.TryWrite(good, output, "abc", CancellationToken.None));
        // Garbage where a frame name should be is a malformed tag.
        Assert.Throws<IOException>(() => Id3Year.TryWrite(Mp3(3, 0, Frame("ti+2", Text("x"), false)), output, "2000", CancellationToken.None));
        Assert.False(File.Exists(output));
    }
}

/*
 * Feeds ffprobe XML reports to VideoInfo.ParseXml and checks the container name, duration,
 * per-stream kinds and descriptions, the summary in Details and whether the video needs
 * converting. Variants are made by string replacement on one base report, so each test changes one
 * attribute and sees its effect. A report carrying a DOCTYPE is refused.
 */
using System.Linq;
using System.Xml;
using ExplorateurPlus;
using Xunit;

public class MediaInfoTests
{
    /// <summary>
    /// Four streams: an H.264 video, an AAC audio, a subtitle and a second MJPEG video whose
    /// average rate is 0/0. The format block carries a major_brand tag.
    /// </summary>
    const string Report = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<ffprobe>
  <streams>
    <stream index=""0"" codec_name=""h264"" profile=""High"" codec_type=""video"" width=""1920"" height=""1080"" pix_fmt=""yuv420p"" level=""41""
            sample_aspect_ratio=""1:1"" display_aspect_ratio=""16:9"" r_frame_rate=""30000/1001"" avg_frame_rate=""30000/1001"" bit_rate=""5500000"">
      <tags><tag key=""language"" value=""und""/></tags>
    </stream>
    <stream index=""1"" codec_name=""aac"" profile=""LC"" codec_type=""audio"" sample_rate=""48000"" channels=""2"" bit_rate=""128000"">
      <tags><tag key=""language"" value=""eng""/></tags>
    </stream>
    <stream index=""2"" codec_name=""mov_text"" codec_type=""subtitle""/>
    <stream index=""3"" codec_name=""mjpeg"" codec_type=""video"" width=""320"" height=""240"" pix_fmt=""yuvj444p"" avg_frame_rate=""0/0"" r_frame_rate=""90000/1""/>
  </streams>
  <format format_name=""mov,mp4,m4a,3gp,3g2,mj2"" format_long_name=""QuickTime / MOV"" duration=""12.500000"">
    <tags><tag key=""major_brand"" value=""isom""/></tags>
  </format>
</ffprobe>";

    [Fact]
    public void FfprobeReportGivesContainerTracksAndDescriptions()
    {
        VideoInfo info = VideoInfo.ParseXml(Report);
        Assert.Equal("MPEG-4", info.Container);
        Assert.Equal(12.5, info.Duration);
        // The subtitle is dropped; the first video stream fills the top-level fields.
        Assert.Equal(new[] { "video", "audio", "video" }, info.Streams.Select(s => s.Kind).ToArray());
        Assert.Equal("h264", info.Codec);
        Assert.Equal(1920, info.Width);
        Assert.Equal("16:9", info.Aspect);
        // 30000/1001 is 29.97002…, compared to two decimal places.
        Assert.Equal(29.97, info.Fps, 2);
        Assert.False(info.NeedsConversion);
        // 5500000 bit/s gives "5.5 Mb/s", the codec h264 is shown as AVC, and level 41 becomes
        // "L4.1" after the profile.
        Assert.Equal("5.5 Mb/s, 1920 × 1080 (16:9), 29.970 FPS, AVC (High@L4.1)", info.Streams[0].Description);
        // The language code eng is named in French, 128000 becomes "128 kb/s" and 48000 Hz becomes
        // "48.0 kHz".
        Assert.Equal("Anglais, 128 kb/s, 48.0 kHz, 2 canaux, AAC LC", info.Streams[1].Description);
        // An unknown average rate falls back to the nominal one.
        Assert.Equal(90000, info.Streams[2].Fps);
        // Details counts tracks per kind with a plural for two: both video tracks are listed with
        // their codec names.
        Assert.Contains("2 pistes vidéo: AVC, MJPEG", info.Details);
        Assert.Contains("1 piste audio: AAC LC", info.Details);
    }

    [Fact]
    public void ContainerBrandAndSampleAspectAreRead()
    {
        // Inside the verbatim report "" yields a single quote, so these plain-quoted searches
        // match its attributes.
        string mov = Report.Replace("value=\"isom\"", "value=\"qt  \"")
            .Replace("display_aspect_ratio=\"16:9\"", "display_aspect_ratio=\"0:1\"")
            .Replace("width=\"1920\" height=\"1080\"", "width=\"720\" height=\"576\"")
            .Replace("sample_aspect_ratio=\"1:1\"", "sample_aspect_ratio=\"16:15\"");
        VideoInfo info = VideoInfo.ParseXml(mov);
        Assert.Equal("QuickTime / MOV", info.Container);
        // A display ratio of 0:1 is not used. Instead 720 × 16 / (576 × 15) = 11520 / 8640 = 4/3,
        // taken from width, height and sample aspect, gives "4:3".
        Assert.Equal("4:3", info.Aspect);
        VideoInfo mkv = VideoInfo.ParseXml("<ffprobe><format format_name=\"matroska,webm\"/></ffprobe>");
        Assert.Equal("matroska,webm", mkv.Container);
        // With no video stream the codec is an empty string, not null.
        Assert.Equal("", mkv.Codec);
    }

    [Fact]
    public void CodecsAndPixelFormatsThatWindowsCannotPlayNeedConversion()
    {
        // HEVC, 10-bit 4:2:0 and 8-bit 4:2:2 each need conversion, while the base report's H.264
        // yuv420p does not.
        Assert.True(VideoInfo.ParseXml(Report.Replace("codec_name=\"h264\"", "codec_name=\"hevc\"")).NeedsConversion);
        Assert.True(VideoInfo.ParseXml(Report.Replace("pix_fmt=\"yuv420p\"", "pix_fmt=\"yuv420p10le\"")).NeedsConversion);
        Assert.True(VideoInfo.ParseXml(Report.Replace("pix_fmt=\"yuv420p\"", "pix_fmt=\"yuv422p\"")).NeedsConversion);
        // Audio only: no video codec, nothing to convert.
        Assert.False(VideoInfo.ParseXml("<ffprobe><streams><stream codec_type=\"audio\" codec_name=\"flac\"/></streams></ffprobe>").NeedsConversion);
    }

    [Fact]
    public void ReportWithDoctypeIsRefused()
    {
        // ThrowsAny accepts XmlException or a subtype, so a DOCTYPE with an internal entity only
        // has to be refused, whatever the exact exception.
        Assert.ThrowsAny<XmlException>(() => VideoInfo.ParseXml("<?xml version=\"1.0\"?><!DOCTYPE ffprobe [<!ENTITY x \"y\">]><ffprobe/>"));
    }
}

/*
 * Builds a VideoInfo from ffprobe XML output and formats it for display. ParseXml reads the
 * container attributes, keeps only video and audio streams, and copies the first video stream's
 * codec, pixel format, rate, size and aspect onto the top-level fields. NeedsConversion, Summary
 * and Details then read those fields. The small parsing helpers turn missing or malformed
 * attributes into "" or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace ExplorateurPlus
{
    public sealed class VideoInfo
    {
        /// <summary>
        /// Stays empty when no video stream was parsed.
        /// </summary>
        public string Codec = "";
        public string PixelFormat = "";
        public string Container = "";
        public List<VideoStreamInfo> Streams = new List<VideoStreamInfo>();
        /// <summary>
        /// Fps and Duration stay 0 when unknown or unparsable.
        /// </summary>
        public double Fps;
        public double Duration;
        public int Width, Height;
        public string Aspect = "";

        /// <summary>
        /// Uses exact, case-sensitive codec names. A pixel format such as "yuv420p10le" contains
        /// "10" and returns true, while h264 with "yuv420p" returns false. An empty codec always
        /// returns false.
        /// </summary>
        public bool NeedsConversion
        {
            get
            {
                return Codec != "" && (
                    new[] { "hevc", "av1", "vp8", "vp9", "prores", "dnxhd" }.Contains(Codec) ||
                    PixelFormat.Contains("10") || PixelFormat.Contains("12") ||
                    PixelFormat.Contains("444") || PixelFormat.Contains("422"));
            }
        }

        public string Summary
        {
            get
            {
                var parts = new List<string>();
                // "0.###" drops trailing zeros (25.0 prints as "25"). CurrentCulture picks the
                // decimal separator. A full result looks like "29.97 FPS · 1920 × 1080 (16:9)".
                if (Fps > 0) parts.Add(Fps.ToString("0.###", CultureInfo.CurrentCulture) + " FPS");
                if (Width > 0 && Height > 0)
                    parts.Add(Width + " × " + Height + (Aspect.Length == 0 ? "" : " (" + Aspect + ")"));
                return parts.Count == 0 ? L10n.T("Informations vidéo indisponibles") : string.Join(" · ", parts);
            }
        }

        public string Details
        {
            get
            {
                // Streams are grouped by kind. Any kind other than "video" is labeled audio, which
                // holds because ParseXml keeps only those two kinds. Each group lists its distinct
                // codec labels, followed by one line per stream.
                if (Container.Length == 0 && Streams.Count == 0)
                    return L10n.T("Informations détaillées indisponibles. FFprobe permet de lire le conteneur et les pistes du fichier original.");
                var groups = Streams.GroupBy(s => s.Kind).Select(g =>
                    string.Format(L10n.T(g.Key == "video"
                        ? (g.Count() == 1 ? "{0} piste vidéo" : "{0} pistes vidéo")
                        : (g.Count() == 1 ? "{0} piste audio" : "{0} pistes audio")), g.Count()) + ": " +
                    string.Join(", ", g.Select(s => s.CodecLabel).Distinct())).ToArray();
                var lines = new List<string> {
                    L10n.T("Conteneur") + " : " + (Container.Length == 0 ? L10n.T("Indisponible") : Container) +
                    (groups.Length == 0 ? "" : " (" + string.Join("; ", groups) + ")") };
                foreach (var stream in Streams)
                    lines.Add(L10n.T(stream.Kind == "video" ? "Piste vidéo" : "Piste audio") + " : " + stream.Description);
                return string.Join(Environment.NewLine, lines);
            }
        }

        static string Attr(XmlNode node, string name)
        {
            // A null node or a missing attribute gives "".
            return node != null && node.Attributes[name] != null ? node.Attributes[name].Value : "";
        }

        static int Integer(string value)
        {
            int number;
            // Invariant culture, so values parse the same under any locale. Failure gives 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        static double Number(string value)
        {
            double number;
            // Infinity and NaN are also mapped to 0, so later arithmetic and display never see
            // them.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                !double.IsInfinity(number) && !double.IsNaN(number) ? number : 0;
        }

        /// <summary>
        /// "30000/1001" gives about 29.97. "0/0" has a zero denominator, so it falls through to
        /// Number on the whole string and yields 0. "25" gives 25.
        /// </summary>
        static double Rate(string value)
        {
            var values = value.Split('/');
            if (values.Length == 2 && Number(values[1]) > 0) return Number(values[0]) / Number(values[1]);
            return Number(value);
        }

        /// <summary>
        /// Euclid's algorithm. For example, Gcd(1920, 1080) is 120.
        /// </summary>
        static long Gcd(long a, long b) { while (b != 0) { long c = a % b; a = b; b = c; } return a; }
        /// <summary>
        /// A valid display ratio is simply reduced, so "32:18" becomes "16:9". Otherwise the frame
        /// size is scaled by the sample ratio: 720×576 with 64:45 gives 46080:25920, and dividing
        /// by the GCD 2880 yields 16:9. An invalid sample ratio such as "0:1" leaves the raw frame
        /// size ratio.
        /// </summary>
        internal static string DisplayAspect(string display, string sample, int width, int height)
        {
            var dar = display.Split(':');
            long x, y;
            if (dar.Length == 2 && long.TryParse(dar[0], out x) && long.TryParse(dar[1], out y) && x > 0 && y > 0)
            { long d = Gcd(x, y); return x / d + ":" + y / d; }
            if (width <= 0 || height <= 0) return "";
            var sar = sample.Split(':'); x = width; y = height;
            long n, m;
            // The 1,000,000 bounds keep width × n and height × m well inside the range of long.
            if (sar.Length == 2 && long.TryParse(sar[0], out n) && long.TryParse(sar[1], out m) && n > 0 && m > 0 && n < 1000000 && m < 1000000)
            { x *= n; y *= m; }
            long g = Gcd(x, y); return x / g + ":" + y / g;
        }

        internal static VideoInfo ParseXml(string text)
        {
            // With DTD processing prohibited, a document containing a DTD throws XmlException, and
            // no external resources are resolved. Malformed XML also throws out of ParseXml.
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                document.Load(reader);
            var result = new VideoInfo();
            var format = document.SelectSingleNode("/ffprobe/format");
            result.Duration = Number(Attr(format, "duration"));
            var format_name = Attr(format, "format_name");
            // A missing format node passes null to Attr, which yields "", so the brand is empty
            // rather than an exception.
            var brand = Attr(format?.SelectSingleNode("tags/tag[@key='major_brand']"), "value").Trim();
            // For mp4-family formats, the major brand chooses the label: "qt" gives MOV, any other
            // brand gives MPEG-4, and no brand gives the combined label. Other formats use the
            // long name, falling back to format_name below.
            result.Container = format_name.Split(',').Contains("mp4")
                ? (brand == "qt" ? "QuickTime / MOV" : brand.Length > 0 ? "MPEG-4" : "QuickTime / MPEG-4")
                : Attr(format, "format_long_name");
            if (result.Container.Length == 0) result.Container = format_name;
            foreach (XmlNode streamNode in document.SelectNodes("/ffprobe/streams/stream"))
            {
                var kind = Attr(streamNode, "codec_type");
                // Subtitle, data and other stream types are skipped.
                if (kind != "video" && kind != "audio") continue;
                var stream = new VideoStreamInfo {
                    Kind = kind, Codec = Attr(streamNode, "codec_name"), Profile = Attr(streamNode, "profile"),
                    Level = Integer(Attr(streamNode, "level")), PixelFormat = Attr(streamNode, "pix_fmt"),
                    Width = Integer(Attr(streamNode, "width")), Height = Integer(Attr(streamNode, "height")),
                    Bitrate = Number(Attr(streamNode, "bit_rate")), SampleRate = Integer(Attr(streamNode, "sample_rate")),
                    Channels = Integer(Attr(streamNode, "channels")),
                    Language = Attr(streamNode.SelectSingleNode("tags/tag[@key='language']"), "value")
                };
                stream.Fps = Rate(Attr(streamNode, "avg_frame_rate"));
                // avg_frame_rate can be "0/0" when unknown. In that case the nominal r_frame_rate
                // is used.
                if (stream.Fps <= 0) stream.Fps = Rate(Attr(streamNode, "r_frame_rate"));
                stream.Aspect = DisplayAspect(Attr(streamNode, "display_aspect_ratio"), Attr(streamNode, "sample_aspect_ratio"), stream.Width, stream.Height);
                // The check runs before this stream is added, so only the first video stream sets
                // the top-level fields.
                if (kind == "video" && !result.Streams.Any(s => s.Kind == "video"))
                {
                    result.Codec = stream.Codec;
                    result.PixelFormat = stream.PixelFormat;
                    result.Fps = stream.Fps;
                    result.Width = stream.Width;
                    result.Height = stream.Height;
                    result.Aspect = stream.Aspect;
                }
                result.Streams.Add(stream);
            }
            return result;
        }

    }
}

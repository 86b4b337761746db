/*
 * Holds the properties of one audio or video stream and builds a short, localized summary from
 * them. Description joins language and bitrate, then either dimensions, frame rate and codec with
 * profile and level for video, or sample rate, channel count and codec for any other kind;
 * CodecLabel and Dimensions feed into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ExplorateurPlus
{
    public sealed class VideoStreamInfo
    {
        public string Kind = "";
        public string Codec = "";
        public string Profile = "";
        public string Language = "";
        public string Aspect = "";
        public string PixelFormat = "";
        public int Width;
        public int Height;
        public int Level;
        public int SampleRate;
        public int Channels;
        public double Fps;
        public double Bitrate;

        public string CodecLabel
        {
            get
            {
                if (Codec == "h264") return "AVC";
                if (Codec == "hevc") return "HEVC";
                // AAC appends any non-blank profile, so "HE" gives "AAC HE"; a blank profile gives
                // plain "AAC".
                if (Codec == "aac") return Profile == "LC" ? "AAC LC" : (string.IsNullOrWhiteSpace(Profile) ? "AAC" : "AAC " + Profile);
                return string.IsNullOrWhiteSpace(Codec) ? L10n.T("Codec indisponible") : Codec.ToUpperInvariant();
            }
        }

        public string Description
        {
            get
            {
                List<string> parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Language) && Language != "und") parts.Add(LanguageName(Language));
                // One million or more prints in Mb/s with up to three decimals, so 4500000 gives
                // "4.5 Mb/s"; less prints in kb/s, so 128000 gives "128 kb/s".
                if (Bitrate > 0) parts.Add(Bitrate >= 1000000 ? (Bitrate / 1000000.0).ToString("0.0##", CultureInfo.InvariantCulture) + " Mb/s" : (Bitrate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " kb/s");
                if (Kind == "video")
                {
                    if (Width > 0 && Height > 0) parts.Add(Dimensions);
                    if (Fps > 0) parts.Add(Fps.ToString("0.000", CultureInfo.InvariantCulture) + " FPS");
                    string profile = Profile == "unknown" ? "" : Profile;
                    // Level is divided by 30 for HEVC and 10 for H.264, so HEVC 120 gives "@L4"
                    // and H.264 41 gives "@L4.1".
                    if (Level > 0 && (Codec == "h264" || Codec == "hevc")) profile += "@L" + (Level / (Codec == "hevc" ? 30.0 : 10.0)).ToString("0.#", CultureInfo.InvariantCulture);
                    // TrimStart drops the "@" when no profile name precedes the level, so a blank
                    // profile with H.264 level 40 shows "(L4)".
                    parts.Add(CodecLabel + (profile.Length > 0 ? " (" + profile.TrimStart('@') + ")" : ""));
                }
                else
                {
                    // 48000 gives "48 kHz" and 44100 gives "44.1 kHz".
                    if (SampleRate > 0) parts.Add((SampleRate / 1000.0).ToString("0.0##", CultureInfo.InvariantCulture) + " kHz");
                    if (Channels > 0) parts.Add(string.Format(L10n.T(Channels == 1 ? "{0} canal" : "{0} canaux"), Channels));
                    parts.Add(CodecLabel);
                }
                return String.Join(", ", parts.ToArray());
            }
        }
        public string Dimensions { get { return Width + " × " + Height + (string.IsNullOrWhiteSpace(Aspect) ? "" : " (" + Aspect + ")"); } }
        /// <summary>
        /// Matches two- or three-letter language codes case-insensitively; an unlisted code is
        /// returned unchanged.
        /// </summary>
        private static string LanguageName(string language)
        {
            switch (language.ToLowerInvariant())
            {
                case "eng": case "en": return L10n.T("Anglais");
                case "fra": case "fre": case "fr": return L10n.T("Français");
                case "deu": case "ger": case "de": return L10n.T("Allemand");
                case "spa": case "es": return L10n.T("Espagnol");
                case "ita": case "it": return L10n.T("Italien");
                case "jpn": case "ja": return L10n.T("Japonais");
                default: return language;
            }
        }
    }
}

/*
 * Produces a copy of an MP3 file whose ID3v2.3 or ID3v2.4 year is replaced or removed. TryWrite
 * validates the tag header and walks the frames, dropping year frames while keeping every other
 * frame byte for byte. It appends a new year frame when a year is given and pads the rewritten tag
 * to at least its former size. The audio after the tag is copied unchanged, and when the file ends
 * with an ID3v1 block its year field is patched too. It returns false before any output is created
 * for layouts it does not handle, and throws on malformed data.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ExplorateurPlus
{
    internal static class Id3Year
    {
        /// <summary>
        /// Reads a 4-byte big-endian size; syncsafe sizes use 7 bits per byte and reject any byte
        /// above 127. Example: bytes 00 00 02 01 give 2×128+1 = 257 when syncsafe, and 513
        /// otherwise. Values over 16 MiB are refused, so the cast to int cannot overflow.
        /// </summary>
        private static int Size(byte[] data, int start, bool syncsafe)
        {
            long value = 0;
            for (int i = 0; i < 4; i++)
            {
                if (syncsafe && data[start + i] > 127)
                    throw new IOException("Invalid ID3 size.");
                value = value << (syncsafe ? 7 : 8) | data[start + i];
            }
            if (value > 16777216) throw new IOException("ID3 tag exceeds 16 MB.");
            return (int)value;
        }

        /// <summary>
        /// Inverse of Size, filling bytes from the last one, so 257 syncsafe becomes 00 00 02 01.
        /// There is no range check; callers keep values within 16 MiB.
        /// </summary>
        private static void PutSize(byte[] data, int start, int size, bool syncsafe)
        {
            for (int i = 3; i >= 0; i--)
            {
                data[start + i] = (byte)(size & (syncsafe ? 127 : 255));
                size >>= syncsafe ? 7 : 8;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so it loops. Reaching end of stream
        /// early raises EndOfStreamException.
        /// </summary>
        private static void ReadFully(Stream input, byte[] data)
        {
            int offset = 0, read;
            while (offset < data.Length && (read = input.Read(data, offset, data.Length - offset)) > 0)
                offset += read;
            if (offset != data.Length)
                throw new EndOfStreamException("Truncated ID3 tag.");
        }

        public static bool TryWrite(string source, string output, string year, CancellationToken token)
        {
            using (FileStream input = new FileStream(
                source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length < 10) return false;
                byte[] header = new byte[10];
                ReadFully(input, header);
                // Only major version 3 or 4, revision 0 and no header flags (so no
                // unsynchronisation, extended header or footer) are handled; anything else is
                // declined.
                if (Encoding.ASCII.GetString(header, 0, 3) != "ID3" ||
                    (header[3] != 3 && header[3] != 4) || header[4] != 0 || header[5] != 0)
                    return false;
                bool v24 = header[3] == 4;
                // The header's tag size is always syncsafe and excludes the 10-byte header itself.
                int size = Size(header, 6, true);
                if (input.Length < size + 10L)
                    throw new EndOfStreamException("Truncated ID3 tag.");
                byte[] tag = new byte[size];
                ReadFully(input, tag);
                string suffix = "";
                using (MemoryStream kept = new MemoryStream())
                {
                    for (int offset = 0; offset < size; )
                    {
                        // A zero byte where a frame ID should start marks padding, which must stay
                        // zero to the end of the tag.
                        if (tag[offset] == 0)
                        {
                            for (int j = offset; j < size; j++)
                                if (tag[j] != 0) throw new IOException("Invalid ID3 padding.");
                            break;
                        }
                        if (offset + 10 > size) throw new IOException("Truncated ID3 frame.");
                        for (int j = 0; j < 4; j++)
                        {
                            byte c = tag[offset + j];
                            if ((c < 'A' || c > 'Z') && (c < '0' || c > '9'))
                                throw new IOException("Invalid ID3 frame name.");
                        }
                        // Frame sizes are syncsafe in v2.4 but plain 32-bit values in v2.3.
                        int frame = Size(tag, offset + 4, v24);
                        if (frame < 1 || offset + 10L + frame > size)
                            throw new IOException("Invalid ID3 frame length.");
                        string id = Encoding.ASCII.GetString(tag, offset, 4);
                        // TYER frames are dropped in either version. TDRC counts as a year only in
                        // v2.4; in v2.3 it is kept like any other frame.
                        bool year24 = id == "TDRC" && v24;
                        if (id == "TYER" || year24)
                        {
                            // Year frames with status or format flags set, such as compressed or
                            // encrypted ones, are declined.
                            if (tag[offset + 8] != 0 || tag[offset + 9] != 0)
                                return false;
                            if (year24)
                            {
                                Encoding encoding;
                                // The encoding byte means: 0 Latin-1; 1 UTF-16, big-endian after a
                                // leading FE FF mark and little-endian otherwise; 2 UTF-16BE; 3
                                // UTF-8.
                                switch (tag[offset + 10])
                                {
                                    case 0: encoding = Encoding.GetEncoding(28591); break;
                                    case 1:
                                        encoding = frame >= 3 && tag[offset + 11] == 254 && tag[offset + 12] == 255
                                            ? Encoding.BigEndianUnicode : Encoding.Unicode;
                                        break;
                                    case 2: encoding = Encoding.BigEndianUnicode; break;
                                    case 3: encoding = Encoding.UTF8; break;
                                    default: return false;
                                }
                                // UTF-16 text after the encoding byte must have an even byte
                                // length.
                                if ((tag[offset + 10] == 1 || tag[offset + 10] == 2) && (frame - 1) % 2 != 0)
                                    return false;
                                string text = encoding.GetString(tag, offset + 11, frame - 1).Trim('\u0000', '\uFEFF');
                                // Keeps what follows the year in a timestamp. For example,
                                // "2003-07-15" gives the suffix "-07-15", so a new year 1999 is
                                // written as "1999-07-15". The suffix must be printable ASCII
                                // because the new frame is written as Latin-1 text.
                                if (text.Length > 4 && text[4] == '-')
                                {
                                    suffix = text.Substring(4);
                                    foreach (char ch in suffix)
                                        if (ch > 127 || char.IsControl(ch)) return false;
                                }
                            }
                        }
                        else kept.Write(tag, offset, frame + 10);
                        offset += frame + 10;
                    }
                    // An empty year only removes the year frames.
                    if (year.Length > 0)
                    {
                        uint parsed;
                        if (!uint.TryParse(year, out parsed) || parsed > 9999)
                            throw new FormatException("Invalid year.");
                        // The frame holds encoding byte 0, then the year padded to four digits (42
                        // becomes "0042"). The suffix is kept only in v2.4, where TDRC was parsed.
                        byte[] text = Encoding.ASCII.GetBytes("\0" + parsed.ToString("D4") + (v24 ? suffix : ""));
                        byte[] frame = new byte[10];
                        Encoding.ASCII.GetBytes(v24 ? "TDRC" : "TYER").CopyTo(frame, 0);
                        PutSize(frame, 4, text.Length, v24);
                        kept.Write(frame, 0, 10);
                        kept.Write(text, 0, text.Length);
                    }
                    // The tag never shrinks and keeps at least 1024 bytes of padding when it
                    // grows. For example, an old size of 2000 with 500 kept bytes stays 2000,
                    // while 1800 kept bytes gives 2824.
                    int newSize = Math.Max(size, checked((int)kept.Length + 1024));
                    if (newSize > 16777216) throw new IOException("ID3 tag exceeds 16 MB.");
                    PutSize(header, 6, newSize, true);
                    // This is the last cancellation check before the output is created. CreateNew
                    // fails if the output file already exists.
                    token.ThrowIfCancellationRequested();
                    using (FileStream result = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                    {
                        result.Write(header, 0, header.Length);
                        kept.Position = 0;
                        kept.CopyTo(result);
                        result.Write(new byte[newSize - (int)kept.Length], 0, newSize - (int)kept.Length);
                        byte[] buffer = new byte[1024 * 1024];
                        int count;
                        // The input stream sits just after the tag, so this copies the audio and
                        // anything that follows it.
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            result.Write(buffer, 0, count);
                        }
                        if (input.Length >= 128)
                        {
                            input.Position = input.Length - 128;
                            byte[] marker = new byte[3];
                            ReadFully(input, marker);
                            if (Encoding.ASCII.GetString(marker) == "TAG")
                            {
                                // The audio is copied verbatim, so the ID3v1 block is also the
                                // last 128 bytes of the output. Its year field starts at byte 93
                                // and receives four digits, or four spaces when the year is
                                // cleared.
                                result.Position = result.Length - 128 + 93;
                                byte[] y = Encoding.ASCII.GetBytes(year.Length == 0 ? "    " : uint.Parse(year).ToString("D4"));
                                result.Write(y, 0, 4);
                            }
                        }
                        // Flush(true) also asks the operating system to write its buffers to disk.
                        result.Flush(true);
                    }
                }
                return true;
            }
        }
    }
}

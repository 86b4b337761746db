/*
 * Reads a WAV file held in memory and derives its play length from its chunks. FromWave checks two
 * fixed header tags, then walks the chunks and keeps a rate read from one chunk and the byte size
 * of another. The Duration it stores with the bytes is that size divided by that rate.
 */
using System;
using System.IO;
using System.Windows;

namespace ExplorateurPlus
{
    internal sealed class ClockClip
    {
        internal readonly byte[] Wave;
        internal readonly TimeSpan Duration;

        internal ClockClip(byte[] wave, TimeSpan duration) { Wave = wave; Duration = duration; }

        /// <summary>
        /// Throws InvalidDataException when the header tags mismatch, a chunk length is negative or
        /// runs past the end, or no positive rate or size was found.
        /// </summary>
        internal static ClockClip FromWave(byte[] wave)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(wave, false)))
            {
                if (reader.ReadUInt32() != 0x46464952) throw new InvalidDataException();
                reader.ReadUInt32();
                if (reader.ReadUInt32() != 0x45564157) throw new InvalidDataException();
                int rate = 0, size = 0;
                // Stops when fewer than 8 bytes remain for another chunk header. A repeated chunk
                // overwrites the value taken from an earlier one.
                while (reader.BaseStream.Position <= reader.BaseStream.Length - 8)
                {
                    uint id = reader.ReadUInt32();
                    int length = reader.ReadInt32();
                    long start = reader.BaseStream.Position;
                    if (length < 0 || length > reader.BaseStream.Length - start) throw new InvalidDataException();
                    if (id == 0x20746D66 && length >= 16)
                    {
                        // The rate is the 32-bit value eight bytes into that chunk, which is only
                        // read when the chunk is at least 16 bytes long.
                        reader.BaseStream.Position = start + 8;
                        rate = reader.ReadInt32();
                    }
                    if (id == 0x61746164) size = length;
                    // Odd-length chunks are followed by one pad byte. For example, length 5 moves
                    // the position to start + 6.
                    reader.BaseStream.Position = start + length + (length & 1);
                }
                if (rate <= 0 || size <= 0) throw new InvalidDataException();
                // For example, size 88200 with rate 44100 gives 2 seconds.
                return new ClockClip(wave, TimeSpan.FromSeconds((double)size / rate));
            }
        }
    }
}

/*
 * Parses a RIFF WAVE byte array and opens an audio output device with its format. The whole sample
 * block is queued as one buffer that plays straight from the pinned array. Finished and Position
 * poll playback. Dispose stops playback and releases the device, the header and the pin; the owner
 * must call it. Use the instance only before Dispose, because Dispose zeroes the header pointer
 * that Finished reads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ExplorateurPlus
{
    // Native Windows audio queue for the PCM WAVE produced by the installed
    // Windows voice. The managed caller owns stop/replacement policy.
    internal sealed class WindowsWavePlayback : IDisposable
    {
        private static readonly int HeaderFlagsOffset = Marshal.OffsetOf(typeof(WaveHeader), nameof(WaveHeader.Flags)).ToInt32();
        private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
        private const uint Done = 0x00000001, TimeMilliseconds = 1, TimeSamples = 2, TimeBytes = 4;

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public ushort Tag, Channels;
            public uint SamplesPerSecond, BytesPerSecond;
            public ushort BlockAlignment, BitsPerSample, ExtraSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr Data;
            public uint BufferLength, BytesRecorded;
            public UIntPtr User;
            public uint Flags, Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveTime { public uint Type, Value, Padding; }

        [DllImport("winmm.dll")]
        private static extern uint waveOutOpen(out IntPtr device, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutWrite(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutGetPosition(IntPtr device, ref WaveTime position, int size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutReset(IntPtr device);

        [DllImport("winmm.dll")]
        private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutClose(IntPtr device);

        /// <summary>
        /// The header lives in unmanaged memory so the device can update its Flags at a fixed
        /// address. For the same reason, samples pins the whole wave array while it plays.
        /// </summary>
        private IntPtr device, header;
        private GCHandle samples;
        private bool prepared;
        private WaveFormat format;

        internal WindowsWavePlayback(byte[] wave)
        {
            int data = 0;
            uint bytes = 0;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(wave, false)))
            {
                // The first and third 32-bit words must match the expected signatures. The second
                // word, the overall size, is ignored.
                if (reader.BaseStream.Length < 12 || reader.ReadUInt32() != 0x46464952u) throw InvalidWave();
                reader.ReadUInt32();
                if (reader.ReadUInt32() != 0x45564157u) throw InvalidWave();
                // Walks chunks that each start with an 8-byte tag and size. A chunk claiming to
                // run past the end is rejected. Only the first 16 bytes of the format chunk are
                // read, so ExtraSize stays 0.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    uint tag = reader.ReadUInt32(), size = reader.ReadUInt32();
                    long start = reader.BaseStream.Position;
                    if (start + size > reader.BaseStream.Length) throw InvalidWave();
                    if (tag == 0x20746d66u && size >= 16)
                        format = new WaveFormat {
                            Tag = reader.ReadUInt16(), Channels = reader.ReadUInt16(), SamplesPerSecond = reader.ReadUInt32(),
                            BytesPerSecond = reader.ReadUInt32(), BlockAlignment = reader.ReadUInt16(), BitsPerSample = reader.ReadUInt16()
                        };
                    else if (tag == 0x61746164u) { data = (int)start; bytes = size; }
                    if (format.Tag != 0 && bytes != 0) break;
                    // Chunks are padded to even length, so a 17-byte chunk advances by 18. The
                    // loop stops once both a format chunk and a data chunk have been seen.
                    reader.BaseStream.Position = start + size + (size & 1);
                }
            }
            // Only format tag 1 with non-zero rates is accepted, and the data must hold whole
            // blocks. With 16-bit stereo, BlockAlignment is 4, so 10 bytes is rejected.
            if (format.Tag != 1 || format.SamplesPerSecond == 0 || format.BytesPerSecond == 0 || format.BlockAlignment == 0 || bytes == 0 || bytes % format.BlockAlignment != 0)
                throw InvalidWave();
            try
            {
                // Any failure from here on runs Dispose, which checks each field and so handles
                // partial setup. prepared is set only after a successful prepare, so Dispose
                // unprepares only a header that was prepared.
                Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0));
                samples = GCHandle.Alloc(wave, GCHandleType.Pinned);
                header = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(new WaveHeader { Data = IntPtr.Add(samples.AddrOfPinnedObject(), data), BufferLength = bytes }, header, false);
                Check(waveOutPrepareHeader(device, header, HeaderSize));
                prepared = true;
                Check(waveOutWrite(device, header, HeaderSize));
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// The device sets the Done bit in the unmanaged header once the buffer has played.
        /// </summary>
        internal bool Finished { get { return (Marshal.ReadInt32(header, HeaderFlagsOffset) & Done) != 0; } }

        internal TimeSpan Position
        {
            get
            {
                // Bytes are requested, but the device may answer in another format, and the
                // returned Type picks the conversion. 88200 bytes at 176400 bytes per second is
                // 0.5 s, as is 22050 samples at 44100 per second.
                WaveTime time = new WaveTime { Type = TimeBytes };
                Check(waveOutGetPosition(device, ref time, Marshal.SizeOf(typeof(WaveTime))));
                switch (time.Type)
                {
                    case TimeBytes: return TimeSpan.FromSeconds(time.Value / (double)format.BytesPerSecond);
                    case TimeSamples: return TimeSpan.FromSeconds(time.Value / (double)format.SamplesPerSecond);
                    case TimeMilliseconds: return TimeSpan.FromMilliseconds(time.Value);
                    default: throw new InvalidOperationException(BackupUi.T("La position de lecture audio est indisponible.", "The audio playback position is unavailable."));
                }
            }
        }

        public void Dispose()
        {
            if (device != IntPtr.Zero)
            {
                // Reset stops playback and returns the buffer so it can be unprepared. The header
                // and the pin are released only after the device is closed. Repeat calls do
                // nothing, because each field is cleared or checked.
                if (prepared) { waveOutReset(device); waveOutUnprepareHeader(device, header, HeaderSize); }
                waveOutClose(device);
                device = IntPtr.Zero;
            }
            if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header = IntPtr.Zero; }
            if (samples.IsAllocated) samples.Free();
        }

        private static InvalidDataException InvalidWave()
        {
            return new InvalidDataException(BackupUi.T("La voix Windows a renvoyé un flux audio illisible.", "The Windows voice returned an unreadable audio stream."));
        }

        private static void Check(uint result)
        {
            if (result != 0) throw new InvalidOperationException(BackupUi.T("Erreur de la sortie audio Windows", "Windows audio output error") + " (" + result + ").");
        }
    }
}

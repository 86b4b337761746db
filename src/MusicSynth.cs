/*
 * Generates a stereo music loop in code and caches it in the temp folder as a 16-bit WAV file, one
 * file per style name. Prepare reuses a cached file or calls Compose, which picks one of three
 * arrangements. Each arrangement allocates a Mix buffer the length of its loop and schedules notes
 * through the instrument methods, which add samples straight into that buffer. Mix wraps sample
 * indices around its length, so a note tail that runs past the end is added to the start, and the
 * file loops without a gap. Compose then normalizes and soft-clips the buffer, and WriteWav
 * serializes it.
 */
using System;
using System.IO;
using System.Text;

namespace ExplorateurPlus
{
    /// <summary>
    /// Synthétiseur de musique embarqué (sans aucune ressource externe) pour le diaporama.
    /// </summary>
    internal static class MusicSynth
    {
        /// <summary>
        /// Sample rate in Hz. It sets the sample counts of every instrument and is also written
        /// into the WAV header, so changing it keeps pitch and duration consistent.
        /// </summary>
        private const int Rate = 32000;
        /// <summary>
        /// Serializes Prepare across threads, so two callers never compose and write the same file
        /// at the same time.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>
        /// Any style other than "jazz" or "electronic" gets the classical arrangement. The style
        /// still goes unchanged into the file name, so each distinct style string gets its own
        /// cache file.
        /// </summary>
        public static string Prepare(string style)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Browser++-musique"); Directory.CreateDirectory(folder);
            string output = Path.Combine(folder, "diaporama-" + style + "-v2.wav");
            lock (gate)
            {
                // A complete file is more than the 44-byte header. A file of 1000 bytes or less
                // counts as missing or truncated and is composed again.
                if (File.Exists(output) && new FileInfo(output).Length > 1000) return output;
                float[] left, right; Compose(style, out left, out right);
                // The file is written under a temporary name and then moved into place, so the
                // final path only ever holds a finished file.
                string temp = output + ".tmp";
                WriteWav(temp, left, right);
                // File.Move fails when the destination exists, so a stale output is deleted first.
                if (File.Exists(output)) File.Delete(output);
                File.Move(temp, output);
            }
            return output;
        }

        /// <summary>
        /// Converts a MIDI note number to equal-tempered frequency, with note 69 at 440 Hz. For
        /// example, 60 gives 440 × 2^(−9/12) ≈ 261.6 Hz, and 81 gives 880 Hz.
        /// </summary>
        private static double Hz(int midi)
        {
            return 440.0 * Math.Pow(2.0, (midi - 69) / 12.0);
        }

        /// <summary>
        /// Circular stereo accumulation buffer that instruments sum into. L and R always have the
        /// same Length.
        /// </summary>
        private sealed class Mix
        {
            public readonly float[] L, R; public readonly int Length;
            public Mix(double seconds)
            {
                Length = (int)(seconds * Rate);
                L = new float[Length]; R = new float[Length];
            }

            /// <summary>
            /// Handles negative indices because C# % keeps the sign of the dividend. Pan scales
            /// left by 1−pan and right by 1+pan, so pan 0 puts the full value in both channels, and
            /// pan 0.25 gives left 0.75 and right 1.25.
            /// </summary>
            public void Add(int i, double v, double pan)
            {
                i %= Length; if (i < 0) i += Length;
                L[i] += (float)(v * (1.0 - pan));
                R[i] += (float)(v * (1.0 + pan));
            }
        }

        /// <summary>
        /// The note rings 1.2 s past its nominal length. The attack reaches full level after 1/400
        /// s (2.5 ms). The decay rate grows with pitch (note 60 gives 2.2 + 1.5 = 3.7) and is
        /// divided by the length, floored at 0.6 s. After the length, an extra exp(−8·Δt) release
        /// applies.
        /// </summary>
        private static void Piano(Mix m, double start, double length, int midi, double gain, double pan)
        {
            double f = Hz(midi); int n = (int)((length + 1.2) * Rate); int s = (int)(start * Rate);
            double decay = 2.2 + midi / 40.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1.0, t * 400) * Math.Exp(-t * decay / Math.Max(0.6, length)) * (t > length ? Math.Exp(-(t - length) * 8) : 1.0);
                // The fundamental plus harmonics 2 to 4, each quieter and decaying faster than the
                // one below, so the tone dulls as it sustains.
                double d = Math.Sin(2 * Math.PI * f * t) + 0.42 * Math.Sin(4 * Math.PI * f * t) * Math.Exp(-t * 3) +
                           0.18 * Math.Sin(6 * Math.PI * f * t) * Math.Exp(-t * 5) + 0.06 * Math.Sin(8 * Math.PI * f * t) * Math.Exp(-t * 7);
                m.Add(s + i, d * env * gain, pan);
            }
        }

        /// <summary>
        /// A phase-modulated tone: the modulator runs at 7× the note frequency with an index of 0.6
        /// that fades at exp(−6t). The 4.5 Hz tremolo uses absolute time (start + t), so
        /// overlapping notes pulse in step. Multiplying pan by the tremolo also makes the stereo
        /// position wobble.
        /// </summary>
        private static void Rhodes(Mix m, double start, double length, int midi, double gain, double pan)
        {
            double f = Hz(midi); int n = (int)((length + 0.8) * Rate); int s = (int)(start * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1.0, t * 300) * Math.Exp(-t * 1.1) * (t > length ? Math.Exp(-(t - length) * 6) : 1.0);
                double trem = 1.0 + 0.12 * Math.Sin(2 * Math.PI * 4.5 * (start + t));
                double d = Math.Sin(2 * Math.PI * f * t + 0.6 * Math.Exp(-t * 6) * Math.Sin(2 * Math.PI * f * 7 * t)) + 0.15 * Math.Sin(4 * Math.PI * f * t);
                m.Add(s + i, d * env * trem * gain, pan * trem);
            }
        }

        /// <summary>
        /// Always centered (pan 0). There is a 0.15 s tail with a steep exp(−30·Δt) release, so
        /// consecutive bass notes barely overlap.
        /// </summary>
        private static void Bass(Mix m, double start, double length, int midi, double gain)
        {
            double f = Hz(midi); int n = (int)((length + 0.15) * Rate); int s = (int)(start * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1.0, t * 200) * Math.Exp(-t * 2.5) * (t > length ? Math.Exp(-(t - length) * 30) : 1.0);
                double d = Math.Sin(2 * Math.PI * f * t) + 0.3 * Math.Sin(4 * Math.PI * f * t) * Math.Exp(-t * 6);
                m.Add(s + i, d * env * gain, 0.0);
            }
        }

        /// <summary>
        /// Two copies detuned to 0.997 and 1.003 of the frequency beat against each other. The 0.5
        /// factor offsets their doubled amplitude. The attack rises linearly over 1.2 s and there
        /// is no decay before release, so the pad swells and then holds.
        /// </summary>
        private static void Pad(Mix m, double start, double length, int midi, double gain, double pan)
        {
            double f = Hz(midi); int n = (int)((length + 1.5) * Rate); int s = (int)(start * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1.0, t / 1.2) * (t > length ? Math.Exp(-(t - length) * 3) : 1.0);
                double d = Math.Sin(2 * Math.PI * f * 0.997 * t) + Math.Sin(2 * Math.PI * f * 1.003 * t) +
                           0.35 * Math.Sin(4 * Math.PI * f * 1.001 * t) + 0.12 * Math.Sin(6 * Math.PI * f * t);
                m.Add(s + i, d * env * gain * 0.5, pan);
            }
        }

        /// <summary>
        /// The envelope decays at exp(−9t) whatever the length, which only sets how many samples
        /// are written (length + 0.3 s). Harmonics 3 and 5 at 1/3 and 1/5 amplitude die away fast,
        /// leaving a near-sine tail.
        /// </summary>
        private static void Pluck(Mix m, double start, double length, int midi, double gain, double pan)
        {
            double f = Hz(midi); int n = (int)((length + 0.3) * Rate); int s = (int)(start * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1.0, t * 500) * Math.Exp(-t * 9);
                double ph = 2 * Math.PI * f * t;
                double d = Math.Sin(ph) + Math.Sin(3 * ph) / 3 * Math.Exp(-t * 20) + Math.Sin(5 * ph) / 5 * Math.Exp(-t * 35);
                m.Add(s + i, d * env * gain, pan);
            }
        }

        /// <summary>
        /// The pitch sweeps from 135 Hz down toward 45 Hz. Phase is accumulated sample by sample
        /// because the frequency changes over time; sin(2π·freq·t) would distort the sweep.
        /// </summary>
        private static void Kick(Mix m, double start, double gain)
        {
            int n = (int)(0.35 * Rate); int s = (int)(start * Rate); double phase = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double freq = 45 + 90 * Math.Exp(-t * 30);
                phase += 2 * Math.PI * freq / Rate;
                double env = Math.Exp(-t * 9);
                m.Add(s + i, Math.Sin(phase) * env * gain, 0.0);
            }
        }

        /// <summary>
        /// White noise goes through a one-pole low-pass (low), and the low-passed part is
        /// subtracted to keep the highs. A larger brightness raises that cutoff, so 0.6 leaves a
        /// thinner hiss than 0.15. The attack lasts 0.5 ms. Every call draws from the shared
        /// Random, so the order of calls shapes all later random choices.
        /// </summary>
        private static void Noise(Mix m, Random random, double start, double length, double gain, double decay, double pan, double brightness)
        {
            int n = (int)(length * Rate); int s = (int)(start * Rate); double low = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double x = random.NextDouble() * 2 - 1;
                low += (x - low) * brightness;
                double h = x - low;
                double env = Math.Exp(-t * decay) * Math.Min(1.0, t * 2000);
                m.Add(s + i, h * env * gain, pan);
            }
        }

        private static void Compose(string style, out float[] left, out float[] right)
        {
            // The seed comes from the style's hash masked to 15 bits, so the composition is
            // reproducible whenever that hash is.
            Random random = new Random(style.GetHashCode() & 0x7fff);
            Mix m;
            if (style == "jazz") m = ComposeJazz(random);
            else if (style == "electronic") m = ComposeElectronic(random);
            else m = ComposeClassical(random);
            // Starting above zero keeps the division on the gain line finite for a silent mix.
            double peak = 0.0001;
            for (int i = 0; i < m.Length; i++) peak = Math.Max(peak, Math.Max(Math.Abs(m.L[i]), Math.Abs(m.R[i])));
            // Scales the loudest sample to 0.70. Tanh then compresses it to about 0.604, so output
            // stays below ±1 and loud overlaps are softened instead of clipped.
            float gain = (float)(0.70 / peak);
            for (int i = 0; i < m.Length; i++)
            {
                m.L[i] = (float)Math.Tanh(m.L[i] * gain);
                m.R[i] = (float)Math.Tanh(m.R[i] * gain);
            }
            left = m.L; right = m.R;
        }

        // Classique : arpèges de piano à trois temps et mélodie aléatoire. 76 BPM.
        private static Mix ComposeClassical(Random random)
        {
            // 0.5 × 120 / 76 equals 60/76 ≈ 0.789 s per beat. With 16 bars of 3 beats, the loop
            // lasts 48 beats, about 37.9 s.
            double beat = 0.5 * 120 / 76;
            int loopBeats = 16;
            Mix music = new Mix(loopBeats * 3 * beat);
            // One three-note chord per bar, as MIDI numbers, lowest note first.
            int[][] chords = {
                new[] { 48, 55, 64 }, new[] { 45, 52, 60 }, new[] { 41, 48, 57 }, new[] { 43, 50, 59 },
                new[] { 48, 55, 64 }, new[] { 40, 47, 55 }, new[] { 41, 48, 57 }, new[] { 43, 50, 53 },
                new[] { 45, 52, 60 }, new[] { 41, 48, 57 }, new[] { 48, 55, 64 }, new[] { 43, 50, 59 },
                new[] { 45, 52, 60 }, new[] { 38, 45, 53 }, new[] { 43, 50, 59 }, new[] { 48, 55, 64 }
            };
            // Pool for the melody's random walk. The index starts at 2 and is clamped to 0–7.
            int[] melody = { 72, 74, 76, 77, 79, 81, 83, 84 };
            int melIndex = 2;
            // Despite its name, loopBeats counts bars here.
            for (int bars = 0; bars < loopBeats; bars++)
            {
                int[] chord = chords[bars];
                double start = bars * 3 * beat;
                // Six eighth notes per bar, in the order low, middle, high, middle, high, middle.
                int[] sequence = { chord[0], chord[1], chord[2], chord[1], chord[2], chord[1] };
                // The first eighth is accented (0.32 against 0.20). The arpeggio sits left at
                // −0.25 and the melody right at +0.25.
                for (int i = 0; i < 6; i++) Piano(music, start + i * (beat / 2), beat * 0.9, sequence[i], i == 0 ? 0.32 : 0.20, -0.25);
                for (int beatIndex = 0; beatIndex < 3; beatIndex++)
                {
                    // The third beat is left silent with probability 1/3.
                    if (beatIndex == 2 && random.Next(3) == 0) continue;
                    // Steps of −2 to +2 through the pool, clamped at both ends.
                    int delta = random.Next(5) - 2;
                    melIndex = Math.Max(0, Math.Min(melody.Length - 1, melIndex + delta));
                    int note = melody[melIndex];
                    if (beatIndex == 0)
                    {
                        // On the downbeat: the chord tone, two or three octaves up, closest to the melody note.
                        int low = chord[0] + 36;
                        // Starts from root + 36 and keeps any chord tone two or three octaves up
                        // that is strictly closer. For chord {48, 55, 64} and note 76: 72 beats
                        // 84, then 79 beats 72, and 88 does not, so 79 plays. melIndex is left
                        // unchanged.
                        foreach (int c in chord) foreach (int oct in new[] { 24, 36 }) if (Math.Abs(c + oct - note) < Math.Abs(low - note)) low = c + oct;
                        note = low;
                    }
                    // The last beat holds a full beat, and the others are shortened slightly.
                    Piano(music, start + beatIndex * beat, beatIndex == 2 ? beat : beat * 0.95, note, 0.30, 0.25);
                }
            }
            return music;
        }

        private static Mix ComposeJazz(Random random)
        {
            // Each beat lasts 0.625 s (96 BPM). The loop is 16 bars × 4 beats = 40 s.
            double beat = 0.5 * 120 / 96;
            int loopBeats = 16;
            Mix music = new Mix(loopBeats * 4 * beat);
            int[][] chords = {
                new[] { 43, 58, 62, 65, 69 }, new[] { 48, 58, 62, 64, 69 }, new[] { 41, 57, 60, 64, 67 }, new[] { 50, 57, 60, 65, 66 },
                new[] { 43, 58, 62, 65, 69 }, new[] { 48, 58, 62, 64, 69 }, new[] { 45, 55, 60, 64, 67 }, new[] { 50, 54, 60, 64, 66 },
                new[] { 46, 57, 60, 62, 65 }, new[] { 51, 55, 58, 62, 65 }, new[] { 45, 55, 60, 64, 67 }, new[] { 50, 54, 57, 60, 65 },
                new[] { 43, 58, 62, 65, 69 }, new[] { 48, 58, 62, 64, 69 }, new[] { 41, 57, 60, 64, 67 }, new[] { 48, 58, 62, 64, 67 }
            };
            // The late eighth of a triplet: two-thirds of a beat after the beat.
            double swing = beat * 2.0 / 3.0;
            for (int bar = 0; bar < loopBeats; bar++)
            {
                int[] chord = chords[bar];
                // The index wraps to bar 0, so the final approach note leads into the start of the
                // loop. In the comp below, voice k is delayed k × 12 ms as a strum and panned from
                // −0.225 to +0.225.
                int nextRoot = chords[(bar + 1) % loopBeats][0];
                double start = bar * 4 * beat;
                // Piano comp: third/seventh/ninth on the beat and a swung anticipation.
                foreach (double off in new[] { 0.0, beat + swing })
                    for (int k = 1; k < chord.Length; k++)
                        Rhodes(music, start + off + k * 0.012, off == 0.0 ? beat * 1.4 : beat * 1.8, chord[k], 0.11, (k - 2.5) * 0.15);
                // Walking bass: root, fifth/third, chromatic approach.
                int root = chord[0] - 12 + (chord[0] < 45 ? 12 : 0);
                // Roots below 45 keep their pitch, and others drop an octave; for example, 43
                // stays 43 and 48 becomes 36.
                int next = nextRoot - 12 + (nextRoot < 45 ? 12 : 0);
                // Semitone offsets: +7 or +4 on beat 2, +12 or +9 on beat 3, then one semitone
                // above or below the next bar's bass note.
                int[] walk = { root, root + (random.Next(2) == 0 ? 7 : 4), root + (random.Next(2) == 0 ? 12 : 9), next + (random.Next(2) == 0 ? 1 : -1) };
                for (int i = 0; i < 4; i++) Bass(music, start + i * beat, beat * 0.92, walk[i], 0.45);
                // Brushes on every beat, backbeat accents with a swung echo, and occasional sparse fills.
                for (int i = 0; i < 4; i++)
                {
                    // Light brush on every beat. On beats 2 and 4, a louder, lower-brightness
                    // (fuller) hit panned left, plus a swung echo.
                    Noise(music, random, start + i * beat, 0.60, 0.030, 6.0, 0.40, 0.50);
                    if (i % 2 == 1) Noise(music, random, start + i * beat, 0.25, 0.060, 12.0, -0.20, 0.15);
                    if (i % 2 == 1) Noise(music, random, start + i * beat + swing, 0.40, 0.025, 9.0, 0.40, 0.50);
                }
                // Odd bars add three notes, one octave up, at beats 2, 2.67 and 3.34, drawn from
                // the chord without its root (indices 1 to Length−1).
                if (bar % 2 == 1)
                    for (int k = 0; k < 3; k++) Rhodes(music, start + (2.0 + k * 0.67) * beat, beat * 0.6, chord[1 + random.Next(chord.Length - 1)] + 12, 0.12, 0.30);
            }
            return music;
        }

        // Électronique : 112 BPM, entrée progressive : nappe et basse, puis arpège, puis grosse caisse et hi-hat, puis claquement.
        private static Mix ComposeElectronic(Random random)
        {
            // About 0.536 s per beat. The loop is 64 beats, about 34.3 s.
            double beat = 0.5 * 120 / 112;   // 112 battements/minute
            int loopBeats = 16;
            Mix music = new Mix(loopBeats * 4 * beat);
            // Four chords, each held for two bars, so the progression plays four times in 16 bars.
            int[][] chords = {
                new[]{45,57,60,64}, new[]{41,57,60,65}, new[]{48,55,60,64}, new[]{43,55,59,62}
            };
            for (int bar = 0; bar < loopBeats; bar++)
            {
                int[] chord = chords[(bar / 2) % chords.Length];
                double start = bar * 4 * beat;
                // On even bars, the three upper notes are padded across both bars, panned −0.3, 0
                // and +0.3. The 1.5 s tail overlaps the next chord, or wraps to the start of the
                // loop.
                if (bar % 2 == 0)
                    for (int i = 1; i < chord.Length; i++) Pad(music, start, beat * 8 - 0.3, chord[i], 0.08, (i - 2) * 0.3);
                // Variation de basse : blanche puis basse syncopée.
                Bass(music, start, beat * 2, chord[0] - 12, 0.30);
                // The second bass note starts half a beat after beat 3.
                Bass(music, start + beat * 2.5, beat * 1.2, chord[0] - 12, 0.22);
                // The index (i + bar) % 4 shifts the arpeggio's starting note each bar.
                int[] arp = { chord[1] + 12, chord[2] + 12, chord[3] + 12, chord[2] + 24 };
                // Sixteen sixteenth-note steps per bar. Layers enter at bar 2 (arpeggio), bar 4
                // (kick on each beat, hi-hat on off-beat eighths) and bar 8 (clap on steps 4 and
                // 12, that is, beats 2 and 4).
                for (int i = 0; i < 16; i++)
                {
                    double t = start + i * (beat / 4);
                    double accent = (i % 4 == 0) ? 1.0 : 0.65;
                    if (bar >= 2) Pluck(music, t, beat / 4, arp[(i + bar) % arp.Length], 0.11 * accent, Math.Sin(i * 0.7) * 0.5);
                    if (bar >= 4 && i % 4 == 0) Kick(music, t, 0.5);
                    if (bar >= 4 && i % 4 == 2) Noise(music, random, t, 0.08, 0.05, 40, 0.3, 0.6);
                    if (bar >= 8 && i % 8 == 4) Noise(music, random, t, 0.30, 0.06, 14, -0.1, 0.3);
                }
            }
            return music;
        }

        /// <summary>
        /// Writes a 44-byte PCM header: RIFF size 36 + data, a 16-byte fmt chunk, format 1, 2
        /// channels, byte rate Rate × 4 and block align 4 for 16-bit stereo. Frames follow
        /// interleaved as left, then right. BinaryWriter writes little-endian, as WAV requires.
        /// right must be at least as long as left.
        /// </summary>
        private static void WriteWav(string path, float[] left, float[] right)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                int frames = left.Length; int dataSize = frames * 4;
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
                w.Write(Rate); w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
                for (int i = 0; i < frames; i++)
                {
                    // Clamps symmetrically to ±32767. After tanh the samples are already well
                    // inside that range.
                    w.Write((short)Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, left[i] * 32767f)));
                    w.Write((short)Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, right[i] * 32767f)));
                }
            }
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    internal static class ClockAudioMessage
    {
        internal static string OutputUnavailable { get { return BackupUi.T("Aucune sortie audio Windows n’est disponible.", "No Windows audio output is available."); } }
    }

    /// <summary>Plays one clip at a time; a new clip replaces the one playing.</summary>
    internal interface IClockPlayback
    {
        /// <summary>False when no audio output can play the clip.</summary>
        bool Play(ClockClip clip);
        void Stop();
    }

    /// <summary>Plays the clock's clips on the Windows wave output.</summary>
    internal sealed class ClockPlayback : IClockPlayback
    {
        readonly object gate = new object();
        WindowsWavePlayback current;

        public bool Play(ClockClip clip)
        {
            lock (gate)
            {
                Stop();
                if (clip == null) return true;
                try { current = new WindowsWavePlayback(clip.Wave); return true; }
                catch (InvalidOperationException) { return false; }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (current != null) current.Dispose();
                current = null;
            }
        }
    }

    /// <summary>
    /// The clock's sounds: the tick-tock while the face is open, the hourly chime in the chosen
    /// time zone even when it is closed, and the spoken time. A tick never cuts a longer clip.
    /// </summary>
    internal sealed class ClockAudio : IDisposable
    {
        readonly IClockPlayback playback;
        readonly Func<DateTime> utcNow;
        readonly object gate = new object();
        readonly Timer chime;
        ClockOptions options = new ClockOptions().Normalized();
        DateTime busyUntilUtc = DateTime.MinValue, lastChimeLocal = DateTime.MinValue;
        bool tock, ticking, disposed;

        /// <summary>utcNow null reads the system clock.</summary>
        internal ClockAudio(IClockPlayback playback, Func<DateTime> utcNow)
        {
            this.playback = playback;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            chime = new Timer(delegate { Chime(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>The time in the clock's zone.</summary>
        internal DateTime LocalNow { get { lock (gate) return options.At(utcNow()); } }

        internal void Apply(ClockOptions value)
        {
            lock (gate)
            {
                if (disposed) return;
                options = (value ?? new ClockOptions()).Normalized();
                ArmChime();
            }
        }

        /// <summary>One tick or tock, when tick-tock is on and nothing longer is playing.</summary>
        internal void Tick()
        {
            lock (gate)
            {
                if (disposed || !options.Enabled || !options.TickTock || utcNow() < busyUntilUtc) return;
                ticking = true;
                tock = !tock;
                playback.Play(ClockSounds.Tick(tock));
            }
        }

        internal void StopTick()
        {
            lock (gate)
            {
                // A chime or a phrase still playing is left to finish.
                if (ticking && utcNow() >= busyUntilUtc) playback.Stop();
                ticking = false;
            }
        }

        /// <summary>Plays a clip to its end, ticks waiting meanwhile. False without audio output.</summary>
        internal bool Play(ClockClip clip)
        {
            lock (gate)
            {
                if (disposed) return false;
                bool played = playback.Play(clip);
                busyUntilUtc = played && clip != null ? utcNow() + clip.Duration : DateTime.MinValue;
                return played;
            }
        }

        /// <summary>Sets the timer for the next whole hour of the clock's zone, or stops it when the chime is off.</summary>
        void ArmChime()
        {
            if (!options.Enabled || options.HourlyChime == ClockChime.Silent) { chime.Change(Timeout.Infinite, Timeout.Infinite); return; }
            DateTime local = options.At(utcNow());
            DateTime next = new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0).AddHours(1);
            chime.Change(Math.Max(50L, (long)(next - local).TotalMilliseconds), Timeout.Infinite);
        }

        void Chime()
        {
            lock (gate)
            {
                if (disposed) return;
                DateTime local = options.At(utcNow());
                // The timer may fire a little early or late: the nearest whole hour counts once.
                DateTime hour = new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0);
                if (local - hour > TimeSpan.FromMinutes(30)) hour = hour.AddHours(1);
                if (Math.Abs((local - hour).TotalSeconds) < 5 && hour != lastChimeLocal && options.HourlyChime != ClockChime.Silent)
                {
                    lastChimeLocal = hour;
                    int strikes = options.HourlyChime == ClockChime.Cuckoo ? 1 : hour.Hour % 12 == 0 ? 12 : hour.Hour % 12;
                    ClockClip clip = ClockSounds.Chime(options.HourlyChime, strikes);
                    if (playback.Play(clip)) busyUntilUtc = utcNow() + clip.Duration;
                }
                if (local < hour) chime.Change(Math.Max(50L, (long)(hour - local).TotalMilliseconds), Timeout.Infinite);
                else ArmChime();
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                chime.Dispose();
                playback.Stop();
            }
        }
    }

    /// <summary>
    /// The clock's sounds, made as 16-bit mono PCM WAVE: a tick and a tock, a cuckoo call and a
    /// bell strike.
    /// </summary>
    internal static class ClockSounds
    {
        const int Rate = 22050;

        internal static ClockClip Tick(bool tock) { return Wave(TickSamples(tock, Rate * 40 / 1000)); }

        /// <summary>A tick (or a tock) at the start of length samples.</summary>
        static double[] TickSamples(bool tock, int length)
        {
            var samples = new double[length];
            Tone(samples, 0, tock ? 1250 : 1900, 0.04, 0.5, 0.0015);
            return samples;
        }

        /// <summary>strikes calls of the cuckoo, or strikes of the bell; nothing for Silent.</summary>
        internal static ClockClip Chime(ClockChime chime, int strikes)
        {
            if (chime == ClockChime.Silent || strikes <= 0) return null;
            bool bell = chime == ClockChime.Bell;
            double spacing = bell ? 1.3 : 0.75, tail = bell ? 2.2 : 0.5;
            var samples = new double[(int)(Rate * ((strikes - 1) * spacing + tail))];
            for (int strike = 0; strike < strikes; strike++)
            {
                int start = (int)(strike * spacing * Rate);
                if (bell) Bell(samples, start);
                else
                {
                    // Two falling notes, a major third apart.
                    Tone(samples, start, 698.5, 0.2, 0.45, 0.03);
                    Tone(samples, start + (int)(0.27 * Rate), 554.4, 0.25, 0.45, 0.05);
                }
            }
            return Wave(samples);
        }

        /// <summary>What the preferences play: a tick-tock, then three strikes of the chime.</summary>
        internal static ClockClip Preview(bool tickTock, ClockChime chime)
        {
            var parts = new System.Collections.Generic.List<double[]>();
            if (tickTock)
                for (int i = 0; i < 4; i++) parts.Add(TickSamples(i % 2 == 1, Rate / 2));
            ClockClip strikes = Chime(chime, 3);
            if (strikes != null) parts.Add(Samples(strikes.Wave));
            return parts.Count == 0 ? null : Wave(parts.SelectMany(part => part).ToArray());
        }

        /// <summary>A sine with a short attack and an exponential decay, added into samples.</summary>
        static void Tone(double[] samples, int start, double frequency, double length, double volume, double decay)
        {
            int count = (int)(length * Rate);
            for (int i = 0; i < count && start + i < samples.Length; i++)
            {
                double time = (double)i / Rate;
                double envelope = Math.Min(1, time / 0.004) * Math.Exp(-time / Math.Max(decay, length / 4));
                samples[start + i] += volume * envelope * Math.Sin(2 * Math.PI * frequency * time);
            }
        }

        static void Bell(double[] samples, int start)
        {
            // Partials of a church bell over a 220 Hz hum, the higher ones dying sooner.
            double[] ratios = { 0.5, 1, 1.2, 1.5, 2, 2.5, 3 }, volumes = { 0.12, 0.22, 0.14, 0.1, 0.08, 0.05, 0.04 };
            for (int p = 0; p < ratios.Length; p++) Tone(samples, start, 440 * ratios[p], 2.2, volumes[p], 1.2 / ratios[p]);
        }

        static ClockClip Wave(double[] samples)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                int bytes = samples.Length * 2;
                writer.Write(0x46464952); writer.Write(36 + bytes); writer.Write(0x45564157);
                writer.Write(0x20746D66); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(0x61746164); writer.Write(bytes);
                foreach (double sample in samples) writer.Write((short)Math.Round(Math.Max(-1, Math.Min(1, sample)) * 32000));
                writer.Flush();
                return ClockClip.FromWave(stream.ToArray());
            }
        }

        /// <summary>The samples of a clip that Wave made.</summary>
        static double[] Samples(byte[] wave)
        {
            var samples = new double[(wave.Length - 44) / 2];
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wave, 44 + 2 * i) / 32000.0;
            return samples;
        }
    }

    /// <summary>Speaks the time with an installed Windows voice of the display language.</summary>
    internal static class ClockSpeech
    {
        /// <summary>The phrase as a clip, or null when no voice of that language and gender is installed.</summary>
        internal static async Task<ClockClip> SynthesizeAsync(DateTime local, bool english, bool use24Hour, ClockVoice voice, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string language = english ? "en" : "fr";
            VoiceGender gender = voice == ClockVoice.Male ? VoiceGender.Male : VoiceGender.Female;
            using (var synthesizer = new SpeechSynthesizer())
            {
                InstalledVoice chosen = synthesizer.GetInstalledVoices()
                    .Where(installed => installed.Enabled && installed.VoiceInfo.Gender == gender
                        && installed.VoiceInfo.Culture != null && installed.VoiceInfo.Culture.TwoLetterISOLanguageName == language)
                    .OrderByDescending(installed => installed.VoiceInfo.Culture.Name == (english ? "en-US" : "fr-FR"))
                    .FirstOrDefault();
                if (chosen == null) return null;
                synthesizer.SelectVoice(chosen.VoiceInfo.Name);
                using (var output = new MemoryStream())
                {
                    synthesizer.SetOutputToWaveStream(output);
                    var done = new TaskCompletionSource<bool>();
                    synthesizer.SpeakCompleted += (sender, e) =>
                    {
                        if (e.Cancelled) done.TrySetCanceled();
                        else if (e.Error != null) done.TrySetException(e.Error);
                        else done.TrySetResult(true);
                    };
                    using (token.Register(() => { synthesizer.SpeakAsyncCancelAll(); done.TrySetCanceled(); }))
                    {
                        synthesizer.SpeakAsync(Phrase(local, english, use24Hour));
                        await done.Task.ConfigureAwait(false);
                    }
                    synthesizer.SetOutputToNull();
                    token.ThrowIfCancellationRequested();
                    return ClockClip.FromWave(output.ToArray());
                }
            }
        }

        static string Phrase(DateTime local, bool english, bool use24Hour)
        {
            int hour = local.Hour, minute = local.Minute;
            if (english)
            {
                if (use24Hour) return "It is " + hour.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture) + ".";
                int twelve = hour % 12 == 0 ? 12 : hour % 12;
                return "It is " + twelve + (minute == 0 ? " o'clock" : ":" + minute.ToString("00", CultureInfo.InvariantCulture)) + (hour < 12 ? " AM." : " PM.");
            }
            string minutes = minute == 0 ? "" : " " + minute;
            if (hour == 0) return "Il est minuit" + minutes + ".";
            if (hour == 12 && !use24Hour) return "Il est midi" + minutes + ".";
            if (use24Hour) return "Il est " + hour + (hour == 1 ? " heure" : " heures") + minutes + ".";
            int h = hour % 12;
            string part = hour < 12 ? " du matin" : hour < 18 ? " de l’après-midi" : " du soir";
            return "Il est " + h + (h == 1 ? " heure" : " heures") + minutes + part + ".";
        }
    }
}

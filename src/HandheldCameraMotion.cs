/*
 * Builds a deterministic handheld-camera shake for a tour of a given length. The constructor lays
 * out a seeded, time-ordered list of sways separated by calm gaps. At finds the sway covering a
 * time and shapes its offsets with an eased rise-and-fall envelope, so the same duration, level
 * and seed always give the same motion.
 */
using System;
using System.Collections.Generic;

namespace ExplorateurPlus
{
    /// <summary>One compact handheld stroke: normalized offsets and an up-then-down roll.</summary>
    internal struct HandheldOffset
    {
        internal readonly double Pan;
        internal readonly double Pitch;
        internal readonly double Roll;
        internal readonly double Drift;
        internal readonly double Bounce;
        internal HandheldOffset(double pan, double pitch, double roll, double drift, double bounce)
        {
            Pan = pan; Pitch = pitch; Roll = roll; Drift = drift; Bounce = bounce;
        }
    }

    /// <summary>
    /// Per-recording handheld camera motion: a seeded chain of separate sways covering the tour,
    /// with calm gaps between them.
    /// </summary>
    internal sealed class HandheldCameraMotion
    {
        private readonly Sway[] sways;
        private readonly double strength;
        internal HandheldCameraMotion(double tourDuration, int level, int seed)
        {
            // Strength grows with the square root of level: 0.74 at level 9, zero at level 0.
            strength = 0.74 * Math.Sqrt(level / 9.0);
            Random random = new Random(seed * 397 ^ 0x59BDA);
            List<Sway> built = new List<Sway>();
            double start = 0.12 + 0.64 * random.NextDouble();
            while (start < tourDuration)
            {
                double angle = Math.PI * 2 * random.NextDouble();
                double radius = 0.5 + 0.5 * random.NextDouble();
                // Each sway lasts 0.85 to 1.6 seconds; one clipped by the tour end to under 0.85
                // seconds is dropped and ends the loop.
                double duration = Math.Min(tourDuration - start, 0.85 + 0.75 * random.NextDouble());
                if (duration < 0.85) break;
                built.Add(new Sway { Start = start, Duration = duration,
                    Horizontal = radius * Math.Cos(angle), Vertical = radius * Math.Sin(angle), Roll = radius * (2 * random.NextDouble() - 1) });
                // Starts only increase, which the binary search in At relies on; each gap adds
                // 0.16 to 1.26 seconds.
                start += duration + 0.16 + 1.10 * random.NextDouble();
            }
            sways = built.ToArray();
        }

        /// <summary>Offsets of the active stroke; zero in the calm gap beside each sway.</summary>
        internal HandheldOffset At(double seconds)
        {
            int lo = 0, hi = sways.Length;
            // lo ends as the number of sways starting at or before seconds, so lo - 1 is the
            // latest of them.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (sways[mid].Start <= seconds) lo = mid + 1; else hi = mid; }
            if (lo == 0) return new HandheldOffset();
            Sway sway = sways[lo - 1];
            double progress = (seconds - sway.Start) / sway.Duration;
            if (progress >= 1) return new HandheldOffset();
            // The profile rises linearly to 1 at 43% of the sway and falls to 0 at its end;
            // smootherstep then eases it, so progress 0.215 gives profile 0.5 and eased 0.5.
            double profile = progress <= 0.43 ? progress / 0.43 : (1 - progress) / (1 - 0.43);
            double eased = profile * profile * profile * (10 + profile * (-15 + 6 * profile));
            double envelope = 0.68 * strength * eased;
            double pan = envelope * sway.Horizontal, pitch = envelope * sway.Vertical;
            return new HandheldOffset(4.5 * pan, 0.071 * pitch, 0.052 * envelope * sway.Roll,
                0.040 * pan, 0.080 * pitch);
        }

        private struct Sway
        {
            internal double Start, Duration, Horizontal, Vertical, Roll;
        }
    }
}

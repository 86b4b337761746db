using System;
using System.Diagnostics;

namespace ExplorateurPlus
{
    /// <summary>Times a step of the program and writes its length to the trace output when it ends.</summary>
    internal static class PerformanceTrace
    {
        internal static IDisposable Line(string area, string step) { return new Timing(area, step); }

        private sealed class Timing : IDisposable
        {
            private readonly string area, step;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private bool done;
            internal Timing(string area, string step) { this.area = area; this.step = step; }
            public void Dispose()
            {
                if (done) return;
                done = true;
                Trace.WriteLine(area + " · " + step + " · " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
            }
        }
    }
}

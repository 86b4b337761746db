/*
 * Keeps about a minute of usage percentages and draws them as a line over a shaded area.
 * CpuHistory accepts samples only in strictly increasing time order, turns invalid usage into
 * gaps, trims old samples and raises Changed after each accepted add. CpuHistoryGraph listens to
 * Changed while loaded and, at each render, asks Segments for pixel coordinates, drawing each
 * unbroken run separately. CreateView wraps this in a card whose tooltip shows a larger graph.
 * While the tooltip is open, it runs a background watch for the top process. A generation counter
 * and a cancellation token let only the current opening update that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus {
    /// <summary>
    /// A null Usage marks a missing measurement; the sample is kept so the graph can break the line
    /// there.
    /// </summary>
    public struct CpuSample {
        public readonly double Seconds;
        public readonly double? Usage;
        public CpuSample(double seconds, double? usage) { Seconds = seconds; Usage = usage; }
    }

    // Historique de la charge sur la minute qui précède : les échantillons sont conservés en mémoire et
    // les plus anciens que 60 s sont retirés au fil des ajouts.
    public sealed class CpuHistory {
        private readonly List<CpuSample> samples = new List<CpuSample>();
        public event Action Changed;

        /// <summary>
        /// Returns a copy, so callers cannot alter the stored list.
        /// </summary>
        public CpuSample[] Samples { get { return samples.ToArray(); } }
        /// <summary>
        /// Zero when empty, so the first sample at any non-negative time is accepted.
        /// </summary>
        public double LatestSeconds { get { return samples.Count == 0 ? 0 : samples[samples.Count - 1].Seconds; } }

        public void Add(double seconds, double? usage) {
            // Rejects non-finite or negative times and any time not strictly after the last one,
            // which keeps samples sorted and unique. Adding 5.0 right after 5.0 is dropped without
            // raising Changed.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || (samples.Count > 0 && seconds <= LatestSeconds)) return;
            // Usage that is non-finite or outside 0–100 is stored as null, so the time is recorded
            // as a gap instead of being lost.
            if (usage.HasValue && (double.IsNaN(usage.Value) || double.IsInfinity(usage.Value) || usage.Value < 0 || usage.Value > 100)) usage = null;
            samples.Add(new CpuSample(seconds, usage));
            while (samples.Count > 2 && samples[1].Seconds < seconds - 60) samples.RemoveAt(0);
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot cause a null call.
            var handler = Changed;
            if (handler != null) handler();
        }

        /// <summary>
        /// The newest sample sits at the right edge, 60 s spans the width and 100 % is at the top.
        /// With width 300 and latest 100, start is 40 and a sample at 70 gets x = 30/60*300 = 150.
        /// Usage 25 at height 120 gives y = 120 − 30 = 90.
        /// </summary>
        public System.Windows.Point[][] Segments(double width, double height) {
            var result = new List<System.Windows.Point[]>();
            var current = new List<System.Windows.Point>();
            if (width <= 0 || height <= 0) return result.ToArray();
            double latest = LatestSeconds;
            double start = latest - 60;
            double previousSeconds = 0;
            foreach (CpuSample sample in samples) {
                // A run ends at a null usage, or when two consecutive valid samples are more than
                // 30 s apart. The gap test needs a non-empty run, so the initial previousSeconds
                // of 0 never matters.
                if (!sample.Usage.HasValue || (current.Count > 0 && sample.Seconds - previousSeconds > 30)) {
                    if (current.Count > 0) { result.Add(current.ToArray()); current.Clear(); }
                    if (!sample.Usage.HasValue) continue;
                }
                current.Add(new System.Windows.Point((sample.Seconds - start) / 60 * width, height - (sample.Usage.Value / 100) * height));
                previousSeconds = sample.Seconds;
            }
            if (current.Count > 0) result.Add(current.ToArray());
            return result.ToArray();
        }
    }

    // Graphique ligne + surface ombrée dessiné directement, sans bitmap périodique.
    public sealed class CpuHistoryGraph : FrameworkElement {
        private static readonly Brush BackgroundBrush = new SolidColorBrush(Color.FromRgb(24, 24, 24));
        private static readonly Pen GridPen = new Pen(new SolidColorBrush(Color.FromRgb(52, 52, 52)), .5);
        private static readonly Pen FramePen = new Pen(new SolidColorBrush(Color.FromRgb(100, 100, 100)), .75);
        private readonly CpuHistory history;
        /// <summary>
        /// Loaded and Unloaded can fire repeatedly, so this flag keeps Refresh attached at most
        /// once and lets the history's event drop the graph while it is unloaded.
        /// </summary>
        private bool subscribed;
        private readonly Brush AreaBrush;
        private readonly Pen LinePen;
        public CpuHistoryGraph(CpuHistory source, string target = "CPU") {
            Color color = TargetColor(target);
            LinePen = new Pen(new SolidColorBrush(color), 1);
            // The fill uses the line colour at alpha 75 of 255, so the curve stays stronger than
            // the area under it.
            AreaBrush = new SolidColorBrush(Color.FromArgb(75, color.R, color.G, color.B));
            history = source; SnapsToDevicePixels = true;
            Loaded += (s, e) => { if (!subscribed) { history.Changed += Refresh; subscribed = true; } InvalidateVisual(); };
            Unloaded += (s, e) => { if (subscribed) { history.Changed -= Refresh; subscribed = false; } };
        }

        /// <summary>
        /// Any name other than GPU or RAM gets the red used for CPU.
        /// </summary>
        public static Color TargetColor(string target) {
            if (target == "GPU") return Color.FromRgb(54, 211, 106);
            if (target == "RAM") return Color.FromRgb(65, 151, 255);
            return Color.FromRgb(255, 82, 82);
        }

        private void Refresh() { InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc) {
            base.OnRender(dc);
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 1 || height <= 1) return;
            // Inset by half a pixel and shrunk by one so the frame stroke stays inside the
            // element.
            Rect bounds = new Rect(.5, .5, width - 1, height - 1);
            dc.DrawRectangle(BackgroundBrush, null, bounds);
            dc.PushClip(new RectangleGeometry(bounds));
            // Nine horizontal lines mark 10 % steps, and five vertical lines split the 60 s span
            // into 10 s columns.
            for (int index = 1; index < 10; index++) dc.DrawLine(GridPen, new System.Windows.Point(0, height * index / 10), new System.Windows.Point(width, height * index / 10));
            for (int index = 1; index < 6; index++) dc.DrawLine(GridPen, new System.Windows.Point(width * index / 6, 0), new System.Windows.Point(width * index / 6, height));
            // The one-pixel shift and the plot area shrunk by 2 keep points at 0 % or 100 % inside
            // the frame.
            dc.PushTransform(new TranslateTransform(1, 1));
            double plotWidth = width - 2;
            double plotHeight = height - 2;
            foreach (System.Windows.Point[] segment in history.Segments(plotWidth, plotHeight)) {
                if (segment.Length == 1) {
                    // Un seul relevé encore disponible dans la fenêtre de 60 secondes.
                    dc.DrawEllipse(LinePen.Brush, null, segment[0], 1, 1);
                    continue;
                }
                StreamGeometry area = new StreamGeometry();
                // A closed, filled figure runs from the baseline under the first point, through
                // every point and down to the baseline under the last point.
                using (StreamGeometryContext context = area.Open()) { context.BeginFigure(new System.Windows.Point(segment[0].X, plotHeight), true, true); context.PolyLineTo(segment, true, false); context.LineTo(new System.Windows.Point(segment[segment.Length - 1].X, plotHeight), true, false); }
                dc.DrawGeometry(AreaBrush, null, area);
                StreamGeometry line = new StreamGeometry();
                // The line is an open, unfilled figure that starts at the first point, so that
                // point is skipped in PolyLineTo.
                using (StreamGeometryContext context = line.Open()) { context.BeginFigure(segment[0], false, false); context.PolyLineTo(segment.Skip(1).ToArray(), true, false); }
                dc.DrawGeometry(null, LinePen, line);
            }
            // The first Pop undoes the translation and the second the clip, so the frame is drawn
            // unshifted and unclipped.
            dc.Pop();
            dc.Pop();
            dc.DrawRectangle(null, FramePen, bounds);
        }

        // Carte compacte avec infobulle détaillée : graphique à l’échelle 0–100 %, processus le plus actif
        // mesuré pendant l’ouverture de l’infobulle et description facultative.
        public static SystemMetricCard CreateView(CpuHistory history, Func<int> interval, string target = "CPU", Func<string> description = null) {
            SystemMetricCard view = new SystemMetricCard(history, target);
            StackPanel content = new StackPanel();
            var title = new TextBlock { Text = L10n.T("% Utilisation " + target + " sur 60 secondes"), Margin = new Thickness(0, 0, 0, 7) };
            content.Children.Add(title);
            var detailGraph = new CpuHistoryGraph(history, target) { Width = 300, Height = 120 };
            content.Children.Add(detailGraph);
            var processLine = new TextBlock { Margin = new Thickness(0, 7, 0, 0), MaxWidth = 300, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            L10n.KeepData(processLine);
            content.Children.Add(processLine);
            var footer = new TextBlock { Margin = new Thickness(0, 6, 0, 0), MaxWidth = 300, TextWrapping = TextWrapping.Wrap };
            content.Children.Add(footer);
            ToolTip help = new ToolTip { Content = content, MaxWidth = 340 };
            // These two values are captured by the tooltip handlers and shared by every opening of
            // the tooltip.
            System.Threading.CancellationTokenSource processProbe = null;
            int processGeneration = 0;
            // Bumping the generation makes any later display call from the older probe do nothing,
            // even before its cancellation is seen.
            Action stopProbe = delegate {
                processGeneration++;
                if (processProbe != null) processProbe.Cancel();
            };
            help.Opened += async delegate {
                // Graph visibility is copied from the card at each opening, and the title and
                // footer follow it.
                detailGraph.Visibility = view.GraphVisibility;
                bool hasGraph = detailGraph.Visibility == Visibility.Visible;
                title.Text = hasGraph ? L10n.T("% Utilisation " + target + " sur 60 secondes") : target;
                string extra = description == null ? "" : description();
                footer.Text = hasGraph ? string.Format(L10n.T("Échelle 0–100 % · échantillonnage {0} s. Les mesures indisponibles laissent une interruption dans la courbe."), interval()) + (extra.Length == 0 ? "" : Environment.NewLine + extra) : extra;
                // A probe starts only if the tooltip is still open at this point.
                if (!help.IsOpen) return;
                stopProbe();
                int generation = processGeneration;
                var token = new System.Threading.CancellationTokenSource();
                System.Threading.CancellationToken cancellation = token.Token;
                processProbe = token;
                string heading = target == "RAM" ? BackupUi.T("Plus forte consommation de RAM", "Highest RAM use") : BackupUi.T("Processus le plus actif", "Most active process");
                // Text is written only while this probe's token is live, the tooltip is open and
                // no newer opening has bumped the generation. Progress that arrives late is
                // dropped.
                Action<string> display = text => {
                    if (!cancellation.IsCancellationRequested && help.IsOpen && generation == processGeneration) processLine.Text = heading + Environment.NewLine + text;
                };
                display(BackupUi.T("Mesure en cours…", "Measuring…"));
                // The Progress object is created on the UI thread, so its callbacks come back
                // there. Cancellation ends quietly, and any other failure shows the unavailable
                // text. The finally block clears processProbe only if it still holds this token,
                // so a newer probe is not lost.
                try {
                    var update = new Progress<ProcessPeak>(peak => display(peak.Describe(target)));
                    await System.Threading.Tasks.Task.Run(() => ProcessActivity.WatchAsync(target, interval, update, cancellation), cancellation);
                } catch (OperationCanceledException) {
                } catch (Exception) { display(ProcessPeak.Unavailable.Describe(target)); }
                finally { if (ReferenceEquals(processProbe, token)) processProbe = null; token.Dispose(); }
            };
            // Closing the tooltip or unloading the card both stop the running probe.
            help.Closed += delegate { stopProbe(); };
            view.Unloaded += delegate { stopProbe(); };
            view.ToolTip = help;
            ToolTipService.SetInitialShowDelay(view, 500);
            return view;
        }
    }
}

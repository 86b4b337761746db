/*
 * A WPF tile for one system metric that layers a history graph under a centred text label, sized
 * by the target string. The constructor builds both children and shows a placeholder through
 * Update, which toggles the graph and rewrites the text only when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public sealed class SystemMetricCard : Grid
    {
        private readonly TextBlock metric;
        private readonly CpuHistoryGraph graph;
        /// <summary>
        /// Last text shown, compared in Update so that a repeated value skips SystemMetricText.Set.
        /// </summary>
        private string currentText;

        internal Visibility GraphVisibility => graph.Visibility;

        internal SystemMetricCard(CpuHistory history, string target)
        {
            MinWidth = target == "RAM" ? 160 : target == "GPU" ? 136 : 124;
            Height = 44;
            graph = new CpuHistoryGraph(history, target)
            {
                Visibility = target == "GPU" ? Visibility.Collapsed : Visibility.Visible
            };
            Children.Add(graph);
            metric = new TextBlock
            {
                FontSize = target == "RAM" ? 11 : 12,
                TextWrapping = TextWrapping.NoWrap,
                Foreground = new SolidColorBrush(Color.FromRgb(237, 242, 248))
            };
            // Added after the graph so the semi-transparent label draws on top of it, since Grid
            // renders later children above earlier ones.
            Children.Add(new Border
            {
                Child = metric,
                Background = new SolidColorBrush(Color.FromArgb(102, 21, 28, 37)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(4, 0, 4, 0)
            });
            Update(target + " : —", target != "GPU");
        }

        public void Update(string value, bool showGraph)
        {
            // Set before the early return, so the graph can be shown or hidden even when the text
            // is unchanged.
            graph.Visibility = showGraph ? Visibility.Visible : Visibility.Collapsed;
            if (currentText == value)
                return;
            currentText = value;
            SystemMetricText.Set(metric, value);
        }
    }
}

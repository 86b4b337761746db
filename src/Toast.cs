using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>The kind of a short message, which sets its colour.</summary>
    internal enum MessageIcon { Information, Warning, Error }

    /// <summary>A short message shown over the bottom of an element for a few seconds.</summary>
    internal static class Toast
    {
        internal static void Show(FrameworkElement owner, string text, MessageIcon icon)
        {
            if (owner == null || string.IsNullOrEmpty(text)) return;
            Color color = icon == MessageIcon.Error ? Color.FromRgb(178, 34, 52) : icon == MessageIcon.Warning ? Color.FromRgb(184, 134, 11) : Color.FromRgb(40, 44, 52);
            var popup = new Popup
            {
                PlacementTarget = owner, Placement = PlacementMode.Center, AllowsTransparency = true, StaysOpen = true,
                Child = new Border
                {
                    Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8),
                    Child = new TextBlock { Text = (icon == MessageIcon.Error ? "⚠ " : "") + text, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 }
                }
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(icon == MessageIcon.Error ? 5 : 3) };
            timer.Tick += (s, e) => { timer.Stop(); popup.IsOpen = false; };
            popup.IsOpen = true;
            timer.Start();
        }
    }

    /// <summary>The program's error log, beside its other local files.</summary>
    internal static class Prefs
    {
        internal static string ErrorLogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix", "erreurs.log"); }
        }

        /// <summary>Appends the error with its time; a log that cannot be written is left alone.</summary>
        internal static void LogError(Exception exception)
        {
            if (exception == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ErrorLogPath));
                File.AppendAllText(ErrorLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + exception + Environment.NewLine);
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException) { }
        }
    }
}

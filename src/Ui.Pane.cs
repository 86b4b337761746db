namespace ExplorateurPlus
{
    // Dialog helpers that the file pane and the slideshow use.
    public static partial class Ui
    {
        /// <summary>A dialog of a fixed height, whose content scrolls or stretches inside it.</summary>
        public static System.Windows.Window Dialog(System.Windows.Window owner, string name, double width, double height)
        {
            var dialog = Dialog(owner, name, width);
            dialog.SizeToContent = System.Windows.SizeToContent.Manual;
            dialog.Height = height;
            return dialog;
        }

        /// <summary>A modal warning with one OK button, in the colours of the light or dark theme.</summary>
        public static void Warning(System.Windows.DependencyObject origin, string message, bool dark)
        {
            var owner = origin == null ? null : System.Windows.Window.GetWindow(origin);
            var dialog = new System.Windows.Window
            {
                Owner = owner, Title = "Browser++", Width = 460, SizeToContent = System.Windows.SizeToContent.Height,
                ResizeMode = System.Windows.ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = owner == null ? System.Windows.WindowStartupLocation.CenterScreen : System.Windows.WindowStartupLocation.CenterOwner,
                Background = Brush(dark ? "#1E2630" : "#FFFFFF"), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 13
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22) };
            panel.Children.Add(Text(message, 14, dark ? "#E5EAF0" : "#192C43"));
            var ok = Button("OK", () => dialog.Close());
            ok.IsDefault = ok.IsCancel = true;
            ok.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            ok.MinWidth = 80;
            panel.Children.Add(ok);
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>A modal message with one OK button over the owner, in the current theme's colours.</summary>
        public static void Info(string message, System.Windows.Window owner)
        {
            Warning(owner, message, ThemeManager.IsDark);
        }
    }
}

using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// Marks the name element of a file row or tile (FileNameLabel.CreateElement sets it on the
    /// labels that an in-place rename may replace), so the pane can tell the name apart from the
    /// other cells when a rename starts.
    /// </summary>
    public static class RenameSupport
    {
        public static readonly DependencyProperty IsNameProperty = DependencyProperty.RegisterAttached(
            "IsName", typeof(bool), typeof(RenameSupport), new PropertyMetadata(false));

        public static bool GetIsName(DependencyObject element) { return (bool)element.GetValue(IsNameProperty); }
        public static void SetIsName(DependencyObject element, bool value) { element.SetValue(IsNameProperty, value); }
    }
}

using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// Marks the name element of a file row or tile: FileNameLabel.CreateElement sets it on the
    /// labels that an in-place rename may replace.
    /// </summary>
    public static class RenameSupport
    {
        public static readonly DependencyProperty IsNameProperty = DependencyProperty.RegisterAttached(
            "IsName", typeof(bool), typeof(RenameSupport), new PropertyMetadata(false));
    }
}

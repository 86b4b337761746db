using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ExplorateurPlus
{
    // Inline editor for a file name: a one-line TextBox over the name label (InlineEditAdorner).
    // An unchanged or empty name just closes.
    sealed class RenameAdorner : InlineEditAdorner
    {
        // At least the label's width and 160 px, at most what the list leaves.
        public RenameAdorner(FrameworkElement label, string name, AdornerLayer owner,
                             double available, Func<string, Task<bool>> commit, Action finished)
            : base(label, new TextBox
            {
                Text = name ?? "", Padding = new Thickness(2, 1, 2, 1), MaxLength = 255,
                ToolTip = Ui.HelpTip(BackupUi.T(
                    "Entrée pour renommer · Échap pour annuler",
                    "Enter to rename · Escape to cancel"), 480)
            }, owner, Math.Max(160.0, Math.Min(Math.Max(label.ActualWidth + 40, 300.0), available)), commit, finished)
        {
        }

        protected override string Edited(string text, string initial)
        {
            string next = text.Trim();
            return next.Length == 0 || next == initial ? null : next;
        }

        // The name is selected without its extension, so typing replaces only the name.
        protected override void Focused()
        {
            int dot = editor.Text.LastIndexOf('.');
            editor.Select(0, dot > 0 ? dot : editor.Text.Length);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Centred on the label's line, 2 px to its left so the text does not move.
            double height = Math.Max(22, editor.DesiredSize.Height);
            double top = (((FrameworkElement)AdornedElement).ActualHeight - height) / 2;
            editor.Arrange(new Rect(-2, top, width, height));
            return finalSize;
        }
    }
}

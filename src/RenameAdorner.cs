using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus
{
    // Inline editor for a file name: an Adorner over the name label holding a one-line TextBox.
    //
    // Enter renames, Escape cancels; losing focus renames, except when focus moves to a menu. An
    // unchanged or empty name just closes. Closing happens only once.
    sealed class RenameAdorner : Adorner
    {
        private readonly VisualCollection visuals;
        private readonly TextBox editor;
        private readonly AdornerLayer layer;
        private readonly double width;
        private bool closed, saving;

        public RenameAdorner(FrameworkElement label, string name, AdornerLayer owner,
                             double available, Func<string, Task<bool>> commit, Action finished) : base(label)
        {
            layer = owner;
            // At least the label's width and 160 px, at most what the list leaves.
            width = Math.Max(160.0, Math.Min(Math.Max(label.ActualWidth + 40, 300.0), available));
            visuals = new VisualCollection(this);
            editor = new TextBox
            {
                Text = name ?? "", Padding = new Thickness(2, 1, 2, 1), MaxLength = 255,
                ToolTip = Ui.HelpTip(BackupUi.T(
                    "Entrée pour renommer · Échap pour annuler",
                    "Enter to rename · Escape to cancel"), 480)
            };
            visuals.Add(editor);

            string initial = editor.Text;
            Action close = () => { if (closed) return; closed = true; layer.Remove(this); finished(); };
            Func<Task> save = async () =>
            {
                if (closed || saving) return;
                string next = editor.Text.Trim();
                if (next.Length == 0 || next == initial) { close(); return; }
                // Disabling the editor moves the focus and raises LostKeyboardFocus; the saving
                // flag keeps that from starting a second rename.
                saving = true; editor.IsEnabled = false;
                bool ok = false;
                // A refused rename keeps the editor open, enabled and focused for another try.
                try { ok = await commit(next); } finally
                {
                    saving = false;
                    if (ok) close();
                    else if (!closed) { editor.IsEnabled = true; editor.Focus(); }
                }
            };
            // A cancel during a rename is ignored; its result decides whether to close.
            Cancel = () => { if (!saving) close(); };
            editor.PreviewKeyDown += async (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; Cancel(); return; }
                if (e.Key == Key.Enter) { e.Handled = true; await save(); }
                else if (e.Key == Key.F2) e.Handled = true;
            };
            editor.LostKeyboardFocus += async (s, e) =>
            {
                if (saving || e.NewFocus is MenuItem || e.NewFocus is ContextMenu) return;
                await save();
            };
            layer.Add(this);
            // The name is selected without its extension, so typing replaces only the name.
            editor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                if (closed) return;
                editor.Focus(); Keyboard.Focus(editor);
                int dot = editor.Text.LastIndexOf('.');
                editor.Select(0, dot > 0 ? dot : editor.Text.Length);
            }));
        }

        public Action Cancel { get; private set; }

        protected override int VisualChildrenCount { get { return visuals.Count; } }
        protected override Visual GetVisualChild(int index) { return visuals[index]; }
        protected override Size MeasureOverride(Size constraint)
        {
            editor.Measure(new Size(width, double.PositiveInfinity));
            return editor.DesiredSize;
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

/*
 * Shows a modeless progress window for a long copy and plays a system sound when a job ends. The
 * window's status line, bar and counts change only through StatusText and SetProgress. Its Cancel
 * button and any user attempt to close it both raise the Cancel event, and the window stays open.
 * Close is the only way the window actually closes.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>The options an archive copy runs with.</summary>
    [Flags]
    internal enum CopyPasteOptions { None = 0, Fast = 1, VideoProtection = 2 }

    /// <summary>The sound that tells a long job has ended.</summary>
    internal static class BackupBell
    {
        /// <summary>Plays the end sound; false when no sound could be played.</summary>
        internal static bool Play()
        {
            // A failure to play is reported as false rather than thrown.
            try { SystemSounds.Asterisk.Play(); return true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// A modeless window with a status line, a progress bar and a Cancel button that raises
    /// Cancel. Closing the window also cancels.
    /// </summary>
    internal sealed class ProgressDialog
    {
        private readonly Window window;
        private readonly TextBlock status;
        private readonly TextBlock counts;
        private readonly ProgressBar bar = new ProgressBar { Height = 9, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 12) };
        /// <summary>
        /// Only Close sets this, so the Closing handler can tell a closing from code from one by
        /// the user.
        /// </summary>
        private bool closing;
        internal event Action Cancel;

        internal ProgressDialog(Window owner, string title)
        {
            window = Ui.Dialog(owner, title, 560);
            var stack = new StackPanel { Margin = new Thickness(22) };
            status = Ui.Text("", 14, "#192C43");
            status.TextTrimming = TextTrimming.CharacterEllipsis; status.TextWrapping = TextWrapping.NoWrap;
            counts = Ui.Text("", 12, "#64748B");
            stack.Children.Add(status); stack.Children.Add(bar); stack.Children.Add(counts);
            var cancel = Ui.Button("Annuler", RaiseCancel);
            cancel.HorizontalAlignment = HorizontalAlignment.Right; cancel.IsCancel = true;
            stack.Children.Add(cancel);
            window.Content = stack;
            // A title-bar close or Alt+F4 is refused and becomes a cancel request.
            window.Closing += (s, e) => { if (!closing) { e.Cancel = true; RaiseCancel(); } };
        }

        internal string StatusText
        {
            get { return status.Text; }
            // The status line is cut with an ellipsis, so the tooltip carries the full text. Null
            // shows as empty.
            set { status.Text = value ?? ""; status.ToolTip = value; }
        }

        internal void SetProgress(CopyProgress value)
        {
            // The bar's range is 0 to 100, and WPF coerces a Percent outside it to the nearest
            // bound.
            bar.Value = value.Percent;
            counts.Text = string.Format(L10n.T("{0} / {1} fichiers traités · {2} / {3}"), value.Processed, value.TotalFiles,
                Ui.FormatBytes(value.ProcessedBytes), Ui.FormatBytes(value.TotalBytes));
        }

        internal void Show() { window.Show(); }

        internal void Close() { closing = true; window.Close(); }

        private void RaiseCancel()
        {
            // This is set before the handlers run, so it shows even when no handler is attached.
            StatusText = L10n.T("Annulation en cours…");
            var handler = Cancel;
            if (handler != null) handler();
        }
    }
}

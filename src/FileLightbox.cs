/*
 * The full-window quick preview of files, and the rules that decide what kind of preview a file
 * gets. Kind and KindOfPath sort a path by media hint, then by extension lists; Unknown files are
 * probed by IsTextAsync before being shown. ShowFolder gathers a pane's previewable files, keeps
 * at most one preview per pane in the open map, and has the pane select each file as it is shown.
 * Inside LightboxWindow, every load cancels the previous one through a shared
 * CancellationTokenSource, so a slow file that finishes late never overwrites the file shown after
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    /// <summary>
    /// What the quick preview can show of a file. Unknown is a file whose extension says nothing:
    /// it is shown as text once its content has been checked.
    /// </summary>
    internal enum LightboxKind { None, Image, Video, Pdf, Text, Unknown }

    /// <summary>
    /// The quick preview (Lightbox) opened with Space or from the context menu: an image fitted to
    /// the window, a still frame near the middle of a video, the first 512 KB of a text file
    /// (selectable, read-only) or the pages of a PDF. Ctrl + wheel zooms, Esc closes. Opened from a
    /// pane, the arrow keys move to the pane's other previewable files.
    /// </summary>
    internal static class FileLightbox
    {
        /// <summary>
        /// 512 × 1024 = 524,288 bytes, the cap for the text preview and the figure its truncation
        /// notice gives.
        /// </summary>
        internal const int TextPreviewBytes = 512 * 1024;
        /// <summary>
        /// Only this much of an Unknown file is read to decide whether it is text, so the probe
        /// stays cheap on large files.
        /// </summary>
        private const int ProbeBytes = 8192;

        /// <summary>
        /// One preview per pane; ShowFolder replaces an entry and the window's Closed handler or
        /// Close removes it.
        /// </summary>
        private static readonly Dictionary<FilePane, LightboxWindow> open = new Dictionary<FilePane, LightboxWindow>();

        /// <summary>
        /// Extensions always previewed as text, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> textExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".log", ".md", ".csv", ".tsv", ".json", ".xml", ".ini", ".cfg", ".conf", ".srt", ".vtt", ".sub", ".lrc",
            ".cue", ".m3u", ".m3u8", ".nfo", ".js", ".jsx", ".ts", ".css", ".html", ".htm", ".cs", ".vb", ".vba", ".bas",
            ".bat", ".cmd", ".ps1", ".py", ".sql", ".yaml", ".yml", ".reg", ".properties", ".tex", ".c", ".h", ".cpp", ".java"
        };

        /// <summary>
        /// Extensions never previewed; any extension on neither list becomes Unknown and has its
        /// content probed.
        /// </summary>
        private static readonly HashSet<string> binaryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".msi", ".zip", ".rar", ".7z", ".gz", ".tar", ".iso", ".img", ".bin", ".cab", ".lnk",
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".psd", ".ttf", ".otf", ".db", ".sqlite",
            ".pst", ".mdb", ".accdb", ".class", ".jar", ".apk", ".dmg", ".vhd", ".vhdx", ".flv", ".swf"
        };

        internal static string MenuLabel { get { return BackupUi.T("Aperçu (Lightbox)", "Preview (Lightbox)"); } }
        internal static string ShortcutLabel { get { return BackupUi.T("Espace", "Space"); } }

        internal static LightboxKind Kind(FileItem item)
        {
            // Folders, network shares, the ".." parent entry and items without a path never get a
            // preview.
            if (item == null || item.IsDirectory || item.IsNetworkShare || item.Name == ".." || string.IsNullOrEmpty(item.FullPath)) return LightboxKind.None;
            return KindOfPath(item.FullPath);
        }

        internal static LightboxKind KindOfPath(string path)
        {
            // The media hint wins over the extension lists: images and videos are previewed, music
            // never is.
            string media = MediaHints.Kind(path);
            if (media == "Image") return LightboxKind.Image;
            if (media == "Vidéo") return LightboxKind.Video;
            if (media == "Musique") return LightboxKind.None;
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)) return LightboxKind.Pdf;
            if (textExtensions.Contains(extension)) return LightboxKind.Text;
            if (binaryExtensions.Contains(extension)) return LightboxKind.None;
            // For example "notes.abc" is on neither list, so it is Unknown and is shown as text
            // only if its start reads as text.
            return LightboxKind.Unknown;
        }

        /// <summary>
        /// Whether the start of the file decodes as text with no control character other than
        /// tab, line breaks and form feed. An unreadable file is not text.
        /// </summary>
        internal static Task<bool> IsTextAsync(string path)
        {
            // The probe runs off the UI thread; read and access errors count as "not text", and
            // any other exception reaches the caller through the task.
            return Task.Run(() =>
            {
                try { bool truncated; return DocumentThumbnails.ReadPlainText(path, ProbeBytes, out truncated) != null; }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            });
        }

        /// <summary>Previews one file over owner; returns once its content is shown.</summary>
        internal static async Task ShowAsync(Window owner, FileItem item)
        {
            var window = new LightboxWindow(owner, new[] { item }, 0, null);
            await window.OpenAsync();
        }

        /// <summary>
        /// Previews item from pane, with the pane's other previewable files one arrow key away. A
        /// preview already open from this pane is replaced. The file shown last is selected in the
        /// pane.
        /// </summary>
        internal static async Task ShowFolder(FilePane pane, FileItem item, Action<string> status)
        {
            LightboxKind kind = Kind(item);
            // Only the requested file is probed; Unknown neighbours are left out of the arrow-key
            // list below, so moving never has to probe.
            if (kind == LightboxKind.Unknown && !await IsTextAsync(item.FullPath)) kind = LightboxKind.None;
            if (kind == LightboxKind.None)
            {
                status(BackupUi.T("Aucun aperçu pour ce type de fichier.", "No preview for this type of file."));
                return;
            }
            Window owner = Window.GetWindow(pane);
            if (owner == null) return;
            // Any audio playing in the pane is stopped before the preview covers it.
            if (pane.StopAudio != null) pane.StopAudio();
            FileItem[] items = pane.Files.Items.OfType<FileItem>()
                .Where(entry => entry == item || (Kind(entry) != LightboxKind.None && Kind(entry) != LightboxKind.Unknown)).ToArray();
            // Closing first means the earlier window's Closed handler finds no entry for this pane
            // and leaves the new one alone.
            Close(pane);
            var window = new LightboxWindow(owner, items, Array.IndexOf(items, item), shown =>
            {
                pane.Files.SelectedItems.Clear();
                pane.Files.SelectedItem = shown;
                pane.Files.ScrollIntoView(shown);
            });
            open[pane] = window;
            // Removes the entry only while it still points at this window, so a window replaced by
            // a later preview cannot unregister its successor.
            window.Closed += delegate { LightboxWindow current; if (open.TryGetValue(pane, out current) && current == window) open.Remove(pane); };
            await window.OpenAsync();
        }

        /// <summary>Closes the preview opened from pane, if any.</summary>
        internal static void Close(FilePane pane)
        {
            LightboxWindow window;
            if (pane != null && open.TryGetValue(pane, out window))
            {
                open.Remove(pane);
                window.Close();
            }
        }

        /// <summary>
        /// A borderless window laid over its owner; items and index give the file shown, and shown
        /// lets the caller follow the current file.
        /// </summary>
        private sealed class LightboxWindow : Window
        {
            private readonly FileItem[] items;
            private readonly Action<FileItem> shown;
            private int index;
            private readonly ScrollViewer viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            private readonly ScaleTransform zoom = new ScaleTransform(1, 1);
            private readonly TextBlock caption = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(14, 8, 14, 8), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            private readonly StackPanel pageBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
            private readonly TextBlock pageLabel = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            /// <summary>
            /// The source of the load in progress; LoadAsync cancels it before starting the next,
            /// and TurnPage reuses its token.
            /// </summary>
            private CancellationTokenSource loading;
            private Windows.Data.Pdf.PdfDocument pdf;
            /// <summary>
            /// The zero-based page of pdf shown, reset to 0 at each load.
            /// </summary>
            private uint page;

            internal LightboxWindow(Window owner, FileItem[] items, int index, Action<FileItem> shown)
            {
                this.items = items; this.index = Math.Max(0, index); this.shown = shown;
                Owner = owner; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
                Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x10, 0x14, 0x1C));
                WindowStartupLocation = WindowStartupLocation.Manual;
                // The preview takes the owner's position and size, and is maximized when the owner
                // is.
                Left = owner.Left; Top = owner.Top; Width = owner.ActualWidth; Height = owner.ActualHeight;
                if (owner.WindowState == WindowState.Maximized) WindowState = WindowState.Maximized;
                Title = MenuLabel;

                var previous = Ui.Button(BackupUi.T("Page précédente", "Previous page"), () => TurnPage(-1));
                var next = Ui.Button(BackupUi.T("Page suivante", "Next page"), () => TurnPage(1));
                pageBar.Children.Add(previous); pageBar.Children.Add(pageLabel); pageBar.Children.Add(next);
                var close = Ui.Button("✕", Close);
                close.Margin = new Thickness(10, 4, 10, 4);
                var top = new DockPanel { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) };
                DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(pageBar, Dock.Right);
                top.Children.Add(close); top.Children.Add(pageBar); top.Children.Add(caption);
                var root = new DockPanel();
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top); root.Children.Add(viewer);
                Content = root;

                PreviewKeyDown += OnKey;
                // Ctrl + wheel zooms any preview; the plain wheel scrolls.
                PreviewMouseWheel += (s, e) =>
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                    e.Handled = true;
                    // Each notch multiplies the scale by 1.1 or divides by it, clamped to 0.1–8: 1
                    // → 1.1 → 1.21, and at 7.5 one more notch stops at 8.
                    double scale = Math.Max(0.1, Math.Min(8, zoom.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
                    zoom.ScaleX = zoom.ScaleY = scale;
                };
                // Closing cancels any load still running, drops the PDF and gives the focus back
                // to the owner.
                Closed += delegate { if (loading != null) loading.Cancel(); pdf = null; if (Owner != null) Owner.Activate(); };
            }

            internal async Task OpenAsync()
            {
                // The window appears with its loading message before the file is read, so the
                // caller waits only for the content.
                Show();
                Activate();
                await LoadAsync();
            }

            private void OnKey(object sender, KeyEventArgs e)
            {
                // Esc closes the preview even when the text box has the focus.
                if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
                // Arrow keys stay with a text box that has the focus, so the caret still moves.
                if (e.OriginalSource is TextBox) return;
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    e.Handled = true;
                    Move(e.Key == Key.Right ? 1 : -1);
                }
                else if (pdf != null && (e.Key == Key.PageDown || e.Key == Key.PageUp))
                {
                    e.Handled = true;
                    TurnPage(e.Key == Key.PageDown ? 1 : -1);
                }
            }

            /// <summary>
            /// No wrap-around: Left on the first file or Right on the last does nothing.
            /// </summary>
            private async void Move(int step)
            {
                int next = index + step;
                if (next < 0 || next >= items.Length) return;
                index = next;
                await LoadAsync();
            }

            private async Task LoadAsync()
            {
                // Cancelling the previous source makes any earlier load that is still awaiting
                // drop its result instead of replacing this file's content.
                if (loading != null) loading.Cancel();
                var cancellation = new CancellationTokenSource();
                loading = cancellation;
                CancellationToken token = cancellation.Token;
                FileItem item = items[index];
                // State from the previous file is cleared before anything awaits, so page keys and
                // the page bar never act on an old PDF.
                pdf = null; page = 0;
                pageBar.Visibility = Visibility.Collapsed;
                // The zoom is shared by every preview and goes back to 100 % for each new file.
                zoom.ScaleX = zoom.ScaleY = 1;
                // With several files the caption adds the position, e.g. "photo.jpg   ·   3 / 12".
                caption.Text = item.Name + (items.Length > 1 ? "   ·   " + (index + 1) + " / " + items.Length : "");
                viewer.Content = Message(BackupUi.T("Chargement…", "Loading…"));
                // The pane selects the file as soon as loading starts, not once it is shown.
                if (shown != null) shown(item);
                try
                {
                    LightboxKind kind = Kind(item);
                    // The token only stops a decode that has not yet started; a decode already
                    // running completes.
                    if (kind == LightboxKind.Image) ShowVisual(await Task.Run(() => ImageViewer.Decode(item.FullPath), token), true);
                    else if (kind == LightboxKind.Video)
                    {
                        BitmapSource frame = await Task.Run(() => ThumbnailService.VideoPreview(item.FullPath), token);
                        if (frame == null) throw new IOException(BackupUi.T("Aucune image n’a pu être extraite de la vidéo.", "No frame could be taken from the video."));
                        ShowVisual(frame, true);
                    }
                    else if (kind == LightboxKind.Pdf)
                    {
                        pdf = await DocumentThumbnails.OpenPdfAsync(item.FullPath, token);
                        // The PDF opens asynchronously; if another file was chosen meanwhile, this
                        // load stops before touching the page bar.
                        if (token.IsCancellationRequested) return;
                        if (pdf.PageCount == 0) throw new IOException(BackupUi.T("Ce PDF n’a aucune page.", "This PDF has no pages."));
                        // The page buttons appear only when there is more than one page; PageUp
                        // and PageDown still work on any open PDF.
                        pageBar.Visibility = pdf.PageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
                        await ShowPageAsync(token);
                    }
                    else
                    {
                        bool truncated = false;
                        // Files of kind Text and Unknown both land here; a null result means the
                        // content did not read as text.
                        string text = await Task.Run(() => DocumentThumbnails.ReadPlainText(item.FullPath, TextPreviewBytes, out truncated), token);
                        if (text == null) throw new IOException(BackupUi.T("Ce fichier n’est pas du texte.", "This file is not text."));
                        if (token.IsCancellationRequested) return;
                        var box = new TextBox
                        {
                            Text = truncated ? text + "\n\n" + BackupUi.T("[Aperçu limité aux 512 premiers Ko]", "[Preview limited to the first 512 KB]") : text,
                            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, BorderThickness = new Thickness(0),
                            FontFamily = new FontFamily("Consolas"), FontSize = 14, Padding = new Thickness(18),
                            Background = Brushes.White, Foreground = Brushes.Black, LayoutTransform = zoom,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxWidth = Math.Max(400, ActualWidth - 80)
                        };
                        viewer.Content = box;
                        // The box takes the focus so its text can be scrolled and selected from
                        // the keyboard; OnKey then leaves the arrow keys to it.
                        box.Focus();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    // A failure of a load that has since been cancelled is not shown, so it cannot
                    // hide the newer file.
                    if (!token.IsCancellationRequested) viewer.Content = Message(BackupUi.T("Aperçu impossible · ", "Preview unavailable · ") + error.Message);
                }
            }

            private async void TurnPage(int step)
            {
                if (pdf == null) return;
                // Computed as long so that page 0 minus 1 gives -1 and is refused, where uint
                // arithmetic would wrap to a huge page number.
                long next = (long)page + step;
                if (next < 0 || next >= pdf.PageCount) return;
                page = (uint)next;
                // Uses the current load's token, so moving to another file also cancels a page
                // render still in progress.
                try { await ShowPageAsync(loading.Token); }
                catch (OperationCanceledException) { }
                catch (Exception error) { viewer.Content = Message(BackupUi.T("Aperçu impossible · ", "Preview unavailable · ") + error.Message); }
            }

            private async Task ShowPageAsync(CancellationToken token)
            {
                // The document is held locally so that, after the await, a PDF replaced by another
                // load is recognised and its page dropped.
                Windows.Data.Pdf.PdfDocument document = pdf;
                pageLabel.Text = string.Format(BackupUi.T("Page {0} / {1}", "Page {0} / {1}"), page + 1, document.PageCount);
                // The render size follows the larger window side, kept within 800–2400: a
                // 1920×1080 window gives 1920, 3840 gives 2400, 600 gives 800.
                uint size = (uint)Math.Max(800, Math.Min(2400, Math.Max(ActualWidth, ActualHeight)));
                BitmapSource rendered = await DocumentThumbnails.RenderPdfPageAsync(document, page, size, token);
                if (!token.IsCancellationRequested && document == pdf) ShowVisual(rendered, true);
            }

            private void ShowVisual(BitmapSource source, bool fit)
            {
                // DownOnly shrinks a large picture to fit but never enlarges a small one past its
                // own size.
                var image = new Image { Source = source, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                // The picture fits the window at 100 %; zooming enlarges it inside the scroll viewer.
                var frame = new Grid { LayoutTransform = zoom, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                if (fit)
                {
                    // The frame is kept 20 inside the viewer, and never below 100 even when the
                    // viewer has not been measured yet.
                    frame.MaxWidth = Math.Max(100, viewer.ActualWidth - 20);
                    frame.MaxHeight = Math.Max(100, viewer.ActualHeight - 20);
                }
                frame.Children.Add(image);
                viewer.Content = frame;
            }

            /// <summary>
            /// The loading and error text shown in place of a preview.
            /// </summary>
            private static TextBlock Message(string text)
            {
                return new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(30) };
            }
        }
    }
}

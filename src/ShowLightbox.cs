using System;
using System.Linq;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>The kind of media a slideshow shows.</summary>
    public enum ShowKind { None, Image, Video }

    /// <summary>
    /// Starts the slideshow of a pane's images from its context menu, through the slideshow that
    /// the pane's host shows.
    /// </summary>
    internal static class ShowLightbox
    {
        internal static ShowKind KindOf(FileItem item)
        {
            if (item == null || item.IsDirectory || string.IsNullOrEmpty(item.FullPath)) return ShowKind.None;
            return KindOf(item.FullPath);
        }

        static ShowKind KindOf(string path)
        {
            string kind = MediaHints.Kind(path);
            return kind == "Image" ? ShowKind.Image : kind == "Vidéo" ? ShowKind.Video : ShowKind.None;
        }

        /// <summary>A file the slideshow can show.</summary>
        internal static bool Matches(FileItem item) { return KindOf(item) != ShowKind.None; }

        /// <summary>A slideshow starts from an image.</summary>
        internal static bool StartsSlideshow(FileItem item) { return KindOf(item) == ShowKind.Image; }

        /// <summary>
        /// The paths of the kind asked for, from start on. When none has that kind, the paths of the
        /// start's kind are shown instead and kind becomes it.
        /// </summary>
        internal static string[] Sequence(string[] paths, FileItem start, ref ShowKind kind)
        {
            paths = paths ?? new string[0];
            ShowKind asked = kind, startKind = KindOf(start);
            string[] kept = paths.Where(path => KindOf(path) == asked).ToArray();
            if (kept.Length == 0 && startKind != ShowKind.None)
            {
                kept = paths.Where(path => KindOf(path) == startKind).ToArray();
                if (kept.Length > 0) kind = startKind;
            }
            return SlideshowFiles.StartAt(kept, start == null ? null : start.FullPath);
        }

        /// <summary>
        /// Shows the paths of the kind asked for from start on, with folder plaques when asked and
        /// the host offers them. Returns the kind shown, which the caller keeps as the next default.
        /// </summary>
        internal static Task<ShowKind> Show(FilePane pane, FileItem start, string[] paths, Action<string> status, ShowKind kind, bool showPlaques)
        {
            string[] sequence = Sequence(paths, start, ref kind);
            if (sequence.Length == 0)
            {
                status(BackupUi.T("Aucune image trouvée dans le périmètre choisi.", "No images found in the selected scope."));
                return Task.FromResult(kind);
            }
            if (pane.StopAudio != null) pane.StopAudio();
            if (showPlaques && pane.FolderSlideshowRequested != null) pane.FolderSlideshowRequested(sequence, pane.CurrentPath, true);
            else if (pane.SlideshowRequested != null) pane.SlideshowRequested(sequence);
            else status(BackupUi.T("Diaporama indisponible dans cette fenêtre.", "Slideshow unavailable in this window."));
            return Task.FromResult(kind);
        }
    }
}
